/*
 * Code-behind of the window chrome dictionary: the caption icon opens the window's system menu
 * just below itself.
 */
using System.Windows;
using System.Windows.Controls;

namespace Talrizo.RCM.Themes.StyleableWindow
{
    public partial class StyleableWindow : ResourceDictionary
    {
        private void SystemMenuButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            SystemMenuManager.ShowMenu(Window.GetWindow(button), button.PointToScreen(new Point(0, button.ActualHeight)));
        }
    }
}
