// Stand-in for AutoCAD's CUI model (AcCui.dll, Autodesk.AutoCAD.Customization): the elements,
// collections and revisions of a customization file, as the seamless-update code reads and writes them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Autodesk.AutoCAD.Customization
{
    public class CUIHostServices
    {
    }

    // The CUI's mode; the seamless updater switches it to distribution mode through reflection while it merges.
    internal static class CUISharedUtil
    {
#pragma warning disable CS0169, CS0649
        private static bool _isModeComputed;
        private static int _mode;
#pragma warning restore CS0169, CS0649
    }

    public class UIDTable
    {
        private static int nextID;
        private readonly CustomizationSection section;

        public static bool GenerateNonRandomIDs { get; set; }

        internal UIDTable(CustomizationSection section)
        {
            this.section = section;
        }

        public bool Contains(string id)
        {
            return section.MenuGroup.Descendants().OfType<CustomizationElement>().Any(e => e.ElementID == id);
        }

        internal static string NewID()
        {
            return GenerateNonRandomIDs ? $"ID_{++nextID:D6}" : "ID_" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
        }
    }

    public class XlateString
    {
        public XlateString(string value)
        {
            Value = value;
        }

        public string Value { get; set; }
        public string UID { get; set; } = "XLS_" + UIDTable.NewID();

        public override string ToString() => Value;
    }

    public enum UpdateType
    {
        Unspecified,
        Modified,
        Renamed,
    }

    public class Revision
    {
        public int SerializedMajorVersion { get; set; }
        public int SerializedMinorVersion { get; set; }
        public int SerializedUserVersion { get; set; }
        public int SerializedUpdateVersion { get; set; }
        public UpdateType SerializedUpdateType { get; set; }
        public string SerializedUpdateSource { get; set; }

        public int MajorVersion => SerializedMajorVersion;
        public int MinorVersion => SerializedMinorVersion;
        public int UserVersion => SerializedUserVersion;
        public int UpdateVersion => SerializedUpdateVersion;
        public UpdateType UpdateType => SerializedUpdateType;
        public string UpdateSource => SerializedUpdateSource;

        public static bool operator <(Revision a, Revision b) => Version(a).CompareTo(Version(b)) < 0;
        public static bool operator >(Revision a, Revision b) => Version(a).CompareTo(Version(b)) > 0;

        private static (int, int, int) Version(Revision r) => r == null ? (-1, -1, -1) : (r.MajorVersion, r.MinorVersion, r.UpdateVersion);

        internal Revision Copy() => (Revision)MemberwiseClone();
    }

    public abstract class ElementBase
    {
        public ElementBase Parent { get; internal set; }
        public virtual CustomizationSection CustomizationSection => Parent?.CustomizationSection;

        // What a CUIX file stores of the element: its settable properties (attributes, revision, owned elements) ...
        internal IEnumerable<PropertyInfo> Stored => GetType().GetProperties()
            .Where(p => p.SetMethod?.IsPublic == true && p.Name != "ElementID" && p.GetIndexParameters().Length == 0);

        // ... and its collections of child items.
        internal IEnumerable<CustomizationCollection> Collections => GetType().GetProperties()
            .Where(p => typeof(CustomizationCollection).IsAssignableFrom(p.PropertyType))
            .Select(p => (CustomizationCollection)p.GetValue(this));

        internal IEnumerable<ElementBase> Descendants()
        {
            var owned = Stored.Where(p => typeof(ElementBase).IsAssignableFrom(p.PropertyType)).Select(p => (ElementBase)p.GetValue(this));
            var children = owned.Where(e => e != null).Concat(Collections.SelectMany(c => c.Cast<ElementBase>()));
            return children.SelectMany(c => c.Descendants().Prepend(c));
        }

        protected T Own<T>(ref T collection) where T : CustomizationCollection, new()
        {
            return collection ??= new T { Owner = this };
        }

        internal static ElementBase Create(Type type)
        {
            var ctor = type.GetConstructors()[0];
            return (ElementBase)ctor.Invoke(new object[ctor.GetParameters().Length]);
        }
    }

    public class CustomizationElement : ElementBase
    {
        public string ElementID { get; set; } = UIDTable.NewID();
        public Revision Revision { get; set; }

        public void SetRevision()
        {
            Revision ??= new Revision();
        }

        // Copies the properties of src and copies of its child items; the copies get new ElementIDs and XlateString UIDs.
        public void CopyFrom(CustomizationElement src)
        {
            foreach (var p in Stored)
            {
                p.SetValue(this, p.GetValue(src) switch
                {
                    XlateString s => new XlateString(s.Value),
                    Revision r => r.Copy(),
                    var v => v,
                });
            }
            foreach (var (mine, theirs) in Collections.Zip(src.Collections))
            {
                mine.Clear();
                foreach (CustomizationElement item in theirs)
                {
                    mine.Append(item.CloneElement());
                }
            }
        }

        internal CustomizationElement CloneElement()
        {
            var copy = (CustomizationElement)Create(GetType());
            copy.CopyFrom(this);
            return copy;
        }
    }

    public abstract class CustomizationCollection : CollectionBase
    {
        internal ElementBase Owner { get; set; }
        internal abstract Type ItemType { get; }

        public CustomizationElement this[int index] => (CustomizationElement)List[index];

        public int IndexOf(string elementID)
        {
            for (int i = 0; i < Count; i++)
            {
                if (this[i].ElementID == elementID)
                {
                    return i;
                }
            }
            return -1;
        }

        internal void Append(ElementBase item) => List.Add(item);

        // Adding an item makes the collection's owner its parent; a collection of no element leaves it where it stands.
        protected override void OnInsertComplete(int index, object value)
        {
            if (Owner != null)
            {
                ((ElementBase)value).Parent = Owner;
            }
        }
    }

    public class CustomizationCollection<T> : CustomizationCollection where T : CustomizationElement
    {
        internal override Type ItemType => typeof(T);

        public new T this[int index] => (T)List[index];
        public T this[string elementID] => IndexOf(elementID) is var i && i >= 0 ? this[i] : null;

        public void Add(T item) => List.Add(item);
        public void Insert(int index, T item) => List.Insert(index, item);
        public int IndexOf(T item) => List.IndexOf(item);

        public void Remove(T item)
        {
            int i = List.IndexOf(item);
            if (i >= 0)
            {
                List.RemoveAt(i);
            }
        }
    }

    public class RibbonItemsCollectionBase<T> : CustomizationCollection<T> where T : RibbonItem
    {
    }

    public class RibbonItemCollection : RibbonItemsCollectionBase<RibbonItem>
    {
    }

    public class WorkspaceCollection : CustomizationCollection<Workspace>
    {
    }

    public class WorkspaceRibbonTabCollection : CustomizationCollection<WSRibbonTabSourceReference>
    {
    }

    public class WorkspaceRibbonPanelCollection : CustomizationCollection<WSRibbonPanelSourceReference>
    {
    }

    public class MenuGroup : ElementBase
    {
        private WorkspaceCollection workspaces;

        public MenuGroup()
        {
            RibbonRoot = new RibbonRoot { Parent = this };
        }

        internal CustomizationSection Section { get; set; }
        public override CustomizationSection CustomizationSection => Section;

        public string Name { get; set; }
        public RibbonRoot RibbonRoot { get; set; }
        public WorkspaceCollection Workspaces => Own(ref workspaces);
    }

    public class RibbonRoot : ElementBase
    {
        private RibbonItemsCollectionBase<RibbonPanelSource> panels;
        private RibbonItemsCollectionBase<RibbonTabSource> tabs;
        private RibbonItemsCollectionBase<RibbonTabSelector> selectors;

        public RibbonItemsCollectionBase<RibbonPanelSource> RibbonPanelSources => Own(ref panels);
        public RibbonItemsCollectionBase<RibbonTabSource> RibbonTabSources => Own(ref tabs);
        public RibbonItemsCollectionBase<RibbonTabSelector> RibbonTabSelectors => Own(ref selectors);
    }

    public class VersionableElement : CustomizationElement
    {
    }

    public abstract class RibbonItem : VersionableElement
    {
        protected RibbonItem(ElementBase parent = null)
        {
            Parent = parent;
        }

        public XlateString Text { get; set; }

        public RibbonItem Clone() => (RibbonItem)CloneElement();
    }

    public class RibbonPanelSource : RibbonItem
    {
        private RibbonItemCollection items;
        public RibbonItemCollection Items => Own(ref items);
    }

    public class RibbonTabSource : RibbonItem
    {
        private RibbonItemCollection items;
        public RibbonItemCollection Items => Own(ref items);
    }

    public class RibbonTabSelector : RibbonItem
    {
    }

    public class RibbonPanelSourceReference : RibbonItem
    {
        public string PanelId { get; set; }
    }

    public class RibbonRow : RibbonItem
    {
        private RibbonItemCollection items;

        public RibbonRow(ElementBase parent = null) : base(parent)
        {
        }

        public RibbonItemCollection Items => Own(ref items);
    }

    public abstract class AbstractRibbonSubPanel : RibbonItem
    {
        private RibbonItemCollection items;

        protected AbstractRibbonSubPanel(ElementBase parent = null) : base(parent)
        {
        }

        public RibbonItemCollection Items => Own(ref items);
    }

    public class RibbonRowPanel : AbstractRibbonSubPanel
    {
        public RibbonRowPanel(ElementBase parent = null) : base(parent)
        {
        }
    }

    public class RibbonFoldPanel : AbstractRibbonSubPanel
    {
    }

    public class RibbonSeparator : RibbonItem
    {
    }

    public class RibbonPanelBreak : RibbonItem
    {
    }

    public enum RibbonButtonStyle
    {
        SmallWithText,
        LargeWithText,
    }

    public class RibbonCommandButton : RibbonItem
    {
        public RibbonButtonStyle ButtonStyle { get; set; }
    }

    public class RibbonDialogBoxLauncher : RibbonItem
    {
    }

    public class RibbonSplitButton : RibbonItem
    {
        private RibbonItemCollection items;

        public RibbonButtonStyle ButtonStyle { get; set; }
        public RibbonItemCollection Items => Own(ref items);
    }

    public class Workspace : VersionableElement
    {
        public string Name { get; set; }
        public WSRibbonRoot WorkspaceRibbonRoot { get; set; }
    }

    public class WSRibbonRoot : VersionableElement
    {
        private WorkspaceRibbonTabCollection tabs;
        public WorkspaceRibbonTabCollection WorkspaceTabs => Own(ref tabs);
    }

    public class WSRibbonTabSourceReference : VersionableElement
    {
        private WorkspaceRibbonPanelCollection panels;

        public WSRibbonTabSourceReference(ElementBase parent = null)
        {
            Parent = parent;
        }

        public string TabId { get; set; }
        public bool Show { get; set; }
        public RibbonTabSource TabSource => CustomizationSection?.MenuGroup.RibbonRoot.RibbonTabSources[TabId];
        public WorkspaceRibbonPanelCollection Panels => Own(ref panels);
    }

    public class WSRibbonPanelSourceReference : VersionableElement
    {
        public string PanelId { get; set; }
        public bool Show { get; set; }

        public WSRibbonPanelSourceReference Clone() => (WSRibbonPanelSourceReference)CloneElement();
    }
}
