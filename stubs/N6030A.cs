// Stand-in for the instrument API, which drives a device: nothing connects anywhere. Discover reads
// the units it "finds" from the text file named by the environment variable ARB_UNITS, one unit a
// line: resource name, IP address, model number, serial number, separated by spaces. A line with
// only a name and an address is a unit that does not answer: Open on its session throws.
using System;
using System.Collections;
using System.IO;

namespace Agilent.Api.N6030A
{
    public class N6030AExplorer
    {
        public static N6030AResourceList Discover()
        {
            N6030AResourceList list = new N6030AResourceList();
            string path = Environment.GetEnvironmentVariable("ARB_UNITS");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return list;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length >= 2)
                    list.Add(new N6030AResource(fields));
            }
            return list;
        }
    }

    public class N6030AResourceList : ArrayList
    {
    }

    public class N6030AAddress
    {
        public string[] Children { get; set; }
    }

    public class N6030AResource
    {
        private string[] m_fields;

        public N6030AResource(string[] fields)
        {
            m_fields = fields;
            Properties["IP Address"] = fields[1];
            Address.Children = new string[] { "LAN", fields[1] };
        }

        public string Name
        {
            get { return m_fields[0]; }
        }

        public Hashtable Properties { get; } = new Hashtable();

        public N6030AAddress Address { get; } = new N6030AAddress();

        public object CreateSession()
        {
            return new N6030ASession(m_fields);
        }
    }

    public class N6030ASession
    {
        private string[] m_fields;
        private N6030AFlash m_flash = null;

        public N6030ASession(string[] fields)
        {
            m_fields = fields;
        }

        public void Open()
        {
            if (m_fields.Length < 4)
                throw new IOException("Unit " + m_fields[0] + " at " + m_fields[1] + " does not answer");
            m_flash = new N6030AFlash();
            m_flash.Page1.ModelNumber = m_fields[2];
            m_flash.UtilityArea.Name = m_fields[3];
        }

        public void Close()
        {
            m_flash = null;
        }

        public N6030AFlash Flash
        {
            get
            {
                if (m_flash == null)
                    throw new InvalidOperationException("Session is not open");
                return m_flash;
            }
        }
    }

    public class N6030AFlash
    {
        public N6030APage1 Page1 { get; } = new N6030APage1();
        public N6030AUtilityArea UtilityArea { get; } = new N6030AUtilityArea();
    }

    public class N6030APage1
    {
        public string ModelNumber { get; set; }
    }

    public class N6030AUtilityArea
    {
        public string Name { get; set; }
    }
}
