/*
 * Extension methods on IIS Site objects that find a site's physical folder and first binding, then
 * read or edit files in that folder. The folder comes from the first virtual directory of the
 * first application. Every file helper builds its path from that folder, so a site without one
 * gets the helper's null or no-op result. Web.config values travel in an SlpApiConfig, while
 * apiRoot and auth live in cfg/app.config.json. Readers swallow failures and return null or a
 * default; writers swallow failures and leave the file unsaved.
 */
using Microsoft.Web.Administration;
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Gartabex;

namespace SlpConfig
{
    internal static class Extensions
    {
        #region Static

        /// <summary>
        /// Returns null for a null site or one with no applications; if an application exists,
        /// First throws when it has no virtual directory.
        /// </summary>
        public static string PhysicalPath(this Site site)
        {
            if (site == null)
                return null;

            var app = site.Applications.FirstOrDefault();
            if (app == null)
                return null;

            return app.VirtualDirectories.First().PhysicalPath;
        }

        /// <summary>
        /// Requires a non-null site whose first application has a virtual directory; the new path
        /// is persisted only when the owning ServerManager commits.
        /// </summary>
        public static void SetPhysicalPath(this Site site, string path)
        {
            site.Applications.First().VirtualDirectories.First().PhysicalPath = path;
        }

        public static int Port(this Site site)
        {
            // Port of the first binding, or 0 for a null site or one without bindings.
            return site?.Bindings.FirstOrDefault()?.EndPoint.Port ?? 0;
        }

        public static string Root(this Site site)
        {
            var binding = site?.Bindings.FirstOrDefault();
            var protocol = binding?.Protocol ?? "http";
            var host = !string.IsNullOrWhiteSpace(binding?.Host) ? binding?.Host : Environment.MachineName;
            // These default ports apply only when there is no binding; with a binding, its own
            // port is always used.
            var port = binding?.EndPoint.Port ?? (protocol == "http" ? 80 : 443);

            // && binds tighter than ||, so this reads as (http and 80) or (https and 443); any
            // other protocol always keeps its port.
            var prt = protocol == "http" && port == 80 || protocol == "https" && port == 443 ? null : string.Format(":{0}", port);

            return string.Concat(protocol, "://", host, prt);
        }

        public static void BindToPort(this Site site, int port)
        {
            // Uses the IIS address:port:host form, where * means all addresses and the empty host
            // matches any host name, so an existing address or host header on the first binding is
            // replaced.
            site.Bindings.First().BindingInformation = string.Format("*:{0}:", port);
        }

        /// <summary>
        /// Returns null for no site or when any step fails, including a missing settings section;
        /// entries without a name or key, such as comments, are skipped. Partial results are never
        /// returned.
        /// </summary>
        public static SlpApiConfig SlpApiConfiguration(this Site site)
        {
            if (site != null)
                try
                {
                    var cfg = new SlpApiConfig();

                    var xml = new XmlDocument();
                    xml.Load(Path.Combine(site.PhysicalPath(), "web.config"));

                    var node = xml.SelectSingleNode("//configuration/connectionStrings/add");
                    if (node != null)
                    {
                        // Only a SQL Server Compact 4.0 provider yields a folder; other providers
                        // leave DbFolder null.
                        if (node.Attributes["providerName"]?.Value.Equals("System.Data.SqlServerCe.4.0", StringComparison.InvariantCultureIgnoreCase) == true)
                        {
                            // Substring(12) drops the 12-character Data Source= prefix of the
                            // first segment, so Data Source=C:\Slp\slp.sdf;Persist... gives
                            // C:\Slp\slp.sdf.
                            var datasource = node.Attributes["connectionString"].Value.Split(';').First().Substring(12);
                            // Cuts just before the separator ahead of slp.sdf, so C:\Slp\slp.sdf
                            // gives C:\Slp; without slp.sdf, IndexOf returns -1, Substring throws
                            // and the whole result is null.
                            cfg.DbFolder = datasource.Substring(0, datasource.IndexOf("slp.sdf", StringComparison.InvariantCultureIgnoreCase) - 1);
                        }
                    }

                    node = xml.SelectSingleNode("//configuration/applicationSettings/Gartabex.WebApi.Properties.Settings");
                    foreach (XmlNode child in node.ChildNodes)
                    {
                        // The setting keeps its value as the text of its first child element; only
                        // the first TokenHeader entry is read.
                        if (child.Attributes?["name"]?.Value == "TokenHeader")
                        {
                            cfg.AuthHeader = child.FirstChild.InnerText;
                            break;
                        }
                    }

                    node = xml.SelectSingleNode("//configuration/appSettings");
                    foreach (XmlNode child in node.ChildNodes)
                    {
                        if (child.Attributes?["key"]?.Value == "RestartUri")
                        {
                            // A RestartUri entry without a value attribute throws, which nulls the
                            // whole result.
                            cfg.RestartUri = child.Attributes["value"].Value;
                            break;
                        }
                    }

                    // Fields whose entries were not found stay null.
                    return cfg;
                }
                catch
                {
                }

            return null;
        }

        /// <summary>
        /// Writes only the non-empty fields of config into web.config and leaves the other entries
        /// as they are; a null site or an all-empty config does nothing. All edits happen in memory
        /// and are saved at the end, so any exception discards every change without notice.
        /// </summary>
        public static void ConfigureSlpApi(this Site site, SlpApiConfig config)
        {
            if (site != null)
                if (!string.IsNullOrEmpty(config.AuthHeader) || !string.IsNullOrEmpty(config.RestartUri) || !string.IsNullOrEmpty(config.DbFolder))
                    try
                    {
                        var xml = new XmlDocument();
                        var path = Path.Combine(site.PhysicalPath(), "Web.config");
                        xml.Load(path);

                        XmlNode node = null;

                        node = xml.SelectSingleNode("//configuration/connectionStrings/add");
                        if (!string.IsNullOrEmpty(config.DbFolder))
                        {
                            // Replaces the whole connection string of the first add entry. The
                            // data source is built so SlpApiConfiguration reads it back as the
                            // same folder, so DbFolder C:\Slp becomes Data Source=C:\Slp\slp.sdf.
                            node.Attributes["connectionString"].Value =
                                "Data Source=" + System.IO.Path.Combine(config.DbFolder, "slp.sdf") + ";Persist Security Info=False;Max Database Size=3960;";
                        }

                        if (!string.IsNullOrEmpty(config.AuthHeader))
                        {
                            node = xml.SelectSingleNode("//configuration/applicationSettings/Gartabex.WebApi.Properties.Settings");
                            // A missing TokenHeader entry is not created, so the value is silently
                            // not written.
                            foreach (XmlNode child in node.ChildNodes)
                            {
                                if (child.Attributes?["name"]?.Value == "TokenHeader")
                                {
                                    child.FirstChild.InnerText = config.AuthHeader;
                                    break;
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(config.RestartUri))
                        {
                            node = xml.SelectSingleNode("//configuration/appSettings");
                            // A missing RestartUri entry is not created either.
                            foreach (XmlNode child in node.ChildNodes)
                            {
                                if (child.Attributes?["key"]?.Value == "RestartUri")
                                {
                                    child.Attributes["value"].Value = config.RestartUri;
                                    break;
                                }
                            }
                        }

                        xml.Save(path);
                    }
                    catch
                    {
                    }
        }

        public static string SlpVersion(this Site site)
        {
            if (site != null)
                try
                {
                    var path = Path.Combine(site.PhysicalPath(), "version.txt");

                    try
                    {
                        return File.ReadAllText(path);
                    }
                    catch
                    {
                        return "0.0.0.0";
                    }
                }
                catch
                {
                }

            return null;
        }

        /// <summary>
        /// Any failure gives null, whether reading the JSON or binding apiRoot on the dynamic
        /// result; both handlers swallow, so their outcome is the same.
        /// </summary>
        public static string SlpApiRoot(this Site site)
        {
            if (site != null)
                try
                {
                    try
                    {
                        var path = Path.Combine(site.PhysicalPath(), "cfg/app.config.json");
                        dynamic json = JsonConfigurationManager.Read<object>(path);
                        
                        return json.apiRoot;
                    }
                    catch
                    {
                    }
                }
                catch
                {
                }

            return null;
        }

        /// <summary>
        /// Reads the JSON, changes apiRoot and writes the whole object back; a failure before Write
        /// leaves the file untouched, and every failure is swallowed.
        /// </summary>
        public static void SetSlpApiRoot(this Site site, string apiRoot)
        {
            if (site != null)
                try
                {
                    var path = Path.Combine(site.PhysicalPath(), "cfg/app.config.json");
                    dynamic json = JsonConfigurationManager.Read<object>(path);
                    
                    json.apiRoot = apiRoot;

                    JsonConfigurationManager.Write<object>(json, path);
                }
                catch
                {
                }
        }
        /// <summary>
        /// Same pattern as SlpApiRoot, for the auth member.
        /// </summary>
        public static string SlpAuth(this Site site)
        {
            if (site != null)
                try
                {
                    try
                    {
                        var path = Path.Combine(site.PhysicalPath(), "cfg/app.config.json");
                        dynamic json = JsonConfigurationManager.Read<object>(path);

                        return json.auth;
                    }
                    catch
                    {
                    }
                }
                catch
                {
                }

            return null;
        }

        /// <summary>
        /// Same read, change and write pattern as SetSlpApiRoot, for the auth member.
        /// </summary>
        public static void SetSlpAuth(this Site site, string authHeader)
        {
            if (site != null)
                try
                {
                    var path = Path.Combine(site.PhysicalPath(), "cfg/app.config.json");
                    dynamic json = JsonConfigurationManager.Read<object>(path);

                    json.auth = authHeader;

                    JsonConfigurationManager.Write<object>(json, path);
                }
                catch
                {
                }
        }

        #endregion
    }
}
