/*
 * Code-behind for the inner main view, which only loads its markup.
 */
using System.Windows.Controls;

namespace Talrizo.RCM.Views;
/// <summary>
/// Interaction logic for MainInner.xaml
/// </summary>
public partial class MainInner
{
    public MainInner()
    {
        InitializeComponent();
    }
}
