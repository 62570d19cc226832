/*
 * Carries database folder, restart URI and auth header between web.config and callers.
 */
namespace SlpConfig
{
    public class SlpApiConfig
    {
        #region Interface

        public string DbFolder { get; set; }
        public string RestartUri { get; set; }
        public string AuthHeader { get; set; }

        #endregion
    }
}
