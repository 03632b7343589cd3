/*
 * Code-behind for the Info view, which only loads its markup.
 */
using System.Windows.Controls;

namespace Talrizo.RCM.Views;
/// <summary>
/// Interaction logic for Info.xaml
/// </summary>
public partial class Info
{
    public Info()
    {
        InitializeComponent();
    }
}
