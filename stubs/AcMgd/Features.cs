// Stand-in for Autodesk.AutoCAD.Windows.Features: finds a WPF control by its Uid and marks it with an
// outline adorner. It takes WPF elements and needs the WPF runtime, which this machine does not run.
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Autodesk.AutoCAD.Windows.Features
{
    public static class Util
    {
        public enum AdornerPosition
        {
            Overlay,
        }

        public static object FindChildByUID(DependencyObject parent, string uid)
        {
            foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
            {
                if (child is UIElement element && element.Uid == uid)
                {
                    return element;
                }
                if (FindChildByUID(child, uid) is object found)
                {
                    return found;
                }
            }
            return null;
        }
    }

    public static class UIHighlighter
    {
        public enum AdornerType
        {
            Dependency,
        }

        public static void Highlight(FrameworkElement item, bool highlight, AdornerType type, Util.AdornerPosition position)
        {
            var layer = AdornerLayer.GetAdornerLayer(item);
            if (layer == null)
            {
                return;
            }
            foreach (var adorner in (layer.GetAdorners(item) ?? []).OfType<OutlineAdorner>())
            {
                layer.Remove(adorner);
            }
            if (highlight)
            {
                layer.Add(new OutlineAdorner(item));
            }
        }

        private class OutlineAdorner(UIElement element) : Adorner(element)
        {
            protected override void OnRender(DrawingContext drawingContext)
            {
                drawingContext.DrawRectangle(null, new Pen(Brushes.Orange, 2), new Rect(AdornedElement.RenderSize));
            }
        }
    }
}
