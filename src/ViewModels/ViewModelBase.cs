/*
 * Shared base for tab view models. It provides change-notifying Name, a PortName used to find a
 * device's tab, and a Dispose that every page must implement.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Talrizo.RCM.ViewModels
{
    public abstract class ViewModelBase : ObservableRecipient, IDisposable
    {
        private string _name;
        /// <summary>
        /// Plain property with no change notification. It is set only for device tabs.
        /// </summary>
        public string PortName { get; set; }

        public abstract void Dispose();

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }
    }
}
