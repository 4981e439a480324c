// Stand-in for the Jotunn library: the network attributes the plug-in carries and the
// ConfigurationManagerAttributes whose admin-only entries stay locked until the player is admin.
using System;
using BepInEx.Configuration;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { VersionCheckOnly = 3 }
    public enum VersionStrictness { Patch = 3 }
    public enum AdminOnlyStrictness { Always = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SynchronizationMode : Attribute
    {
        public SynchronizationMode(AdminOnlyStrictness enforceAdminOnly) { }
    }
}

public sealed class ConfigurationManagerAttributes
{
    /// <summary>Single player is admin; the host clears this for a non-admin client.</summary>
    internal static bool PlayerIsAdmin = true;

    public string DispName;
    public int? Order;
    public bool? ShowRangeAsPercent;
    public bool? IsAdminOnly;
    public bool? IsAdvanced;
    public Action<ConfigEntryBase> CustomDrawer;
    public bool IsUnlocked { get { return IsAdminOnly != true || PlayerIsAdmin; } }
}
