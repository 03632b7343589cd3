/*
 * Code-behind for the main window: closing the window disposes its view model, so the DataContext
 * must be a ViewModels.MainWindow or the cast throws.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace Talrizo.RCM.Views;

public partial class MainWindow
{

    public MainWindow()
    {
        InitializeComponent();
    }

    //Dispose objects when the window closes.
    private void Window_Closing(object  sender, CancelEventArgs e)
    {
        Console.WriteLine("closing");
        ((ViewModels.MainWindow)DataContext).Dispose();
    }

}
