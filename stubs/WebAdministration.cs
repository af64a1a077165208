// Stand-in for IIS's management library, which no registry here serves: reads the sites from
// IIS's own configuration file, %SystemRoot%\system32\inetsrv\config\applicationHost.config.
// A missing file throws, as the library does on a machine without IIS.
namespace Microsoft.Web.Administration
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// IIS's configuration on this machine
    /// </summary>
    public class ServerManager : IDisposable
    {
        private readonly Configuration _configuration;

        public ServerManager()
        {
            string path = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? string.Empty,
                                       "system32", "inetsrv", "config", "applicationHost.config");
            _configuration = new Configuration(XDocument.Load(path).Root);
        }

        public SiteCollection Sites
        {
            get { return new SiteCollection(_configuration.GetSection("system.applicationHost/sites").GetCollection()); }
        }

        public Configuration GetApplicationHostConfiguration()
        {
            return _configuration;
        }

        /// <summary>
        /// Holds no handle: the file is read whole when the manager is made.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// One element of the configuration file
    /// </summary>
    public class ConfigurationElement
    {
        private readonly XElement _element;

        public ConfigurationElement(XElement element)
        {
            _element = element;
        }

        public ConfigurationAttributeCollection Attributes
        {
            get { return new ConfigurationAttributeCollection(_element); }
        }

        /// <summary>
        /// The child elements with the given name
        /// </summary>
        protected IEnumerable<XElement> Children(string name)
        {
            return _element.Elements(name);
        }
    }

    public class ConfigurationAttributeCollection
    {
        private readonly XElement _element;

        public ConfigurationAttributeCollection(XElement element)
        {
            _element = element;
        }

        public ConfigurationAttribute this[string name]
        {
            get { return new ConfigurationAttribute((string)_element.Attribute(name)); }
        }
    }

    public class ConfigurationAttribute
    {
        public ConfigurationAttribute(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }

    /// <summary>
    /// The whole configuration file
    /// </summary>
    public class Configuration
    {
        private readonly XElement _root;

        public Configuration(XElement root)
        {
            _root = root;
        }

        /// <summary>
        /// The section at a path such as "system.applicationHost/sites"
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath)
        {
            XElement section = _root;
            foreach (string name in sectionPath.Split('/'))
            {
                section = section.Element(name);
            }
            return new ConfigurationSection(section);
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        public ConfigurationSection(XElement element) : base(element)
        {
        }

        public ConfigurationElementCollection GetCollection()
        {
            return new ConfigurationElementCollection(Children("site").Select(site => new Site(site)));
        }
    }

    public class ConfigurationElementCollection : IEnumerable<Site>
    {
        private readonly List<Site> _sites;

        public ConfigurationElementCollection(IEnumerable<Site> sites)
        {
            _sites = sites.ToList();
        }

        public IEnumerator<Site> GetEnumerator()
        {
            return _sites.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SiteCollection : ConfigurationElementCollection
    {
        public SiteCollection(IEnumerable<Site> sites) : base(sites)
        {
        }

        /// <summary>
        /// The site with the given name, or null
        /// </summary>
        public Site this[string name]
        {
            get { return this.FirstOrDefault(site => site.Name == name); }
        }
    }

    public class Site : ConfigurationElement
    {
        public Site(XElement element) : base(element)
        {
        }

        public string Name
        {
            get { return (string)Attributes["name"].Value; }
        }

        /// <summary>
        /// The site's applications, by path
        /// </summary>
        public Dictionary<string, Application> Applications
        {
            get { return Children("application").ToDictionary(a => (string)a.Attribute("path"), a => new Application(a)); }
        }
    }

    public class Application : ConfigurationElement
    {
        public Application(XElement element) : base(element)
        {
        }

        public List<ConfigurationElement> VirtualDirectories
        {
            get { return Children("virtualDirectory").Select(v => new ConfigurationElement(v)).ToList(); }
        }
    }
}
