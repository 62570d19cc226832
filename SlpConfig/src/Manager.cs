/*
 * Holds the configuration tool's central state in a singleton. It loads slpconfig.json from beside
 * the program and the ApiRoot, AuthHeader and DiscoveryAddress settings from the exe's app
 * settings, and can save each of them back. It routes page changes to App.ShowPage and runs UDP
 * discovery of devices on port 9111, filling Devices. It also reads version strings from the CDN,
 * the Windows uninstall registry and the API site's client folder.
 */
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Gartabex;

namespace SlpConfig
{
    /// <summary>
    /// The tool's settings, its pages and the discovery of SLP devices.
    /// </summary>
    public class Manager
    {
        #region Static

        /// <summary>
        /// Lazy's Value is read inside the initializer, so the single instance is created when the
        /// type is initialized, not on first use of Instance.
        /// </summary>
        public static Manager Instance { get; } = new Lazy<Manager>(() => new Manager()).Value;

        #endregion

        #region Constants

        private const string CFG_FILE = "slpconfig.json";
        private const int SLP_PORT = 9111;

        #endregion

        private System.Configuration.Configuration _appConfig;
        private UdpClient _discovery;

        /// <summary>
        /// A missing slpconfig.json gives default settings. Missing app settings give null, except
        /// DiscoveryAddress, which falls back to 255.255.255.255.
        /// </summary>
        private Manager()
        {
            Configuration = JsonConfigurationManager.Read(cfgFile, new SlpConfiguration());
            _appConfig = ConfigurationManager.OpenExeConfiguration(typeof(Manager).Assembly.Location);
            ApiRoot = _appConfig.AppSettings.Settings["ApiRoot"]?.Value;
            AuthHeader = _appConfig.AppSettings.Settings["AuthHeader"]?.Value;
            DiscoveryAddress = _appConfig.AppSettings.Settings["DiscoveryAddress"]?.Value ?? IPAddress.Broadcast.ToString();
        }

        private static string cfgFile
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CFG_FILE); }
        }

        #region Interface

        /// <summary>
        /// The defaults name the two IIS sites "SLP API" and "SLP Manager". CDN has no default;
        /// while it is null, GetRemoteVersion's URL is just name.version.txt.
        /// </summary>
        public class SlpConfiguration
        {
            public string CDN { get; set; }
            public string SiteApi { get; set; } = "SLP API";
            public string SiteManager { get; set; } = "SLP Manager";
        }

        public SlpConfiguration Configuration { get; private set; }

        public string ApiRoot { get; set; }

        public string AuthHeader { get; set; }

        /// <summary>
        /// Where Discovery sends: the broadcast address unless the DiscoveryAddress app setting names another.
        /// </summary>
        public string DiscoveryAddress { get; set; }

        /// <summary>
        /// The devices that answered discovery: IP, serial and model.
        /// </summary>
        public ObservableCollection<Tuple<string, string, string>> Devices { get; } = new ObservableCollection<Tuple<string, string, string>>();

        public ObservableCollection<Tuple<string, string, string>> SLP2Devices { get; } = new ObservableCollection<Tuple<string, string, string>>();

        #endregion

        #region Methods

        /// <summary>
        /// The callback edits the live Configuration object, then the whole object is written to
        /// slpconfig.json, creating its folder if needed.
        /// </summary>
        public void Configure(Action<SlpConfiguration> configure)
        {
            configure(Configuration);
            JsonConfigurationManager.Write(Configuration, cfgFile);
        }

        /// <summary>
        /// Adds the key when it is absent and overwrites it otherwise, then saves only modified
        /// settings to the exe's .config file. The ApiRoot, AuthHeader and DiscoveryAddress
        /// properties are not refreshed by this.
        /// </summary>
        public void SetAppSetting(string key, string value)
        {
            var settings = _appConfig.AppSettings.Settings;
            if (settings[key] == null)
                settings.Add(key, value);
            else
                settings[key].Value = value;
            _appConfig.Save(ConfigurationSaveMode.Modified);
        }

        public void ShowPage(string name, Action<object> init = null)
        {
            App.ShowPage(name, init);
        }

        /// <summary>
        /// Until stopped, sends "SlpRoot|ApiRoot|AuthHeader" to the devices' port every two seconds
        /// and adds each device that answers "serial|model" once, on the UI thread where there is one.
        /// </summary>
        public void Discovery(bool start)
        {
            // Any running discovery is closed first. Calling with true therefore restarts
            // discovery with the current ApiRoot, AuthHeader and DiscoveryAddress, and calling
            // with false just stops it.
            _discovery?.Close();
            _discovery = null;
            if (!start)
                return;

            // Port 0 lets the system pick the local port; broadcast must be enabled to send to
            // 255.255.255.255.
            var client = _discovery = new UdpClient(0) { EnableBroadcast = true };
            // The two-second receive timeout ends each listening round, which sets the resend
            // interval.
            client.Client.ReceiveTimeout = 2000;
            // Captured on the calling thread, which is the UI thread when called from WPF, so
            // Devices is changed there.
            var context = SynchronizationContext.Current;
            var message = Encoding.UTF8.GetBytes($"SlpRoot|{ApiRoot}|{AuthHeader}");
            // IPAddress.Parse throws here, on the caller's thread, when DiscoveryAddress is not an
            // address.
            var target = new IPEndPoint(IPAddress.Parse(DiscoveryAddress), SLP_PORT);
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        client.Send(message, message.Length, target);
                        try
                        {
                            while (true)
                            {
                                IPEndPoint from = null;
                                var answer = Encoding.UTF8.GetString(client.Receive(ref from)).Split('|');
                                // Answers that do not split into exactly two parts, such as one
                                // containing an extra |, are ignored.
                                if (answer.Length != 2)
                                    continue;
                                // Tuples compare by their items, so a device answering every round
                                // is added once. A changed serial or model from the same IP adds a
                                // second entry.
                                var device = Tuple.Create(from.Address.ToString(), answer[0], answer[1]);
                                SendOrPostCallback add = x =>
                                {
                                    if (!Devices.Contains(device))
                                        Devices.Add(device);
                                };
                                // Without a synchronization context, as in a console, Devices is
                                // changed on this worker thread.
                                if (context != null)
                                    context.Post(add, null);
                                else
                                    add(null);
                            }
                        }
                        catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut)
                        {
                        }
                    }
                }
                catch
                {
                    // closed by Discovery(false)
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The text of {CDN}{name}.version.txt; null when it can't be read.
        /// </summary>
        public string GetRemoteVersion(string name)
        {
            try
            {
                using (var client = new WebClient())
                {
                    // Trailing whitespace and newlines are trimmed; any error, whether a network
                    // fault or a bad URL, gives null.
                    return client.DownloadString(Configuration.CDN + name + ".version.txt").Trim();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The version Windows lists for the installed program of that display name; null when absent.
        /// </summary>
        public string GetLocalVersion(string name)
        {
            // Both the 64-bit and 32-bit views of the uninstall key are searched, 64-bit first,
            // because 32-bit installers register under the separate 32-bit view.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    // A missing uninstall key gives no names to search.
                    foreach (var subkey in uninstall?.GetSubKeyNames() ?? new string[0])
                    {
                        using (var program = uninstall.OpenSubKey(subkey))
                        {
                            // The display name must match exactly, case included.
                            if (name.Equals(program?.GetValue("DisplayName") as string))
                                return program.GetValue("DisplayVersion") as string;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The version of the client package that InstallClient put in the API's folder; null when none.
        /// </summary>
        public string GetClientVersion()
        {
            try
            {
                // Any failure, such as a client/version.txt that does not exist yet, gives null.
                return File.ReadAllText(Path.Combine(IISManager.Instance.Api.Folder, "client/version.txt")).Trim();
            }
            catch
            {
                return null;
            }
        }

        #endregion
    }
}
