/*
 * Registers itself as the palette service's seamless host when constructed, serves MFC dialog
 * highlights from Highlighter, and re-raises the Highlight class's state-changed and refreshed
 * events as its own.
 */
using Autodesk.Windows.Palettes;
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.AcSeamless
{
    internal class HighlighterHost : IAcSeamlessHost
    {
        public HighlighterHost()
        {
            PaletteService.AcSeamlessHost = this;
        
            Highlight.HighlightStateChanged += (sender, args) => { HighlightStateChanged?.Invoke(sender, args); };
            Highlight.HighlightRefreshed += (sender, args) => { HighlightRefreshed?.Invoke(sender, args); };
        }

        /// <summary>
        /// The finalizer clears that registration again.
        /// </summary>
        ~HighlighterHost()
        {
            PaletteService.AcSeamlessHost = null;
        }

        public List<HighlightItemInfo> GetMFCDialogHighlightItems(string dialogName)
        {
            return Highlighter.GetMFCDialogHighlightItems(dialogName);
        }

        public event EventHandler HighlightStateChanged;
        public event EventHandler HighlightRefreshed;
    }
}
