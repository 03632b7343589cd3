/*
 * Code-behind for the not-supported view, which only loads its markup.
 */
using System.Windows.Controls;

namespace Talrizo.RCM.Views;
/// <summary>
/// Interaction logic for NotSupported.xaml
/// </summary>
public partial class NotSupported
{
    public NotSupported()
    {
        InitializeComponent();
    }
}
