// Stand-in for BepInEx (the plug-in loader: plug-in base class, settings, logging, loaded plug-ins)
// and LethalConfig (the in-game settings menu), called members only; plus the two HarmonyX calls the
// plug-in makes, handed on to Lib.Harmony.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile();
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    public class PluginInfo { }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by guid; the loader (here, the example) fills it.</summary>
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level}:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Settings kept in memory for this run; ranges and descriptions are not kept.</summary>
    public class ConfigFile
    {
        /// <summary>
        /// Each call makes a new entry. Binding the same section and key twice therefore gives two
        /// separate entries here, whereas BepInEx returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) => new(section, key, defaultValue);
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => new(section, key, defaultValue);
    }

    public abstract class ConfigEntryBase(string section, string key)
    {
        public string Section { get; } = section;
        public string Key { get; } = key;
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T>(string section, string key, T value) : ConfigEntryBase(section, key)
    {
        public T Value { get; set; } = value;
        public override object BoxedValue { get => Value; set => Value = (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues) { }
    }

    public abstract class AcceptableValueBase { }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase
    {
        public AcceptableValueRange(T minValue, T maxValue) { }
    }
}

namespace LethalConfig
{
    using LethalConfig.ConfigItems;

    public static class LethalConfigManager
    {
        /// <summary>The menu's items, in the order they were added.</summary>
        public static readonly List<BaseConfigItem> Items = new();
        public static void AddConfigItem(BaseConfigItem configItem) => Items.Add(configItem);
    }
}

namespace LethalConfig.ConfigItems
{
    public abstract class BaseConfigItem(ConfigEntryBase entry, bool requiresRestart)
    {
        public ConfigEntryBase Entry { get; } = entry;
        public bool RequiresRestart { get; } = requiresRestart;
    }

    public sealed class IntInputFieldConfigItem(ConfigEntry<int> entry, bool requiresRestart) : BaseConfigItem(entry, requiresRestart);
    public sealed class FloatSliderConfigItem(ConfigEntry<float> entry, bool requiresRestart) : BaseConfigItem(entry, requiresRestart);
    public sealed class BoolCheckBoxConfigItem(ConfigEntry<bool> entry, bool requiresRestart) : BaseConfigItem(entry, requiresRestart);
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's forms of two calls, handed on to Lib.Harmony.</summary>
    public static class HarmonyXCalls
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
