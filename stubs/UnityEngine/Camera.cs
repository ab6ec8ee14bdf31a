// Stand-in for UnityEngine.Camera and GeometryUtility: the projection maths of a camera that looks
// along +Z of its transform onto a 1920 x 1080 screen. Nothing is rendered.
namespace UnityEngine {
    public sealed class Camera : Behaviour {
        const int ScreenWidth = 1920, ScreenHeight = 1080;
        internal const float NearClip = 0.3f, FarClip = 1000f;

        /// <summary>The first enabled camera on an active object, in creation order.</summary>
        public static Camera main {
            get {
                foreach (GameObject go in StandInEngine.objects)
                    foreach (Component c in go.components) if (c is Camera camera && camera.isActiveAndEnabled) return camera;
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int pixelHeight => ScreenHeight;
        public Rect pixelRect => new Rect(0f, 0f, ScreenWidth, ScreenHeight);
        internal float aspect => (float)ScreenWidth / ScreenHeight;

        /// <summary>x and y from 0 to 1 across the view, z the depth in world units in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position) {
            Vector3 p = transform.rotation.Inverse() * (position - transform.position);
            float halfHeight = orthographic ? orthographicSize : p.z * Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            return new Vector3(0.5f + 0.5f * p.x / (halfHeight * aspect), 0.5f + 0.5f * p.y / halfHeight, p.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * ScreenWidth, v.y * ScreenHeight, v.z);
        }
    }

    public static class GeometryUtility {
        /// <summary>Fills left, right, bottom, top, near, far; each normal points into the view volume.</summary>
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) {
            Quaternion r = camera.transform.rotation;
            Vector3 eye = camera.transform.position, forward = r * Vector3.forward;
            if (camera.orthographic) {
                float h = camera.orthographicSize, w = h * camera.aspect;
                Vector3 right = r * Vector3.right, up = r * Vector3.up;
                planes[0] = new Plane(right, eye - right * w);
                planes[1] = new Plane(-right, eye + right * w);
                planes[2] = new Plane(up, eye - up * h);
                planes[3] = new Plane(-up, eye + up * h);
            } else {
                float tanV = Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f), tanH = tanV * camera.aspect;
                planes[0] = new Plane(r * new Vector3(1f, 0f, tanH), eye);
                planes[1] = new Plane(r * new Vector3(-1f, 0f, tanH), eye);
                planes[2] = new Plane(r * new Vector3(0f, 1f, tanV), eye);
                planes[3] = new Plane(r * new Vector3(0f, -1f, tanV), eye);
            }
            planes[4] = new Plane(forward, eye + forward * Camera.NearClip);
            planes[5] = new Plane(-forward, eye + forward * Camera.FarClip);
        }
    }
}
