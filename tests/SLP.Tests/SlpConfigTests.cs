/*
 * Tests the SLP configuration tool end to end. Each test publishes packages into a temporary
 * folder that Manager uses as its CDN through a file URI. It then installs API or manager sites
 * with the same steps as the install view model, and checks version reporting, preserved settings
 * and device discovery. xUnit makes a new instance per test, so each test gets its own root
 * folder, which Dispose deletes. The "Simulator" collection runs these tests one after another
 * against the shared fixture and the Manager and IISManager singletons.
 */
using System;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Gartabex;
using Microsoft.Web.Administration;
using Newtonsoft.Json.Linq;
using SLP.Net;
using SlpConfig;
using SlpConfig.Pages;
using Xunit;

namespace SLP.Tests
{
    [Collection("Simulator")]
    public class SlpConfigTests : IDisposable
    {
        /// <summary>
        /// Minimal Web.config shipped inside the API package. Its RestartUri entry starts empty, so
        /// the upgrade test can tell whether a value written after install survived reinstalling.
        /// </summary>
        private const string WEB_CONFIG = @"<configuration>
  <connectionStrings>
    <add name=""slp"" connectionString=""Data Source=|DataDirectory|\slp.sdf;"" providerName=""System.Data.SqlServerCe.4.0"" />
  </connectionStrings>
  <appSettings>
    <!-- Where the API asks to be restarted. -->
    <clear />
    <add key=""RestartUri"" value="""" />
  </appSettings>
  <applicationSettings>
    <Gartabex.WebApi.Properties.Settings>
      <!-- The header that carries the token. -->
      <setting name=""TokenHeader"" serializeAs=""String"">
        <value>SLP.AH</value>
      </setting>
    </Gartabex.WebApi.Properties.Settings>
  </applicationSettings>
</configuration>";

        private SimulatorFixture _fixture;
        /// <summary>
        /// A fresh Guid per instance keeps each test's CDN, site and database folders apart from
        /// other tests and from leftovers of earlier runs.
        /// </summary>
        private string _root = Path.Combine(Path.GetTempPath(), "slpconfig-" + Guid.NewGuid().ToString("N"));
        private string _cdn;

        public SlpConfigTests(SimulatorFixture fixture)
        {
            _fixture = fixture;
            _cdn = Path.Combine(_root, "cdn");
            Directory.CreateDirectory(_cdn);
            // AbsoluteUri turns the folder path into a file URI, and the appended slash makes it
            // end as a directory.
            Manager.Instance.Configure(cfg => cfg.CDN = new Uri(_cdn).AbsoluteUri + "/");
        }

        public void Dispose()
        {
            // Recursive delete removes the CDN folder and every site or database folder the test
            // placed under the root.
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// Puts {name}.zip, with the files given as path and text pairs, and {name}.version.txt on the CDN.
        /// </summary>
        private void publish(string name, string version, params string[] files)
        {
            File.WriteAllText(Path.Combine(_cdn, name + ".version.txt"), version + Environment.NewLine);
            // ZipArchiveMode.Create refuses an existing file, so a republish, as in the upgrade
            // test, must delete the old zip first.
            File.Delete(Path.Combine(_cdn, name + ".zip"));
            using (var zip = ZipFile.Open(Path.Combine(_cdn, name + ".zip"), ZipArchiveMode.Create))
            {
                // The files array is read as pairs: an even index holds the entry path and the
                // next index holds its text, so its length must be even.
                for (int i = 0; i < files.Length; i += 2)
                    using (var writer = new StreamWriter(zip.CreateEntry(files[i]).Open(), Encoding.UTF8))
                        writer.Write(files[i + 1]);
                // Every package also gets a version.txt with the bare version, whatever files were
                // passed.
                using (var writer = new StreamWriter(zip.CreateEntry("version.txt").Open()))
                    writer.Write(version);
            }
        }

        /// <summary>
        /// The steps of InstallViewModel.Create, from the CDN.
        /// </summary>
        private static void install(SiteInfo site)
        {
            // Whether the site existed is read before any step changes it: only an existing site
            // is stopped, and only a new one is registered in IIS.
            bool exists = site.Exists;
            if (exists)
                IISManager.Instance.StopSite(site.Name);
            site.CreateFolder();
            (site as ApiInfo)?.RenameWebConfig();
            var zip = site.DownloadPackage();
            site.ExtractPackage(zip);
            File.Delete(zip);
            (site as ApiInfo)?.RestoreWebConfig();
            if (!exists)
                IISManager.Instance.CreateSite(site.Name, site.Folder, site.Port);
            site.Configure();
            IISManager.Instance.StartSite(site.Name);
            site.GetInfo();
        }

        private ApiInfo newApi()
        {
            // A unique site name means the API starts out not installed in IIS for each test.
            IISManager.Instance.ResetApi("SLP API " + Guid.NewGuid().ToString("N"));
            var api = IISManager.Instance.Api;
            api.Folder = Path.Combine(_root, "api");
            api.DbFolder = Path.Combine(_root, "db");
            api.AuthHeader = "X-Test";
            return api;
        }

        [Fact]
        public void InstallsTheApiSiteFromTheCdn()
        {
            publish("slp-api", "1.0.0.0", "Web.config", WEB_CONFIG);
            var api = newApi();
            Assert.False(api.Exists);
            Assert.Equal(IISManager.PortApi, api.Port);
            // Before installing, the home page reports the CDN version as available.
            Assert.Equal("not installed - available 1.0.0.0", new HomeViewModel().ApiVersion);

            install(api);

            Assert.Equal(ObjectState.Started, IISManager.Instance.GetSite(api.Name).State);
            Assert.True(api.Exists);
            Assert.Equal(Path.Combine(_root, "db"), api.DbFolder);
            Assert.Equal("X-Test", api.AuthHeader);
            Assert.Equal("1.0.0.0", api.Version);
            Assert.Equal("up to date", new HomeViewModel().ApiVersion);
        }

        [Fact]
        public void UpgradeKeepsTheSitesWebConfig()
        {
            publish("slp-api", "1.0.0.0", "Web.config", WEB_CONFIG);
            var api = newApi();
            install(api);
            var site = IISManager.Instance.GetSite(api.Name);
            site.ConfigureSlpApi(new SlpApiConfig { RestartUri = "http://kept/" });

            publish("slp-api", "2.0.0.0", "Web.config", WEB_CONFIG);
            install(api);

            Assert.Equal("2.0.0.0", api.Version);
            Assert.Equal("http://kept/", site.SlpApiConfiguration().RestartUri);
            Assert.Equal("X-Test", api.AuthHeader);
            Assert.False(File.Exists(Path.Combine(api.Folder, "Web.config.kept")));
        }

        [Fact]
        public void ManagerSiteKeepsApiRootAndAuthInItsJson()
        {
            // The packaged JSON has empty apiRoot and auth, so reading back the values set below
            // shows that install wrote them, while title shows that the rest of the file was kept.
            publish("slp-manager", "3.0.0.0", "cfg/app.config.json", "{ \"apiRoot\": \"\", \"auth\": \"\", \"title\": \"SLP\" }");
            IISManager.Instance.ResetAdmin("SLP Manager " + Guid.NewGuid().ToString("N"));
            var admin = IISManager.Instance.Admin;
            Assert.Equal(IISManager.PortManager, admin.Port);
            Assert.Equal(IISManager.AuthHeader, admin.AuthHeader);
            admin.Folder = Path.Combine(_root, "manager");
            admin.ApiRoot = "http://slp:17200/api";
            admin.AuthHeader = "X-Manager";

            install(admin);

            Assert.Equal("http://slp:17200/api", admin.ApiRoot);
            Assert.Equal("X-Manager", admin.AuthHeader);
            var json = JObject.Parse(File.ReadAllText(Path.Combine(admin.Folder, "cfg/app.config.json")));
            Assert.Equal("SLP", (string)json["title"]);
        }

        [Fact]
        public void SitesWithoutTheirFilesAndInvalidNames()
        {
            string folder = Path.Combine(_root, "bare");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "web.config"), "<configuration><appSettings /></configuration>");
            string name = "Bare " + Guid.NewGuid().ToString("N");
            IISManager.Instance.CreateSite(name, folder, 17299);
            var site = IISManager.Instance.GetSite(name);

            Assert.Null(site.SlpApiConfiguration());
            Assert.Equal("0.0.0.0", site.SlpVersion());
            Assert.Null(site.SlpApiRoot());
            Assert.Null(Manager.Instance.GetRemoteVersion("slp-missing"));
            // A name containing a slash is rejected, and no site is left behind under it.
            Assert.Throws<InvalidOperationException>(() => IISManager.Instance.CreateSite("SLP/API", folder, 17298));
            Assert.Null(IISManager.Instance.GetSite("SLP/API"));
        }

        [Fact]
        public void DiscoveryListsTheSimulatorAndSetsItsApiRoot()
        {
            // Setting ApiRoot on the view model saves it into the tool's exe config, which the
            // next lines read back.
            new ClientsViewModel { ApiRoot = _fixture.ApiRoot, AuthHeader = "SLP.AH" };
            var saved = ConfigurationManager.OpenExeConfiguration(typeof(Manager).Assembly.Location).AppSettings.Settings;
            Assert.Equal(_fixture.ApiRoot, saved["ApiRoot"].Value);

            // Limiting discovery to loopback and clearing the list means only the simulator can
            // appear, which is why exactly one device is expected.
            Manager.Instance.DiscoveryAddress = "127.0.0.1";
            Manager.Instance.Devices.Clear();
            Manager.Instance.Discovery(true);
            try
            {
                var simulator = Tuple.Create("127.0.0.1", ClientDevice.Instance.Serial, ClientDevice.MODEL);
                SimulatorFixture.WaitFor(() => Manager.Instance.Devices.Contains(simulator));
            }
            finally
            {
                // Discovery is switched off even when the wait fails, so it does not keep running
                // into later tests.
                Manager.Instance.Discovery(false);
            }
            Assert.Single(Manager.Instance.Devices);
            // Finding the simulator also set its API root in the app config.
            Assert.Equal(_fixture.ApiRoot, AppConfig.Instance.ApiRoot);
        }
    }
}
