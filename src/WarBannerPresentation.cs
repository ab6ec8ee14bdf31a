using UnityEngine;

namespace Pritanor {
    /// <summary>
    /// A commander's war banner standing at the rally point: a pole and a flag of the owner's colour,
    /// built from cubes. Show is called once a frame; an eased Show glides the banner a step toward
    /// its target on each call.
    /// </summary>
    public sealed class WarBannerPresentation {
        const float EaseRate = 10f;
        GameObject root;
        CanyonTerrain map;

        public static WarBannerPresentation Create(Transform parent, CanyonTerrain map, Color color) {
            var banner = new WarBannerPresentation { map = map, root = new GameObject("War banner") };
            banner.root.transform.SetParent(parent, false);
            var material = new Material(Resources.Load<Material>("Art/Range")) { name = "War banner color", color = color };
            Part(banner.root.transform, "Pole", new Vector3(0f, 2f, 0f), new Vector3(0.16f, 4f, 0.16f), material);
            Part(banner.root.transform, "Flag", new Vector3(0.8f, 3.35f, 0f), new Vector3(1.45f, 0.95f, 0.06f), material);
            banner.root.SetActive(false);
            return banner;
        }

        static void Part(Transform parent, string name, Vector3 position, Vector3 size, Material material) {
            GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.name = name;
            // The banner is only shown: its collider would catch the rays that pick the ground.
            Object.Destroy(part.GetComponent<Collider>());
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.transform.localScale = size;
            part.GetComponent<MeshRenderer>().sharedMaterial = material;
        }

        public void Show(Vector3 position, bool visible, bool immediate) {
            bool wasVisible = root.activeSelf;
            root.SetActive(visible);
            if (!visible) return;
            position.y = map.GroundHeight(position);
            // A banner that appears stands at its target at once; only a visible one glides.
            root.transform.position = immediate || !wasVisible ? position
                : Vector3.Lerp(root.transform.position, position, EaseRate * Time.deltaTime);
        }
    }
}
