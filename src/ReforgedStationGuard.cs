/*
 * Patches ReforgedPotential 2.0.4's DoCraftingPrefix so its crafting-station reads accept a
 * missing station. The m_upgrader field read becomes IsUpgrader, and the following station name
 * read becomes StationName. Install returns false when the plugin is absent or is another version,
 * and throws when the method's shape or the expected instruction pattern differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

// Crafting can run with no local CraftingStation. These patches only
// adapt ReforgedPotential's prefix expression/diagnostic.
internal static class ReforgedStationGuard {
    internal static bool Install(Harmony harmony) {
        PluginInfo plugin;
        // Exact known version only. Different versions, including an intentional
        // upstream fix, are left untouched.
        if (!Chainloader.PluginInfos.TryGetValue("akuichi.ReforgedPotential", out plugin)) return false;
        if (plugin.Metadata.Version != new Version(2, 0, 4)) return false;
        MethodInfo method = AccessTools.Method(plugin.Instance.GetType().Assembly.GetType(
            "ReforgedPotential.ReforgedPotential+InventoryGuiPatch", true), "DoCraftingPrefix");
        if (method == null || method.ReturnType != typeof(bool) || method.GetParameters().Length != 3)
            throw new MissingMethodException("ReforgedPotential crafting contract changed");
        harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ReforgedStationGuard), "NullableStation"));
        return true;
    }
    /// <summary>
    /// Unity's bool conversion is false for null and destroyed objects, so a missing station reads
    /// as not an upgrader and StationName returns a fixed label instead.
    /// </summary>
    private static bool IsUpgrader(CraftingStation station) { return station && station.m_upgrader; }
    private static string StationName(UnityEngine.Object station) {
        return station ? station.name : "(hand crafting)";
    }

    internal static IEnumerable<CodeInstruction> NullableStation(IEnumerable<CodeInstruction> instructions) {
        List<CodeInstruction> result = instructions.Select(i => new CodeInstruction(i)).ToList();
        // ldfld takes the station from the stack and pushes its field. A static call with one
        // CraftingStation parameter has the same stack effect, so only the opcode and operand
        // change. Exactly one such read must exist.
        CodeInstruction[] fields = result.Where(i => i.LoadsField(AccessTools.Field(typeof(CraftingStation), "m_upgrader"))).ToArray();
        if (fields.Length != 1) throw new InvalidOperationException("Unrecognized ReforgedPotential station access");
        int field = result.IndexOf(fields[0]);
        // Searches after the field read for the first Object.name getter. FindIndex returns -1
        // when there is none, and the name < 1 test rejects that.
        int name = result.FindIndex(field + 1, i => i.Calls(AccessTools.PropertyGetter(typeof(UnityEngine.Object), "name")));
        // Same local, directly followed by `.name`.
        if (name < 1 || name - field > 30 || !result[name - 1].IsLdloc() ||
            result[name - 1].opcode != result[field - 1].opcode || !Equals(result[name - 1].operand, result[field - 1].operand))
            throw new InvalidOperationException("Unrecognized ReforgedPotential station diagnostic");
        fields[0].opcode = OpCodes.Call; fields[0].operand = AccessTools.Method(typeof(ReforgedStationGuard), "IsUpgrader");
        result[name].opcode = OpCodes.Call; result[name].operand = AccessTools.Method(typeof(ReforgedStationGuard), "StationName");
        return result;
    }
}
