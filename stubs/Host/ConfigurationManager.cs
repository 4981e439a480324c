// Stand-in for the config-window plug-in (shudnal.ConfigurationManager): while its window is
// shown, it draws every loaded plug-in's entry that carries a custom drawer. Nothing else of a
// settings window.
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;

[BepInPlugin("shudnal.ConfigurationManager", "Configuration Manager", "1.0.0")]
public sealed class ConfigurationManager : BaseUnityPlugin
{
    public bool DisplayingWindow { get; set; }

    private void OnGUI()
    {
        if (!DisplayingWindow) { return; }
        foreach (var plugin in Chainloader.PluginInfos.Values.ToArray())
        {
            foreach (var entry in plugin.Instance.Config.Entries.ToArray())
            {
                var attributes = entry.Description.Tags.OfType<ConfigurationManagerAttributes>().FirstOrDefault();
                if (attributes != null && attributes.CustomDrawer != null) { attributes.CustomDrawer(entry); }
            }
        }
    }
}
