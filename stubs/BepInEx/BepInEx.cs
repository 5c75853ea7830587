// Stand-in for the BepInEx mod loader (not BepInEx's code): plug-in base class and attributes, config file, console log, loader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// BepInEx also has SoftDependency = 2; this stub drops both constructor arguments, so
        /// dependencies are never checked, while BepInEx skips a plug-in whose hard dependency is
        /// missing.
        /// </summary>
        public enum DependencyFlags { HardDependency = 1 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    // Config (BepInEx/config/<GUID>.cfg under the working folder) and Logger (the plug-in's name) are ready before Awake.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            if (info == null) throw new InvalidOperationException(GetType().Name + " has no [BepInPlugin]");
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Loads the assembly, finds its [BepInPlugin] class and adds it to a new GameObject named after
        // the GUID (so its Awake runs); returns the plug-in.
        public static BaseUnityPlugin LoadPlugin(string assemblyPath)
        {
            string name = AssemblyName.GetAssemblyName(assemblyPath).Name;
            Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(assemblyPath);
            Type[] types;
            try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            Type type = types.FirstOrDefault(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                ?? throw new InvalidOperationException("no [BepInPlugin] class in " + assemblyPath);
            var info = type.GetCustomAttribute<BepInPlugin>();
            new ManualLogSource("BepInEx").LogMessage($"Loading [{info.Name} {info.Version}]");
            // BepInEx adds every plug-in to one shared manager object rather than to a new object
            // per GUID.
            return (BaseUnityPlugin)new GameObject(info.GUID).AddComponent(type);
        }
    }
}

namespace BepInEx.Configuration
{
    // Reads "[Section]" and "Key = Value" lines; '#' lines and blanks are skipped. Never writes.
    public class ConfigFile
    {
        readonly Dictionary<(string, string), string> _values = new Dictionary<(string, string), string>();

        /// <summary>
        /// Unlike BepInEx, which creates the file when it is missing and saves each bound entry's
        /// default into it, this stub only reads a file that already exists.
        /// </summary>
        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // The file's value converted to T (invariant culture), the default when missing or unparsable, clamped into an acceptable range.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(defaultValue, configDescription);
            if (_values.TryGetValue((section, key), out string text))
            {
                try { entry.Value = Parse<T>(text); } catch (Exception) { }
            }
            return entry;
        }

        static T Parse<T>(string text)
        {
            Type t = typeof(T);
            if (t == typeof(string)) return (T)(object)text;
            if (t.IsEnum) return (T)Enum.Parse(t, text, true);
            if (t == typeof(float)) return (T)(object)float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            return (T)Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigDescription
    {
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    // A bound setting; a value set outside its acceptable range is clamped into it.
    public class ConfigEntry<T>
    {
        T _value;
        public ConfigDescription Description { get; }
        public T Value
        {
            get => _value;
            set => _value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }
        public ConfigEntry(T value, ConfigDescription description) { Description = description; Value = value; }
    }
}

namespace BepInEx.Logging
{
    // Prints each line to standard output as BepInEx's console does: "[Info   :SourceName] text".
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        void Log(string level, object data) => Console.Out.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogMessage(object data) => Log("Message", data);
    }
}
