/*
 * Start-page tab labelled "Residual Current Monitoring". It holds no resources.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Talrizo.RCM.ViewModels
{
    internal class ResidualCurrentMonitoring : ViewModelBase
    {
        public ResidualCurrentMonitoring()
        {
            Name = "Residual Current Monitoring";
        }

        public override void Dispose()
        {
        }
    }
}
