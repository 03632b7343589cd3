/*
 * Code-behind for the data logging view, which only loads its markup.
 */
using System.Windows.Controls;

namespace Talrizo.RCM.Views;
/// <summary>
/// Interaction logic for DataLogging.xaml
/// </summary>
public partial class DataLogging
{
    public DataLogging()
    {
        InitializeComponent();
    }
}
