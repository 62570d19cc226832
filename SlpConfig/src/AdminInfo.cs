/*
 * Handles the Manager site's settings. GetInfo reads the API root and auth header from the site
 * found by the configured Manager site name and port, and takes IISManager's auth header when
 * Exists is false. Configure writes both back to the site, and DownloadPackage fetches
 * slp-manager.zip.
 */
namespace SlpConfig
{
    /// <summary>
    /// The Manager site: its API root and auth live in cfg/app.config.json.
    /// </summary>
    public class AdminInfo : SiteInfo
    {
        #region Interface

        public string ApiRoot { get; set; }

        #endregion

        #region Methods

        public override void GetInfo()
        {
            var site = readSite(Manager.Instance.Configuration.SiteManager, IISManager.PortManager);
            ApiRoot = site.SlpApiRoot();
            AuthHeader = Exists ? site.SlpAuth() : IISManager.AuthHeader;
        }

        public override string DownloadPackage()
        {
            return download("slp-manager.zip");
        }

        public override void Configure()
        {
            var site = writeSite();
            site.SetSlpApiRoot(ApiRoot);
            site.SetSlpAuth(AuthHeader);
        }

        #endregion
    }
}
