/*
 * Base for the tool's view models. It raises INotifyPropertyChanged's event for one named
 * property, or with an empty name, which WPF reads as every property changed.
 */
using System.ComponentModel;

namespace SlpConfig
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // Does nothing while no binding has subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Refreshes every binding of the view model.
        /// </summary>
        protected void OnPropertyChangedExplicit()
        {
            OnPropertyChanged(string.Empty);
        }
    }
}
