/*
 * Mutable struct grouping three flags, two nullable revision numbers and a ProductInfo; assigning
 * it copies it, so edits to a copy must be written back.
 */
using System;
using Autodesk.AutoCAD.Internal;

namespace Autodesk.AutoCAD.AcSeamless
{
	struct UpdatesState
    {
        public bool updateRegistry { get; set; }
        public bool isFirstHighlight { get; set; }
        public bool toBeHighlighted { get; set; }
        /// <summary>
        /// Null means no revision value is held, and a default instance leaves both revisions null.
        /// </summary>
        public UInt32? updatesPrevRevValue { get; set; }
        public UInt32? updatesCurrRevValue { get; set; }
        public ProductInfo prodInfo { get; set; }
    }
}
