using System.Windows;

namespace Talrizo.RCM;
/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
