/*
 * Gathers the shapes the ground layer draws and measures how far a point lies inside each one.
 * Sources turns either the game's player-base effect areas or its workbench list into Shape
 * instances, each in world space with an XZ bounding box, and Field then samples Shape.Value over
 * a grid. Signature lets a caller notice when the set of areas or stations changes without
 * rebuilding anything. Sources keeps static state: the station list read once by reflection, the
 * trigger layer mask and the collider kinds already logged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BaseCoverage
{
    /// <summary>One simple shape: a sphere, a capsule along an axis, a collider tested directly, or a flat circle.</summary>
    internal sealed class Shape
    {
        /// <summary>
        /// Selects the formula in Value: Sphere uses A and R, Capsule the segment A-B and R, Circle
        /// only the x and z of A with R, and Collider asks Col directly.
        /// </summary>
        internal enum Kind
        {
            Sphere,
            Capsule,
            Collider,
            Circle
        }

        internal Kind Type;
        internal Vector3 A;
        internal Vector3 B;
        internal float R;
        internal Collider Col;

        /// <summary>
        /// World-space bounding box in the XZ plane; Field unions these to size its grid and
        /// samples each shape only inside its own box, so a box that is too small clips the shape.
        /// </summary>
        internal float MinX, MaxX, MinZ, MaxZ;

        /// <summary>
        /// The Piece the area belongs to, else the area's root object, or the workbench itself.
        /// </summary>
        internal UnityEngine.Object Owner;
        internal string Label;
        /// <summary>
        /// Radius in metres reported for the shape: the area's own radius for collider shapes,
        /// otherwise R.
        /// </summary>
        internal float Shown;

        /// <summary>Signed margin in metres: positive inside the shape, negative outside.</summary>
        internal float Value(Vector3 p)
        {
            switch (Type)
            {
                case Kind.Sphere:
                    // Example: A at the origin, R 10 and p at (6,0,8) give 10 - 10 = 0, on the
                    // edge; p at (3,0,4) gives 5.
                    return R - (p - A).magnitude;
                case Kind.Capsule:
                    return R - DistanceToSegment(p, A, B);
                case Kind.Circle:
                {
                    // Height is ignored, so the circle covers the whole vertical column through A.
                    float dx = p.x - A.x;
                    float dz = p.z - A.z;
                    return R - Mathf.Sqrt(dx * dx + dz * dz);
                }
                default:
                    if (Col == null)
                        return -1f;
                    // ClosestPoint returns p itself when p is inside, so the result is only a
                    // fixed ±0.5 sign; Cross(0.5, -0.5) then always puts the edge halfway between
                    // two samples.
                    Vector3 q = Col.ClosestPoint(p);
                    return (q - p).sqrMagnitude < 1e-6f ? 0.5f : -0.5f;
            }
        }

        /// <summary>Distance from a point to the segment a-b.</summary>
        private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            // A degenerate segment falls back to point distance and avoids dividing by zero.
            if (len2 < 1e-8f)
                return (p - a).magnitude;
            // t is p's projection as a fraction of the segment, clamped so points past an end
            // measure to that end; e.g. a=(0,0,0), b=(0,4,0), p=(0,7,0) gives 28/16 = 1.75,
            // clamped to 1, and distance 3.
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
            return (p - (a + ab * t)).magnitude;
        }
    }

    internal static class Sources
    {
        internal const string WorkbenchName = "$piece_workbench";

        /// <summary>
        /// Stays null when the field is missing or holds another type, and the workbench layer then
        /// collects nothing.
        /// </summary>
        private static readonly List<CraftingStation> AllStations =
            HarmonyLib.AccessTools.Field(typeof(CraftingStation), "m_allStations")?.GetValue(null)
                as List<CraftingStation>;

        /// <summary>
        /// Collider type names already logged, so each kind is reported only once.
        /// </summary>
        private static readonly HashSet<string> LoggedKinds = new HashSet<string>();
        private static int _triggerMask;

        /// <summary>
        /// Whether the workbench list the game keeps could be found. If the game version moved that field, the
        /// circles simply do not exist and this says so.
        /// </summary>
        internal static bool Bound => AllStations != null;

        /// <summary>
        /// Signature of the active areas and workbenches, by count and instance, to tell when the set changes.
        /// </summary>
        internal static int Signature()
        {
            List<EffectArea> areas = EffectArea.GetAllAreas();
            // Seeding with the count and folding in each instance ID in list order means that
            // adding, removing or reordering areas or stations changes the value. Positions and
            // radii are not part of it, so moving an area keeps the same signature.
            int h = areas.Count * 397;
            foreach (EffectArea a in areas)
            {
                if (a != null)
                    h = h * 31 + a.GetInstanceID();
            }

            if (AllStations != null)
            {
                h = h * 31 + AllStations.Count;
                foreach (CraftingStation s in AllStations)
                {
                    if (s != null)
                        h = h * 31 + s.GetInstanceID();
                }
            }

            return h;
        }

        internal static void Collect(Layer layer, List<Shape> into)
        {
            // The list is reused by the caller; a layer other than the two below leaves it empty.
            into.Clear();
            switch (layer)
            {
                case Layer.Proteccion:
                    CollectProtection(into);
                    break;
                case Layer.Alcance:
                    CollectWorkbenches(into);
                    break;
            }
        }

        private static void CollectProtection(List<Shape> into)
        {
            if (_triggerMask == 0)
                _triggerMask = LayerMask.GetMask("character_trigger");

            foreach (EffectArea area in EffectArea.GetAllAreas())
            {
                if (area == null)
                    continue;
                // Only areas flagged as player base count; other effect types in the same list are
                // skipped.
                if ((area.m_type & EffectArea.Type.PlayerBase) == 0)
                    continue;

                Collider col = area.GetComponent<Collider>();
                if (col == null || !col.enabled || !area.gameObject.activeInHierarchy)
                    continue;
                // Only colliders on the character_trigger layer are taken.
                if (((1 << col.gameObject.layer) & _triggerMask) == 0)
                    continue;

                Shape shape = FromCollider(col);
                if (shape == null)
                    continue;

                Piece piece = area.GetComponentInParent<Piece>();
                // Without a Piece parent, the owner and label come from the root object, with its
                // clone suffix stripped.
                shape.Owner = piece != null ? piece : area.transform.root.gameObject;
                shape.Label = piece != null ? Localize(piece.m_name) : CleanName(area.transform.root.name);
                shape.Shown = shape.Type == Shape.Kind.Collider ? area.GetRadius() : shape.R;
                into.Add(shape);
            }
        }

        /// <summary>
        /// Turns an area's collider into a shape in world space, with its scale and rotation. A scaled sphere
        /// takes its largest axis; boxes and convex meshes are tested with the collider itself; other colliders
        /// are not drawn.
        /// </summary>
        private static Shape FromCollider(Collider col)
        {
            Transform t = col.transform;
            Vector3 s = t.lossyScale;
            // Absolute scale, so a mirrored transform cannot give a negative radius.
            s = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));

            Shape shape;
            switch (col)
            {
                case SphereCollider sph:
                    shape = new Shape
                    {
                        Type = Shape.Kind.Sphere,
                        A = t.TransformPoint(sph.center),
                        R = sph.radius * Mathf.Max(s.x, Mathf.Max(s.y, s.z))
                    };
                    shape.B = shape.A;
                    break;

                case CapsuleCollider cap:
                {
                    Vector3 dir;
                    float a, b;
                    // Unity's direction 0, 1 and 2 mean local X, Y and Z; a is the scale along the
                    // axis and b the largest of the other two, which scales the radius.
                    switch (cap.direction)
                    {
                        case 0:
                            dir = Vector3.right;
                            a = s.x;
                            b = Mathf.Max(s.y, s.z);
                            break;
                        case 2:
                            dir = Vector3.forward;
                            a = s.z;
                            b = Mathf.Max(s.x, s.y);
                            break;
                        default:
                            dir = Vector3.up;
                            a = s.y;
                            b = Mathf.Max(s.x, s.z);
                            break;
                    }

                    float r = cap.radius * b;
                    // Half the straight part: the scaled height minus both rounded ends, never
                    // negative. Example: height 4, radius 1 and unit scale give r 1 and half 1, so
                    // A and B sit 1 m on each side of the centre.
                    float half = Mathf.Max(cap.height * a * 0.5f - r, 0f);
                    Vector3 c = t.TransformPoint(cap.center);
                    Vector3 axis = t.TransformDirection(dir).normalized;

                    shape = new Shape
                    {
                        Type = Shape.Kind.Capsule,
                        A = c + axis * half,
                        B = c - axis * half,
                        R = r
                    };
                    break;
                }

                case BoxCollider _:
                case MeshCollider mesh when mesh.convex:
                    // Boxes and convex meshes are tested with the collider's own ClosestPoint.
                    shape = new Shape { Type = Shape.Kind.Collider, Col = col };
                    // col.bounds is in world space, so the box already covers the rotated
                    // collider.
                    Bounds bounds = col.bounds;
                    shape.MinX = bounds.min.x;
                    shape.MaxX = bounds.max.x;
                    shape.MinZ = bounds.min.z;
                    shape.MaxZ = bounds.max.z;
                    // Field samples off the ground at A's height, so A is the collider's centre.
                    shape.A = bounds.center;
                    LogKind(col);
                    return shape;

                default:
                    // Other colliders (such as non-convex meshes) are not supported: not drawn.
                    LogKind(col);
                    return null;
            }

            // Bounds in the plane: the segment's ends grown by the radius.
            shape.MinX = Mathf.Min(shape.A.x, shape.B.x) - shape.R;
            shape.MaxX = Mathf.Max(shape.A.x, shape.B.x) + shape.R;
            shape.MinZ = Mathf.Min(shape.A.z, shape.B.z) - shape.R;
            shape.MaxZ = Mathf.Max(shape.A.z, shape.B.z) + shape.R;
            return shape;
        }

        private static void LogKind(Collider col)
        {
            string kind = col.GetType().Name;
            if (LoggedKinds.Add(kind))
            {
                Plugin.Log.LogInfo("PlayerBase area with a " + kind + " on " + col.transform.root.name + ": " +
                    (col is BoxCollider || col is MeshCollider && ((MeshCollider)col).convex
                        ? "tested with Collider.ClosestPoint (edge not interpolated)"
                        : "not drawn (shape not supported)"));
            }
        }

        private static void CollectWorkbenches(List<Shape> into)
        {
            if (AllStations == null)
                return;
            foreach (CraftingStation ws in AllStations)
            {
                // Other crafting stations are ignored; only names equal to WorkbenchName pass.
                if (ws == null || ws.m_name != WorkbenchName)
                    continue;
                Vector3 p = ws.transform.position;
                float r = ws.GetStationBuildRange();
                into.Add(new Shape
                {
                    Type = Shape.Kind.Circle,
                    A = p,
                    B = p,
                    R = r,
                    Owner = ws,
                    Label = Localize(ws.m_name),
                    Shown = r,
                    MinX = p.x - r,
                    MaxX = p.x + r,
                    MinZ = p.z - r,
                    MaxZ = p.z + r
                });
            }
        }

        internal static string Localize(string token)
        {
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        private static string CleanName(string name)
        {
            // Cuts everything from the first "(Clone)" onward and trims, e.g. "Tower(Clone) 2"
            // becomes "Tower".
            int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
            return (i >= 0 ? name.Substring(0, i) : name).Trim();
        }

        internal static string Metres(float m)
        {
            // Rounds to the nearest whole metre with invariant digits, e.g. 7.6 becomes "8 m".
            return Mathf.RoundToInt(m).ToString(System.Globalization.CultureInfo.InvariantCulture) + " m";
        }
    }
}
