// The start: does the host's part. It builds the game objects Valheim would have, then BepInEx's
// chainloader loads the stand-in mods, Runeforging (the version given, 1.0.3 or 1.1.5) and the plug-in,
// whose log says which stages it enabled.
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Host {
    private static readonly Dictionary<string, string> Runeforging = new Dictionary<string, string> {
        { "1.0.3", "BalrondItemRarityLegacy" }, { "1.1.5", "BalrondItemRarity" }
    };

    public static void Main(string[] args) { Start(args.Length > 0 ? args[0] : "1.1.5"); }

    public static Player Start(string runeforgingVersion) {
        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        Chainloader.Load(typeof(Player).Assembly, Assembly.Load(Runeforging[runeforgingVersion]), typeof(Plugin).Assembly);
        return Player.m_localPlayer;
    }
}
