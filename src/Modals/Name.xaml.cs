/*
 * Dialog for renaming the device: it opens with the current name filled in, OK passes the text box
 * content to Info.ChangeName and closes, and Cancel closes without calling it. The KeyDown handler
 * marks a key as handled when the text already holds 52 or more characters or when KeyAllowed
 * rejects it. 52 is the number of name bytes RCMCommunicator.SetCustomName puts in its frame.
 */
using Talrizo.RCM.ViewModels;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace Talrizo.RCM.Modals
{
    /// <summary>
    /// Interaction logic for Name.xaml
    /// </summary>
    public partial class Name : Window
    {
        private readonly Info info;
        private List<Key> keysAllowed = new List<Key>
        { Key.A, Key.B, Key.C, Key.D, Key.E, Key.F, Key.G, Key.H, Key.I, Key.J, Key.K, Key.L, Key.M, Key.N, Key.O, Key.P, Key.Q, Key.R, Key.S, Key.T, Key.U, Key.V, Key.W, Key.X, Key.Y, Key.Subtract, Key.Space, Key.D0, Key.D1, Key.D2, Key.D3, Key.D4, Key.D5, Key.D6, Key.D7, Key.D8, Key.D9, Key.W, Key.W
        };

        public Name(string name, Info info)
        {
            InitializeComponent();
            nameBox.Text = name;
            this.info = info;
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void button_Click_Ok(object sender, RoutedEventArgs e)
        {
            info.ChangeName(nameBox.Text);
            Close();
        }

        private void nameBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (nameBox.Text.Length >= 52)
            {
                e.Handled = true;
                return;
            }

            if (!KeyAllowed(e.Key))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Relies on Key.A to Key.Z and Key.D0 to Key.D9 being contiguous in the Key enum; apart
        /// from those ranges only OemMinus passes.
        /// </summary>
        private bool KeyAllowed(Key key)
        {
            if (key >= Key.A && key <= Key.Z)
            {
                return true;
            }
            if (key >= Key.D0 && key <= Key.D9)
            {
                return true;
            }
            if (key == Key.OemMinus)
            {
                return true;
            }
            return false;
        }
    }
}
