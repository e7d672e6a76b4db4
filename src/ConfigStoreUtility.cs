/*
 * Keeps the IVI Configuration Store entries for this driver in sync with the arb modules found on
 * the network. The constructor loads the master store into memory. The Add and Remove methods then
 * edit the in-memory store, and only Update writes it back to the same path. Hardware discovery
 * runs once and is cached until ForceDiscovery is called. The entries refer to one another by
 * name, so the usual order is AddSoftwareModule, AddHardwareAssets, AddDriverSessions, then
 * AddLogicalNames. Every step appends readable lines to a shared action log, and failures are
 * either rethrown or reported through a 0/1 return value.
 */
using System;
using System.Collections;
using Ivi.ConfigServer.Interop;
using Agilent.Api.N6030A;

namespace Agilent.API.N6030A.IviConfigStore
{
    public class ConfigStoreUtility
    {
        /// <summary>
        /// In-memory copy of the configuration store. The constructor leaves it null when the file
        /// cannot be read, and ValidateConfigStore refuses to work on a null store.
        /// </summary>
        private IviConfigStoreClass m_cs = null;
        private string m_loc = null;
        private string m_prefix = null;
        /// <summary>
        /// First two characters of the prefix. Driver session and logical names are built from it
        /// plus the model number read from the module.
        /// </summary>
        private string m_mfrPrefix;
        /// <summary>
        /// First six characters of the prefix. The list properties use it to pick this driver's
        /// assets, sessions and logical names out of the whole store.
        /// </summary>
        private string m_shortPrefix = null;
        private bool m_discoveryPerformed = false;
        /// <summary>
        /// Messages are appended in call order, and most failures add a blank line as a separator.
        /// </summary>
        private ArrayList m_log = null;
        /// <summary>
        /// Result of the last hardware search. It is filled by Discover, and every method that
        /// loops over modules relies on it.
        /// </summary>
        private N6030AResourceList m_arbList = null;

        public ConfigStoreUtility(string prefix)
        {
            m_log = new ArrayList();
            if (prefix == null)
                throw new ArgumentException("Constructor argument cannot be null");

            m_prefix = prefix;
            // Both Substring calls need a prefix of at least six characters, otherwise they throw
            // ArgumentOutOfRangeException. For example, "XY1234" gives a manufacturer prefix "XY"
            // and a short prefix "XY1234".
            m_mfrPrefix = m_prefix.Substring(0,2);
            m_shortPrefix = m_prefix.Substring(0,6);
            m_cs = new IviConfigStoreClass();
            try
            {
                m_loc = m_cs.MasterLocation;
            }
            catch(Exception e)
            {
                m_log.Add("Unable to determine location of IVI Configuration Store:");
                m_log.Add(e.Message);
                m_log.Add("");
                throw e;
            }
            try
            {
                // The store is loaded from the master location, and the later Update writes back
                // to the same location through m_loc.
                m_cs.Deserialize(m_cs.MasterLocation);
                m_log.Add("IVI Configuration Store read from "+m_loc);
            }
            catch(Exception e)
            {
                // Clearing the store before rethrowing leaves ValidateConfigStore with a null
                // store to report.
                m_cs = null;
                m_log.Add("Unable to read IVI Configuration Store from "+m_loc+":");
                m_log.Add(e.Message);
                m_log.Add("");
                throw e;
            } 
        }

        private void ValidateConfigStore()
        {
            if (m_cs==null)
                throw new InvalidOperationException("No valid IVI Configuration Store found");
        }

        public string ConfigStorePath
        {
            get { return m_loc; }
        }

        /// <summary>
        /// Returns the live list rather than a copy. After ClearActionLog, any reference a caller
        /// already holds keeps the old entries, and new entries go only to the replacement list.
        /// </summary>
        public ArrayList ActionLog
        {
            get { return m_log; }
        }

        public void ClearActionLog()
        {
            m_log = new ArrayList();
        }

        /// <summary>
        /// Clears the cache flag so that the next method calling Discover searches the network
        /// again. Without this, modules plugged in later would not be seen.
        /// </summary>
        public void ForceDiscovery()
        {
            m_discoveryPerformed = false;
        }

        /// <summary>
        /// Opens a session on the module to read the serial from the flash utility area and the
        /// model from flash page 1. The session is closed in the finally block. Any failure,
        /// including create, open, a read or the close itself, reports "UNKNOWN" for both values.
        /// Other code depends on that, because an "UNKNOWN" model becomes part of session and
        /// logical names.
        /// </summary>
        private void GetArbInfo(N6030AResource r, out string model, out string serial)
        {   
            try{
                N6030ASession session = (N6030ASession)r.CreateSession();
                session.Open();
                try
                {
                    serial = session.Flash.UtilityArea.Name;
                    model= session.Flash.Page1.ModelNumber;
                }
                finally
                {
                    session.Close();
                }
            }
            catch
            {
                serial = "UNKNOWN";
                model = "UNKNOWN";
            }
        }

        /// <summary>
        /// Runs the hardware search at most once per flag reset and logs each module's model,
        /// serial and first two address parts. An empty result is logged and returns early without
        /// the separator line.
        /// </summary>
        private void Discover()
        {
            if (m_discoveryPerformed)
                return;
            m_arbList = N6030AExplorer.Discover();
            m_discoveryPerformed = true;
            // Print to log
            if (m_arbList.Count<1)
            {
                m_log.Add("Hardware search found no N8241A modules");
                return;
            }
            m_log.Add("Hardware search found "+m_arbList.Count+" N8241A module(s)");
            m_log.Add("Model # / Serial #");
            string model, serial;
            foreach(N6030AResource r in m_arbList)
            {
                GetArbInfo(r, out model, out serial);
                m_log.Add(model + " / " + serial + " / " + r.Address.Children[0] + " / " + r.Address.Children[1]);
            }
            m_log.Add("---------------------------------------");
        }

        /// <summary>
        /// Persists every in-memory change made since construction. None of the Add or Remove
        /// methods save the store themselves.
        /// </summary>
        public void Update()
        {
            ValidateConfigStore();
            try
            {
                m_cs.Serialize(m_loc);
                m_log.Add("Wrote IVI Configuration Store to "+m_loc);
            }
            catch(Exception e)
            {
                m_log.Add("Error writing IVI Configuration Store:");
                m_log.Add(e.Message);
                m_log.Add("");
                throw e;
            }   
        }       

        /// <summary>
        /// The store's indexer throws for a missing name, so any exception from the lookup is
        /// reported as not installed.
        /// </summary>
        public bool SoftwareModuleInstalled
        {
            get {
                ValidateConfigStore();
                try{
                    IviSoftwareModule instMod = m_cs.SoftwareModules[m_prefix];
                    return true;
                }catch{}
                return false;
            } 
        }

        /// <summary>
        /// Registers the two published APIs the module refers to. Errors from Add are swallowed so
        /// that running this again with the APIs already present does no harm.
        /// </summary>
        private void AddAPIs()
        {
            IviPublishedAPIClass driverAPI = new IviPublishedAPIClass();
            driverAPI.Name = "IviDriver";
            driverAPI.Type = "IVI-C";
            driverAPI.MajorVersion = 1;
            driverAPI.MinorVersion = 0;

            IviPublishedAPIClass fgenAPI = new IviPublishedAPIClass();
            fgenAPI.Name = "IviFgen";
            fgenAPI.Type = "IVI-C";
            fgenAPI.MajorVersion = 3;
            fgenAPI.MinorVersion = 0;

            try{
                m_cs.PublishedAPIs.Add(driverAPI);
            }catch{}

            try{
                m_cs.PublishedAPIs.Add(fgenAPI);
            }catch{}
        }

        public void AddSoftwareModule()
        {
            ValidateConfigStore();
            AddAPIs();
            IviSoftwareModuleClass newModule = new IviSoftwareModuleClass();
            newModule.Name = m_prefix;
            newModule.Description = "IVI-C Driver for Agilent N824x Arbitrary Waveform Generator";
            newModule.Prefix = m_prefix;
            newModule.ModulePath = "AGN6030A.dll";
            newModule.SupportedInstrumentModels = "N8241A,N8242A";
            // These lookups need the exact name, version and type added by AddAPIs. If either
            // entry is still missing, the indexer throws out of this method without writing
            // anything to the log.
            newModule.PublishedAPIs.Add(m_cs.PublishedAPIs["IviDriver", 1, 0, "IVI-C"]);
            newModule.PublishedAPIs.Add(m_cs.PublishedAPIs["IviFgen", 3, 0, "IVI-C"]);
            // Declares channels 1 through 2 under the repeated-capability name "Channel". The
            // empty physical name with a range stands for the numbered channels.
            IviPhysicalRange range = new IviPhysicalRangeClass();
            range.Name = "Channel Range";
            range.Min = 1;
            range.Max = 2;
            IviPhysicalName channel = new IviPhysicalNameClass();
            channel.RCName = "Channel";
            channel.PhysicalRanges.Add(range);
            channel.Name = "";
            newModule.PhysicalNames.Add(channel);
            try{
                m_cs.SoftwareModules.Add(newModule);
                m_log.Add(newModule.Name+" Software Module added to Configuration Store");
            }catch(Exception e){
                m_log.Add("Error adding "+m_prefix+" Software Module to Configuration Store:");
                m_log.Add(e.Message);
                m_log.Add("");
                throw e;
            }    
        }

        /// <summary>
        /// Returns 0 on success and 1 if removal failed. The failure is logged instead of being
        /// thrown.
        /// </summary>
        public int RemoveSoftwareModule()
        {
            ValidateConfigStore();
            int ret = 0;
            try{
                m_cs.SoftwareModules.Remove(m_prefix);
                m_log.Add(m_prefix+" Software Module removed from Configuration Store");
            }catch(Exception e){
                m_log.Add("Error removing "+m_prefix+" Software Module from Configuration Store:");
                m_log.Add(e.Message);
                m_log.Add("");
                ret = 1;
            }
            return ret;
        }

        /// <summary>
        /// Lists only the names that begin with the six-character short prefix. The names created
        /// by HardwareAssetName start with the full prefix, so they match.
        /// </summary>
        public ArrayList HardwareAssets
        {
            get{
                ValidateConfigStore();
                ArrayList list = new ArrayList();
                foreach(IviHardwareAsset ha in m_cs.HardwareAssets)
                {
                    if (ha.Name.StartsWith(m_shortPrefix))
                        list.Add(ha.Name);
                }
                return list;
            }
        }

        /// <summary>
        /// Does not check for a null store, so it must follow a successful construction. Each
        /// module becomes an asset named by HardwareAssetName and pointed at its IP address. A
        /// failed add is logged and the loop moves on to the next module.
        /// </summary>
        public void AddHardwareAssets()
        {
            Discover();
            string model, serial, ip;
            foreach(N6030AResource r in m_arbList)
            {
                GetArbInfo(r, out model, out serial);
                ip = r.Properties["IP Address"].ToString();
                IviHardwareAssetClass newHwAsset = new IviHardwareAssetClass();
                newHwAsset.Name = HardwareAssetName(r);
                newHwAsset.Description = "Agilent N8241A on LAN: "+ip;
                newHwAsset.IOResourceDescriptor = ip;
                try{
                    m_cs.HardwareAssets.Add(newHwAsset);
                    m_log.Add("Hardware Asset "+newHwAsset.Name+" added to Configuration Store");
                }catch(Exception e){
                    m_log.Add("Error adding Hardware Asset "+newHwAsset.Name+" to Configuration Store:");
                    m_log.Add(e.Message);
                    m_log.Add("");
                }
            }        
        }

        /// <summary>
        /// Matches are collected first and removed afterwards, because removing while walking the
        /// 1-based index would shift later items and skip some. Names starting with the short
        /// prefix or with "UNKNOWN" are selected.
        /// </summary>
        public int RemoveHardwareAssets()
        {
            int ret = 0;
            int count = m_cs.HardwareAssets.Count;
            ArrayList list = new ArrayList(1);
            // The store collections are indexed from 1 to Count inclusive.
            for(int i=1; i<=count; i++)
            {
                IviHardwareAsset ha = m_cs.HardwareAssets[i];
                if (ha.Name.StartsWith(m_shortPrefix) || ha.Name.StartsWith("UNKNOWN"))
                    list.Add(ha.Name);
            }
            if (list.Count==0)
                m_log.Add("No Hardware Assets to remove.");
            foreach(string s in list)
            {
                try{
                    m_cs.HardwareAssets.Remove(s);
                    m_log.Add("Hardware Asset "+s+" removed from Configuration Store");
                }catch(Exception e){
                    m_log.Add("Hardware Asset "+s+" was not removed from Configuration Store:");
                    m_log.Add(e.Message);
                    m_log.Add("");
                    ret = 1;
                }
            }
            return ret;
        }

        public ArrayList DriverSessions
        {
            get{
                ValidateConfigStore();
                ArrayList list = new ArrayList();
                foreach(IviDriverSession ds in m_cs.DriverSessions)
                {
                    if (ds.Name.StartsWith(m_shortPrefix))
                        list.Add(ds.Name);
                }
                return list;
            }
        }

        /// <summary>
        /// For example, a full prefix "XY1234" and a resource named "R0" give "XY1234_R0".
        /// </summary>
        string HardwareAssetName(N6030AResource r)
        {
            return m_prefix+"_"+r.Name;
        }

        /// <summary>
        /// Opens a session on the module to read its model, so each call talks to the hardware. For
        /// example, manufacturer prefix "XY", model "M1" and resource "R0" give "XYM1_R0". An
        /// unreachable module gives "XYUNKNOWN_R0".
        /// </summary>
        string DriverSessionName(N6030AResource r)
        {
            string model, serial;
            GetArbInfo(r, out model, out serial);
            return m_mfrPrefix+model+"_"+r.Name;
        }

        /// <summary>
        /// Adds one session named after the full prefix, tied to the software module but to no
        /// hardware asset. A missing module is logged and rethrown, while a failed add is only
        /// logged.
        /// </summary>
        public void AddSampleDriverSession()
        {
            ValidateConfigStore();
            IviSoftwareModule module;
            try{
                module = m_cs.SoftwareModules[m_prefix];
            }catch(Exception e){
                m_log.Add("No driver sessions added");
                m_log.Add("Cannot find "+m_prefix+" Software Module in Configuration Store:");
                m_log.Add(e.Message);
                m_log.Add("");
                throw e;
            }

            IviDriverSessionClass newDriverSession = new IviDriverSessionClass();
            newDriverSession.Name = m_prefix;
            newDriverSession.Description = "Sample Driver Session for Agilent N824x";
            newDriverSession.SoftwareModule = module;
            try{
                m_cs.DriverSessions.Add(newDriverSession);
                m_log.Add("Added "+newDriverSession.Name+" Driver Session to Configuration Store");
            }catch(Exception e){
                m_log.Add("Driver Session "+newDriverSession.Name+" could not be added to Configuration Store:");
                m_log.Add(e.Message);
                m_log.Add("");
                /* Don't throw */
            }       
        }

        /// <summary>
        /// The software module must already exist, and assets from AddHardwareAssets must be
        /// present for each session to link. Each module is opened twice per pass, once here and
        /// once inside DriverSessionName.
        /// </summary>
        public void AddDriverSessions()
        {
            ValidateConfigStore();
            IviSoftwareModule module;
            try{
                module = m_cs.SoftwareModules[m_prefix];
            }catch(Exception e){
                m_log.Add("No driver sessions added");
                m_log.Add("Cannot find "+m_prefix+" Software Module in Configuration Store:");
                m_log.Add(e.Message);
                m_log.Add("");
                throw e;
            }
            Discover();

            string model, serial, ip;
            foreach(N6030AResource r in m_arbList)
            {
                GetArbInfo(r, out model, out serial);
                IviDriverSessionClass newDriverSession = new IviDriverSessionClass();
                ip = r.Properties["IP Address"].ToString();
                newDriverSession.Name = DriverSessionName(r);
                newDriverSession.Description = "Agilent "+model+" on LAN: "+ip;
                newDriverSession.SoftwareModule = module;
                try{
                    // The hardware asset is looked up under the name AddHardwareAssets gave it. If no
                    // asset has that name, the indexer throws and this session is logged and skipped.
                    newDriverSession.HardwareAsset = m_cs.HardwareAssets[HardwareAssetName(r)];
                    m_cs.DriverSessions.Add(newDriverSession);
                    m_log.Add("Added "+newDriverSession.Name+" Driver Session to Configuration Store");
                }catch(Exception e){
                    m_log.Add("Driver Session "+newDriverSession.Name+" could not be added to Configuration Store:");
                    m_log.Add(e.Message);
                    m_log.Add("");
                    /* Don't throw */
                }        
            }        
        }

        /// <summary>
        /// Selects sessions by the software module they reference, not by name. This also removes
        /// the sample session and any other session bound to this prefix.
        /// </summary>
        public int RemoveDriverSessions()
        {
            ValidateConfigStore();
            int ret = 0;
            int count = m_cs.DriverSessions.Count;
            ArrayList list = new ArrayList();
            for(int i=1; i<=count; i++)
            {
                IviDriverSession ds = m_cs.DriverSessions[i];
                if (ds.SoftwareModuleName==m_prefix)
                    list.Add(ds.Name);
            }
            if (list.Count==0)
                m_log.Add("No Driver Sessions to remove.");
            foreach(string s in list)
            {
                try{
                    m_cs.DriverSessions.Remove(s);
                    m_log.Add("Driver Session "+s+" removed from Configuration Store");
                }catch(Exception e){
                    m_log.Add("Driver Session "+s+" could not be removed from Configuration Store:");
                    m_log.Add(e.Message);
                    m_log.Add("");
                    ret = 1;
                }
            }
            return ret;
        }

        /// <summary>
        /// Filters by the short prefix, while AddLogicalNames builds names from the manufacturer
        /// prefix and the model. A created name appears here only when those two together begin
        /// with the same six characters.
        /// </summary>
        public ArrayList LogicalNames
        {
            get{
                ValidateConfigStore();
                ArrayList list = new ArrayList();
                foreach(IviLogicalName ln in m_cs.LogicalNames)
                {
                    if (ln.Name.StartsWith(m_shortPrefix))
                        list.Add(ln.Name);                    
                }
                return list;
            }
        }

        /// <summary>
        /// Names are numbered in discovery order. For example, the fourth module with model "M1"
        /// and manufacturer prefix "XY" gets "XYM1_4" and the ordinal "4th". The driver session
        /// must already exist under the name DriverSessionName computes now. If the model read
        /// differs from the one read when the session was made, the lookup fails and the name is
        /// skipped.
        /// </summary>
        public void AddLogicalNames()
        {
            ValidateConfigStore();
            Discover();
            int index = 1;
            if (m_arbList.Count>0)
                m_log.Add("Adding Logical Names to Configuration Store...");
            string model, serial, ordinal;
            foreach(N6030AResource r in m_arbList)
            {
                GetArbInfo(r, out model, out serial);
                switch(index)
                {
                    case 1: ordinal = "1st"; break;
                    case 2: ordinal = "2nd"; break;
                    case 3: ordinal = "3rd"; break;
                    default: ordinal = index+"th"; break;
                }
                IviLogicalNameClass logName = new IviLogicalNameClass();
                logName.Name = m_mfrPrefix+model+"_"+index;
                logName.Description = ordinal+" Agilent Arb ("+model+")";
                string driverSessionName = DriverSessionName(r);
                try{
                    IviDriverSession driverSession = m_cs.DriverSessions[driverSessionName];
                    logName.Session = driverSession;
                    m_cs.LogicalNames.Add(logName);
                    m_log.Add("Name: "+logName.Name + " added for Driver Session "+driverSession.Name);
               }catch(Exception e){
                    m_log.Add("Could not add Name "+logName.Name+" for Driver Session "+driverSessionName+":");
                    m_log.Add(e.Message);
                    m_log.Add("");
                    /* Don't throw */
                }
                // The index still advances after a failed add, so later modules keep their
                // discovery position in the name.
                index ++;
            }      
        }

        /// <summary>
        /// Like the other removers, it gathers names first and removes them afterwards. It does not
        /// check for a null store. It returns 1 if any single removal failed.
        /// </summary>
        public int RemoveLogicalNames()
        {
            int ret = 0;
            int count = m_cs.LogicalNames.Count;
            ArrayList list = new ArrayList(1);
            for(int i=1; i<=count; i++)
            {
                IviLogicalName ln = m_cs.LogicalNames[i];
                // Names starting with the short prefix, or with the manufacturer prefix and
                // "UNKNOWN" as AddLogicalNames names a unit that does not answer, are removed.
                if (ln.Name.StartsWith(m_shortPrefix) || ln.Name.StartsWith(m_mfrPrefix+"UNKNOWN"))
                    list.Add(ln.Name);
            }
            if (list.Count==0)
                m_log.Add("No Logical Names to remove.");
            foreach(string s in list)
            {
                try{
                    m_cs.LogicalNames.Remove(s);
                    m_log.Add("Removed Logical Name "+s+" from Configuration Store");
                }catch(Exception e){
                    m_log.Add("Could not remove Logical Name "+s+" from Configuration Store:");
                    m_log.Add(e.Message);
                    m_log.Add("");
                    ret = 1;
                }
            }
            return ret;
        }
    }        
}
