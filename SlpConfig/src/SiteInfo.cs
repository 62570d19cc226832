using Microsoft.Web.Administration;
using System;
using System.IO;
using System.IO.Compression;
using System.Net;

namespace SlpConfig
{
    /// <summary>
    /// Shared state of a managed site; subclasses fill it through GetInfo.
    /// </summary>
    public abstract class SiteInfo
    {
        #region Interface

        public string Name { get; protected set;}
        public string Root { get; protected set;}
        public int Port { get; set; }
        public string Folder { get; set; }
        public string Version { get; protected set; }
        public bool Exists { get; protected set; }

        public string AuthHeader { get; set; }

        /// <summary>
        /// Always plain http on the machine name, regardless of the site's real binding.
        /// </summary>
        public string Uri { get { return string.Format("http://{0}:{1}", Environment.MachineName, Port); } }

        #endregion

        #region Methods

        public abstract void GetInfo();

        public abstract string DownloadPackage();

        public abstract void Configure();

        /// <summary>
        /// Leaves an existing folder present but empty, so a later extract does not meet old files.
        /// </summary>
        public virtual void CreateFolder()
        {
            var di = new DirectoryInfo(Folder);
            if (di.Exists)
            {
                // empty same name directory
                foreach (var directoryInfo in di.GetDirectories())
                    directoryInfo.Delete(true);
                foreach (var fileInfo in di.GetFiles())
                    fileInfo.Delete();
            }
            else
            {
                di.Create();
            }
        }
        public void ExtractPackage(string path)
        {
            // Throws if an extracted file already exists, which is why CreateFolder empties the
            // folder first.
            ZipFile.ExtractToDirectory(path, Folder);
        }

        /// <summary>
        /// Fills the shared state from the named IIS site; without one, only the name and the
        /// default port.
        /// </summary>
        protected Site readSite(string name, int defaultPort)
        {
            Name = name;
            var site = IISManager.Instance.GetSite(name);
            Exists = site != null;
            Folder = site.PhysicalPath();
            Port = Exists ? site.Port() : defaultPort;
            Root = Exists ? site.Root() : Uri;
            Version = site.SlpVersion();
            return site;
        }

        /// <summary>
        /// Writes the folder and port back to the site and commits them.
        /// </summary>
        protected Site writeSite()
        {
            var site = IISManager.Instance.GetSite(Name);
            site.SetPhysicalPath(Folder);
            site.BindToPort(Port);
            IISManager.Instance.Server.CommitChanges();
            return site;
        }

        /// <summary>
        /// Downloads the CDN's package to a temporary file and returns its path.
        /// </summary>
        protected string download(string package)
        {
            var file = Path.GetTempFileName();
            using (var client = new WebClient())
            {
                client.DownloadFile(Manager.Instance.Configuration.CDN + package, file);
            }
            return file;
        }

        #endregion
    }
}
