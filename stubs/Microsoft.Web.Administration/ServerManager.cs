// Stand-in for Microsoft.Web.Administration (IIS), a host program whose package is not served
// here: a plain in-memory server with only the members SlpConfig calls. Nothing reaches IIS; the
// sites and pools live as long as the ServerManager.
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Starting,
        Started,
        Stopping,
        Stopped,
        Unknown
    }

    public enum ProcessModelIdentityType
    {
        LocalSystem,
        LocalService,
        NetworkService,
        SpecificUser,
        ApplicationPoolIdentity
    }

    public class ServerManager
    {
        /// <summary>
        /// Starts empty in this stub, whereas a real ServerManager lists the sites already
        /// configured in IIS.
        /// </summary>
        public SiteCollection Sites { get; } = new SiteCollection();

        public ApplicationPoolCollection ApplicationPools { get; } = new ApplicationPoolCollection();

        /// <summary>
        /// Does nothing in this stub, whereas the real CommitChanges writes pending changes to the
        /// IIS configuration.
        /// </summary>
        public void CommitChanges()
        {
        }
    }

    public class SiteCollection : List<Site>
    {
        public static char[] InvalidSiteNameCharacters()
        {
            return "\\/?;:@&=+$,|\"<>*".ToCharArray();
        }

        /// <summary>
        /// A stopped site with one application, whose one virtual directory is the path, and one
        /// http binding on every address at the port.
        /// </summary>
        public Site Add(string name, string physicalPath, int port)
        {
            var application = new Application { ApplicationPoolName = "DefaultAppPool" };
            application.VirtualDirectories.Add(new VirtualDirectory { PhysicalPath = physicalPath });
            var site = new Site { Name = name };
            site.Applications.Add(application);
            site.Bindings.Add(new Binding { Protocol = "http", BindingInformation = string.Format("*:{0}:", port) });
            Add(site);
            return site;
        }
    }

    public class Site
    {
        public string Name { get; set; }

        public List<Application> Applications { get; } = new List<Application>();

        public List<Binding> Bindings { get; } = new List<Binding>();

        public ObjectState State { get; private set; } = ObjectState.Stopped;

        /// <summary>
        /// Only sets State in this stub, whereas the real Start asks IIS to start the site.
        /// </summary>
        public ObjectState Start()
        {
            return State = ObjectState.Started;
        }

        public ObjectState Stop()
        {
            return State = ObjectState.Stopped;
        }
    }

    public class Application
    {
        public string ApplicationPoolName { get; set; }

        public List<VirtualDirectory> VirtualDirectories { get; } = new List<VirtualDirectory>();
    }

    public class VirtualDirectory
    {
        public string PhysicalPath { get; set; }
    }

    /// <summary>
    /// BindingInformation is "address:port:host", with "*" for every address.
    /// </summary>
    public class Binding
    {
        public string Protocol { get; set; }

        public string BindingInformation { get; set; }

        public string Host
        {
            get { return BindingInformation.Split(':')[2]; }
        }

        public IPEndPoint EndPoint
        {
            get
            {
                var parts = BindingInformation.Split(':');
                return new IPEndPoint(parts[0] == "*" ? IPAddress.Any : IPAddress.Parse(parts[0]), int.Parse(parts[1]));
            }
        }
    }

    public class ApplicationPoolCollection : List<ApplicationPool>
    {
        public ApplicationPool Add(string name)
        {
            var pool = new ApplicationPool { Name = name };
            Add(pool);
            return pool;
        }
    }

    public class ApplicationPool
    {
        public string Name { get; set; }

        public ProcessModel ProcessModel { get; } = new ProcessModel();
    }

    public class ProcessModel
    {
        public ProcessModelIdentityType IdentityType { get; set; } = ProcessModelIdentityType.ApplicationPoolIdentity;
    }
}
