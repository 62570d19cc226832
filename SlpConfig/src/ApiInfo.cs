using System.IO;

namespace SlpConfig
{
    /// <summary>
    /// The API site: its database folder and auth header live in its web.config.
    /// </summary>
    public class ApiInfo : SiteInfo
    {
        #region Interface

        public string DbFolder { get; set; }

        #endregion

        #region Methods

        public override void GetInfo()
        {
            var site = readSite(Manager.Instance.Configuration.SiteApi, IISManager.PortApi);
            var cfg = site.SlpApiConfiguration();
            DbFolder = cfg?.DbFolder;
            AuthHeader = Exists ? cfg?.AuthHeader : IISManager.AuthHeader;
        }

        public override string DownloadPackage()
        {
            return download("slp-api.zip");
        }

        public override void Configure()
        {
            writeSite().ConfigureSlpApi(new SlpApiConfig { DbFolder = DbFolder, AuthHeader = AuthHeader });
        }

        private string webConfig
        {
            get { return Path.Combine(Folder, "Web.config"); }
        }

        private string keptWebConfig
        {
            get { return Path.Combine(Folder, "Web.config.kept"); }
        }

        /// <summary>
        /// Empties the folder but keeps an existing Web.config.
        /// </summary>
        public override void CreateFolder()
        {
            var kept = File.Exists(webConfig) ? File.ReadAllBytes(webConfig) : null;
            base.CreateFolder();
            if (kept != null)
                File.WriteAllBytes(webConfig, kept);
        }

        /// <summary>
        /// Moves an existing Web.config aside, so that the package's own can be extracted.
        /// </summary>
        public void RenameWebConfig()
        {
            if (File.Exists(webConfig))
                File.Move(webConfig, keptWebConfig);
        }

        /// <summary>
        /// Puts the Web.config that RenameWebConfig kept back in place of the package's.
        /// </summary>
        public void RestoreWebConfig()
        {
            if (!File.Exists(keptWebConfig))
                return;
            File.Delete(webConfig);
            File.Move(keptWebConfig, webConfig);
        }

        #endregion
    }
}
