/*
 * Messenger message whose only payload is the bool held by ValueChangedMessage.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Talrizo.RCM.Models
{
    class TestRequestMessage : ValueChangedMessage<bool>
    {
        public TestRequestMessage(bool value) : base(value)
        {
        }
    }
}
