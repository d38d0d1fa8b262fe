using UnityEngine;

namespace Cinemachine.Utility
{
    /// <summary>
    /// Extensions useful for 2D screen rect manipulation
    /// </summary>
    public static class UnityRectExtensions
    {
        /// <summary>Get a version inflated by a delta in both directions</summary>
        public static Rect Inflated(this Rect r, Vector2 delta)
        {
            // Each side moves out by delta, so the size grows by twice delta. For example,
            // (0,0,10,4) inflated by (1,2) gives (-1,-2,12,8). A negative delta shrinks the rect.
            return new Rect(r.xMin - delta.x, r.yMin - delta.y, 
                r.width + delta.x * 2, r.height + delta.y * 2);
        }
    }
}
