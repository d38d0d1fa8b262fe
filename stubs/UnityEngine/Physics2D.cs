// Stand-in for Unity's 2D physics queries (Physics2D, BoxCollider2D, RaycastHit2D) and LayerMask:
// queries only, over axis-aligned boxes, with the layer names read from ProjectSettings/TagManager.asset.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public struct LayerMask
    {
        static Dictionary<string, int> names;
        int mask;

        public static implicit operator int(LayerMask m) { return m.mask; }
        public static implicit operator LayerMask(int m) { return new LayerMask { mask = m }; }

        static Dictionary<string, int> Names()
        {
            if (names != null) return names;
            names = new Dictionary<string, int> { ["Default"] = 0, ["TransparentFX"] = 1, ["Ignore Raycast"] = 2, ["Water"] = 4, ["UI"] = 5 };
            string file = Path.Combine(AppContext.BaseDirectory, "ProjectSettings", "TagManager.asset");
            if (File.Exists(file))
                foreach (Match m in Regex.Matches(File.ReadAllText(file), @"^\s*(\d+):\s*(\S.*?)\s*$", RegexOptions.Multiline))
                    names[m.Groups[2].Value] = int.Parse(m.Groups[1].Value);
            return names;
        }

        public static int NameToLayer(string layerName) { return Names().TryGetValue(layerName, out int l) ? l : -1; }

        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (string n in layerNames)
                if (NameToLayer(n) >= 0) m |= 1 << NameToLayer(n);
            return m;
        }
    }

    public class Collider2D : Behaviour { }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 offset = Vector2.zero;
        public Vector2 size = Vector2.one;

        internal Rect WorldBox
        {
            get
            {
                Vector3 s = transform.lossyScale;
                // The world box follows the transform's position and scale but never its rotation,
                // so a turned object keeps an upright box here, while Unity rotates the collider
                // with its object.
                var w = new Vector2(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y));
                var c = (Vector2)transform.position + new Vector2(offset.x * s.x, offset.y * s.y);
                return new Rect(c - w / 2, w);
            }
        }
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Transform transform { get { return collider != null ? collider.transform : null; } }
        public Vector2 point { get; internal set; }
        public float distance { get; internal set; }
        public static implicit operator bool(RaycastHit2D hit) { return hit.collider != null; }
    }

    public static class Physics2D
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        static IEnumerable<BoxCollider2D> Colliders(int layerMask)
        {
            return Engine.Objects().Where(go => go.activeInHierarchy && (layerMask & (1 << go.layer)) != 0)
                .OrderBy(go => go.order)
                .SelectMany(go => go.components.OfType<BoxCollider2D>()).Where(c => c.enabled && !c.destroyed);
        }

        static bool Overlaps(Rect a, Rect b)
        {
            return a.xMin < b.xMax && b.xMin < a.xMax && a.yMin < b.yMax && b.yMin < a.yMax;
        }

        /// <summary>
        /// The angle argument is ignored here and in BoxCast, so the query box always stays
        /// axis-aligned, while Unity rotates the query box by that angle.
        /// </summary>
        public static Collider2D OverlapBox(Vector2 point, Vector2 size, float angle, int layerMask = DefaultRaycastLayers)
        {
            return OverlapBoxAll(point, size, angle, layerMask).FirstOrDefault();
        }

        public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle, int layerMask = DefaultRaycastLayers)
        {
            var box = new Rect(point - size / 2, size);
            return Colliders(layerMask).Where(c => Overlaps(box, c.WorldBox)).ToArray();
        }

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            return RaycastAll(origin, direction, distance, layerMask).FirstOrDefault();
        }

        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            return Sweep(origin, Vector2.zero, direction, distance, layerMask).ToArray();
        }

        public static RaycastHit2D BoxCast(Vector2 origin, Vector2 size, float angle, Vector2 direction, float distance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            return Sweep(origin, size, direction, distance, layerMask).FirstOrDefault();
        }

        /// <summary>Moves a box (a point when size is zero) along direction; hits sorted by distance.</summary>
        static IEnumerable<RaycastHit2D> Sweep(Vector2 origin, Vector2 size, Vector2 direction, float distance, int layerMask)
        {
            Vector2 dir = direction.normalized;
            var hits = new List<RaycastHit2D>();
            foreach (BoxCollider2D c in Colliders(layerMask))
            {
                Rect box = c.WorldBox;
                var grown = new Rect(box.xMin - size.x / 2, box.yMin - size.y / 2, box.width + size.x, box.height + size.y);
                float? t = Enter(origin, dir, grown);
                if (t == null || t.Value > distance) continue;
                Vector2 at = origin + dir * t.Value;
                Vector2 point = size == Vector2.zero ? at
                    : new Vector2(Mathf.Clamp(at.x, box.xMin, box.xMax), Mathf.Clamp(at.y, box.yMin, box.yMax));
                hits.Add(new RaycastHit2D { collider = c, point = point, distance = t.Value });
            }
            return hits.OrderBy(h => h.distance);
        }

        /// <summary>Distance at which a ray enters a box; 0 when it starts inside.</summary>
        static float? Enter(Vector2 o, Vector2 d, Rect r)
        {
            if (o.x >= r.xMin && o.x <= r.xMax && o.y >= r.yMin && o.y <= r.yMax) return 0f;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            for (int axis = 0; axis < 2; axis++)
            {
                float oa = axis == 0 ? o.x : o.y, da = axis == 0 ? d.x : d.y;
                float min = axis == 0 ? r.xMin : r.yMin, max = axis == 0 ? r.xMax : r.yMax;
                if (Mathf.Abs(da) < 1e-6f)
                {
                    if (oa < min || oa > max) return null;
                    continue;
                }
                float t1 = (min - oa) / da, t2 = (max - oa) / da;
                tMin = Mathf.Max(tMin, Mathf.Min(t1, t2));
                tMax = Mathf.Min(tMax, Mathf.Max(t1, t2));
            }
            if (tMin > tMax || tMax < 0) return null;
            return Mathf.Max(tMin, 0);
        }
    }
}
