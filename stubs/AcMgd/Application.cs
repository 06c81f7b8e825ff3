// Stand-in for AutoCAD's application services (Autodesk.AutoCAD.ApplicationServices, .Core,
// DatabaseServices, EditorInput, Windows.Data): the host's folders and registry roots, system
// variables by name, and the command line's keyword prompts, read from standard input.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows.Data;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static UIBindings UIBindings { get; } = new UIBindings();
    }

    public class UIBindings
    {
        public SystemVariableCollection SystemVariables { get; } = new SystemVariableCollection();
    }

    public static class SystemObjects
    {
        public static DynamicLinker DynamicLinker { get; } = new DynamicLinker();
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; } = new Document();
    }

    public class Document
    {
        public Editor Editor { get; } = new Editor();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        /// <summary>
        /// An unknown name gives null here, while AutoCAD's GetSystemVariable throws for a variable
        /// it does not know.
        /// </summary>
        public static object GetSystemVariable(string name) => ApplicationServices.Application.UIBindings.SystemVariables[name]?.Value;

        /// <summary>
        /// Any name is added and any value kept here, where AutoCAD throws on an unknown variable
        /// or on a value of the wrong type.
        /// </summary>
        public static void SetSystemVariable(string name, object value) => ApplicationServices.Application.UIBindings.SystemVariables.GetOrAdd(name).Value = value;
    }
}

namespace Autodesk.AutoCAD.Windows.Data
{
    public class SystemVariable : INotifyPropertyChanged
    {
        private object value;

        public event PropertyChangedEventHandler PropertyChanged;

        public object Value
        {
            get => value;
            set
            {
                if (!Equals(this.value, value))
                {
                    this.value = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
                }
            }
        }
    }

    // System variables by name; a leading '*' is dropped.
    public class SystemVariableCollection
    {
        private readonly Dictionary<string, SystemVariable> variables = new(StringComparer.OrdinalIgnoreCase);

        public SystemVariable this[string name] => variables.GetValueOrDefault(name.TrimStart('*'));

        internal SystemVariable GetOrAdd(string name)
        {
            name = name.TrimStart('*');
            return variables.TryGetValue(name, out var v) ? v : variables[name] = new SystemVariable();
        }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class HostApplicationServices
    {
        public static HostApplicationServices Current { get; set; }

        public string UserRegistryProductRootKey { get; set; }
        public string MachineRegistryProductRootKey { get; set; }
        public string RoamableRootFolder { get; set; }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        OK,
        None,
        Cancel,
    }

    public class PromptResult(PromptStatus status, string stringResult)
    {
        public PromptStatus Status { get; } = status;
        public string StringResult { get; } = stringResult;
    }

    public class KeywordCollection
    {
        internal List<(string Global, string Local)> Items { get; } = new();

        public string Default { get; set; }

        public void Add(string globalName, string localName) => Items.Add((globalName, localName));
    }

    public class PromptKeywordOptions(string message)
    {
        public string Message { get; } = message;
        public bool AllowNone { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }

    public class Editor
    {
        /// <summary>
        /// Writes to standard output, where AutoCAD's editor writes to the command line.
        /// </summary>
        public void WriteMessage(string message) => Console.Write(message);

        // Reads the answer from the host's input: a keyword's local or global name, or nothing for the default.
        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            var keywords = options.Keywords;
            var local = keywords.Items.FirstOrDefault(k => k.Global == keywords.Default).Local;
            while (true)
            {
                WriteMessage($"\n{options.Message} [{string.Join("/", keywords.Items.Select(k => k.Local))}]{(local == null ? "" : $" <{local}>")}: ");
                // Closed standard input ends the prompt with Cancel.
                var answer = Console.ReadLine()?.Trim();
                if (answer == null)
                {
                    return new PromptResult(PromptStatus.Cancel, null);
                }
                if (answer.Length == 0 && (keywords.Default != null || options.AllowNone))
                {
                    return new PromptResult(keywords.Default == null ? PromptStatus.None : PromptStatus.OK, keywords.Default);
                }
                var match = keywords.Items.FirstOrDefault(k => answer.Equals(k.Local, StringComparison.OrdinalIgnoreCase) || answer.Equals(k.Global, StringComparison.OrdinalIgnoreCase));
                if (match.Global != null)
                {
                    return new PromptResult(PromptStatus.OK, match.Global);
                }
                WriteMessage("\nInvalid option keyword.");
            }
        }
    }
}
