/*
 * Installs or removes one driver prefix's entries in the IVI configuration store through
 * ConfigStoreUtility, then prints the action log and the resulting hardware assets, driver
 * sessions and logical names. Install adds the module, assets, sessions and logical names in that
 * order, and remove takes them away in the reverse order. Both paths end with Update. The exit
 * code is 2 for bad arguments, 1 when anything throws, and 0 otherwise.
 */
using System;
using System.Collections;
using System.IO;
using Ivi.ConfigServer.Interop;

namespace Agilent.API.N6030A.IviConfigStore
{
    /// <summary>
    /// Installs or removes a driver's entries in the store at IVI_CONFIG_STORE:
    /// Example install|remove PREFIX
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2 || (args[0] != "install" && args[0] != "remove"))
            {
                Console.Error.WriteLine("Usage: Example install|remove PREFIX");
                return 2;
            }
            ConfigStoreUtility util;
            try
            {
                if (args[0] == "install")
                {
                    // A store file is first made here as an empty store.
                    IviConfigStoreClass store = new IviConfigStoreClass();
                    // The master file is created only when it is absent, so the utility's
                    // constructor has a readable store. An existing file is left as it is.
                    if (!File.Exists(store.MasterLocation))
                        store.Serialize(store.MasterLocation);
                    util = new ConfigStoreUtility(args[1]);
                    // Adding a module that is already installed throws, so a repeated install
                    // skips this step and adds only what is new.
                    if (!util.SoftwareModuleInstalled)
                        util.AddSoftwareModule();
                    util.AddHardwareAssets();
                    util.AddSampleDriverSession();
                    util.AddDriverSessions();
                    util.AddLogicalNames();
                }
                else
                {
                    util = new ConfigStoreUtility(args[1]);
                    util.RemoveLogicalNames();
                    util.RemoveDriverSessions();
                    util.RemoveHardwareAssets();
                    util.RemoveSoftwareModule();
                }
                // Nothing reaches the store file until Update writes it, so a failure in any
                // earlier step leaves the file unchanged.
                util.Update();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            // This is reached only when no exception was thrown, so util is always assigned here.
            Print("Action log:", util.ActionLog);
            Print("Hardware Assets:", util.HardwareAssets);
            Print("Driver Sessions:", util.DriverSessions);
            Print("Logical Names:", util.LogicalNames);
            return 0;
        }

        private static void Print(string title, ArrayList lines)
        {
            Console.WriteLine(title);
            foreach (string line in lines)
                Console.WriteLine("  " + line);
        }
    }
}
