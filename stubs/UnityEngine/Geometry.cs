// Stand-in for UnityEngine.Bounds, Rect, Plane and Ray: plain geometry.
namespace UnityEngine {
    public struct Bounds {
        Vector3 m_center, m_extents;
        public Bounds(Vector3 center, Vector3 size) { m_center = center; m_extents = size * 0.5f; }
        public Vector3 center => m_center;
        public Vector3 extents => m_extents;
        public Vector3 size => m_extents * 2f;
        public Vector3 min => m_center - m_extents;
        public Vector3 max => m_center + m_extents;
        public void Encapsulate(Vector3 point) {
            Vector3 lo = Vector3.Min(min, point), hi = Vector3.Max(max, point);
            m_center = (lo + hi) * 0.5f; m_extents = (hi - lo) * 0.5f;
        }
    }

    public struct Rect {
        readonly float x, y, width, height;
        internal Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
        /// <summary>
        /// With a negative width this stub still gives the smaller edge, whereas Unity's xMin is
        /// simply x and xMax is x plus width. The y pair is handled the same way.
        /// </summary>
        public float xMin => System.Math.Min(x, x + width);
        public float xMax => System.Math.Max(x, x + width);
        public float yMin => System.Math.Min(y, y + height);
        public float yMax => System.Math.Max(y, y + height);
        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
    }

    public struct Plane {
        readonly Vector3 normal;
        readonly float distance;
        internal Plane(Vector3 inNormal, Vector3 inPoint) { normal = inNormal.normalized; distance = -Vector3.Dot(normal, inPoint); }
        public float GetDistanceToPoint(Vector3 point) => Vector3.Dot(normal, point) + distance;
    }

    public struct Ray {
        internal readonly Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }
}
