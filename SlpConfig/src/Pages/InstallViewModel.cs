/*
 * Drives the install page for one IIS web application, chosen by assigning Site: the admin site
 * (Web) or any other site (Api). Most properties pass straight through to the SiteInfo, and
 * DbFolder and ApiRoot apply only when Site is an ApiInfo or an AdminInfo respectively. Create
 * runs on a worker task that checks inputs and asks for confirmation, stops an existing site,
 * prepares folders, and extracts a local or downloaded package. It then creates the IIS site if
 * needed and configures and starts it, writing progress into Info. A faulted run restores
 * web.config and restarts the site. CDN and Local are kept as opposites.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Security.AccessControl;

namespace SlpConfig.Pages
{
    public class InstallViewModel : ViewModelBase
    {
        /// <summary>
        /// Path of a user-chosen local package zip; it is cleared whenever Site changes.
        /// </summary>
        private string _zipfile;
        private string _info;
        private bool _cdn;
        /// <summary>
        /// Local starts true and CDN false, but assigning Site switches the source to CDN.
        /// </summary>
        private bool _local = true;

        private SiteInfo _site;
        /// <summary>
        /// Site must be assigned before any pass-through property below is read.
        /// </summary>
        public SiteInfo Site {
            get { return _site; }
            set {
                _site = value;
                _site.GetInfo();
                if (Web && string.IsNullOrEmpty(ApiRoot))
                    ApiRoot = IISManager.Instance.Api.Uri + "/api";

                Package = null;
                // Setting CDN to true also sets Local to false through the coupled setters.
                CDN = true;
                Info = "";
                OnPropertyChangedExplicit();
            }
        }


        public string Name
        {
            get { return Site.Name; }
        }
        public bool Exists
        {
            get { return Site.Exists; }
        }
        public bool Editable
        {
            // Folder and port fields are editable only for a new install, not an upgrade.
            get { return !Exists; }
        }
        public string InstallText
        {
            get { return Exists ? "Upgrade" : "Install"; }
        }



        public bool Web
        {
            // This is a reference comparison with IISManager's admin instance; every other
            // SiteInfo counts as Api.
            get { return Site == IISManager.Instance.Admin; }
        }
        public bool Api
        {
            get { return !Web; }
        }

        public string Root
        {
            get { return Site.Root; }
        }
        public string Folder
        {
            get { return Site.Folder; }
            set
            {
                if (Site.Folder != value)
                {
                    Site.Folder = value;
                    OnPropertyChanged("Folder");
                }
            }
        }
        public int Port
        {
            get { return Site.Port; }
            set
            {
                if (Site.Port != value)
                {
                    Site.Port = value;
                    OnPropertyChanged("Port");
                    // Root is announced too, because it is derived from the port.
                    OnPropertyChanged("Root");
                }
            }
        }
        public string DbFolder
        {
            // The getter returns null for non-API sites, and the setter ignores values in that
            // case.
            get { return (Site as ApiInfo)?.DbFolder; }
            set
            {
                if (Site is ApiInfo && (Site as ApiInfo).DbFolder != value)
                {
                    (Site as ApiInfo).DbFolder = value;
                    OnPropertyChanged("DbFolder");
                }
            }
        }
        public string ApiRoot
        {
            // The getter returns null for non-admin sites, and the setter ignores values in that
            // case.
            get { return (Site as AdminInfo)?.ApiRoot; }
            set
            {
                if (Site is AdminInfo && (Site as AdminInfo).ApiRoot != value)
                {
                    (Site as AdminInfo).ApiRoot = value;
                    OnPropertyChanged("ApiRoot");
                }
            }
        }
        public string AuthHeader
        {
            get { return Site.AuthHeader; }
            set
            {
                if (Site.AuthHeader != value)
                {
                    Site.AuthHeader = value;
                    OnPropertyChanged("AuthHeader");
                }
            }
        }

        public string Package
        {
            get { return _zipfile; }
            set
            {
                if (_zipfile != value)
                {
                    _zipfile = value;
                    OnPropertyChanged("Package");
                }
            }
        }
        public string Info
        {
            get { return _info; }
            set
            {
                if (_info != value)
                {
                    _info = value;
                    OnPropertyChanged("Info");
                }
            }
        }
        public bool CDN
        {
            get { return _cdn; }
            set
            {
                if (_cdn != value)
                {
                    _cdn = value;
                    OnPropertyChanged("CDN");
                    // The CDN and Local setters call each other, and the recursion ends because
                    // the equality check fails on the return trip. For example, CDN=true sets
                    // Local=false, and the Local setter then tries CDN=true, which is already set.
                    Local = !_cdn;
                }
            }
        }
        public bool Local
        {
            get { return _local; }
            set
            {
                if (_local != value)
                {
                    _local = value;
                    OnPropertyChanged("Local");
                    CDN = !_local;
                }
            }
        }



        public RelayCommand Close {
            get { return new RelayCommand(() => Manager.Instance.ShowPage("home")); }
        }

        public RelayCommand PickFolder
        {
            get
            {
                return new RelayCommand(() => {
                    using (var dialog = new CommonOpenFileDialog())
                    {
                        dialog.IsFolderPicker = true;
                        var result = dialog.ShowDialog();
                        if (result == CommonFileDialogResult.Ok)
                        {
                            Folder = dialog.FileName;
                        }
                    }
                }, () => !Exists);
            }
        }

        public RelayCommand PickDbFolder
        {
            get
            {
                return new RelayCommand(() => {
                    using (var dialog = new CommonOpenFileDialog())
                    {
                        dialog.IsFolderPicker = true;
                        var result = dialog.ShowDialog();
                        if (result == CommonFileDialogResult.Ok)
                        {
                            DbFolder = dialog.FileName;
                        }
                    }
                }, () => !Exists);
            }
        }

        public RelayCommand PickZip
        {
            get
            {
                return new RelayCommand(() =>
                {
                    using (var dialog = new CommonOpenFileDialog())
                    {
                        dialog.IsFolderPicker = false;
                        dialog.Filters.Add(new CommonFileDialogFilter("Packages", "*.zip"));
                        dialog.Filters.Add(new CommonFileDialogFilter("All files", "*.*"));
                        var result = dialog.ShowDialog();
                        if (result == CommonFileDialogResult.Ok)
                        {
                            Package = dialog.FileName;
                        }
                    }
                }, () => Local);
            }
        }

        public RelayCommand Test
        {
            // Opens the site's Root address through the shell.
            get { return new RelayCommand(() => Process.Start(Root)); }
        }

        public RelayCommand Create
        {
            get {
                return new RelayCommand(() =>
                {
                    // The whole install runs on a thread-pool task, so the message boxes and Info
                    // updates below happen off the calling thread.
                    Task.Run(() =>
                    {
                        Info = "";

                        if (Web)
                        {
                            // For the admin site, a missing local API site is only a warning, and
                            // the user may continue anyway.
                            var api = IISManager.Instance.GetSite(Manager.Instance.Configuration.SiteApi);
                            if (api == null)
                            {
                                var result = MessageBox.Show("SLP Backend is not installed on local machine. Do you want to continue installation?",
                                                             Site.Name, MessageBoxButton.YesNo);
                                if (result == MessageBoxResult.No)
                                {
                                    return;
                                }
                            }
                        }

                        // An existing site needs an overwrite confirmation, while a new site needs
                        // an install folder and, for the API, a database folder. A local source
                        // needs a package in both cases.
                        if (Site.Exists)
                        {
                            var remoteVersion = Manager.Instance.GetRemoteVersion(Web ? "slp-manager" : "slp-api");
                            var result = MessageBox.Show("Site already exists. Installed version: " + Site.Version +
                                " ,  Upgrade version: " + remoteVersion + ". Do you want to overwrite existing installation?",
                                 Site.Name, MessageBoxButton.YesNo);
                            if (result == MessageBoxResult.No)
                            {
                                return;
                            }
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(Folder))
                            {
                                MessageBox.Show("Please select installation folder.", Site.Name);
                                return;
                            }

                            if (Api && string.IsNullOrEmpty(DbFolder))
                            {
                                MessageBox.Show("Please select database folder.", Site.Name);
                                return;
                            }
                        }

                        if (Local && string.IsNullOrEmpty(Package))
                        {
                            MessageBox.Show("Please select application package.", Site.Name);
                            return;
                        }

                        if (Site.Exists)
                        {
                            // The running site is stopped before its files are replaced.
                            IISManager.Instance.StopSite(Name);
                        }

                        if (Api && !string.IsNullOrEmpty(DbFolder))
                        {
                            // A false newline leaves the line open, so the following "OK" lands on
                            // the same line of Info.
                            info("Preparing database folder...", false);
                            var dbfolder = new DirectoryInfo(DbFolder);
                            if (!dbfolder.Exists)
                            {
                                dbfolder.Create();
                            }
                            info("OK");
                        }

                        info("Preparing application folder...", false);
                        Site.CreateFolder();
                        // RenameWebConfig here is paired with RestoreWebConfig after extraction,
                        // and the fault handler calls RestoreWebConfig too, so the pair is
                        // completed on failure as well.
                        if (Api) (Site as ApiInfo).RenameWebConfig();
                        info("OK");

                        if (Local)
                        {
                            info("Extracting application package...", false);
                            Site.ExtractPackage(Package);
                            info("OK");
                        }
                        else
                        {
                            info("Downloading application package...", false);
                            var zipFile = Site.DownloadPackage();
                            info("OK");

                            info("Extracting application package...", false);
                            Site.ExtractPackage(zipFile);
                            // Only the downloaded zip is deleted after extraction; a local package
                            // is left where it is.
                            File.Delete(zipFile);
                            info("OK");
                        }

                        if (Api) (Site as ApiInfo).RestoreWebConfig();

                        // A new IIS site, bound to Name, Folder and Port, is created only when
                        // Site did not report an existing site.
                        if (!Site.Exists)
                        {
                            info("Creating website...", false);
                            IISManager.Instance.CreateSite(Name, Folder, Port);
                            info("OK");
                        }

                        info("Configuring...", false);
                        Site.Configure();
                        info("OK");

                        info("Installation complete.", false);
                        IISManager.Instance.StartSite(Name);
                        // The site info is re-read before the properties are announced, so Exists,
                        // InstallText and the version reflect the finished install.
                        Site.GetInfo();
                        OnPropertyChangedExplicit();
                    }).ContinueWith(t =>
                    {
                        info("failed: " + t.Exception.GetBaseException().Message);
                        if (Api) (Site as ApiInfo).RestoreWebConfig();
                        // The site is restarted only if it reports that it exists, matching the
                        // stop done earlier.
                        if (Site.Exists) IISManager.Instance.StartSite(Name);
                    }, TaskContinuationOptions.OnlyOnFaulted);
                });
            }
        }

        public RelayCommand Configure
        {
            get {
                return new RelayCommand(() =>
                {
                    Task.Run(() =>
                    {
                        Info = "";

                        // Reconfiguring stops the site, applies Site.Configure and starts the site
                        // again; the command is enabled only for an existing site.
                        IISManager.Instance.StopSite(Name);
                        info("Configuring...", false);
                        Site.Configure();
                        info("OK");
                        IISManager.Instance.StartSite(Name);
                        Site.GetInfo();
                        OnPropertyChangedExplicit();
                    }).ContinueWith(t =>
                    {
                        info("failed: " + t.Exception.GetBaseException().Message);
                        // On failure the site is still restarted, so it is not left stopped.
                        IISManager.Instance.StartSite(Name);
                    }, TaskContinuationOptions.OnlyOnFaulted);
                }, () => Exists);
            }
        }



        /// <summary>
        /// Appends a message to Info and ends the line unless newline is false. For example,
        /// info("Configuring...", false) followed by info("OK") yields "Configuring...OK" and then
        /// a line break.
        /// </summary>
        private void info(string msg, bool newline = true)
        {
            Info = Info + msg + (newline ? Environment.NewLine : null);
        }
    }
}
