/*
 * xUnit tests that drive ConfigStoreUtility for prefix AGN8241A, with the store file and the units
 * file that Discover reads placed in a fresh temporary folder. Each test writes the units
 * discovery should find and runs the utility's add, remove and Update calls. It then checks the
 * utility's lists and action log and, through Saved, what Update wrote to the file. Install
 * repeats the example program's install sequence, so several tests check its combined result.
 */
using System;
using System.IO;
using System.Linq;
using Ivi.ConfigServer.Interop;
using Xunit;

namespace Agilent.API.N6030A.IviConfigStore.Tests
{
    /// <summary>
    /// Each test gets its own store file and units file in a temporary folder. The tests set
    /// environment variables, so they stay in this one class and do not run in parallel.
    /// </summary>
    public class ConfigStoreUtilityTests : IDisposable
    {
        private string m_dir;
        private string m_store;
        private string m_units;

        public ConfigStoreUtilityTests()
        {
            // A random folder name keeps each test's files apart, and Dispose deletes the folder
            // with everything in it.
            m_dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(m_dir);
            m_store = Path.Combine(m_dir, "store.xml");
            m_units = Path.Combine(m_dir, "units.txt");
            Environment.SetEnvironmentVariable("IVI_CONFIG_STORE", m_store);
            Environment.SetEnvironmentVariable("ARB_UNITS", m_units);
            // Every test starts from an empty but readable store, because the utility's
            // constructor reads this file and fails on bad contents.
            new IviConfigStoreClass().Serialize(m_store);
        }

        public void Dispose()
        {
            Directory.Delete(m_dir, true);
        }

        private void Units(params string[] lines)
        {
            // The next discovery finds whatever is written here. When a test never calls this, the
            // file does not exist and Discover finds no units.
            File.WriteAllLines(m_units, lines);
        }

        private static ConfigStoreUtility Open()
        {
            return new ConfigStoreUtility("AGN8241A");
        }

        /// <summary>
        /// The example's install.
        /// </summary>
        private static ConfigStoreUtility Install()
        {
            ConfigStoreUtility util = Open();
            // Unlike the program, this does not check SoftwareModuleInstalled first. That works
            // only because each test starts from an empty store.
            util.AddSoftwareModule();
            util.AddHardwareAssets();
            util.AddSampleDriverSession();
            util.AddDriverSessions();
            util.AddLogicalNames();
            util.Update();
            return util;
        }

        private IviConfigStoreClass Saved()
        {
            IviConfigStoreClass cs = new IviConfigStoreClass();
            // A separate store object reads the file back, so assertions see what Update saved and
            // not the utility's memory.
            cs.Deserialize(m_store);
            return cs;
        }

        [Fact]
        public void ConstructorReadsTheStore()
        {
            ConfigStoreUtility util = Open();
            Assert.Equal(m_store, util.ConfigStorePath);
            Assert.Equal("IVI Configuration Store read from " + m_store, util.ActionLog[0]);
        }

        [Fact]
        public void SoftwareModuleIsAddedWithItsAPIsAndChannelRange_AndRemoved()
        {
            ConfigStoreUtility util = Open();
            util.AddSoftwareModule();
            util.Update();
            Assert.True(Open().SoftwareModuleInstalled);
            IviSoftwareModule module = Saved().SoftwareModules["AGN8241A"];
            Assert.Equal(new[] { "IviDriver 1", "IviFgen 3" },
                module.PublishedAPIs.Cast<IviPublishedAPI>().Select(a => a.Name + " " + a.MajorVersion));
            // Collections count from 1, so index 1 is the first physical name and its first range.
            IviPhysicalRange range = module.PhysicalNames[1].PhysicalRanges[1];
            Assert.Equal(new[] { 1, 2 }, new[] { range.Min, range.Max });
            Assert.Equal(0, util.RemoveSoftwareModule());
            Assert.False(util.SoftwareModuleInstalled);
        }

        [Fact]
        public void HardwareAssetsAreAddedForEachUnit_AndRemoved()
        {
            Units("u1 127.0.0.1 N8241A S1", "u2 127.0.0.2 N8242A S2");
            ConfigStoreUtility util = Open();
            util.AddHardwareAssets();
            // Asset names are the prefix, an underscore and the unit's resource name, whatever
            // model the unit reports: u2 is an N8242A, yet its asset is AGN8241A_u2.
            Assert.Equal(new object[] { "AGN8241A_u1", "AGN8241A_u2" }, util.HardwareAssets.ToArray());
            Assert.Equal(0, util.RemoveHardwareAssets());
            Assert.Empty(util.HardwareAssets);
        }

        [Fact]
        public void DriverSessionsAreBoundToTheirAssets_AndRemoved()
        {
            Units("u1 127.0.0.1 N8241A S1", "u2 127.0.0.2 N8242A S2");
            ConfigStoreUtility util = Install();
            // The sample session is named by the prefix alone. Each unit's session is named AG
            // plus its own model and its resource name, so u2 gets session AGN8242A_u2 while its
            // asset stays AGN8241A_u2.
            Assert.Equal(new object[] { "AGN8241A", "AGN8241A_u1", "AGN8242A_u2" }, util.DriverSessions.ToArray());
            IviDriverSession session = Saved().DriverSessions["AGN8242A_u2"];
            Assert.Equal("AGN8241A_u2", session.HardwareAsset.Name);
            Assert.Equal("AGN8241A", session.SoftwareModuleName);
            Assert.Equal(0, util.RemoveDriverSessions());
            Assert.Empty(util.DriverSessions);
        }

        [Fact]
        public void LogicalNamesFollowDiscoveryOrder_AndAreRemoved()
        {
            Units("u1 127.0.0.1 N8241A S1", "u2 127.0.0.2 N8242A S2", "u3 127.0.0.3 N8241A S3", "u4 127.0.0.4 N8241A S4");
            ConfigStoreUtility util = Install();
            // Logical names count units from 1 in discovery order and carry an ordinal in the
            // description. u2 is the 2nd unit, so its name is AGN8242A_2 and it points to session
            // AGN8242A_u2.
            Assert.Equal(new[] {
                    "AGN8241A_1 1st Agilent Arb (N8241A) AGN8241A_u1",
                    "AGN8242A_2 2nd Agilent Arb (N8242A) AGN8242A_u2",
                    "AGN8241A_3 3rd Agilent Arb (N8241A) AGN8241A_u3",
                    "AGN8241A_4 4th Agilent Arb (N8241A) AGN8241A_u4" },
                Saved().LogicalNames.Cast<IviLogicalName>().Select(l => l.Name + " " + l.Description + " " + l.Session.Name));
            Assert.Equal(0, util.RemoveLogicalNames());
            Assert.Empty(util.LogicalNames);
        }

        [Fact]
        public void NothingIsSavedUntilUpdate()
        {
            byte[] before = File.ReadAllBytes(m_store);
            ConfigStoreUtility util = Open();
            util.AddSoftwareModule();
            Assert.Equal(before, File.ReadAllBytes(m_store));
            util.Update();
            // Index 2 comes after the read message at 0 and whatever AddSoftwareModule logged at
            // 1.
            Assert.Equal("Wrote IVI Configuration Store to " + m_store, util.ActionLog[2]);
            Assert.NotEqual(before, File.ReadAllBytes(m_store));
        }

        [Fact]
        public void ConstructorThrowsOnNullPrefixUnsetSettingOrUnreadableStore()
        {
            Assert.Throws<ArgumentException>(() => new ConfigStoreUtility(null));
            // A file that is not XML makes the constructor's read fail. Clearing the variable
            // afterwards leaves no store path at all, which also makes construction throw.
            File.WriteAllText(m_store, "not a store");
            Assert.ThrowsAny<Exception>(() => Open());
            Environment.SetEnvironmentVariable("IVI_CONFIG_STORE", null);
            Assert.ThrowsAny<Exception>(() => Open());
        }

        [Fact]
        public void UnitThatDoesNotAnswerIsNamedUnknown_AndRemoved()
        {
            // u3 has only a name and an address, so opening its session throws. Its model and
            // serial are then logged as UNKNOWN, and its names are built from AGUNKNOWN.
            Units("u1 127.0.0.1 N8241A S1", "u3 127.0.0.3");
            ConfigStoreUtility util = Install();
            Assert.Contains("N8241A / S1 / LAN / 127.0.0.1", util.ActionLog.ToArray());
            Assert.Contains("UNKNOWN / UNKNOWN / LAN / 127.0.0.3", util.ActionLog.ToArray());
            Assert.Equal("AGUNKNOWN_u3", Saved().LogicalNames["AGUNKNOWN_2"].Session.Name);
            util.RemoveLogicalNames();
            util.RemoveDriverSessions();
            // Only logical names and sessions are removed here, and the saved file must show both
            // lists empty after Update.
            util.Update();
            IviConfigStoreClass saved = Saved();
            Assert.Equal(0, saved.LogicalNames.Count);
            Assert.Equal(0, saved.DriverSessions.Count);
        }

        [Fact]
        public void SearchRunsOnceUntilForceDiscovery_AndClearActionLogStartsANewLog()
        {
            Units("u1 127.0.0.1 N8241A S1");
            ConfigStoreUtility util = Open();
            // This first call runs discovery while the file lists one unit. The file then gains
            // u2, but the next call reuses the earlier result, so it only tries u1 again and logs
            // that as an error.
            util.AddHardwareAssets();
            Units("u1 127.0.0.1 N8241A S1", "u2 127.0.0.2 N8242A S2");
            util.ClearActionLog();
            util.AddHardwareAssets();
            Assert.Equal("Error adding Hardware Asset AGN8241A_u1 to Configuration Store:", util.ActionLog[0]);
            Assert.Single(util.HardwareAssets);
            // After ForceDiscovery the next call reads the units file again, which adds u2.
            util.ForceDiscovery();
            util.AddHardwareAssets();
            Assert.Equal(2, util.HardwareAssets.Count);
        }

        [Fact]
        public void FailuresAreLogged()
        {
            ConfigStoreUtility util = Open();
            // With no module installed, both session adds throw and removing the module returns 1.
            // The three remove calls on empty lists each log that there was nothing to remove.
            Assert.ThrowsAny<Exception>(() => util.AddDriverSessions());
            Assert.ThrowsAny<Exception>(() => util.AddSampleDriverSession());
            Assert.Equal(1, util.RemoveSoftwareModule());
            util.RemoveHardwareAssets();
            util.RemoveDriverSessions();
            util.RemoveLogicalNames();
            util.AddSoftwareModule();
            // A second add of the same module throws, and the utility logs an add error for it.
            Assert.ThrowsAny<Exception>(() => util.AddSoftwareModule());
            object[] log = util.ActionLog.ToArray();
            Assert.Equal(2, log.Count(line => (string)line == "Cannot find AGN8241A Software Module in Configuration Store:"));
            Assert.Contains("Error removing AGN8241A Software Module from Configuration Store:", log);
            Assert.Contains("No Hardware Assets to remove.", log);
            Assert.Contains("No Driver Sessions to remove.", log);
            Assert.Contains("No Logical Names to remove.", log);
            Assert.Contains("Error adding AGN8241A Software Module to Configuration Store:", log);
        }
    }
}
