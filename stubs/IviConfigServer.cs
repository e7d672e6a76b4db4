// Stand-in for the IVI Configuration Server's interop, which no registry serves: a small working
// in-memory store with only the members ConfigStoreUtility calls. MasterLocation is the file named
// by the environment variable IVI_CONFIG_STORE; Serialize and Deserialize write and read the store
// as plain XML. Serialize of a new, empty store makes a file that Deserialize reads.
using System;
using System.Collections;
using System.IO;
using System.Xml;

namespace Ivi.ConfigServer.Interop
{
    public interface IviEntry
    {
        string Name { get; set; }
    }

    public interface IviPublishedAPI : IviEntry
    {
        string Type { get; set; }
        int MajorVersion { get; set; }
        int MinorVersion { get; set; }
    }

    public interface IviPhysicalRange : IviEntry
    {
        int Min { get; set; }
        int Max { get; set; }
    }

    public interface IviPhysicalName : IviEntry
    {
        string RCName { get; set; }
        IviCollection<IviPhysicalRange> PhysicalRanges { get; }
    }

    public interface IviSoftwareModule : IviEntry
    {
        string Description { get; set; }
        string Prefix { get; set; }
        string ModulePath { get; set; }
        string SupportedInstrumentModels { get; set; }
        IviPublishedAPICollection PublishedAPIs { get; }
        IviCollection<IviPhysicalName> PhysicalNames { get; }
    }

    public interface IviHardwareAsset : IviEntry
    {
        string Description { get; set; }
        string IOResourceDescriptor { get; set; }
    }

    public interface IviSession : IviEntry
    {
        string Description { get; set; }
    }

    public interface IviDriverSession : IviSession
    {
        IviSoftwareModule SoftwareModule { get; set; }
        string SoftwareModuleName { get; }
        IviHardwareAsset HardwareAsset { get; set; }
    }

    public interface IviLogicalName : IviEntry
    {
        string Description { get; set; }
        IviSession Session { get; set; }
    }

    /// <summary>
    /// Entries indexed from 1 to Count and by name. Add throws when an entry with the same key is
    /// there, Remove and the indexers throw when none fits.
    /// </summary>
    public class IviCollection<T> : IEnumerable where T : class, IviEntry
    {
        private ArrayList m_items = new ArrayList();

        public int Count
        {
            get { return m_items.Count; }
        }

        public T this[int index]
        {
            get
            {
                if (index < 1 || index > m_items.Count)
                    throw new IndexOutOfRangeException("No entry at index " + index);
                return (T)m_items[index - 1];
            }
        }

        public T this[string name]
        {
            get
            {
                T item = Find(name);
                if (item == null)
                    throw new ArgumentException("No entry named " + name);
                return item;
            }
        }

        internal virtual string KeyOf(T item)
        {
            return item.Name;
        }

        internal T Find(string key)
        {
            foreach (T item in m_items)
            {
                if (KeyOf(item) == key)
                    return item;
            }
            return null;
        }

        public void Add(T item)
        {
            if (Find(KeyOf(item)) != null)
                throw new ArgumentException(KeyOf(item) + " is already in the collection");
            m_items.Add(item);
        }

        public void Remove(string name)
        {
            m_items.Remove(this[name]);
        }

        public IEnumerator GetEnumerator()
        {
            return m_items.GetEnumerator();
        }
    }

    /// <summary>
    /// Published APIs are keyed by name, version and type.
    /// </summary>
    public class IviPublishedAPICollection : IviCollection<IviPublishedAPI>
    {
        public IviPublishedAPI this[string name, int major, int minor, string type]
        {
            get { return this[name + " " + major + "." + minor + " " + type]; }
        }

        internal override string KeyOf(IviPublishedAPI api)
        {
            return api.Name + " " + api.MajorVersion + "." + api.MinorVersion + " " + api.Type;
        }
    }

    public class IviPublishedAPIClass : IviPublishedAPI
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public int MajorVersion { get; set; }
        public int MinorVersion { get; set; }
    }

    public class IviPhysicalRangeClass : IviPhysicalRange
    {
        public string Name { get; set; }
        public int Min { get; set; }
        public int Max { get; set; }
    }

    public class IviPhysicalNameClass : IviPhysicalName
    {
        public string Name { get; set; }
        public string RCName { get; set; }
        public IviCollection<IviPhysicalRange> PhysicalRanges { get; } = new IviCollection<IviPhysicalRange>();
    }

    public class IviSoftwareModuleClass : IviSoftwareModule
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Prefix { get; set; }
        public string ModulePath { get; set; }
        public string SupportedInstrumentModels { get; set; }
        public IviPublishedAPICollection PublishedAPIs { get; } = new IviPublishedAPICollection();
        public IviCollection<IviPhysicalName> PhysicalNames { get; } = new IviCollection<IviPhysicalName>();
    }

    public class IviHardwareAssetClass : IviHardwareAsset
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string IOResourceDescriptor { get; set; }
    }

    public class IviDriverSessionClass : IviDriverSession
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public IviSoftwareModule SoftwareModule { get; set; }
        public IviHardwareAsset HardwareAsset { get; set; }

        public string SoftwareModuleName
        {
            get { return SoftwareModule == null ? "" : SoftwareModule.Name; }
        }
    }

    public class IviLogicalNameClass : IviLogicalName
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public IviSession Session { get; set; }
    }

    public class IviConfigStoreClass
    {
        private IviPublishedAPICollection m_apis = new IviPublishedAPICollection();
        private IviCollection<IviSoftwareModule> m_modules = new IviCollection<IviSoftwareModule>();
        private IviCollection<IviHardwareAsset> m_assets = new IviCollection<IviHardwareAsset>();
        private IviCollection<IviDriverSession> m_sessions = new IviCollection<IviDriverSession>();
        private IviCollection<IviLogicalName> m_names = new IviCollection<IviLogicalName>();

        public string MasterLocation
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("IVI_CONFIG_STORE");
                if (string.IsNullOrEmpty(path))
                    throw new InvalidOperationException("The environment variable IVI_CONFIG_STORE is not set");
                return path;
            }
        }

        public IviPublishedAPICollection PublishedAPIs
        {
            get { return m_apis; }
        }

        public IviCollection<IviSoftwareModule> SoftwareModules
        {
            get { return m_modules; }
        }

        public IviCollection<IviHardwareAsset> HardwareAssets
        {
            get { return m_assets; }
        }

        public IviCollection<IviDriverSession> DriverSessions
        {
            get { return m_sessions; }
        }

        public IviCollection<IviLogicalName> LogicalNames
        {
            get { return m_names; }
        }

        /// <summary>
        /// References between entries are written as the name (for a published API, the key) of
        /// the entry referred to.
        /// </summary>
        public void Serialize(string path)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = Write(doc, "IviConfigStore");
            foreach (IviPublishedAPI api in m_apis)
                Write(root, "PublishedAPI", "Name", api.Name, "Type", api.Type, "MajorVersion", api.MajorVersion, "MinorVersion", api.MinorVersion);
            foreach (IviSoftwareModule m in m_modules)
            {
                XmlElement me = Write(root, "SoftwareModule", "Name", m.Name, "Description", m.Description, "Prefix", m.Prefix,
                    "ModulePath", m.ModulePath, "SupportedInstrumentModels", m.SupportedInstrumentModels);
                foreach (IviPublishedAPI api in m.PublishedAPIs)
                    Write(me, "PublishedAPI", "Key", m.PublishedAPIs.KeyOf(api));
                foreach (IviPhysicalName n in m.PhysicalNames)
                {
                    XmlElement ne = Write(me, "PhysicalName", "Name", n.Name, "RCName", n.RCName);
                    foreach (IviPhysicalRange r in n.PhysicalRanges)
                        Write(ne, "PhysicalRange", "Name", r.Name, "Min", r.Min, "Max", r.Max);
                }
            }
            foreach (IviHardwareAsset a in m_assets)
                Write(root, "HardwareAsset", "Name", a.Name, "Description", a.Description, "IOResourceDescriptor", a.IOResourceDescriptor);
            foreach (IviDriverSession s in m_sessions)
                Write(root, "DriverSession", "Name", s.Name, "Description", s.Description,
                    "SoftwareModule", NameOf(s.SoftwareModule), "HardwareAsset", NameOf(s.HardwareAsset));
            foreach (IviLogicalName l in m_names)
                Write(root, "LogicalName", "Name", l.Name, "Description", l.Description, "Session", NameOf(l.Session));
            doc.Save(path);
        }

        /// <summary>
        /// Replaces the entries in memory with those of the file. A reference to an entry that the
        /// file does not hold is left empty.
        /// </summary>
        public void Deserialize(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            XmlElement root = doc.DocumentElement;
            if (root.Name != "IviConfigStore")
                throw new InvalidDataException(path + " is not an IVI Configuration Store");
            IviConfigStoreClass store = new IviConfigStoreClass();
            foreach (XmlElement e in root.SelectNodes("PublishedAPI"))
            {
                IviPublishedAPIClass api = new IviPublishedAPIClass();
                api.Name = e.GetAttribute("Name");
                api.Type = e.GetAttribute("Type");
                api.MajorVersion = int.Parse(e.GetAttribute("MajorVersion"));
                api.MinorVersion = int.Parse(e.GetAttribute("MinorVersion"));
                store.m_apis.Add(api);
            }
            foreach (XmlElement e in root.SelectNodes("SoftwareModule"))
            {
                IviSoftwareModuleClass m = new IviSoftwareModuleClass();
                m.Name = e.GetAttribute("Name");
                m.Description = e.GetAttribute("Description");
                m.Prefix = e.GetAttribute("Prefix");
                m.ModulePath = e.GetAttribute("ModulePath");
                m.SupportedInstrumentModels = e.GetAttribute("SupportedInstrumentModels");
                foreach (XmlElement ae in e.SelectNodes("PublishedAPI"))
                {
                    IviPublishedAPI api = store.m_apis.Find(ae.GetAttribute("Key"));
                    if (api != null)
                        m.PublishedAPIs.Add(api);
                }
                foreach (XmlElement ne in e.SelectNodes("PhysicalName"))
                {
                    IviPhysicalNameClass n = new IviPhysicalNameClass();
                    n.Name = ne.GetAttribute("Name");
                    n.RCName = ne.GetAttribute("RCName");
                    foreach (XmlElement re in ne.SelectNodes("PhysicalRange"))
                    {
                        IviPhysicalRangeClass r = new IviPhysicalRangeClass();
                        r.Name = re.GetAttribute("Name");
                        r.Min = int.Parse(re.GetAttribute("Min"));
                        r.Max = int.Parse(re.GetAttribute("Max"));
                        n.PhysicalRanges.Add(r);
                    }
                    m.PhysicalNames.Add(n);
                }
                store.m_modules.Add(m);
            }
            foreach (XmlElement e in root.SelectNodes("HardwareAsset"))
            {
                IviHardwareAssetClass a = new IviHardwareAssetClass();
                a.Name = e.GetAttribute("Name");
                a.Description = e.GetAttribute("Description");
                a.IOResourceDescriptor = e.GetAttribute("IOResourceDescriptor");
                store.m_assets.Add(a);
            }
            foreach (XmlElement e in root.SelectNodes("DriverSession"))
            {
                IviDriverSessionClass s = new IviDriverSessionClass();
                s.Name = e.GetAttribute("Name");
                s.Description = e.GetAttribute("Description");
                s.SoftwareModule = store.m_modules.Find(e.GetAttribute("SoftwareModule"));
                s.HardwareAsset = store.m_assets.Find(e.GetAttribute("HardwareAsset"));
                store.m_sessions.Add(s);
            }
            foreach (XmlElement e in root.SelectNodes("LogicalName"))
            {
                IviLogicalNameClass l = new IviLogicalNameClass();
                l.Name = e.GetAttribute("Name");
                l.Description = e.GetAttribute("Description");
                l.Session = store.m_sessions.Find(e.GetAttribute("Session"));
                store.m_names.Add(l);
            }
            m_apis = store.m_apis;
            m_modules = store.m_modules;
            m_assets = store.m_assets;
            m_sessions = store.m_sessions;
            m_names = store.m_names;
        }

        private static string NameOf(IviEntry entry)
        {
            return entry == null ? null : entry.Name;
        }

        /// <summary>
        /// Appends an element with the given attribute name and value pairs; a null value is left
        /// out.
        /// </summary>
        private static XmlElement Write(XmlNode parent, string tag, params object[] attributes)
        {
            XmlDocument doc = parent as XmlDocument ?? parent.OwnerDocument;
            XmlElement e = doc.CreateElement(tag);
            for (int i = 0; i < attributes.Length; i += 2)
            {
                if (attributes[i + 1] != null)
                    e.SetAttribute((string)attributes[i], attributes[i + 1].ToString());
            }
            parent.AppendChild(e);
            return e;
        }
    }
}
