// Stand-in for BepInEx: plug-in attributes, the plug-in base class with its log, and a chainloader that
// loads the plug-in classes of the assemblies it is given, in order. Also HarmonyX's UnpatchSelf, which
// BepInEx's Harmony has and Lib.Harmony lacks.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both constructors discard their arguments, and this stub's chainloader loads plug-ins in
        /// the given order. BepInEx sorts plug-ins by dependency and skips one whose hard
        /// dependency is missing.
        /// </summary>
        public BepInDependency(string guid, string minimumVersion) { }
        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour {
        protected Logging.ManualLogSource Logger { get; }
        protected BaseUnityPlugin() { Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name); }
    }

    public class PluginInfo {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Logging {
    public class ManualLogSource {
        private readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object message) { Log("Info", message); }
        public void LogWarning(object message) { Log("Warning", message); }
        public void LogError(object message) { Log("Error", message); }
        private void Log(string level, object message) { Console.WriteLine("[" + level + ": " + source + "] " + message); }
    }
}

namespace BepInEx.Bootstrap {
    public static class Chainloader {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static void Load(params Assembly[] assemblies) {
            foreach (Assembly assembly in assemblies)
                foreach (Type type in assembly.GetTypes()) {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    PluginInfo info = PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
                    info.Instance = (BaseUnityPlugin)new GameObject(metadata.GUID).AddComponent(type);
                }
        }
    }
}

namespace BepInEx.Configuration {
    /// <summary>
    /// Only holds a value, with no config file behind it and no change event, unlike entries made
    /// by BepInEx's ConfigFile.Bind.
    /// </summary>
    public class ConfigEntry<T> {
        public T Value { get; set; }
        public ConfigEntry(T value) { Value = value; }
    }
}

namespace HarmonyLib {
    public static class HarmonyXExtensions {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
