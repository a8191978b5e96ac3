// Stand-in for BepInEx (plug-in attributes, paths, config files, logging and a tiny chainloader), written for PenPosts.
namespace BepInEx
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using global::BepInEx.Configuration;
    using global::BepInEx.Logging;

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub, which keeps only the GUID and name;
        /// BepInEx's attribute parses the version string into a System.Version and exposes it as a
        /// Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both arguments are discarded in this stub and nothing reads the attribute, so no
        /// dependency is checked or ordered; BepInEx keeps the GUID and flags, and its chainloader
        /// uses them to sort plug-ins and to skip any whose hard dependency is absent.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Can't create an instance of " + GetType().FullName
                    + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = global::BepInEx.Logging.Logger.CreateLogSource(info.Name);
        }

        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    namespace Configuration
    {
        public class ConfigDefinition : IEquatable<ConfigDefinition>
        {
            public ConfigDefinition(string section, string key)
            {
                Section = section ?? throw new ArgumentNullException(nameof(section));
                Key = key ?? throw new ArgumentNullException(nameof(key));
            }

            public string Section { get; }
            public string Key { get; }

            public bool Equals(ConfigDefinition other) =>
                other != null && string.Equals(Section, other.Section, StringComparison.Ordinal) && string.Equals(Key, other.Key, StringComparison.Ordinal);

            public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
            public override int GetHashCode() => HashCode.Combine(StringComparer.Ordinal.GetHashCode(Section), StringComparer.Ordinal.GetHashCode(Key));
        }

        public class ConfigDescription
        {
            /// <summary>
            /// The tags are ignored in this stub, unlike BepInEx, which stores them in a Tags
            /// property for other plug-ins to read.
            /// </summary>
            public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
            {
                Description = description ?? "";
                AcceptableValues = acceptableValues;
            }

            public string Description { get; }
            public AcceptableValueBase AcceptableValues { get; }
        }

        public abstract class AcceptableValueBase
        {
            protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

            public Type ValueType { get; }
            public abstract object Clamp(object value);

            /// <summary>The "# Acceptable ..." comment line written above the setting, or null.</summary>
            internal virtual string DescriptionLine => null;
        }

        public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
        {
            public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
            {
                if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
                if (minValue == null) throw new ArgumentNullException(nameof(minValue));
                if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
                MinValue = minValue;
                MaxValue = maxValue;
            }

            public T MinValue { get; }
            public T MaxValue { get; }

            public override object Clamp(object value)
            {
                if (MinValue.CompareTo(value) > 0) return MinValue;
                if (MaxValue.CompareTo(value) < 0) return MaxValue;
                return value;
            }

            internal override string DescriptionLine => "# Acceptable value range: From "
                + ConfigEntryBase.Serialize(MinValue, typeof(T)) + " to " + ConfigEntryBase.Serialize(MaxValue, typeof(T));
        }

        public abstract class ConfigEntryBase
        {
            private protected ConfigEntryBase(ConfigFile configFile, Type settingType, object defaultValue, ConfigDescription configDescription)
            {
                ConfigFile = configFile;
                SettingType = settingType;
                DefaultValue = defaultValue;
                Description = configDescription ?? new ConfigDescription("");
            }

            public ConfigFile ConfigFile { get; }
            public ConfigDescription Description { get; }
            public Type SettingType { get; }
            public object DefaultValue { get; }
            public abstract object BoxedValue { get; set; }

            public string GetSerializedValue() => Serialize(BoxedValue, SettingType);

            public void SetSerializedValue(string value)
            {
                if (TryParse(value, SettingType, out object parsed)) BoxedValue = parsed;
            }

            internal static bool IsSupported(Type t) =>
                t == typeof(bool) || t == typeof(int) || t == typeof(float) || t == typeof(double) || t == typeof(string) || t.IsEnum;

            internal static string Serialize(object value, Type type)
            {
                switch (value)
                {
                    case null: return "";
                    case bool b: return b ? "true" : "false";
                    case string s: return Escape(s);
                    case IFormattable f when !type.IsEnum: return f.ToString(null, CultureInfo.InvariantCulture);
                    default: return value.ToString();
                }
            }

            internal static bool TryParse(string text, Type type, out object value)
            {
                value = null;
                if (text == null) return false;
                var inv = CultureInfo.InvariantCulture;
                if (type == typeof(string)) { value = Unescape(text); return true; }
                if (type == typeof(bool) && bool.TryParse(text, out bool b)) { value = b; return true; }
                if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, inv, out int i)) { value = i; return true; }
                if (type == typeof(float) && float.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, inv, out float f)) { value = f; return true; }
                if (type == typeof(double) && double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, inv, out double d)) { value = d; return true; }
                if (type.IsEnum)
                {
                    string t = text.Trim();
                    // By name only (a flags value may list several names, "A, B"); a bare number is not a name.
                    if (t.Length == 0 || char.IsDigit(t[0]) || t[0] == '-' || t[0] == '+') return false;
                    if (Enum.TryParse(type, t, true, out object e)) { value = e; return true; }
                }
                return false;
            }

            private static string Escape(string s) =>
                s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

            private static string Unescape(string s)
            {
                if (s.IndexOf('\\') < 0) return s;
                var sb = new StringBuilder(s.Length);
                for (int i = 0; i < s.Length; i++)
                {
                    char c = s[i];
                    if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                    char n = s[++i];
                    sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n == '\\' ? '\\' : n);
                }
                return sb.ToString();
            }

            /// <summary>Writes the comment lines BepInEx puts above a setting.</summary>
            internal void WriteDescription(TextWriter w)
            {
                if (!string.IsNullOrEmpty(Description.Description))
                    w.WriteLine("## " + Description.Description.Replace("\r\n", "\n").Replace("\n", "\n## "));
                w.WriteLine("# Setting type: " + SettingType.Name);
                w.WriteLine("# Default value: " + Serialize(DefaultValue, SettingType));
                string acceptable = Description.AcceptableValues?.DescriptionLine;
                if (acceptable != null) w.WriteLine(acceptable);
                else if (SettingType.IsEnum) w.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            }
        }

        public sealed class ConfigEntry<T> : ConfigEntryBase
        {
            private T _value;

            internal ConfigEntry(ConfigFile configFile, T defaultValue, ConfigDescription configDescription, T value)
                : base(configFile, typeof(T), defaultValue, configDescription)
            {
                _value = ClampValue(value);
            }

            public event EventHandler SettingChanged;

            public T Value
            {
                get => _value;
                set
                {
                    value = ClampValue(value);
                    if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                    _value = value;
                    SettingChanged?.Invoke(this, EventArgs.Empty);
                    ConfigFile.OnSettingChanged(this);
                }
            }

            public override object BoxedValue
            {
                get => Value;
                set => Value = (T)value;
            }

            private T ClampValue(T value)
            {
                var acceptable = Description.AcceptableValues;
                return acceptable != null ? (T)acceptable.Clamp(value) : value;
            }
        }

        public sealed class SettingChangedEventArgs : EventArgs
        {
            public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
            public ConfigEntryBase ChangedSetting { get; }
        }

        public class ConfigFile
        {
            private readonly object _lock = new object();
            private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

            public ConfigFile(string configPath)
            {
                if (configPath == null) throw new ArgumentNullException(nameof(configPath));
                ConfigFilePath = Path.GetFullPath(configPath);
                OrphanedEntries = new Dictionary<ConfigDefinition, string>();
                if (File.Exists(ConfigFilePath)) Read();
            }

            public string ConfigFilePath { get; }

            /// <summary>Every setting read from the file that nothing has bound yet, as its text.</summary>
            protected internal Dictionary<ConfigDefinition, string> OrphanedEntries { get; }

            public event EventHandler<SettingChangedEventArgs> SettingChanged;

            public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
                Bind(section, key, defaultValue, new ConfigDescription(description));

            public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            {
                if (!ConfigEntryBase.IsSupported(typeof(T)))
                    throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
                if (configDescription?.AcceptableValues != null && configDescription.AcceptableValues.ValueType != typeof(T))
                    throw new ArgumentException("AcceptableValues has a different type (" + configDescription.AcceptableValues.ValueType.Name
                        + ") than the setting type (" + typeof(T).Name + ")");
                var definition = new ConfigDefinition(section, key);
                ConfigEntry<T> entry;
                lock (_lock)
                {
                    if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
                    T value = defaultValue;
                    if (OrphanedEntries.TryGetValue(definition, out string text))
                    {
                        if (ConfigEntryBase.TryParse(text, typeof(T), out object parsed)) value = (T)parsed;
                        OrphanedEntries.Remove(definition);
                    }
                    entry = new ConfigEntry<T>(this, defaultValue, configDescription, value);
                    _entries.Add(definition, entry);
                }
                Save();
                return entry;
            }

            public void Save()
            {
                lock (_lock)
                {
                    var all = _entries.Select(e => (def: e.Key, entry: e.Value, text: e.Value.GetSerializedValue()))
                        .Concat(OrphanedEntries.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, text: o.Value)));
                    var w = new StringWriter(CultureInfo.InvariantCulture) { NewLine = "\n" };
                    w.WriteLine("## Settings file was created by BepInEx");
                    w.WriteLine();
                    foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                    {
                        w.WriteLine("[" + section.Key + "]");
                        w.WriteLine();
                        foreach (var x in section)
                        {
                            x.entry?.WriteDescription(w);
                            w.WriteLine(x.def.Key + " = " + x.text);
                            w.WriteLine();
                        }
                    }
                    string dir = Path.GetDirectoryName(ConfigFilePath);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllText(ConfigFilePath, w.ToString(), new UTF8Encoding(false));
                }
            }

            private void Read()
            {
                lock (_lock)
                {
                    string section = "";
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                        int eq = line.IndexOf('=');
                        if (eq < 0) continue;
                        OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                    }
                }
            }

            internal void OnSettingChanged(ConfigEntryBase changed)
            {
                SettingChanged?.Invoke(this, new SettingChangedEventArgs(changed));
                Save();
            }
        }
    }

    namespace Logging
    {
        [Flags]
        public enum LogLevel
        {
            None = 0,
            Fatal = 1,
            Error = 2,
            Warning = 4,
            Message = 8,
            Info = 16,
            Debug = 32,
            All = Fatal | Error | Warning | Message | Info | Debug
        }

        public interface ILogSource : IDisposable
        {
            string SourceName { get; }
            event EventHandler<LogEventArgs> LogEvent;
        }

        public interface ILogListener : IDisposable
        {
            void LogEvent(object sender, LogEventArgs eventArgs);
        }

        public class LogEventArgs : EventArgs
        {
            public LogEventArgs(object data, LogLevel level, ILogSource source)
            {
                Data = data;
                Level = level;
                Source = source;
            }

            public object Data { get; }
            public LogLevel Level { get; }
            public ILogSource Source { get; }

            public override string ToString() => $"[{Level,-7}:{Source?.SourceName,10}] {Data}";
        }

        public class ManualLogSource : ILogSource
        {
            public ManualLogSource(string sourceName) { SourceName = sourceName; }

            public string SourceName { get; }
            public event EventHandler<LogEventArgs> LogEvent;

            public void Log(LogLevel level, object data) => LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
            public void LogError(object data) => Log(LogLevel.Error, data);
            public void LogWarning(object data) => Log(LogLevel.Warning, data);
            public void LogInfo(object data) => Log(LogLevel.Info, data);
            public void LogDebug(object data) => Log(LogLevel.Debug, data);

            public void Dispose() => Logger.Sources.Remove(this);
        }

        /// <summary>Every line of every source in Sources goes to every listener in Listeners.</summary>
        public static class Logger
        {
            public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
            public static ICollection<ILogSource> Sources { get; } = new SourceCollection();

            public static ManualLogSource CreateLogSource(string sourceName)
            {
                var source = new ManualLogSource(sourceName);
                Sources.Add(source);
                return source;
            }

            private static void Forward(object sender, LogEventArgs eventArgs)
            {
                ILogListener[] listeners;
                lock (Listeners) listeners = Listeners.ToArray();
                foreach (var listener in listeners)
                {
                    try { listener.LogEvent(sender, eventArgs); }
                    catch (Exception) { }
                }
            }

            /// <summary>Hooks a source's lines up to the listeners while it is in the collection.</summary>
            private sealed class SourceCollection : Collection<ILogSource>
            {
                protected override void InsertItem(int index, ILogSource item)
                {
                    item.LogEvent += Forward;
                    base.InsertItem(index, item);
                }

                protected override void SetItem(int index, ILogSource item)
                {
                    this[index].LogEvent -= Forward;
                    item.LogEvent += Forward;
                    base.SetItem(index, item);
                }

                protected override void RemoveItem(int index)
                {
                    this[index].LogEvent -= Forward;
                    base.RemoveItem(index);
                }

                protected override void ClearItems()
                {
                    foreach (var source in this) source.LogEvent -= Forward;
                    base.ClearItems();
                }
            }
        }

        public class ConsoleLogListener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs eventArgs) => System.Console.Out.WriteLine(eventArgs.ToString());
            public void Dispose() { }
        }

        public class DiskLogListener : ILogListener
        {
            private readonly object _lock = new object();
            /// <summary>The log file's writer, as BepInEx's own.</summary>
            public TextWriter LogWriter { get; private set; }

            /// <summary>localPath is relative to Paths.BepInExRootPath (or absolute).</summary>
            public DiskLogListener(string localPath)
            {
                string path = Path.Combine(global::BepInEx.Paths.BepInExRootPath, localPath);
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The log always goes to the one path given, truncated on each start; BepInEx's
                // disk listener instead tries numbered file names when the log is held by another
                // process.
                var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                LogWriter = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
            }

            public LogLevel DisplayedLogLevel { get; } = LogLevel.Info | LogLevel.Message | LogLevel.Warning | LogLevel.Error | LogLevel.Fatal;

            public void LogEvent(object sender, LogEventArgs eventArgs)
            {
                if ((eventArgs.Level & DisplayedLogLevel) == 0) return;
                lock (_lock) LogWriter?.WriteLine(eventArgs.ToString());
            }

            public void Dispose()
            {
                lock (_lock)
                {
                    LogWriter?.Dispose();
                    LogWriter = null;
                }
            }
        }
    }

    namespace Bootstrap
    {
        /// <summary>The host's part: starts a plug-in the way BepInEx does at game start.</summary>
        public static class Chainloader
        {
            private static bool s_started;

            /// <summary>No console listener (set before the first Load).</summary>
            public static bool Quiet { get; set; }

            /// <summary>
            /// BepInEx's chainloader has no such call: it discovers plug-ins by scanning assemblies
            /// in its plugins folder and starts them in dependency order, while this stub starts
            /// only the one type passed in, with no scan or dependency check.
            /// </summary>
            public static T Load<T>() where T : BaseUnityPlugin
            {
                if (!s_started)
                {
                    s_started = true;
                    lock (Logger.Listeners)
                    {
                        if (!Quiet) Logger.Listeners.Add(new ConsoleLogListener());
                        Logger.Listeners.Add(new DiskLogListener("LogOutput.log"));
                    }
                }
                // Each call makes a fresh manager object, so two loads give two objects; BepInEx
                // creates one BepInEx_Manager object and adds every plug-in to it.
                var go = new UnityEngine.GameObject("BepInEx_Manager");
                return go.AddComponent<T>();
            }
        }
    }
}
