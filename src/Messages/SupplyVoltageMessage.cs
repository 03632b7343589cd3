/*
 * Carries a supply voltage reading, already divided by 1000, sent with an empty token.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Talrizo.RCM.Messages
{
    class SupplyVoltageMessage : ValueChangedMessage<double>
    {
        public SupplyVoltageMessage(double value) : base(value)
        {
        }
    }
}
