using System;
using UnityEngine;

namespace Pritanor {
    /// <summary>
    /// The battle's fog of war: which parts of the valley the defenders have seen. The side routes (4 and up) start in caves,
    /// a crypt and a camp; their mouths stay hidden until an enemy comes out of one or a squad or fort scouts it.
    /// </summary>
    public sealed class ExplorationTracker {
        const float MouthRadius = 24f;
        readonly bool[] revealed = new bool[CanyonTerrain.RouteCount];
        Vector3[] mouths;

        /// <summary>An enemy leaving a side route reveals it, unless it comes out unseen: concealed or burrowed.</summary>
        public void RevealSpawn(CanyonTerrain map, int route, int wave, EnemyKind kind) {
            Locate(map);
            if (route >= 4 && route < revealed.Length && CanyonTerrain.IsRouteActive(route, wave) && kind != EnemyKind.ShadowAssassin && kind != EnemyKind.Wurm) revealed[route] = true;
        }
        /// <summary>Reveals every side-route mouth within the radius of a scout.</summary>
        public void RevealAround(CanyonTerrain map, Vector3 point, float radius) {
            Locate(map);
            for (int route = 4; mouths != null && route < mouths.Length; route++)
                if (BattleSimulation.FlatDistance(point, mouths[route]) <= radius + MouthRadius) revealed[route] = true;
        }
        public bool IsVisible(Vector3 position) {
            for (int route = 4; mouths != null && route < mouths.Length; route++)
                if (!revealed[route] && BattleSimulation.FlatDistance(position, mouths[route]) < MouthRadius) return false;
            return true;
        }
        public ExplorationSnapshot Export() => new ExplorationSnapshot { RevealedRoutes = (bool[])revealed.Clone() };
        public void Apply(CanyonTerrain map, ExplorationSnapshot snapshot) {
            Locate(map);
            if (snapshot?.RevealedRoutes != null) Array.Copy(snapshot.RevealedRoutes, revealed, Math.Min(revealed.Length, snapshot.RevealedRoutes.Length));
        }
        /// <summary>Finds the side-route mouths on the built map, once.</summary>
        public void Locate(CanyonTerrain map) {
            if (mouths != null || map.Routes == null) return;
            mouths = new Vector3[Math.Min(revealed.Length, map.Routes.Length)];
            for (int route = 4; route < mouths.Length; route++) mouths[route] = map.Routes[route][0];
        }
    }
}
