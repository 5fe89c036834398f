/*
 * Holds the shared colours, line widths and marker sizes used by the map, ground and tooltip
 * drawing. Protection and Range each get their own fill, edge and width, and a dark halo and hover
 * marks are added on top.
 */
using UnityEngine;

namespace BaseCoverage
{
    internal static class Style
    {
        // Protection: blue, Range: amber. No green anywhere.
        // Readable on both the parchment and the night-time map.

        // The part you can tell at a glance from any zoom, as on the map.
        internal const float ProtectFillWorld = 0.28f;
        internal const float RangeFillWorld = 0.18f;

        /// <summary>
        /// The Range edge is drawn slightly wider than the Protection edge.
        /// </summary>
        internal const float ProtectEdgeWidth = 2.0f;
        internal const float RangeEdgeWidth = 2.5f;

        // Narrow so it does not show through the translucent fill, only at the edge.
        internal const float HaloWidth = 1.5f;

        // Marks the workbench whose Range is under the cursor.
        internal const float HoverCircleWidth = 3f;

        /// <summary>
        /// Size of a workbench marker; a hovered one grows from 5 to 7.
        /// </summary>
        internal const float Diamond = 5f;
        internal const float DiamondHover = 7f;

        /// <summary>
        /// The fills are stored as Color, converted implicitly from the byte-based Color32, while
        /// the edges stay Color32.
        /// </summary>
        internal static readonly Color ProtectFill = new Color32(38, 140, 255, 41);
        internal static readonly Color32 ProtectEdge = new Color32(70, 165, 255, 255);

        internal static readonly Color RangeFill = new Color32(245, 226, 140, 26);
        internal static readonly Color32 RangeEdge = new Color32(250, 236, 168, 255);

        // Dark and translucent: readable on the parchment and on the night map.
        internal static readonly Color32 Halo = new Color32(18, 16, 10, 170);
        internal static readonly Color32 HoverCircle = new Color32(255, 255, 250, 255);

        /// <summary>
        /// Used as the tooltip accent by Hover when the point under the cursor is not covered.
        /// </summary>
        internal static readonly Color32 OpenAccent = new Color32(150, 150, 150, 255);
        internal static readonly Color32 PanelBg = new Color32(36, 36, 38, 219);
    }
}
