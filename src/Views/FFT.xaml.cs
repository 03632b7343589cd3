/*
 * Code-behind for the FFT view, which only loads its markup.
 */
using System.Windows.Controls;

namespace Talrizo.RCM.Views;
/// <summary>
/// Interaction logic for FFT.xaml
/// </summary>
public partial class FFT
{
    public FFT()
    {
        InitializeComponent();
    }
}
