/*
 * Binds the clients page to the Manager singleton. ApiRoot and AuthHeader read and write Manager
 * state and also store each change as an app setting, while Devices exposes Manager's collection
 * itself rather than a copy. The Discover command toggles Started, clears both device lists and
 * passes the new state to Manager.Discovery. Close forces discovery off the same way and then
 * switches to the home page. CommandText and Enabled are computed from Started and hold no state
 * of their own.
 */
using System;
using System.Windows;
using System.Collections.ObjectModel;


namespace SlpConfig.Pages
{
    public class ClientsViewModel : ViewModelBase
    {
        private bool _started;



        public string ApiRoot
        {
            get { return Manager.Instance.ApiRoot; }
            set
            {
                // The equality check means an unchanged value is neither stored as a setting again
                // nor announced.
                if (Manager.Instance.ApiRoot != value)
                {
                    Manager.Instance.ApiRoot = value;
                    Manager.Instance.SetAppSetting("ApiRoot", value);
                    OnPropertyChanged("ApiRoot");
                }
            }
        }

        public string AuthHeader
        {
            get { return Manager.Instance.AuthHeader; }
            set
            {
                if (Manager.Instance.AuthHeader != value)
                {
                    Manager.Instance.AuthHeader = value;
                    Manager.Instance.SetAppSetting("AuthHeader", value);
                    OnPropertyChanged("AuthHeader");
                }
            }
        }


        /// <summary>
        /// Backing flag for discovery; the property-changed call runs only on a real change.
        /// </summary>
        public bool Started
        {
            get { return _started; }
            set
            {
                if (_started != value)
                {
                    _started = value;
                    OnPropertyChangedExplicit();
                }
            }
        }

        public string CommandText
        {
            // Button caption follows the state: while discovery runs (Started true) it reads
            // "Stop", otherwise "Start".
            get { return Started ? "Stop" : "Start"; }
        }

        public bool Enabled
        {
            // Settings inputs can be edited only while discovery is stopped.
            get { return !Started; }
        }

        public ObservableCollection<Tuple<string, string, string>> Devices
        {
            get { return Manager.Instance.Devices; }
        }



        public RelayCommand Discover
        {
            get
            {
                // A new command object is built on every read of this property.
                return new RelayCommand(() =>
                {
                    // Started is flipped first, so from here on it holds the state being requested
                    // rather than the previous one.
                    Started = !Started;

                    if (Started)
                    {
                        // Only starting asks for confirmation; answering No resets Started to
                        // false and returns before the lists are cleared or Discovery is called.
                        if (MessageBox.Show("Invalid settings will disable " +
                                            "communication with SLP Server. " +
                                            "Do you want to continue?",
                                            "WARNING!", MessageBoxButton.YesNo) == MessageBoxResult.No)
                        {
                            Started = false;
                            return;
                        }
                    }
                    // Both lists are emptied on start and on stop alike, so stopping also discards
                    // earlier results.
                    Manager.Instance.Devices.Clear();
                    Manager.Instance.SLP2Devices.Clear();
                    Manager.Instance.Discovery(Started);
                });
            }
        }

        public RelayCommand Close
        {
            get
            {
                return new RelayCommand(() =>
                {
                    // Close goes through the Started property so the change is announced, and it
                    // calls Discovery(false) whether or not discovery was running.
                    Started = false;
                    Manager.Instance.Devices.Clear();
                    Manager.Instance.SLP2Devices.Clear();
                    Manager.Instance.Discovery(false);
                    Manager.Instance.ShowPage("home");
                });
            }
        }
    }
}
