/*
 * Code-behind for the Contact page: a clicked hyperlink's address is opened through the shell, and
 * the event is marked handled so the page does not navigate.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace Talrizo.RCM.Views;
/// <summary>
/// Interaction logic for Contact.xaml
/// </summary>
public partial class Contact
{
    public Contact()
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
