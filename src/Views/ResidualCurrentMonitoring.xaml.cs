/*
 * Code-behind for the residual current monitoring page: hyperlinks open their address through the
 * shell, which UseShellExecute needs for a URL, and are marked handled to stop in-page navigation.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace Talrizo.RCM.Views;
/// <summary>
/// Interaction logic for ResidualCurrentMonitoring.xaml
/// </summary>
public partial class ResidualCurrentMonitoring
{
    public ResidualCurrentMonitoring()
    {
        InitializeComponent();
    }
    private void Hyperlink_RequestNavigate(object sender,
        RequestNavigateEventArgs e)
    {

        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
        {
            UseShellExecute = true
        });
        e.Handled = true;
    }
}
