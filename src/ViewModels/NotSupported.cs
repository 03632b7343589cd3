/*
 * Placeholder page shown for devices whose serial number fails the compatibility check. It has
 * nothing to release.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Talrizo.RCM.ViewModels
{
    public class NotSupported : ViewModelBase
    {
        public NotSupported()
        {
            Name = "Not supported";
        }

        public override void Dispose()
        {
        }
    }
}
