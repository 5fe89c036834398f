/*
 * Holds the active layer, its shapes and the sampled field, and answers what lies under the map
 * cursor. Cycle moves the layer along. Refresh gathers shapes from Sources, samples them into
 * Field and bumps Version; while Protection is shown and SelfCheck is on, it also compares sampled
 * cells with EffectArea. Hover runs each frame on the large map and turns the cursor into tooltip
 * text. On Protection it names the shapes covering the point; on Range it picks the nearest
 * workbench within a small pixel radius.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace BaseCoverage
{
    /// <summary>
    /// Cycle compares the values explicitly, so their order here does not set the cycle order.
    /// </summary>
    internal enum Layer { Proteccion, Alcance, Apagado }

    internal static class Coverage
    {
        // Protection: a monster cannot spawn within the union of the shapes.
        // Nothing above 0 on the grid means open to monsters.
        //
        // When SelfCheck is on, samples are checked against the game's own test
        // and disagreements are logged. A couple dozen points per refresh.
        private const int SelfCheckSamples = 24;
        /// <summary>
        /// The one-time summary is logged only after this many refreshes have sampled points.
        /// </summary>
        private const int SelfCheckReportAfter = 5;
        /// <summary>
        /// The counter is never reset, so only ten warnings are written per session, however many
        /// refreshes follow.
        /// </summary>
        private const int MaxMismatchLogs = 10;

        internal static Layer Current = Layer.Apagado;
        /// <summary>
        /// Readonly. Compute rewrites the same instance, so holders of this reference always see
        /// the latest grid.
        /// </summary>
        internal static readonly Field Field = new Field();
        internal static readonly List<Shape> Shapes = new List<Shape>();

        // Bumps whenever the shapes change, so nothing has to look for changes.
        internal static int Version;

        private static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// A buffer reused on every cursor move, so the tooltip does not allocate a new list each
        /// frame.
        /// </summary>
        private static readonly List<(Shape shape, float v)> Hits = new List<(Shape, float)>();

        /// <summary>
        /// These self-check counters add up across refreshes and layer changes; Clear does not
        /// reset them.
        /// </summary>
        private static int _checks;
        private static int _agree;
        private static int _refreshes;
        private static int _mismatchLogs;
        private static bool _reported;

        internal static void Cycle()
        {
            // Steps Proteccion to Alcance, Alcance to Apagado, then Apagado back to Proteccion.
            Current = Current == Layer.Proteccion ? Layer.Alcance
                : Current == Layer.Alcance ? Layer.Apagado : Layer.Proteccion;
            if (Current == Layer.Apagado)
            {
                Clear();
            }
        }

        internal static void Refresh()
        {
            // Collect refills Shapes for the current layer. The grid is then computed with the
            // protection flag set only on the Protection layer.
            Sources.Collect(Current, Shapes);
            Field.Compute(Shapes, Plugin.GridStep.Value, Current == Layer.Proteccion);
            // Bumping Version tells anything that draws the shapes that they must be rebuilt.
            Version++;

            if (Current == Layer.Proteccion && Plugin.SelfCheck.Value)
            {
                SelfCheck();
            }
        }

        internal static void Clear()
        {
            Shapes.Clear();
            Field.Compute(Shapes, 1f, false); // so the value does not carry over between layers
            Version++;
        }

        // Who protects a point, named. Brute force over a couple of dozen shapes
        // for each cursor move, so only the tooltip asks. Null where the point
        // is outside the loaded area or has no ground.
        internal static string ProtectionAt(float x, float z, out bool covered)
        {
            // Set before any return, so every null result and every open point reports not
            // covered.
            covered = false;

            if (ZNetScene.instance == null || ZNetScene.instance.OutsideActiveArea(new Vector3(x, 0f, z)))
            {
                return null; // the game treats this part of the map as unreal
            }

            // No ground height here: nothing to say
            if (!Ground.Height(x, z, out float y))
            {
                return null;
            }

            Vector3 p = new Vector3(x, y, z);
            Hits.Clear();
            foreach (Shape s in Shapes)
            {
                // A quick bounding-box test skips shapes that cannot reach the point before Value
                // is evaluated.
                if (x < s.MinX || x > s.MaxX || z < s.MinZ || z > s.MaxZ)
                {
                    continue;
                }
                float v = s.Value(p);
                // Only a positive value counts as inside, just as a grid value above 0 means
                // protected.
                if (v <= 0f)
                {
                    continue;
                }
                // One per creator, the strongest
                int at = -1;
                for (int i = 0; i < Hits.Count; i++)
                {
                    // Owners are unique within Hits, so at most one entry matches. All shapes with
                    // a null Owner share a single entry.
                    if (Hits[i].shape.Owner == s.Owner)
                    {
                        at = i;
                    }
                }
                if (at < 0)
                {
                    Hits.Add((s, v));
                }
                else if (v > Hits[at].v)
                {
                    Hits[at] = (s, v);
                }
            }

            if (Hits.Count == 0)
            {
                return Lang.T("Monsters can spawn here", "Aquí pueden aparecer monstruos");
            }

            covered = true;
            // Strongest first. For example, hits of 7, 3 and 1 list the 7 and 3 shapes, followed
            // by " +1 more".
            Hits.Sort((a, b) => b.v.CompareTo(a.v));
            StringBuilder sb = new StringBuilder(Lang.T("Protected by: ", "Protegido por: "));
            for (int i = 0; i < Hits.Count && i < 2; i++)
            {
                if (i > 0)
                {
                    sb.Append(Lang.T(" and ", " y "));
                }
                sb.Append(Hits[i].shape.Label).Append(" (").Append(Sources.Metres(Hits[i].shape.Shown)).Append(')');
            }
            if (Hits.Count > 2)
            {
                sb.Append(" +").Append(Hits.Count - 2).Append(Lang.T(" more", " más"));
            }
            return sb.ToString();
        }

        // Over the solid cells, against the game's own test, on random points,
        // skipping those within half a metre of the border. Once per refresh,
        // not every frame.
        private static void SelfCheck()
        {
            Field f = Field;
            if (f.Empty)
            {
                return;
            }

            // Bounded by 4 × 24 = 96 tries, or by the cell count on small grids; a 5 × 5 grid
            // allows only 25 tries.
            for (int tries = 0; tries < SelfCheckSamples * 4 && tries < f.W * f.H; tries++)
            {
                int i = Rng.Next(f.W), j = Rng.Next(f.H);
                float y = f.HeightAt(i, j);
                float v = f.Values[j * f.W + i];
                if (float.IsNaN(y) || float.IsInfinity(y) || v == Field.Outside || Mathf.Abs(v) < 0.5f)
                {
                    continue;
                }

                // Cell to world. With X0 = 100, Step = 1 and i = 5, the sample lies at x = 105.
                var p = new Vector3(f.X0 + i * f.Step, y, f.Z0 + j * f.Step);
                // A non-null result means the game sees this point inside a PlayerBase area.
                bool game = EffectArea.IsPointInsideArea(p, EffectArea.Type.PlayerBase) != null;
                _checks++;
                if (game == v > 0f)
                {
                    _agree++;
                }
                else if (_mismatchLogs++ < MaxMismatchLogs)
                {
                    Plugin.Log.LogWarning(string.Format(
                        "Self-check mismatch at {0}: grid says {1} ({2:0.00} m), "
                        + "EffectArea.IsPointInsideArea says {3}.",
                        p, v > 0f ? "protected" : "open", v, game ? "protected" : "open"));
                }

                // Because _checks carries over between refreshes, each refresh stops at the next
                // multiple of 24. A refresh that earlier ran out of tries leaves the next one a
                // shorter run.
                if (_checks % SelfCheckSamples == 0)
                {
                    break;
                }
            }

            // Short-circuiting stops counting refreshes once the report is out, so the summary is
            // logged exactly once.
            if (!_reported && ++_refreshes >= SelfCheckReportAfter && _checks > 0)
            {
                _reported = true;
                Plugin.Log.LogInfo(string.Format(
                    "Self-check: {0} of {1} sampled ground points agree with "
                    + "EffectArea.IsPointInsideArea.", _agree, _checks));
            }
        }
    }

    internal static class Hover
    {
        // How near the cursor must be to a workbench, in map pixels
        private const float WorkbenchPickPx = 12f;

        // What the tooltip shows this frame, and what to mark on the map. Null when nothing is hovered.
        internal static string Text;
        /// <summary>
        /// Tooltip accent colour: the Protection edge when covered, grey when open, the Range edge
        /// on a workbench.
        /// </summary>
        internal static Color Accent;
        /// <summary>
        /// The workbench whose range circle is marked on the map, or null.
        /// </summary>
        internal static UnityEngine.Object Workbench;

        internal static void Clear()
        {
            Text = null;
            Workbench = null;
        }

        internal static void Update(Minimap map)
        {
            // Clearing first means every early return below leaves nothing hovered.
            Clear();

            if (Coverage.Current == Layer.Apagado)
            {
                return;
            }

            RawImage img = map.m_mapImageLarge;
            if (img == null)
            {
                return;
            }

            Vector2 screen = ZInput.pointerPosition;
            // The pointer over the panel shows no tooltip, so the two do not overlap.
            if (Hud.PanelContains(screen))
            {
                return;
            }

            RectTransform rt = img.rectTransform;
            // The null camera is what Unity expects for a screen-space overlay canvas.
            if (!RectTransformUtility.RectangleContainsScreenPoint(rt, screen, null))
            {
                return;
            }
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, screen, null, out Vector2 local))
            {
                return;
            }

            MapFrame fr = new MapFrame(map, img, rt.rect);

            if (Coverage.Current == Layer.Proteccion)
            {
                // The returned y is the world z, as the call below shows.
                Vector2 w = fr.ToWorld(local);
                Text = Coverage.ProtectionAt(w.x, w.y, out bool covered);
                Accent = covered ? Style.ProtectEdge : Style.OpenAccent;
                return;
            }

            // The workbench Range: the workbench nearest the cursor
            float best = WorkbenchPickPx * WorkbenchPickPx;
            foreach (Shape s in Coverage.Shapes)
            {
                if (s.Owner == null)
                {
                    continue; // not one of the workbenches
                }
                // Measured in the map's local pixels from the shape's A point, so the pick radius
                // stays the same at every zoom.
                float d = (fr.ToLocal(s.A.x, s.A.z) - local).sqrMagnitude;
                if (d <= best)
                {
                    best = d;
                    Workbench = s.Owner;
                    Text = Sources.Localize(Sources.WorkbenchName) + " · " + Sources.Metres(s.R)
                        + Lang.T(" to build and repair", " para construir y reparar");
                    Accent = Style.RangeEdge;
                }
            }
        }
    }
}
