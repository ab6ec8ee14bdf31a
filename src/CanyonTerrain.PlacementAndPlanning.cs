/*
 * Validates where a unit formation may be deployed, builds the terrace height field that the
 * ground mesh and GroundHeight share, and draws the planning overlays: approach routes, forecast
 * labels, boss paths and the deployment boundary. DefineTerraces fills terraceCenters and then
 * terraceHeights. TerrainHeight reads terraceHeights, and GroundHeight, placement and contour
 * snapping all rely on it, so heights are zero until DefineTerraces has run. Placement checks go
 * through TrySurface, which accepts only colliders in surfaces, and they depend on currentWave
 * through IsPositionUnlocked. SetWave and SetForecastParty change currentWave and forecastPlayers
 * and rebuild the overlays through BuildPlanning once contentRoot exists.
 */
using UnityEngine;

namespace Pritanor
{
    /// <summary>
    /// A unique battlefield generated from one authored height mask.
    /// </summary>
    public sealed partial class CanyonTerrain : MonoBehaviour
    {
        /// <summary>
        /// Radius of the flat circle that encloses a whole formation: the farthest member offset
        /// from the centre plus one member's body radius. For example, if the farthest offset were
        /// 1.2 m and the body radius 0.43 m, the footprint would be 1.63 m. Star is clamped to 1–3
        /// first, so out-of-range stars size like the nearest valid one.
        /// </summary>
        public static float FootprintRadius(UnitKind kind, int star = 1)
        {
            star = Mathf.Clamp(star, 1, 3);
            int count = CouncilModel.MemberCount(kind, star);
            float body = MemberBodyRadius(kind, star);
            float spread = 0f;
            for (int member = 0; member < count; member++)
                spread = Mathf.Max(spread, BattleSimulation.MemberOffset(member, count, kind).magnitude);
            return spread + body;
        }

        /// <summary>
        /// Per-soldier body radius, scaled by the friendly scale for the clamped star. Three cases
        /// are checked in order: IronrootAncient, then DawnKnight and ScoutBrigade, then any other
        /// lone-member unit (AetherColossus larger than the rest). Every remaining kind gets the
        /// small multi-member radius of 0.43 times the scale.
        /// </summary>
        public static float MemberBodyRadius(UnitKind kind, int star = 1)
        {
            float scale = BattlePresentation.FriendlyScale(Mathf.Clamp(star, 1, 3));
            if (kind == UnitKind.IronrootAncient) return 1.5f * scale;
            if (kind == UnitKind.DawnKnight || kind == UnitKind.ScoutBrigade) return 0.86f * scale;
            return CouncilModel.MemberCount(kind, star) == 1
                ? (kind == UnitKind.AetherColossus ? 1.1f : 0.94f) * scale : 0.43f * scale;
        }

        /// <summary>
        /// Reports whether two formations, centred at first and second, would have any pair of
        /// members closer than their two body radii plus 0.12 m. A cheap vertical and
        /// bounding-circle rejection runs before the exact member-by-member test.
        /// </summary>
        public static bool FormationsOverlap(UnitKind firstKind, int firstStar, Vector3 first,
            UnitKind secondKind, int secondStar, Vector3 second)
        {
            // Formations whose centres differ by more than 2.5 m in height, such as a plateau and
            // the valley floor below it, never count as overlapping, however close they are on the
            // map.
            if (Mathf.Abs(first.y - second.y) > 2.5f) return false;
            // This is the broad phase: if the bounding circles are the 0.12 m gap apart or more, no
            // member pair can be closer than the clearance below.
            if (FlatDistance(first, second) >=
                FootprintRadius(firstKind, firstStar) + FootprintRadius(secondKind, secondStar) + 0.12f)
                return false;
            // Narrow phase: each member of the first formation is compared with each member of the
            // second, so the cost grows with the product of the two member counts.
            int firstCount = CouncilModel.MemberCount(firstKind, firstStar);
            int secondCount = CouncilModel.MemberCount(secondKind, secondStar);
            float clearance = MemberBodyRadius(firstKind, firstStar) +
                MemberBodyRadius(secondKind, secondStar) + 0.12f;
            // Member offsets are turned 180° about Y, the same heading TryPlacement uses. The
            // overlap test therefore checks the same soldier positions that placement validated.
            Quaternion heading = Quaternion.Euler(0f, 180f, 0f);
            for (int first_member = 0; first_member < firstCount; first_member++)
                for (int second_member = 0; second_member < secondCount; second_member++)
                    if (FlatDistance(first + heading * BattleSimulation.MemberOffset(first_member, firstCount, firstKind),
                        second + heading * BattleSimulation.MemberOffset(second_member, secondCount, secondKind)) < clearance)
                        return true;
            return false;
        }

        /// <summary>
        /// Plain ground pick up to 1500 m along the ray, limited to terrain surfaces. When nothing
        /// is hit, point is set to Vector3.zero and false is returned.
        /// </summary>
        public bool TryPickGround(Ray ray, out Vector3 point)
        {
            bool hit = TrySurface(ray, 1500f, out RaycastHit surface);
            point = hit ? surface.point : Vector3.zero;
            return hit;
        }

        /// <summary>
        /// Cursor placement in two stages. The ray first finds a visible surface point, then
        /// TryPlacement re-casts straight down from above that point and applies every formation
        /// rule. Only a complete miss is reported here; every other rejection reason comes from
        /// TryPlacement.
        /// </summary>
        public bool TryPickPlacement(Ray ray, UnitKind kind, out Vector3 snapped, out string reason, int star = 1)
        {
            snapped = Vector3.zero;
            if (!TrySurface(ray, 1500f, out RaycastHit surface))
            {
                reason = "Point at open valley ground or a level overlook.";
                return false;
            }
            return TryPlacement(surface.point, kind, out snapped, out reason, star);
        }

        /// <summary>
        /// Checks run cheapest first and the first failure returns with a player-facing reason. The
        /// order is: map bounds and wave unlock; a downward cast for the centre; a check that the
        /// hit lies on the height mask and not on scenery; the centre slope; then each member's
        /// footing, river, barrier, obstacles and four-point support. On failure after the centre
        /// cast, snapped still holds the centre surface point; earlier failures leave it equal to
        /// desired.
        /// </summary>
        public bool TryPlacement(Vector3 desired, UnitKind kind, out Vector3 snapped, out string reason,
            int star = 1)
        {
            snapped = desired;
            reason = "";
            if (!WithinCombatGroundBounds(desired)) { reason = "Choose ground inside the valley, ahead of the stronghold."; return false; }
            if (!IsPositionUnlocked(desired, currentWave)) { reason = "This region opens as the campaign advances."; return false; }
            // Casting down from y = 115 over 160 m probes the column from 115 down to −45,
            // whatever height the desired point had.
            Vector3 start = new(desired.x, 115f, desired.z);
            if (!TrySurface(new Ray(start, Vector3.down), 160f, out RaycastHit surface))
            { reason = "There is no solid ground here."; return false; }
            snapped = surface.point;
            // A hit more than 0.15 m away from the height-mask value means the ray stopped on a
            // collider above the terrain, such as a cliff prop, and not on walkable ground.
            if (Mathf.Abs(surface.point.y - GroundHeight(surface.point)) > 0.15f)
            { reason = "Choose open hillside terrain, not the top of cliff scenery."; return false; }
            // A normal.y of 0.8 means the slope is about 37° from horizontal; anything steeper is
            // rejected.
            if (surface.normal.y < 0.8f)
            { reason = "Choose a gentler slope for the soldiers' footing."; return false; }
            int count = CouncilModel.MemberCount(kind, star);
            float soldierRadius = MemberBodyRadius(kind, star);
            // Footing checks use a smaller radius than the body: 82% for a single large soldier
            // and 62% for members of a group. This lets a body overhang a little while its feet
            // stay on firm ground.
            float supportRadius = soldierRadius * (count == 1 ? 0.82f : 0.62f);
            Quaternion heading = Quaternion.Euler(0f, 180f, 0f);
            for (int member = 0; member < count; member++)
            {
                Vector3 at = snapped + heading * BattleSimulation.MemberOffset(member, count, kind);
                if (!IsPositionUnlocked(at, currentWave)) { reason = "Keep every soldier inside the deployment boundary."; return false; }
                if (GarrisonFootprintBlocked(at, soldierRadius)) { reason = "Leave the garrison building pad clear; deploy beside its approach."; return false; }
                if (!TrySurface(new Ray(new Vector3(at.x, 115f, at.z), Vector3.down), 160f, out RaycastHit soldier) ||
                    soldier.normal.y < 0.8f)
                { reason = "A soldier needs solid, gently sloping ground."; return false; }
                if (Mathf.Abs(soldier.point.y - GroundHeight(at)) > 0.15f)
                { reason = "A soldier overlaps raised cliff scenery; shift onto the hillside."; return false; }
                // Height this member would have if the ground continued on the plane through the
                // centre hit with the centre's normal. For example, with a normal of (0.6, 0.8,
                // 0), a member 1 m along +x is expected 0.6 / 0.8 = 0.75 m lower. Clamping
                // normal.y to 0.1 only guards the division, since the centre already passed the
                // 0.8 slope test.
                float hillHeight = surface.point.y - (surface.normal.x * (at.x - surface.point.x) +
                    surface.normal.z * (at.z - surface.point.z)) / Mathf.Max(0.1f, surface.normal.y);
                // A member more than 1.05 m above or below that extrapolated plane is on a
                // different level from the centre, for example across a cliff edge.
                if (Mathf.Abs(soldier.point.y - hillHeight) > 1.05f)
                { reason = "The formation straddles a sharp cliff; shift it onto the slope."; return false; }
                // Outside a bridge deck (IsBridge, narrowed by the support radius), each member
                // must stay at least 6.2 m plus its support radius from the river.
                if (!IsBridge(soldier.point, supportRadius) && RiverDistance(soldier.point) < 6.2f + supportRadius)
                { reason = "Keep soldiers out of the river; use a bridge deck."; return false; }
                // The barricade only blocks deployment until BreakBarrier sets BarrierBroken.
                if (!BarrierBroken && FlatDistance(soldier.point, BarrierPosition) < 2f + soldierRadius)
                { reason = "A soldier overlaps the stone barricade."; return false; }
                foreach (PlacementObstacle obstacle in obstacles)
                {
                    // Trees and ruins block on flat distance alone. A rock blocks only when the
                    // soldier stands more than 0.12 m below its top, so a soldier may stand on a
                    // rock but not against its side.
                    if (FlatDistance(soldier.point, obstacle.Position) < obstacle.Radius + soldierRadius && (obstacle.Tree || soldier.point.y < obstacle.Top - 0.12f))
                    { reason = obstacle.Tree ? "A soldier overlaps a tree or ruin." : "A soldier overlaps the side of a rock."; return false; }
                }
                // Every soldier needs a level, narrow footprint. Sampling the surrounding ground prevents two
                // members from straddling a lane edge, boundary marker or cliff crest.
                for (int point = 0; point < 4; point++)
                {
                    // Four samples at 0°, 90°, 180° and 270° around the soldier, each one support
                    // radius away. Each must hit terrain with normal.y of at least 0.78 and lie
                    // within supportRadius × 0.8 + 0.18 of the soldier's height; for a 0.5 m
                    // support radius that tolerance is 0.58 m.
                    Vector3 offset = soldier.point + Quaternion.Euler(0f, point * 90f, 0f) * Vector3.forward * supportRadius;
                    if (!TrySurface(new Ray(new Vector3(offset.x, 115f, offset.z), Vector3.down), 160f, out RaycastHit support) ||
                        support.normal.y < 0.78f ||
                        Mathf.Abs(support.point.y - soldier.point.y) > supportRadius * 0.8f + 0.18f)
                    { reason = "Move slightly inward so every soldier has supported footing."; return false; }
                }
            }
            // The accepted centre is lifted 0.02 m above the hit surface.
            snapped.y += 0.02f; return true;
        }

        /// <summary>
        /// Nearest hit along the ray among colliders registered in surfaces. Trigger colliders and
        /// all other colliders are skipped, and at most pickHits.Length hits are considered.
        /// RaycastNonAlloc returns hits in no set order, so the loop keeps the smallest distance
        /// itself. The sentinel distance + 1 ensures the method returns true only when an accepted
        /// hit was stored.
        /// </summary>
        bool TrySurface(Ray ray, float distance, out RaycastHit closest)
        {
            closest = default;
            float nearest = distance + 1f;
            int hits = Physics.RaycastNonAlloc(ray, pickHits, distance, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                if (pickHits[i].distance >= nearest || !surfaces.Contains(pickHits[i].collider)) continue;
                closest = pickHits[i]; nearest = closest.distance;
            }
            return nearest <= distance;
        }

        /// <summary>
        /// True only when none of the three components is NaN or infinite.
        /// </summary>
        static bool Finite(Vector3 p) => !(float.IsNaN(p.x) | float.IsNaN(p.y) | float.IsNaN(p.z) |
                                           float.IsInfinity(p.x) | float.IsInfinity(p.y) | float.IsInfinity(p.z));

        /// <summary>
        /// Subtracts margin from both limits given to RiverCrossingIndex; any non-negative index
        /// counts as standing on a crossing.
        /// </summary>
        static bool IsBridge(Vector3 p, float margin = 0f) => RiverCrossingIndex(p, 3.7f - margin, 11.3f - margin) >= 0;

        /// <summary>
        /// Exact, case-sensitive match against the listed material names; any other name, including
        /// an unlisted variant, is treated as not solid.
        /// </summary>
        static bool IsSolidMaterial(string material) => material switch
        {
            "ground" or "meadow" or "groundLight" or "moss" or "road" or "wood" or "roadEdge"
                or "roadStone" or "stoneDark" or "woodLight" or "stone" or "stoneLight"
                or "trailSupport"
                or "cityPlaster" or "cityTrim" or "cityDoor" or "cityStone" or "cityStoneShade" or "cityDoorLight" => true,
            _ => false
        };

        /// <summary>
        /// The wave is clamped to 1–25. An unchanged wave returns early only when planning overlays
        /// already exist, so the first call still builds them. Before contentRoot exists, only the
        /// value is stored.
        /// </summary>
        public void SetWave(int wave)
        {
            int clamped = Mathf.Clamp(wave, 1, 25);
            if (clamped == currentWave && planningRoot != null) return;
            currentWave = clamped;
            if (contentRoot != null) BuildPlanning();
        }

        /// <summary>
        /// The party size is clamped to 1–4. Unlike SetWave, an unchanged value returns at once
        /// even if overlays have not been built yet.
        /// </summary>
        public void SetForecastParty(int players)
        {
            players = Mathf.Clamp(players, 1, 4);
            if (players == forecastPlayers) return;
            forecastPlayers = players;
            if (contentRoot != null) BuildPlanning();
        }

        /// <summary>
        /// Walks the route and stops at the first segment whose far end has a distanceToGate value
        /// at or below remaining, then interpolates along it. For example, with distances [30, 20,
        /// 0] and remaining 25, segment 0 matches and t = InverseLerp(30, 20, 25) = 0.5 gives the
        /// segment midpoint. If no segment matches, the last route point is returned with
        /// Vector3.forward as the direction.
        /// </summary>
        Vector3 PointAtDistance(int route, float remaining, out Vector3 direction)
        {
            var path = Routes[route];
            for (int point = 0; point < path.Length - 1; point++)
                if (distanceToGate[route][point + 1] <= remaining)
                {
                    float t = Mathf.InverseLerp(distanceToGate[route][point], distanceToGate[route][point + 1], remaining);
                    direction = (path[point + 1] - path[point]).normalized;
                    return Vector3.Lerp(path[point], path[point + 1], t);
                }
            direction = Vector3.forward; return path[^1];
        }

        /// <summary>
        /// Order matters here. terraceCenters must be complete before the grid is sampled, because
        /// TerraceEnvelope reads it. terraceHeights must be filled before the final loop, because
        /// TerrainHeight reads it. Ridge slot centres are added first and in slot order, which the
        /// last loop relies on.
        /// </summary>
        void DefineTerraces()
        {
            terraceCenters.Clear();
            // Each ridge slot is pushed outward, away from the nearest route point.
            for (int slot = 0; slot < Slots.Length; slot++)
            {
                if (!SlotIsRidge[slot]) continue;
                Vector3 anchor = Slots[slot];
                Vector3 nearest = Vector3.zero; float best = float.MaxValue;
                // Only routes 0 to 3 are searched for the nearest route point.
                for (int route = 0; route < 4; route++)
                    foreach (Vector3 point in Routes[route])
                    {
                        // Squared flat distance is enough to rank candidates, so no square root is
                        // taken.
                        float dx = anchor.x - point.x, dz = anchor.z - point.z, distance = dx * dx + dz * dz;
                        if (distance < best) { best = distance; nearest = point; }
                    }
                // If a ridge slot sits exactly on a route point, the direction normalises to zero
                // and the terrace stays at the slot itself. The anchor's y is kept and later
                // serves as the plateau peak height.
                Vector3 outward = new Vector3(anchor.x - nearest.x, 0f, anchor.z - nearest.z).normalized;
                terraceCenters.Add(anchor + outward * 5.5f);
            }
            // The upper stepped plateaus are fixed authored positions.
            foreach (var plateau in new[] { new Vector3(-143f, 3f, 24f), new Vector3(-139f, 3f, 47f),
                new Vector3(-114f, 3.1f, 76f), new Vector3(142f, 3.1f, 17f), new Vector3(141f, 3.1f, 44f),
                new Vector3(130f, 3f, 76f) })
                terraceCenters.Add(plateau);
            // Six build sites are sampled from the sloped lane margins, adjacent to their own routes.
            for (int ridge = 0; ridge < GarrisonCount; ridge++) terraceCenters.Add(GarrisonRidge(ridge));

            terraceHeights = new float[HeightColumns, HeightRows];
            for (int column = 0; column < HeightColumns; column++)
                for (int row = 0; row < HeightRows; row++)
                {
                    // Sample position of grid cell (column, row), starting at HeightMinX,
                    // HeightMinZ and spaced HeightStep apart.
                    Vector3 p = new(HeightMinX + column * HeightStep, 0f, HeightMinZ + row * HeightStep);
                    float height = Mathf.Max(TerraceEnvelope(p), MountainPassRidgeHeight(p));
                    // Ground that is already flat skips the fade calculations.
                    if (height > 0.005f)
                    {
                        // Raised ground fades out near the routes, the river and the far northern edge.
                        float laneFade = Mathf.SmoothStep(0f, 1f,
                            Mathf.InverseLerp(4.4f, 7f, DistanceToRoutes(p)));
                        // Each fade rises smoothly from 0 to 1 over its range. The lane fade runs
                        // over 4.4–7 m from a route, so at 5.7 m it is 0.5. The river fade runs
                        // over 10–16 m from the river.
                        float mouthFade = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(10f, 16f, RiverDistance(p)));
                        // The arguments are reversed here, so this fade is 1 at z ≤ 136 and falls
                        // to 0 by z = 148. Because the three fades multiply, raised ground
                        // disappears wherever any one of them is 0.
                        float northFade = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(148f, 136f, p.z));
                        height *= laneFade * mouthFade * northFade;
                    }
                    // GarrisonTerrainHeight gets the final say on each stored height.
                    terraceHeights[column, row] = GarrisonTerrainHeight(p, height);
                }

            // ridge2 advances through the ridge terrace centres in the order they were added, so
            // each ridge slot takes the outward-pushed position computed for it. Every slot then
            // gets its y from the finished height field.
            int ridge2 = 0;
            for (int slot = 0; slot < Slots.Length; slot++)
            {
                Vector3 p = SlotIsRidge[slot] ? terraceCenters[ridge2++] : Slots[slot];
                p.y = TerrainHeight(p); Slots[slot] = p;
            }
        }

        // The "hill" under every deployment plateau is the same height-mask mesh as the valley.  The plateaus
        // are peaks in this envelope that fall away smoothly around each terrace centre.
        float TerraceEnvelope(Vector3 p)
        {
            // Each terrace centre adds a plateau at its y height. It is full height within 8.5 m,
            // smoothly reaches zero at 21.5 m, and is skipped outside a 22 m box. For example, a 3
            // m plateau at 15 m distance gives InverseLerp = 0.5 and SmoothStep = 0.5, so 1.5 m.
            // The highest contribution wins.
            float envelope = RiverBattlefieldRidgeHeight(p);
            foreach (Vector3 center in terraceCenters)
            {
                float dx = p.x - center.x, dz = p.z - center.z;
                if (Mathf.Abs(dx) > 22f || Mathf.Abs(dz) > 22f) continue;
                float distance = Mathf.Sqrt(dx * dx + dz * dz);
                float contribution = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(8.5f, 21.5f, distance));
                envelope = Mathf.Max(envelope, center.y * contribution);
            }
            return MiddleWoodlandLandform(p, envelope);
        }

        /// <summary>
        /// True within 8.5 m (72.25 = 8.5²) of any terrace centre, which is the radius where
        /// TerraceEnvelope keeps full plateau height.
        /// </summary>
        bool TerraceCore(Vector3 p)
        {
            foreach (Vector3 terrace in terraceCenters)
            {
                float dx = p.x - terrace.x, dz = p.z - terrace.z;
                if (dx * dx + dz * dz < 72.25f) return true;
            }
            return false;
        }

        // Gameplay-only clearing margin around the upper deployment courtyards; it applies only where the
        // terrain rises above the base ground.
        bool OpeningHillClearing(Vector3 p)
        {
            // Three circles of radius 18 m (324 = 18²), combined with a height test so flat base
            // ground inside them is not affected.
            float dx = p.x + 16.259f, dz = p.z - 117.675f;
            float dx2 = p.x - 18.358f, dz2 = p.z - 120.19f;
            float dx3 = p.x, dz3 = p.z - 98f;
            bool upperDeployment = dx * dx + dz * dz < 324f || dx2 * dx2 + dz2 * dz2 < 324f || dx3 * dx3 + dz3 * dz3 < 324f;
            return upperDeployment && TerrainHeight(p) > 0.12f;
        }

        /// <summary>
        /// Returns 0 before the grid exists and outside it, including the last row and last column.
        /// Inside, it interpolates over one of the cell's two triangles, split along the diagonal
        /// from corner a to corner c. For example, with a = 0, b = 0, c = 2, d = 1, tx = 0.5 and tz
        /// = 0.25, the tz &lt; tx branch gives 0 + 1 × 0.5 + 1 × 0.25 = 0.75.
        /// </summary>
        float TerrainHeight(Vector3 p)
        {
            if (terraceHeights == null) return 0f;
            float x = (p.x - HeightMinX) / HeightStep, z = (p.z - HeightMinZ) / HeightStep;
            int column = Mathf.FloorToInt(x), row = Mathf.FloorToInt(z);
            if (column < 0 || row < 0 || column >= HeightColumns - 1 || row >= HeightRows - 1) return 0f;
            float tx = x - column, tz = z - row;
            float a = terraceHeights[column, row], b = terraceHeights[column, row + 1];
            float c = terraceHeights[column + 1, row + 1], d = terraceHeights[column + 1, row];
            return tz < tx ? a + (d - a) * tx + (c - d) * tz : a + (b - a) * tz + (c - b) * tx;
        }

        // One persistent height field: every visible twist is vertices on the same mesh, welded by construction.
        void BuildHeightField(Group terrain)
        {
            // Emits one quad per grid cell using the same terraceHeights that TerrainHeight
            // samples. Cells whose corners are all under 0.008 m are skipped. A cell whose corner
            // heights differ by more than CreatureMaximumGrade gets the stone material; the rest
            // get moss.
            for (int ix = 0; ix < HeightColumns - 1; ix++)
                for (int iz = 0; iz < HeightRows - 1; iz++)
                {
                    float y0 = terraceHeights[ix, iz], y1 = terraceHeights[ix, iz + 1];
                    float y2 = terraceHeights[ix + 1, iz + 1], y3 = terraceHeights[ix + 1, iz], maximum = Mathf.Max(Mathf.Max(y0, y1), Mathf.Max(y2, y3));
                    if (maximum < 0.008f) continue;
                    float minimum = Mathf.Min(Mathf.Min(y0, y1), Mathf.Min(y2, y3));
                    float x0 = HeightMinX + ix * HeightStep, z0 = HeightMinZ + iz * HeightStep;
                    terrain[maximum - minimum > CreatureMaximumGrade ? "stone" : "moss"].Quad(
                        new(x0, y0, z0), new(x0, y1, z0 + HeightStep), new(x0 + HeightStep, y2, z0 + HeightStep), new(x0 + HeightStep, y3, z0));
                }

            // Obstacle recording is switched off for the ridge-slot rocks and restored in finally,
            // so the previous flag comes back even if Rock throws.
            bool recording = recordingObstacles;
            recordingObstacles = false;
            try
            {
                for (int slot = 0; slot < Slots.Length; slot++)
                    if (SlotIsRidge[slot])
                        Rock(new Group(), "stone", new Vector3(Slots[slot].x, 0f, Slots[slot].z), 3f, 2.6f, 7);
            }
            finally
            {
                recordingObstacles = recording;
            }
        }

        /// <summary>
        /// Rebuilds every planning overlay from scratch for currentWave and forecastPlayers. Old
        /// roots are removed and the label, slot and boss-marker lists are cleared first, so
        /// repeated calls do not stack markers. Frontier markers are emitted with colliders into
        /// planningRoot. Boss paths go without colliders into bossApproachRoot, so the two can be
        /// shown independently.
        /// </summary>
        void BuildPlanning()
        {
            RemoveObject(planningRoot);
            RemoveObject(bossApproachRoot);
            labels.Clear();
            labelSlots.Clear();
            bossSpawnMarkers.Clear();
            planningRoot = new GameObject("Active approaches and free deployment frontier");
            planningRoot.transform.SetParent(contentRoot.transform, false);
            bossApproachRoot = new GameObject("Boss routes and skull entrances");
            bossApproachRoot.transform.SetParent(contentRoot.transform, false);
            var group = new Group();
            DeploymentContour(group);
            foreach (IngressForecast ingress in ForecastIngress(currentWave, forecastPlayers))
            {
                int route = ingress.Route;
                // Routes with no forecast enemies get no spawn ring, label or path.
                if (ingress.Total == 0) continue;
                Vector3 spawn = Routes[route][StartSegment(route, currentWave)];
                Ring(group["goldGlow"], spawn + Vector3.up * 0.21f, 3f, 2.65f, 36);
                SpawnLabel(route, spawn + Vector3.up * 4.6f, ingress);
                if (route == 4 && ingress.Ground > 0) BuildCemeteryGraveForecast(group);
                if (ingress.Ground > 0)
                {
                    Vector3[] path = IngressPath(route, currentWave, EnemyKind.Orc);
                    Ribbon(group["routeDim"], path, 0.50f, 0.15f);
                    Ribbon(group["cyan"], path, 0.16f, 0.165f);
                    // Arrows start at the third path point and repeat every fifth point. Each one
                    // points along the line from the previous point to the next, so a path needs
                    // at least four points to get any arrow.
                    for (int joint = 2; joint < path.Length - 1; joint += 5)
                    {
                        Vector3 forward = (path[joint + 1] - path[joint - 1]).normalized;
                        FlowArrow(group["cyan"], path[joint] + Vector3.up * 0.20f, forward, 0.8f);
                    }
                }
                // A supported lane advertises its complete public contingent, including aerial menaces.
                if (ingress.Harpies > 0) AirApproach(group, route, EnemyKind.Harpy);
                if (ingress.Drakes > 0) AirApproach(group, route, EnemyKind.FrostDrake);
                if (ingress.Airships > 0) {
                    Vector3 entrance = SpawnPosition(route, currentWave, EnemyKind.OrcAirship);
                    Ring(group["airRoute"], entrance + Vector3.up * 0.4f, 4f, 3.5f, 32);
                    PlanningText("Airship ingress " + route, entrance + Vector3.up * 8f,
                        "ORC AIRSHIP\n" + ingress.Airships + " raider transport",
                        new Color(1f, 0.65f, 0.30f));
                }
            }
            BuildWolfFlankApproaches(group);
            BuildGarrisonApproaches(group);
            Emit(group, planningRoot.transform, "Frontier chunk", decorative: false, collide: true);
            var planningMarks = new Group();
            BuildBossApproaches(planningMarks);
            Emit(planningMarks, bossApproachRoot.transform, "Boss approach", decorative: false, collide: false);

            // The new roots take the current visibility flags, so a rebuild keeps what the player
            // had shown or hidden.
            planningRoot.SetActive(planning);
            bossApproachRoot.SetActive(bossApproachesVisible);
        }

        /// <summary>
        /// Flat arrowhead: the tip is size ahead of point, and the two base corners are 0.38 × size
        /// behind and 0.6 × size to either side. The side vector comes from crossing up with
        /// direction, so a vertical direction gives a degenerate triangle.
        /// </summary>
        static void FlowArrow(Batch batch, Vector3 point, Vector3 direction, float size)
        {
            Vector3 side = Vector3.Cross(Vector3.up, direction);
            batch.Tri(point + direction * size, point + side * (size * 0.6f) - direction * (size * 0.38f),
                point - side * (size * 0.6f) - direction * (size * 0.38f));
        }

        // A recognized boss is telegraphed as the exact finite path from its skull gate to its current target.
        void BuildBossApproaches(Group group)
        {
            // Optional approaches are drawn on the contract layer and the rest on the boss layer;
            // each is registered before its path is drawn.
            var approaches = BossApproachForecast.Build(this, currentWave, forecastPlayers);
            foreach (BossApproach approach in approaches)
            {
                string layer = approach.Optional ? "contractRoute" : "bossRoute";
                Vector3 point = approach.Spawn + Vector3.up * 0.4f;
                Ring(group[layer], point, 4.1f, 3.65f, 48);
                RegisterBossApproach(approach);
                Ribbon(group[layer], approach.Path, BossApproachLineWidth, 0.4f);
                // Forward cues are placed every 16 m along the path, starting 8 m from the entrance.
                float distance = 0f, nextCue = 8f;
                for (int point_index = 1; point_index < approach.Path.Length; point_index++)
                {
                    Vector3 from = approach.Path[point_index - 1], to = approach.Path[point_index];
                    Vector3 forward = (to - from).normalized;
                    float length = Vector3.Distance(from, to);
                    // Cues are tracked as distances along the whole path. For example, a 20 m
                    // first segment gets a cue at 8 m, and the next cue at 24 m falls 4 m into a
                    // following segment that starts at 20 m.
                    while (nextCue <= distance + length)
                    {
                        if (nextCue >= distance)
                            FlowArrow(group[layer], from + forward * (nextCue - distance) + Vector3.up * 0.43f, forward, 1.8f);
                        nextCue += 16f;
                    }
                    distance += length;
                }
                // Optional approaches also ring the barrier and label it as the contract
                // objective, under bossApproachRoot so it hides with the boss paths.
                if (approach.Optional)
                {
                    Vector3 objective = BarrierPosition + Vector3.up * 0.4f;
                    Ring(group[layer], objective, 5.4f, 4.95f, 48);
                    PlanningText("Contract objective - Stone Seal", objective + Vector3.up * 5.4f, "STONE SEAL", new Color(1f, 0.4f, 0.42f), bossApproachRoot.transform);
                }
            }
        }

        /// <summary>
        /// Harpies are handed to their own builder. Other air kinds draw only the first path
        /// segment, as 5.5 m dashes every 11 m, each ending in an arrow. A 30 m segment gives
        /// dashes at 0–5.5, 11–16.5 and 22–27.5. The path must have at least two points.
        /// </summary>
        void AirApproach(Group group, int route, EnemyKind kind)
        {
            if (kind == EnemyKind.Harpy) { BuildHarpyApproach(group, route); return; }
            Vector3[] path = IngressPath(route, currentWave, kind);
            Vector3 forward = (path[1] - path[0]).normalized;
            float length = Vector3.Distance(path[0], path[1]);
            string layer = kind == EnemyKind.FrostDrake ? "airBossRoute" : "airRoute";
            for (float d = 0f; d < length - 1f; d += 11f)
            {
                Vector3 from = path[0] + forward * d, to = path[0] + forward * Mathf.Min(d + 5.5f, length);
                Ribbon(group[layer], new[] { from, to }, 0.28f, 0.12f);
                FlowArrow(group[layer], to + Vector3.up * 0.12f, forward, 1.1f);
            }
            Ring(group[layer], path[0] + Vector3.up * 0.12f, 2.25f, 1.85f, 24);
        }

        /// <summary>
        /// Ground and air counts are joined into a second line. For example, 12 ground, 3 harpies
        /// and 1 airship give "12 ground  |  4 air"; with nothing at all the second line is empty.
        /// </summary>
        void SpawnLabel(int route, Vector3 point, IngressForecast ingress)
        {
            string kinds = ingress.Ground > 0 ? ingress.Ground + " ground" : "";
            int air = ingress.Harpies + ingress.Drakes + ingress.Airships;
            if (air > 0) kinds += (kinds.Length > 0 ? "  |  " : "") + air + " air";
            PlanningText("Ingress forecast - " + RouteName(route), point, RouteName(route) + "\n" + kinds, new Color(1f, 0.95f, 0.8f));
        }

        /// <summary>
        /// Creates a bold, bottom-anchored world text marker, by default under planningRoot. It
        /// uses the Fonts/Body resource when available and otherwise the built-in LegacyRuntime
        /// font. Only the marker, not its shadow child, is added to labels.
        /// </summary>
        void PlanningText(string name, Vector3 point, string caption, Color color, Transform parent = null)
        {
            var marker = new GameObject(name);
            marker.transform.SetParent(parent != null ? parent : planningRoot.transform, false);
            marker.transform.position = point;
            var text = marker.AddComponent<TextMesh>();
            text.font = Resources.Load<Font>("Fonts/Body") ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.fontSize = 48; text.characterSize = 1f; text.fontStyle = FontStyle.Bold; text.richText = false;
            text.anchor = TextAnchor.LowerCenter; text.alignment = TextAlignment.Center;
            text.color = color; text.text = caption;
            marker.GetComponent<MeshRenderer>().sharedMaterial = text.font.material;

            // A contrasting backing keeps the words legible over grass, stone and water.
            var shadow = new GameObject("Text contrast shadow");
            shadow.transform.SetParent(marker.transform, false);
            // The dark copy is offset slightly in local x, y and z from the main text, so it shows
            // as a drop shadow.
            shadow.transform.localPosition = new Vector3(0.055f, -0.055f, 0.015f);
            var back = shadow.AddComponent<TextMesh>();
            back.font = text.font; back.fontSize = text.fontSize; back.fontStyle = text.fontStyle;
            back.characterSize = text.characterSize; back.anchor = text.anchor; back.alignment = text.alignment;
            back.richText = false; back.text = text.text; back.color = new Color(0.025f, 0.040f, 0.045f, 0.95f);
            shadow.GetComponent<MeshRenderer>().sharedMaterial = text.font.material;
            labels.Add(marker.transform);
        }

        // The visible deployment edge is a height-aware isocontour of the unlocked region.
        void DeploymentContour(Group group)
        {
            // Samples the unlocked region every 4 m on an 83 × 94 grid starting at x = −164, so x
            // spans −164 to 164. Each cell edge whose two ends disagree gets one crossing point,
            // and the crossings are joined in pairs as marching-squares segments. A cell with four
            // crossings is drawn as two segments, first with second and third with fourth.
            var inside = new bool[83, 94];
            for (int column = 0; column < 83; column++)
                for (int row = 0; row < 94; row++)
                    inside[column, row] = IsPositionUnlocked(new(-164f + column * 4f, 0f, HeightMinZ + row * 4f), currentWave);
            int segment = 0; Vector3[] crossings = new Vector3[4];
            for (int column = 0; column < 82; column++)
                for (int row = 0; row < 93; row++)
                {
                    Vector3 a = new(-164f + column * 4f, 0f, HeightMinZ + row * 4f), b = a + Vector3.right * 4f;
                    Vector3 c = b + Vector3.forward * 4f, d = a + Vector3.forward * 4f; int count = 0;
                    if (inside[column, row] != inside[column + 1, row]) crossings[count++] = ContourCrossing(a, b, inside[column, row]);
                    if (inside[column + 1, row] != inside[column + 1, row + 1]) crossings[count++] = ContourCrossing(b, c, inside[column + 1, row]);
                    if (inside[column + 1, row + 1] != inside[column, row + 1]) crossings[count++] = ContourCrossing(c, d, inside[column + 1, row + 1]);
                    if (inside[column, row + 1] != inside[column, row]) crossings[count++] = ContourCrossing(d, a, inside[column, row + 1]);
                    for (int pair = 0; pair + 1 < count; pair += 2)
                    {
                        Vector3 first = crossings[pair], second = crossings[pair + 1];
                        Ribbon(group["deployBoundaryShade"], new[] { first, second }, 0.85f, 0.05f);
                        Ribbon(group["deployBoundary"], new[] { first, second }, 0.25f, 0.08f);
                        // Every seventh segment also gets a small marker post at its midpoint.
                        if (segment++ % 7 == 0) Cylinder(group, "deployBoundary", (first + second) * 0.5f, 0.12f, 1.15f, 6);
                    }
                }
        }

        /// <summary>
        /// Four bisection steps narrow a 4 m edge to 0.25 m, so the returned midpoint is within
        /// 0.125 m of where the unlock test flips. The point is then set 0.2 m above the first
        /// terrain surface hit from above, or above GroundHeight if no surface is hit.
        /// </summary>
        Vector3 ContourCrossing(Vector3 a, Vector3 b, bool aInside)
        {
            for (int iteration = 0; iteration < 4; iteration++)
            {
                Vector3 middle = (a + b) * 0.5f;
                if (IsPositionUnlocked(middle, currentWave) == aInside) a = middle; else b = middle;
            }
            Vector3 point = (a + b) * 0.5f; point.y = GroundHeight(point) + 0.2f;
            return TrySurface(new Ray(new Vector3(point.x, 115f, point.z), Vector3.down), 160f, out RaycastHit surface)
                ? new Vector3(point.x, surface.point.y + 0.2f, point.z) : point;
        }

        /// <summary>
        /// Builds the intact monolith and the hidden rubble with obstacle recording off; placement
        /// instead tests the barrier through BarrierPosition and BarrierBroken. Recording is left
        /// on at the end.
        /// </summary>
        void BuildBarrier()
        {
            recordingObstacles = false;
            barrierRoot = new GameObject("Breakable central rock barrier");
            barrierRoot.transform.SetParent(contentRoot.transform, false);
            var monolith = new Group();
            Rock(monolith, "stone", BarrierPosition + new Vector3(-0.7f, 0f, -0.15f), 1.25f, 2.15f, 6);
            Rock(monolith, "stoneLight", BarrierPosition + new Vector3(0.6f, 0f, 0.1f), 1.1f, 2.8f, 5);
            Rock(monolith, "stone", BarrierPosition + new Vector3(0.1f, 1.3f, 0.15f), 1.3f, 1.2f, 6);
            // Gold detail makes the objective visibly readable from the deployment field.
            Box(monolith, "gold", BarrierPosition + new Vector3(0.45f, 1.4f, -0.92f), new Vector3(0.13f, 1.45f, 0.055f), -8f);
            Emit(monolith, barrierRoot.transform, "Fractured monolith", decorative: true, collide: true);
            brokenRoot = new GameObject("Broken barrier rubble"); brokenRoot.transform.SetParent(contentRoot.transform, false);
            var rubble = new Group();
            for (int fragment = 0; fragment < 14; fragment++)   // mutually penetrating nearby shards, not separate stone rings
            {
                // Each shard takes a random angle and separate random x and z radii between 0.7
                // and 2.1 m, so shards scatter unevenly around the barrier.
                float angle = Range(0f, Mathf.PI * 2f);
                Vector3 at = BarrierPosition + new Vector3(Mathf.Cos(angle) * Range(0.7f, 2.1f), 0f, Mathf.Sin(angle) * Range(0.7f, 2.1f));
                Rock(rubble, fragment % 2 == 0 ? "stoneLight" : "stone", at, Range(0.15f, 0.5f),
                    Range(0.12f, 0.5f), 5);
            }
            // The rubble stays inactive until BreakBarrier swaps it in.
            Emit(rubble, brokenRoot.transform, "Shattered stone", decorative: true, collide: true); brokenRoot.SetActive(false);
            recordingObstacles = true;
        }

        /// <summary>
        /// The flag is stored even before the root exists, so BuildPlanning applies it later.
        /// </summary>
        public void SetPlanning(bool value) { planning = value; if (planningRoot != null) planningRoot.SetActive(value); }
        /// <summary>
        /// One-way and idempotent: after the first call, later calls do nothing. Only the visible
        /// roots are swapped; placement stops testing the barrier because BarrierBroken is now
        /// true.
        /// </summary>
        public void BreakBarrier()
        {
            if (BarrierBroken) return;
            BarrierBroken = true;
            if (barrierRoot != null) barrierRoot.SetActive(false);
            if (brokenRoot != null) brokenRoot.SetActive(true);
        }
        // Bridge decks report their own walk height; elsewhere GroundHeight samples the same height mask used
        // for the mesh, so soldiers stay grounded on every visible bank, slope and raised plateau.
        public float GroundHeight(Vector3 p)
        {
            // Bridge decks take priority over the terrain grid; without a deck, this falls back to
            // TerrainHeight, which is 0 before terraces are defined.
            if (TryBridgeWalkHeight(p, out float bridge)) return bridge;
            return TerrainHeight(p);
        }
    }
}
