/*
 * Backs the home page with site settings, version summaries and install commands. The CDN root and
 * site names come from Manager.Configuration; a CDN change goes through Manager.Configure and a
 * site-name change goes through an IISManager reset call. Each version getter compares an
 * installed version (from an IIS site, a local lookup or GetClientVersion) with
 * Manager.GetRemoteVersion for a package key, and it yields either "up to date" or an "installed X
 * - available Y" text. Install commands either open the install page with a chosen SiteInfo, or
 * download a package from the CDN root and then run it or unpack it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows;

namespace SlpConfig.Pages
{
    public class HomeViewModel : ViewModelBase
    {
        public string CDNRoot
        {
            get { return Manager.Instance.Configuration.CDN; }
            set
            {
                if (Manager.Instance.Configuration.CDN != value)
                {
                    // The new value is applied through a Configure callback, and the getter reads
                    // it back from Configuration.CDN.
                    Manager.Instance.Configure(cfg => cfg.CDN = value);
                    OnPropertyChanged("CDNRoot");
                }
            }
        }

        public string SiteAPI    {
            get { return Manager.Instance.Configuration.SiteApi; }
            set {
                if (Manager.Instance.Configuration.SiteApi != value)
                {
                    // The setter never writes Configuration.SiteApi itself; it hands the name to
                    // IISManager.ResetApi, and the getter returns whatever Configuration holds
                    // afterwards.
                    IISManager.Instance.ResetApi(value);
                    OnPropertyChangedExplicit();
                }
            }
        }

        public string SiteManager  {
            get { return Manager.Instance.Configuration.SiteManager; }
            set
            {
                if (Manager.Instance.Configuration.SiteManager != value)
                {
                    // Same pattern as SiteAPI, but for the admin site, through ResetAdmin.
                    IISManager.Instance.ResetAdmin(value);
                    OnPropertyChangedExplicit();
                }
            }
        }

        public string ApiVersion
        {
            get
            {
                var site = IISManager.Instance.Api;
                var installedVersion = site.Exists ? site.Version.TrimEnd('\r', '\n') : null;
                // The remote version is looked up again on every read of this property.
                var remoteVersion = Manager.Instance.GetRemoteVersion("slp-api");
                // This is a string comparison. For example, installed "1.0" against remote "1.1"
                // gives "installed 1.0 - available 1.1", and a null installed value gives "not
                // installed - available 1.1".
                if (remoteVersion != installedVersion)
                {
                    var version = installedVersion != null ? "installed " + installedVersion : "not installed";
                    return version + " - available " + remoteVersion;
                }

                return "up to date";
            }
        }

        public string AdminVersion
        {
            get
            {
                var site = IISManager.Instance.Admin;
                var installedVersion = site.Exists ? site.Version.TrimEnd('\r', '\n') : null;
                var remoteVersion = Manager.Instance.GetRemoteVersion("slp-manager");
                if (remoteVersion != installedVersion) {
                    var version = installedVersion != null ? "installed " + installedVersion : "not installed";
                    return version + " - available " + remoteVersion;
                }

                return "up to date";
            }
        }

        public string SimulatorVersion {
            get

            {
                // Local applications are looked up by name with no trimming; a null result counts
                // as not installed.
                var installedVersion = Manager.Instance.GetLocalVersion("SlpSimulator");
                var remoteVersion = Manager.Instance.GetRemoteVersion("slp-simulator");
                if (remoteVersion != installedVersion) {
                    var version = installedVersion != null ? "installed " + installedVersion : "not installed";
                    return version + " - available " + remoteVersion;
                }

                return "up to date";
            }
        }

        public string ConfigVersion
        {
            get
            {
                var installedVersion = Manager.Instance.GetLocalVersion("SlpConfig");
                var remoteVersion = Manager.Instance.GetRemoteVersion("slp-config");
                if (remoteVersion != installedVersion) {
                    var version = installedVersion != null ? "installed " + installedVersion : "not installed";
                    return version + " - available " + remoteVersion;
                }

                return "up to date";
            }
        }

        public string ClientVersion
        {
            get
            {
                // For the client, "n/a" stands in for a missing version, so the checks below
                // compare against "n/a" instead of null.
                var installedVersion = Manager.Instance.GetClientVersion() ?? "n/a";
                var remoteVersion = Manager.Instance.GetRemoteVersion("slpc");
                // The client is only reported when the API site exists; otherwise the result is
                // "n/a (no Backend)" whatever the versions are.
                if (IISManager.Instance.Api.Exists) {
                    if (remoteVersion != installedVersion) {
                        var version = installedVersion != "n/a" ? "installed " + installedVersion : "not installed";
                        return version + " - available " + remoteVersion;
                    }

                    return "up to date";
                }

                return "n/a (no Backend)";
            }
        }

        public IEnumerable<string> Sites  {
            get { return IISManager.Instance.Sites; }
        }



        public bool IIS
        {
            get { return IISManager.Instance.Exists; }
        }



        public RelayCommand ResetApi
        {
            // Assigning through the SiteAPI property runs the same ResetApi path as editing the
            // name by hand.
            get { return new RelayCommand(() => { SiteAPI = "SLP API"; }); }
        }

        public RelayCommand ResetManager
        {
            get { return new RelayCommand(() => { SiteManager = "SLP Manager"; }); }
        }

        public RelayCommand Clients
        {
            get { return new RelayCommand(() => Manager.Instance.ShowPage("clients")); }
        }

        public RelayCommand InstallApi
        {
            get
            {
                // The second lambda is the can-execute check, so the command is enabled only when
                // IIS exists. The callback sets Site on the new InstallViewModel, and that setter
                // refreshes the site info and resets the form.
                return new RelayCommand(
                    () => Manager.Instance.ShowPage("install", (vm) => (vm as InstallViewModel).Site = IISManager.Instance.Api),
                    () => IIS);
            }
        }

        public RelayCommand InstallManager
        {
            get
            {
                return new RelayCommand(
                    () => Manager.Instance.ShowPage("install", (vm) => (vm as InstallViewModel).Site = IISManager.Instance.Admin),
                    () => IIS);
            }
        }

        public RelayCommand InstallSimulator
        {
            get
            {
                return new RelayCommand(() =>
                {
                    var installedVersion = Manager.Instance.GetLocalVersion("SlpSimulator");
                    var remoteVersion = Manager.Instance.GetRemoteVersion("slp-simulator");
                    // A null local version skips the overwrite prompt and installs directly.
                    if (installedVersion != null)
                    {
                        var msg = "Application already exists. Installed version: " + installedVersion +
                            " ,  Upgrade version: " + remoteVersion + ". Do you want to overwrite existing installation?";
                        var result = MessageBox.Show(msg, "SLP Simulator", MessageBoxButton.YesNo);
                        if (result == MessageBoxResult.No)
                        {
                            return;
                        }
                    }

                    // The installer is saved under a fixed name in the temp folder and opened
                    // through the shell. EnableRaisingEvents must be set for Exited to fire, and
                    // Exited re-announces the properties so SimulatorVersion can be read again
                    // once the installer closes.
                    using (var client = new WebClient())
                    {
                        var file = Path.Combine(Path.GetTempPath(), "SimulatorSetup.msi");
                        client.DownloadFile(Manager.Instance.Configuration.CDN + "SimulatorSetup.msi", file);
                        var proc = Process.Start(file);
                        proc.EnableRaisingEvents = true;
                        proc.Exited += (sender, e) => OnPropertyChangedExplicit();
                    }
                });
            }
        }

        public RelayCommand InstallConfig
        {
            get
            {
                return new RelayCommand(() =>
                {
                    // If no version is found under "SlpConfig", the lookup falls back to the
                    // "ConfigSetup" name.
                    var installedVersion = Manager.Instance.GetLocalVersion("SlpConfig") ?? Manager.Instance.GetLocalVersion("ConfigSetup");
                    var remoteVersion = Manager.Instance.GetRemoteVersion("slp-config");
                    if (installedVersion != null)
                    {
                        var msg = "Application already exists. Installed version: " + installedVersion +
                            " ,  Upgrade version: " + remoteVersion + ". Do you want to overwrite existing installation?";
                        var result = MessageBox.Show(msg, "SLP Configuration", MessageBoxButton.YesNo);
                        if (result == MessageBoxResult.No)
                        {
                            return;
                        }
                    }

                    using (var client = new WebClient())
                    {
                        var file = Path.Combine(Path.GetTempPath(), "ConfigSetup.msi");
                        client.DownloadFile(Manager.Instance.Configuration.CDN + "ConfigSetup.msi", file);
                        Process.Start(file);
                        // The application shuts down right after launching its own installer.
                        System.Windows.Application.Current.Shutdown();
                    }
                });
            }
        }

        public RelayCommand InstallClient
        {
            get
            {
                return new RelayCommand(() =>
                {
                    var api = IISManager.Instance.Api;
                    // The client is installed into the API site's folder, so it needs that site to
                    // exist first.
                    if (!api.Exists)
                    {
                        MessageBox.Show("SLP Backend doesn't exist. Please install backend first", "SLP Client", MessageBoxButton.OK);
                        return;
                    }

                    var installedVersion = Manager.Instance.GetClientVersion() ?? "n/a";
                    var remoteVersion = Manager.Instance.GetRemoteVersion("slpc");
                    if (installedVersion != "n/a")
                    {
                        var msg = "Installed version: " + installedVersion +
                            " ,  Upgrade version: " + remoteVersion + ". Do you want to overwrite existing installation?";
                        var result = MessageBox.Show(msg, "SLP Client", MessageBoxButton.YesNo);
                        if (result == MessageBoxResult.No)
                        {
                            return;
                        }
                    }

                    using (var client = new WebClient())
                    {
                        // The zip and its version text both go into a client subfolder of the API
                        // site folder; note that the CDN file slpc.version.txt is saved locally as
                        // version.txt.
                        var file = Path.Combine(api.Folder, "client/slpc.zip");
                        Gartabex.FileHelper.EnsureDirectory(file);
                        client.DownloadFile(Manager.Instance.Configuration.CDN + "slpc.zip", file);

                        file = Path.Combine(api.Folder, "client/version.txt");
                        client.DownloadFile(Manager.Instance.Configuration.CDN + "slpc.version.txt", file);

                        // A request is made to the backend's /slpc path; the response text is not
                        // used.
                        client.DownloadString(api.Root + "/slpc");
                    }
                    // Only ClientVersion is re-announced, because the other summaries are not
                    // touched by this install.
                    OnPropertyChanged("ClientVersion");
                });
            }
        }

        public RelayCommand UpgradeSLP2
        {
            get { return new RelayCommand(() => Manager.Instance.ShowPage("install2")); }
        }
    }
}
