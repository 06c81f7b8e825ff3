// Stand-in for Autodesk.AutoCAD.Runtime: how AutoCAD finds a plug-in's start and commands, the
// registry (kept in a .reg-style file that the host program loads at start and saves at exit),
// the dynamic linker and the extension loader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute(Type type) : Attribute
    {
        public Type Type { get; } = type;
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class CommandClassAttribute(Type type) : Attribute
    {
        public Type Type { get; } = type;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute(string globalName) : Attribute
    {
        public string GlobalName { get; } = globalName;
    }

    public class DynamicLinkerEventArgs(string fileName) : EventArgs
    {
        public string FileName { get; } = fileName;
    }

    public class DynamicLinker
    {
        public int ProductLcid { get; set; } = 1033;

        public event EventHandler<DynamicLinkerEventArgs> ModuleLoaded;

        public Assembly LoadModule(string fileName)
        {
            var assembly = Assembly.LoadFrom(fileName);
            ModuleLoaded?.Invoke(this, new DynamicLinkerEventArgs(fileName));
            return assembly;
        }
    }

    public static class ExtensionLoader
    {
        // The assembly of that file name in the application folder, the name matched without regard to case.
        public static Assembly Load(string fileName)
        {
            var file = Directory.GetFiles(AppContext.BaseDirectory).FirstOrDefault(f => string.Equals(Path.GetFileName(f), fileName, StringComparison.OrdinalIgnoreCase));
            return file == null ? null : Assembly.LoadFrom(file);
        }
    }

    public static class Registry
    {
        /// <summary>
        /// Both trees live only in memory here; unlike the Windows registry, nothing written
        /// survives unless Save is called.
        /// </summary>
        public static RegistryKey CurrentUser { get; private set; } = new RegistryKey("HKEY_CURRENT_USER");
        public static RegistryKey LocalMachine { get; private set; } = new RegistryKey("HKEY_LOCAL_MACHINE");

        // Replaces both trees with what the file holds: [ROOT\key\path] lines, then "name"= or @= values:
        // "text", dword:0000000a or hex:01,ff.
        public static void Load(string file)
        {
            CurrentUser = new RegistryKey("HKEY_CURRENT_USER");
            LocalMachine = new RegistryKey("HKEY_LOCAL_MACHINE");
            RegistryKey key = null;
            foreach (var line in File.Exists(file) ? File.ReadAllLines(file) : [])
            {
                var section = Regex.Match(line, @"^\[([^\\\]]+)\\?(.*)\]$");
                var value = Regex.Match(line, @"^(?:@|""((?:[^""\\]|\\.)*)"")=(?:""((?:[^""\\]|\\.)*)""|dword:([0-9a-fA-F]{8})|hex:([0-9a-fA-F,]*))$");
                if (section.Success)
                {
                    var root = new[] { CurrentUser, LocalMachine }.Single(r => r.Name == section.Groups[1].Value);
                    key = section.Groups[2].Value.Length > 0 ? root.CreateSubKey(section.Groups[2].Value) : root;
                }
                else if (value.Success && key != null)
                {
                    key.SetValue(Unescape(value.Groups[1].Value),
                        value.Groups[2].Success ? Unescape(value.Groups[2].Value)
                        : value.Groups[3].Success ? Convert.ToInt32(value.Groups[3].Value, 16)
                        : Convert.FromHexString(value.Groups[4].Value.Replace(",", "")));
                }
                else if (line.Trim().Length > 0)
                {
                    throw new InvalidDataException($"{file}: cannot read \"{line}\"");
                }
            }
        }

        public static void Save(string file)
        {
            var text = new StringBuilder();
            CurrentUser.Write(text, CurrentUser.Name);
            LocalMachine.Write(text, LocalMachine.Name);
            File.WriteAllText(file, text.ToString());
        }

        private static string Unescape(string s) => Regex.Replace(s, @"\\(.)", "$1");
    }

    public class RegistryKey : IDisposable
    {
        private readonly Dictionary<string, RegistryKey> subKeys = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, object> values = new(StringComparer.OrdinalIgnoreCase);

        internal RegistryKey(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// The writable flag is ignored here, so writes through a key opened read-only succeed,
        /// where the Windows registry throws.
        /// </summary>
        public RegistryKey OpenSubKey(string name, bool writable = false)
        {
            var key = this;
            foreach (var part in name.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!key.subKeys.TryGetValue(part, out key))
                {
                    return null;
                }
            }
            return key;
        }

        public RegistryKey CreateSubKey(string name)
        {
            var key = this;
            foreach (var part in name.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!key.subKeys.TryGetValue(part, out var next))
                {
                    // A subkey's Name is only its own part here, where the Windows registry gives
                    // the full path from the root.
                    key.subKeys[part] = next = new RegistryKey(part);
                }
                key = next;
            }
            return key;
        }

        public string[] GetSubKeyNames() => subKeys.Keys.ToArray();

        public object GetValue(string name, object defaultValue = null) => values.TryGetValue(name ?? "", out var v) ? v : defaultValue;

        // As the Windows registry does: an int is a DWORD, a byte array binary data, anything else its text.
        public void SetValue(string name, object value)
        {
            ArgumentNullException.ThrowIfNull(value);
            // A string array is stored as its ToString text here, while the Windows registry keeps
            // it as a multi-string value.
            values[name ?? ""] = value is int or byte[] ? value : value.ToString();
        }

        public void SetValue(string name, object value, RegistryValueKind kind)
        {
            // Only DWord changes the stored type here; other kinds fall back to the type-based
            // rule, without the Windows check that the value fits the kind.
            SetValue(name, kind == RegistryValueKind.DWord ? Convert.ToInt32(value) : value);
        }

        /// <summary>
        /// Does nothing here; the Windows registry class closes the key's handle.
        /// </summary>
        public void Dispose()
        {
        }

        internal void Write(StringBuilder text, string path)
        {
            text.AppendLine($"[{path}]");
            foreach (var (name, value) in values)
            {
                text.Append(name.Length == 0 ? "@" : $"\"{Escape(name)}\"").Append('=').AppendLine(value switch
                {
                    int i => $"dword:{i:x8}",
                    byte[] b => "hex:" + string.Join(",", b.Select(x => x.ToString("x2"))),
                    var s => $"\"{Escape((string)s)}\"",
                });
            }
            text.AppendLine();
            foreach (var (name, key) in subKeys)
            {
                key.Write(text, path + "\\" + name);
            }
        }

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}
