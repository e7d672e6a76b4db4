using System;
using System.IO;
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

        public ConfigStoreUtilityTests()
        {
            m_dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(m_dir);
            m_store = Path.Combine(m_dir, "store.xml");
            Environment.SetEnvironmentVariable("IVI_CONFIG_STORE", m_store);
            Environment.SetEnvironmentVariable("ARB_UNITS", Path.Combine(m_dir, "units.txt"));
            new Ivi.ConfigServer.Interop.IviConfigStoreClass().Serialize(m_store);
        }

        public void Dispose()
        {
            Directory.Delete(m_dir, true);
        }

        [Fact]
        public void ConstructorReadsTheStore()
        {
            ConfigStoreUtility util = new ConfigStoreUtility("AGN8241A");
            Assert.Equal(m_store, util.ConfigStorePath);
            Assert.Equal("IVI Configuration Store read from " + m_store, util.ActionLog[0]);
        }
    }
}
