// Stand-in for AutoCAD's CustomizationSection (AcCui.dll): a CUIX file is here one XML document,
// the MenuGroup with its RibbonRoot and Workspaces. An element is written as its class name, its
// ElementID as the attribute UID, its Revision as a child, its other properties as attributes and
// its items as children (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Autodesk.AutoCAD.Customization
{
    public class CustomizationSection
    {
        private readonly string path;

        public static CUIHostServices HostServices { get; set; }

        public CustomizationSection(string path)
        {
            this.path = path;
            UIDTable = new UIDTable(this);
            MenuGroup = Read(XDocument.Load(path).Root, null) as MenuGroup ?? throw new InvalidDataException(path + " holds no MenuGroup.");
            MenuGroup.Section = this;
        }

        public MenuGroup MenuGroup { get; }
        public WorkspaceCollection Workspaces => MenuGroup.Workspaces;
        public UIDTable UIDTable { get; }
        public List<string> CUIParseError { get; } = new List<string>();

        public Workspace getWorkspace(string name)
        {
            return Workspaces.Cast<Workspace>().FirstOrDefault(w => w.Name == name);
        }

        public bool Save()
        {
            try
            {
                new XDocument(Write(MenuGroup)).Save(path);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }

        private ElementBase Read(XElement x, ElementBase parent)
        {
            var type = typeof(ElementBase).Assembly.GetType(typeof(ElementBase).Namespace + "." + x.Name.LocalName);
            if (type == null || type.IsAbstract || !typeof(ElementBase).IsAssignableFrom(type))
            {
                CUIParseError.Add($"Unknown element {x.Name.LocalName}.");
                return null;
            }
            var element = ElementBase.Create(type);
            element.Parent = parent;
            if (element is CustomizationElement ce)
            {
                ce.ElementID = (string)x.Attribute("UID");
            }
            foreach (var a in x.Attributes().Where(a => a.Name != "UID"))
            {
                var p = element.Stored.FirstOrDefault(p => p.Name == a.Name.LocalName || (p.PropertyType == typeof(XlateString) && p.Name + "UID" == a.Name.LocalName));
                Assign(element, p, a);
            }
            foreach (var c in x.Elements())
            {
                if (c.Name == "Revision" && element is CustomizationElement versioned)
                {
                    versioned.Revision = new Revision();
                    foreach (var a in c.Attributes())
                    {
                        Assign(versioned.Revision, typeof(Revision).GetProperty("Serialized" + a.Name.LocalName), a);
                    }
                    continue;
                }
                var child = Read(c, element);
                if (child == null)
                {
                    continue;
                }
                var owned = element.Stored.FirstOrDefault(p => p.PropertyType == child.GetType());
                var collection = element.Collections.FirstOrDefault(k => k.ItemType.IsInstanceOfType(child));
                if (owned != null)
                {
                    owned.SetValue(element, child);
                }
                else if (collection != null)
                {
                    collection.Append(child);
                }
                else
                {
                    CUIParseError.Add($"{c.Name.LocalName} cannot stand in {x.Name.LocalName}.");
                }
            }
            return element;
        }

        private void Assign(object target, PropertyInfo p, XAttribute a)
        {
            try
            {
                if (p == null)
                {
                    throw new FormatException("unknown attribute");
                }
                if (p.PropertyType == typeof(XlateString))
                {
                    var s = (XlateString)p.GetValue(target) ?? new XlateString(null);
                    if (p.Name == a.Name.LocalName) { s.Value = a.Value; } else { s.UID = a.Value; }
                    p.SetValue(target, s);
                }
                else
                {
                    var t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                    p.SetValue(target, t.IsEnum ? Enum.Parse(t, a.Value) : Convert.ChangeType(a.Value, t, CultureInfo.InvariantCulture));
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                CUIParseError.Add($"{a.Parent.Name.LocalName} {a.Name.LocalName}=\"{a.Value}\": {e.Message}");
            }
        }

        private static XElement Write(ElementBase element)
        {
            var x = new XElement(element.GetType().Name);
            if (element is CustomizationElement ce)
            {
                x.SetAttributeValue("UID", ce.ElementID);
                if (ce.Revision != null)
                {
                    x.Add(new XElement("Revision", typeof(Revision).GetProperties()
                        .Where(p => p.Name.StartsWith("Serialized", StringComparison.Ordinal) && p.GetValue(ce.Revision) != null)
                        .Select(p => new XAttribute(p.Name.Substring("Serialized".Length), p.GetValue(ce.Revision)))));
                }
            }
            foreach (var p in element.Stored)
            {
                switch (p.GetValue(element))
                {
                    case XlateString s:
                        x.SetAttributeValue(p.Name, s.Value);
                        x.SetAttributeValue(p.Name + "UID", s.UID);
                        break;
                    case ElementBase child:
                        x.Add(Write(child));
                        break;
                    case Revision:
                    case null:
                        break;
                    case var v:
                        x.Add(new XAttribute(p.Name, Convert.ToString(v, CultureInfo.InvariantCulture)));
                        break;
                }
            }
            foreach (var collection in element.Collections)
            {
                x.Add(collection.Cast<ElementBase>().Select(Write));
            }
            return x;
        }
    }
}
