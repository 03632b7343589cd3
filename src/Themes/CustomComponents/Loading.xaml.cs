/*
 * Lookless loading-indicator control whose template comes from a theme style, with a bool
 * IsLoading property for bindings.
 */
using System.Windows;
using System.Windows.Controls;

namespace Talrizo.RCM.Themes.CustomComponents
{
     public class Loading : UserControl
    {
        /// <summary>
        /// Registered as an attached property but read and written through the instance wrapper. It
        /// defaults to false.
        /// </summary>
        public static readonly DependencyProperty IsLoadingProperty =
            DependencyProperty.RegisterAttached("IsLoading", typeof(bool), typeof(Loading));

        public bool IsLoading {
            get => (bool) GetValue(IsLoadingProperty);
            set => SetValue(IsLoadingProperty, value);
        }

        static Loading()
        {
            // Makes WPF look up the default style keyed by the Loading type, so the themed
            // template applies.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Loading), new FrameworkPropertyMetadata(typeof(Loading)));
        }
    }
}
