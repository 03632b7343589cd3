/*
 * Wraps a decoded StatusPackage for the messenger; RCMCommunicator sends it with the serial port
 * name as token.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using Talrizo.RCM.Models;

namespace Talrizo.RCM.Messages
{
    class StatusPackageMessage : ValueChangedMessage<StatusPackage>
    {
        public StatusPackageMessage(StatusPackage value) : base(value)
        {
        }
    }
}
