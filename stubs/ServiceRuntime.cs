// Stand-in for the Azure role runtime: settings from ServiceConfiguration.cscfg beside the program;
// nothing raises Changing or Changed; RequestRecycle ends the process.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.WindowsAzure.Diagnostics
{
}

namespace Microsoft.WindowsAzure.ServiceRuntime
{
    public abstract class RoleEntryPoint
    {
        public virtual bool OnStart() => true;

        public abstract void Run();
    }

    public static class RoleEnvironment
    {
        public static event EventHandler<RoleEnvironmentChangingEventArgs> Changing;
        public static event EventHandler<RoleEnvironmentChangedEventArgs> Changed;

        public static string GetConfigurationSettingValue(string configurationSettingName)
        {
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceConfiguration.cscfg");
            // A name with no match, or with more than one, makes Single throw
            // InvalidOperationException in this stub; the Azure runtime throws
            // RoleEnvironmentException for a missing setting.
            var setting = XDocument.Load(file).Descendants().Single(s => (string)s.Attribute("name") == configurationSettingName);
            return setting.Attribute("value").Value;
        }

        public static void RequestRecycle() => Environment.Exit(0);
    }

    public class RoleEnvironmentChangingEventArgs : CancelEventArgs
    {
        public IEnumerable<RoleEnvironmentChange> Changes { get; set; }
    }

    public class RoleEnvironmentChangedEventArgs : EventArgs
    {
        public IEnumerable<RoleEnvironmentChange> Changes { get; set; }
    }

    public abstract class RoleEnvironmentChange
    {
    }

    public class RoleEnvironmentConfigurationSettingChange : RoleEnvironmentChange
    {
        public string ConfigurationSettingName { get; set; }
    }
}
