// Stand-in for UnityEngine.Transform: the scene hierarchy.
using System.Collections.Generic;

namespace UnityEngine {
    public class Transform : Component {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays) {
            if (parent == newParent) return;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }
}
