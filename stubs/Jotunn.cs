// Stand-in for the Jotunn modding library: its GUID, the network-compatibility and config-sync
// attributes the plug-in carries, and the config manager's attribute class. They only describe the
// plug-in; with a single player there is no peer to compare or sync with.
using System;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Minor }

    public enum AdminOnlyStrictness { Always }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness) { EnforceModOnClients = enforce; EnforceSameVersion = strictness; }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute : Attribute
    {
        public SynchronizationModeAttribute(AdminOnlyStrictness strictness) => EnforceAdminOnly = strictness;

        public AdminOnlyStrictness EnforceAdminOnly { get; }
    }
}

// The settings manager reads these from a setting's tags.
public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
    public int? Order;
}
