/*
 * Process-wide access to the local IIS configuration through one ServerManager, together with the
 * API and admin site descriptions. Lookup, creation, start and stop go through the shared Server.
 * Exists guards the creating methods, which return quietly when the configuration cannot be read.
 * Changing a site name stores it with Manager first, then rebuilds and refreshes the matching info
 * object.
 */
using Microsoft.Web.Administration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SlpConfig
{
    public class IISManager
    {
        #region Static

        /// <summary>
        /// Value is read during static initialization, so the Lazy defers nothing; the instance and
        /// its ServerManager exist once the type is first used.
        /// </summary>
        public static IISManager Instance { get; } = new Lazy<IISManager>(() => new IISManager()).Value;

        #endregion

        #region Constants

        public const int PortApi = 17200;
        public const int PortManager = 17205;

        public const string AuthHeader = "SLP.AH";

        #endregion

        #region Interface

        public ApiInfo Api { get; private set; } = new ApiInfo();

        public AdminInfo Admin { get; private set; } = new AdminInfo();
        /// <summary>
        /// Sites returned by GetSite belong to this ServerManager, so edits made through them
        /// persist only when it commits.
        /// </summary>
        public ServerManager Server { get; private set; } = new ServerManager();

        #endregion

        #region Methods

        /// <summary>
        /// A name equal to the configured one, ignoring case, changes nothing. Otherwise the name
        /// is stored first, then a fresh ApiInfo is built and filled. A null name throws.
        /// </summary>
        public void ResetApi(string name)
        {
            if (name.Equals(Manager.Instance.Configuration.SiteApi, StringComparison.InvariantCultureIgnoreCase))
                return;

            Manager.Instance.Configure(cfg => cfg.SiteApi = name);

            Api = new ApiInfo();
            Api.GetInfo();
        }

        /// <summary>
        /// Same as ResetApi, for the admin site.
        /// </summary>
        public void ResetAdmin(string name)
        {
            if (name.Equals(Manager.Instance.Configuration.SiteManager, StringComparison.InvariantCultureIgnoreCase))
                return;

            Manager.Instance.Configure(cfg => cfg.SiteManager = name);

            Admin = new AdminInfo();
            Admin.GetInfo();
        }

        public bool Exists
        {
            get
            {
                try
                {
                    // Reading Count forces the configuration to load; any exception is reported as
                    // false.
                    _ = Server.Sites.Count;
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        public IEnumerable<string> Sites
        {
            get
            {
                try
                {
                    // Select is deferred, so the catch covers only fetching the collection; names
                    // are read when the caller enumerates.
                    return Server.Sites.Select(x => x.Name);
                }
                catch
                {
                    return new List<string>();
                }
            }
        }

        public Site GetSite(string name)
        {
            try
            {
                // Null when no site matches; SingleOrDefault throws when two names differ only by
                // case, and that also yields null.
                return Server.Sites.SingleOrDefault(x => x.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reuses a pool with the same name, ignoring case; a new pool runs as LocalSystem and is
        /// committed at once. Null when the IIS configuration is unavailable.
        /// </summary>
        public ApplicationPool CreateAppPool(string name = "MELLELOR SLP")
        {
            if (!Exists)
                return null;

            var pool = Server.ApplicationPools.SingleOrDefault(x => x.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase));
            if (pool == null)
            {
                pool = Server.ApplicationPools.Add(name);
                pool.ProcessModel.IdentityType = ProcessModelIdentityType.LocalSystem;
                Server.CommitChanges();
            }
            return pool;
        }
        public void CreateSite(string name, string folder, int port)
        {
            if (!Exists)
                return;

            // Checked before anything is created, so an invalid name leaves no pool or site
            // behind.
            if (name.IndexOfAny(SiteCollection.InvalidSiteNameCharacters()) >= 0)
                throw new InvalidOperationException("Site name is invalid.");

            // The pool is committed here, before the site is added, so it remains even if adding
            // the site fails.
            var pool = CreateAppPool();

            var site = Server.Sites.Add(name, folder, port);
            // Puts the new site's root application in that pool; both changes are saved by the
            // commit below.
            site.Applications.First().ApplicationPoolName = pool.Name;

            Server.CommitChanges();
        }

        public void StartSite(string name)
        {
            // Missing sites and sites already started are left alone.
            var site = GetSite(name);
            if (site != null && site.State != ObjectState.Started)
                site.Start();
        }

        public void StopSite(string name)
        {
            // Missing sites and sites already stopped are left alone.
            var site = GetSite(name);
            if (site != null && site.State != ObjectState.Stopped)
                site.Stop();
        }

        #endregion
    }
}
