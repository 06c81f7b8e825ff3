// Stand-in for AutoCAD (acad.exe): plays the host for the plug-in. It sets AutoCAD's services up from a
// session folder (settings.json, registry.reg, the installer's Update folder), loads AcSeamless.dll,
// calls its ExtensionApplication's Initialize, runs the commands read from standard input, one a line,
// then calls Terminate and saves the registry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.CustomMigrator;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;

namespace Acad
{
    public class Settings
    {
        public string UserRegistryProductRootKey { get; set; }
        public string MachineRegistryProductRootKey { get; set; }
        public string RoamableRootFolder { get; set; }
        public string UserDataCacheFolder { get; set; }
        public string Product { get; set; } = "ACAD";
        public bool SecondaryInstall { get; set; }
        public List<ProductInfo> Products { get; set; } = new List<ProductInfo>();
    }

    public static class Host
    {
        [DllImport("userdata.dll")]
        private static extern void acudSetCurrentProduct([MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.I1)] bool isSecondary);

        // Sets AutoCAD's services up from the session folder, as they stand when AutoCAD loads its plug-ins.
        public static void Open(string session)
        {
            var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(session, "settings.json")), new JsonSerializerOptions { IncludeFields = true });
            Registry.Load(Path.Combine(session, "registry.reg"));
            // The installer's part: the update's files stand in the plug-in's Update folder.
            var update = Path.Combine(AppContext.BaseDirectory, "Update");
            if (Directory.Exists(update))
            {
                Directory.Delete(update, true);
            }
            CopyFolder(Path.Combine(session, "Update"), update);
            Directory.SetCurrentDirectory(session);
            HostApplicationServices.Current = new HostApplicationServices
            {
                UserRegistryProductRootKey = settings.UserRegistryProductRootKey,
                MachineRegistryProductRootKey = settings.MachineRegistryProductRootKey,
                RoamableRootFolder = settings.RoamableRootFolder,
            };
            ServicePackInfo.Installed = settings.Products;
            MigUtil.UserDataCacheFolder = settings.UserDataCacheFolder;
            acudSetCurrentProduct(settings.Product, settings.SecondaryInstall);
            var profiles = Registry.CurrentUser.OpenSubKey(settings.UserRegistryProductRootKey + "\\Profiles");
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("CPROFILE", profiles?.GetValue(""));
            ComponentManager.Ribbon = new RibbonControl();
            ComponentManager.HelpButton = new RibbonMenuButton();
            RibbonServices.RibbonPaletteSet = new RibbonPaletteSet();
        }

        public static void CopyFolder(string from, string to)
        {
            foreach (var file in Directory.Exists(from) ? Directory.GetFiles(from, "*", SearchOption.AllDirectories) : [])
            {
                var target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        public static void Close(string session)
        {
            // The registry file is written only here, after Terminate, so changes made during the
            // session are lost if the program stops early; the Windows registry keeps each write
            // as it is made.
            Registry.Save(Path.Combine(session, "registry.reg"));
        }

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: acad <session folder>");
                return 2;
            }
            var session = Path.GetFullPath(args[0]);
            Open(session);
            var plugin = SystemObjects.DynamicLinker.LoadModule(Path.Combine(AppContext.BaseDirectory, "AcSeamless.dll"));
            var app = (IExtensionApplication)Activator.CreateInstance(plugin.GetCustomAttribute<ExtensionApplicationAttribute>().Type);
            Run("Initialize", app.Initialize);
            var commands = plugin.GetCustomAttributes<CommandClassAttribute>()
                .SelectMany(c => c.Type.GetMethods())
                .Where(m => m.GetCustomAttribute<CommandMethodAttribute>() != null)
                .ToDictionary(m => m.GetCustomAttribute<CommandMethodAttribute>().GlobalName, StringComparer.OrdinalIgnoreCase);
            Console.Write("Command: ");
            for (var line = Console.ReadLine(); line != null; line = Console.ReadLine())
            {
                if (commands.TryGetValue(line.Trim(), out var command))
                {
                    // An instance method gets a new object of its class on every call here, where
                    // AutoCAD keeps one instance per document.
                    Run(command.Name, () => command.Invoke(command.IsStatic ? null : Activator.CreateInstance(command.DeclaringType), null));
                }
                else if (line.Trim().Length > 0)
                {
                    Console.WriteLine($"Unknown command \"{line.Trim()}\".");
                }
                Console.Write("\nCommand: ");
            }
            Console.WriteLine();
            Run("Terminate", app.Terminate);
            Close(session);
            return 0;
        }

        private static void Run(string what, Action action)
        {
            try
            {
                action();
            }
            catch (System.Exception e)
            {
                var error = e.GetBaseException();
                Console.WriteLine($"Exception in {what}: {error.GetType().FullName}: {error.Message}");
            }
        }
    }
}
