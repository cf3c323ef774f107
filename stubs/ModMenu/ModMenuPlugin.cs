// Stand-in for the Mod Menu mod (kestrel.straftat.modmenu): its plug-in class, options made from config entries, and HideEntry.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;

namespace ModMenu
{
    // Loaded by the host before the plug-ins whose options it shows.
    [BepInPlugin("kestrel.straftat.modmenu", "Mod Menu", "1.0.0")]
    public class ModMenuPlugin : BaseUnityPlugin
    {
    }
}

namespace ModMenu.Options
{
    // One config entry of a loaded plug-in as the menu shows it.
    public class Option
    {
        public ConfigEntryBase BaseEntry { get; }

        public Option(ConfigEntryBase baseEntry)
        {
            BaseEntry = baseEntry;
        }

        public string Name
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return BaseEntry.Definition.Key; }
        }

        public string Section
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return BaseEntry.Definition.Section; }
        }

        public string Description
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return BaseEntry.Description.Description; }
        }
    }
}

namespace ModMenu.Api
{
    public static class ModMenuCustomisation
    {
        public static HashSet<ConfigEntryBase> HiddenEntries { get; } = new HashSet<ConfigEntryBase>();

        // A hidden entry gets no row in the option list.
        public static void HideEntry(ConfigEntryBase entry)
        {
            HiddenEntries.Add(entry);
        }
    }
}
