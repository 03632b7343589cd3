/*
 * Code-behind for the About us page: a clicked hyperlink's address is opened through the shell,
 * and the event is marked handled so the page itself does not navigate.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace Talrizo.RCM.Views;
/// <summary>
/// Interaction logic for AboutUs.xaml
/// </summary>
public partial class AboutUs
{
    public AboutUs()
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
