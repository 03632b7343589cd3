/*
 * Start-page tab labelled "Residual Current Monitoring". It holds no resources.
 */
using Microsoft.Toolkit.Mvvm.ComponentModel;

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
