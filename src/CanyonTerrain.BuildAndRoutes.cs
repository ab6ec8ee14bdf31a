/*
 * Builds the whole valley scene and the enemy routes, and answers wave-based questions about
 * spawning, paths, posts and the unlocked frontier. Build clears the previous scene and reseeds
 * the random generator with a constant. It then defines the routes, river and posts, and scatters
 * geometry into Groups that are emitted under contentRoot. The step order matters: posts and
 * routes must exist before scenery checks distances against them. Routes, distanceToGate,
 * longestRoute and Slots are set up by DefineMap and then read by StartSegment, IngressPath,
 * FrontierLength and the unlock queries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
    public sealed partial class CanyonTerrain : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds everything from scratch. Old content, markers, labels, surfaces and obstacles
        /// are dropped first so that repeated builds do not pile up state. The fixed step order
        /// below is what the later distance checks depend on.
        /// </summary>
        public void Build()
        {
            ResetCreatureRoutes();
            RemoveObject(contentRoot);
            bossApproachRoot = barrierRoot = planningRoot = brokenRoot = null;
            bossSpawnMarkers.Clear();
            labels.Clear(); labelSlots.Clear(); surfaces.Clear(); obstacles.Clear();
            // Building the world must deterministically replace any old renderers.
            recordingObstacles = true;
            // Reseeding with a constant makes the generator produce the same sequence on every
            // build. Reordering or adding random steps shifts every later value and changes the
            // layout.
            random = new System.Random(815);
            BarrierBroken = false;
            contentRoot = new GameObject("Valeguard persistent valley");
            contentRoot.transform.SetParent(transform, false);
            CreatePalette();
            DefineMap();
            DefineGarrisonRoutes();
            DefineTerraces();
            UpdateBridgeRouteHeights();
            DefineCaves();
            // Every authored terrain contour must exist before foliage checks
            // these path circles; otherwise trees can intersect the routes.
            CompleteGarrisonRoutes();
            Group t = new Group();
            Group soft = new Group(), discarded = new Group();
            // The apron is 2.4 thick and centred at y -1.25, so its top sits at -0.05. That is
            // just under the ground quads drawn at .005.
            Vector3 floorCenter = new Vector3(0f, -1.25f, -20f), floorSize = new Vector3(1200f, 2.4f, 1200f);
            Box(soft, "ground", floorCenter, floorSize, 0f);
            Emit(soft, contentRoot.transform, "Valley apron", true, false);
            GameObject floor = new GameObject("Valley apron collision");
            floor.transform.SetParent(contentRoot.transform, false);
            BoxCollider ground = floor.AddComponent<BoxCollider>(); ground.center=floorCenter; ground.size=floorSize; surfaces.Add(ground);
            // Lays a grid of 55-unit quads. Columns start at x -220 to 165 and rows at z -330 to
            // 165, which is 8 by 10 = 80 quads covering x -220..220 and z -330..220.
            for(float x=-220f;x<220f;x+=55f)for(float z=-330f;z<220f;z+=55f)t["ground"].Quad(new Vector3(x,.005f,z),new Vector3(x,.005f,z+55f),new Vector3(x+55,.005f,z+55f),new Vector3(x+55,.005f,z),0f);
            t.DecorativePatchDepth = true;
            // Places 200 patches whose material cycles meadow, moss, groundLight with i%3. Their
            // heights step .012, .019, .026 so that overlapping patches do not share a depth.
            for(int i=0;i<200;i++){ Vector3 p=new Vector3(Range(-167f,167f),.012f+(i%3)*.007f,Range(-215f,168f)); Rock(t,i%3==0?"meadow":i%3==1?"moss":"groundLight",p,Range(6f,20f),.018f,9);}
            t.DecorativePatchDepth = false;
            Group trails = new Group(), roadSupport = new Group();
            // Routes 6 and up are ridge branches. Only their own prefix (branchPrefixLengths, set
            // in DefineMap) is drawn as a narrow worn trail. Their shared tail is already drawn as
            // the parent road. Routes 0–5 get a wide edge ribbon under a narrower road ribbon.
            for(int r=0;r<Routes.Length;r++){ Vector3[] route=Routes[r]; if(r>=6){ Vector3[] trailRoute=new Vector3[branchPrefixLengths[r]]; Array.Copy(route,trailRoute,trailRoute.Length); Ribbon(roadSupport["trailSupport"],trailRoute,2.5f,.075f); WornTrail(trails,trailRoute,r); continue; }
                t.DecorativePatchDepth = true;
                Ribbon(t["roadEdge"],route,5.9f,.04f); Ribbon(t["road"],route,4.6f,.065f); t.DecorativePatchDepth = false;
                // Scatters a stone on every third route point, skipping the first two and last two
                // points.
                for(int i=2;i<route.Length-2;i+=3){Vector3 p=route[i];Box(t,"roadStone",p+new Vector3(Range(-1.65f,1.65f),.10f,Range(-.4f,.4f)),new Vector3(Range(.3f,.9f),.06f,Range(.18f,.6f)),Range(-30,30));}
            }
            BuildRiver(t);
            // Long side cliffs and carved channel walls.
            for(int side=-1;side<=1;side+=2)for(int i=0;i<18;i++){ float z=-220+i*24;
                Cliff(t,new Vector3(side*Range(163,180),0,z),Range(14,24),Range(22,46),true);
                if(i%2==0)Cliff(t,new Vector3(side*Range(185,210),0,z+10),Range(20,30),Range(38,68),true);
            }
            // Closes the far end with two rows of 12 cliffs, spaced 30 apart from x -165.
            for(int i=0;i<12;i++){ float x=-165+i*30f;
                Cliff(t,new Vector3(x,0,177f+Range(-3,10)),Range(16,25),Range(25,55),true);
                Cliff(t,new Vector3(x,0,205),Range(23,33),Range(42,75),true);}
            // Room is the smaller of (route distance - 7) and (post distance - 5). A candidate is
            // skipped if room is below 4 or it lies within 15 of the river. Height is capped at
            // 65% of room: with a route 17 away and posts far off, room is 10, so h is at most
            // 6.5. When HideCliff is true, the moss cap goes into a throwaway Group.
            for(int i=0;i<70;i++){Vector3 p=new Vector3(Range(-145,145),0,Range(-193,143));float room=Mathf.Min(DistanceToRoutes(p)-7,DistanceToSlots(p)-5);if(room<4||RiverDistance(p)<15)continue;float h=Mathf.Min(room*.65f,Range(7,17));Cliff(t,p,h,Range(8,24),true);Rock(HideCliff(p,h)?new Group():t,"moss",p+new Vector3(0,3,0),h*.92f,1.2f,8);}
            BuildHeightField(t);
            // The stronghold is authored in local units, then scaled by 1.5 and pushed to z 114.5.
            Group stronghold = new Group { Scale = 1.5f, Offset = new Vector3(0, 0, 114.5f) }; Stronghold(stronghold);
            Emit(stronghold, contentRoot.transform, "Valeguard city gates and curtain walls", true, true);
            // Makes 46 clusters of 24 tree candidates each, placed within radius 1–17 of a random
            // centre. Candidates too close to routes, posts or the river are skipped before any
            // ground height is taken.
            for(int i=0;i<46;i++){Vector3 c=new Vector3(Range(-152f,152f),0,Range(-200,141));for(int k=0;k<24;k++){float a=Range(0,Mathf.PI*2),d=Range(1,17);Vector3 p=c+new Vector3(Mathf.Cos(a)*d,0,Mathf.Sin(a)*d);if(DistanceToRoutes(p)<5.1f||DistanceToSlots(p)<4||RiverDistance(p)<8)continue;p.y=GroundHeight(p);
                    bool curtain = p.z > 143f && Mathf.Abs(p.x) < 74f;
                    bool cave = TerrainHeight(p) > 1.4f && TerraceCore(p);
                    bool village = OpeningHillClearing(p) || MiddleWoodlandClearing(p) || MiddleWoodlandOverlook(p) ||
                                   NearCave(p, 12f) || NearRecipeSite(p, 3f) || NearVolcanoFootprint(p, 3.5f) ||
                                   NearGarrisonClearance(p, 2f);
                    // Trees behind the curtain wall, on cave terraces or in clearings are still
                    // generated into the discarded Group. Generating them keeps the random
                    // sequence unchanged, and that Group is never emitted.
                    Group parent = (curtain || cave || village) ? discarded : t;
                    // Rejected packages are discarded and cannot consume the
                    // clearing's colliders.
                    int checkpoint=obstacles.Count;
                    // Every third (i+k) is a broadleaf, and (i+k)%7==0 sets its extra flag. All
                    // other candidates are pines.
                    if((i+k)%3==0)Broadleaf(parent,p,Range(3.8f,7.8f),(i+k)%7==0);else Pine(parent,p,Range(4,9));
                    if(k%3==0)Rock(parent,"moss",p+new Vector3(1,.05f,.5f),Range(.7f,1.7f),Range(.3f,.8f),6);
                    // Undoes any obstacles the discarded tree and rock added, by trimming back to
                    // the count recorded before them.
                    if(curtain||cave||village)obstacles.RemoveRange(checkpoint,obstacles.Count-checkpoint);
                }}
            BuildMiddleWoodlands(t);
            // Makes 1150 ground-cover candidates. Every seventh becomes a light stone (discarded
            // in clearings and trimmed from obstacles) and skips the plants. Near the volcano
            // footprint the plants go to the discarded Group.
            for(int i=0;i<1150;i++){Vector3 p=new Vector3(Range(-160,160),0,Range(-208,156));if(DistanceToRoutes(p)<3.3f||DistanceToSlots(p)<2.7f||RiverDistance(p)<6)continue;p.y=GroundHeight(p);bool openingClearing=OpeningHillClearing(p)||MiddleWoodlandClearing(p)||MiddleWoodlandOverlook(p)||NearVolcanoFootprint(p,1.3f)||NearGarrisonClearance(p,1.3f);if(i%7==0){int checkpoint=obstacles.Count;Rock(openingClearing?discarded:t,"stoneLight",p,Range(.35f,1.1f),Range(.35f,.9f),6);if(openingClearing)obstacles.RemoveRange(checkpoint,obstacles.Count-checkpoint);continue;}Group parent=NearVolcanoFootprint(p,1.2f)?discarded:t;
                    // Plants within 12 of the river are reeds. Otherwise every ninth is flowers
                    // and the rest are grass.
                    string lowPlant=RiverDistance(p)<12?"reeds":(i%9==0?"flowers":"grass");
                    for(int k=0;k<3;k++)Cone(parent,lowPlant,p+new Vector3(k*.28f,.03f,(k%2)*.22f),Range(.18f,.36f),Range(.30f,.85f),4);
                    // Adds a five-bloom flower cluster on a .65 ring, stepping 2.4 radians per
                    // bloom. This happens only on every ninth candidate and only where Corruption
                    // is below .7.
                    if(i%9==0 && Corruption(p)<.7f) for(int k=0;k<5;k++){Vector3 o=p+new Vector3(Mathf.Cos(k*2.4f)*.65f,.35f+(k%2)*.2f,Mathf.Sin(k*2.4f)*.65f);Rock(parent,k%3==0?"flowerRose":"flowers",o,.17f,.12f,5);}}
            Ruin(t,new Vector3(-103,0,73));Ruin(t,new Vector3(109,0,-127));Ruin(t,new Vector3(-8,0,-126));Landmarks(t);RecipeLandmarks(t);
            // Draws 150 three-point blight cracks in the southern band z -218..-92. Each one
            // avoids the river by 9 and routes by 3.5.
            for(int i=0;i<150;i++){Vector3 p=new Vector3(Range(-154,154),.028f,Range(-218,-92));if(RiverDistance(p)<9||DistanceToRoutes(p)<3.5f)continue;Vector3 w=new Vector3(Range(-2.5f,2.5f),0,Range(1,4));Ribbon(t["blightCrack"],new[]{p-w,p,p+w+Vector3.right},.1f,.02f);}
            BuildCaves(t); BuildAshlandScatter(t);
            Group garrisonTrails=new Group(); BuildGarrisonScenery(t,garrisonTrails);
            Emit(t,contentRoot.transform,"Valley chunk", true, true); Emit(trails,contentRoot.transform,"Worn cave trails", true, false);
            Emit(roadSupport,contentRoot.transform,"Cave trail support", true, true); Emit(garrisonTrails, contentRoot.transform, "Garrison canyon trails", true, false);
            BuildVolcano();
            // One static box collider covers the whole battleground.
            BoxCollider bounds = contentRoot.AddComponent<BoxCollider>(); bounds.center=new Vector3(0,-.25f,-52.5f); bounds.size=new Vector3(350,.5f,475);
            // SyncTransforms pushes the new colliders' transforms into physics. Queries made by
            // BuildBarrier and SetWave then see the finished scene.
            surfaces.Add(bounds); Physics.SyncTransforms(); BuildBarrier(); SetWave(1);
        }
        void DefineMap()
        {
            // All four main approaches end at (0,155). Route 0's last point is used elsewhere as
            // the gate.
            Routes = new[] {
                Smooth(P(-159,-263),P(-149,-225),P(-140,-190),P(-119,-142),P(-132,-98),P(-120,-75),P(-120,-67),P(-120,-61),P(-120,RiverCrossingZ),P(-120,-41),P(-120,-34),P(-122,-18),P(-132,10),P(-118,35),P(-102,49),P(-73,66),P(-48,93),P(-28,108),P(-12,112),P(-3.5f,118),P(-10,137),P(0,155)),
                Smooth(P(-46,-280),P(-48,-247),P(-48,-210),P(-65,-164),P(-42,-116),P(-40,-80),P(-40,-67),P(-40,-61),P(-40,RiverCrossingZ),P(-40,-41),P(-40,-34),P(-43,-23),P(-59,-11),P(-60,1),P(-45,14),P(-24,27),P(-22,38),P(-30,47),P(-40,57),P(-39,72),P(-28,85),P(-16,99),P(-3.5f,118),P(-10,137),P(0,155)),
                Smooth(P(42,-281),P(41,-246),P(42,-211),P(65,-165),P(40,-114),P(40,-80),P(40,-67),P(40,-61),P(40,RiverCrossingZ),P(40,-41),P(40,-34),P(42,-22),P(26,-8),P(25,4),P(39,16),P(56,24),P(56,32),P(43,43),P(23,54),P(22,67),P(32,79),P(24,95),P(3.5f,118),P(10,137),P(0,155)),
                Smooth(P(159,-263),P(149,-224),P(141,-190),P(120,-141),P(132,-98),P(120,-75),P(120,-67),P(120,-61),P(120,RiverCrossingZ),P(120,-41),P(120,-34),P(122,-18),P(132,10),P(118,35),P(102,49),P(72,67),P(47,94),P(28,108),P(12,112),P(3.5f,118),P(10,137),P(0,155))};
            // distanceToGate[r][i] is the path length from point i to the route's last point. It
            // is accumulated backwards from a final 0: for points 10 apart it reads ..., 20, 10,
            // 0. Entry [0] is the full length, and longestRoute keeps the largest one.
            distanceToGate = new float[Routes.Length][];
            longestRoute=0;
            for(int r=0;r<Routes.Length;r++){distanceToGate[r]=new float[Routes[r].Length];
                for(int i=Routes[r].Length-2;i>=0;i--) distanceToGate[r][i]=distanceToGate[r][i+1]+Vector3.Distance(Routes[r][i],Routes[r][i+1]);
                longestRoute=Mathf.Max(longestRoute,distanceToGate[r][0]);}
            river=Smooth(P(-185,-62),P(-154,-49),P(-132,RiverCrossingZ),P(-120,RiverCrossingZ),P(-108,RiverCrossingZ),P(-82,-62),P(-52,RiverCrossingZ),P(-40,RiverCrossingZ),P(-28,RiverCrossingZ),
                P(0,-35),P(28,RiverCrossingZ),P(40,RiverCrossingZ),P(52,RiverCrossingZ),P(82,-62),P(108,RiverCrossingZ),P(120,RiverCrossingZ),P(132,RiverCrossingZ),P(154,-49),P(185,-58));
            // River points are flattened to y 0.
            for(int i=0;i<river.Length;i++)river[i].y=0;
            // Posts are generated while Routes still holds only the four main approaches. Their
            // spacing and unlock distances ignore the branches added below.
            DefinePosts();
            var expanded = new Vector3[RouteCount][]; Array.Copy(Routes,expanded,4);
            // Route 4 is a western detour that joins route 0 at the point nearest (-48,93).
            expanded[4]=JoinRoute(Smooth(P(-102,-8),P(-106,25),P(-110,55),P(-85,80),P(-48,93)),Routes[0],P(-48,93));
            // Route 5 starts as a low eastern branch and follows route 3 from just after its point
            // nearest (120,-67) up to the point nearest (120,-34). It then takes the high branch,
            // whose first point duplicates that join, and merges into route 3 near (28,108).
            var lowBranch=new List<Vector3>(Smooth(P(129,-150),P(132,-116),P(132,-92),P(120,-75),P(120,-67))); int merge=NearestIndex(Routes[3],P(120,-67));
            for(int i=merge+1;i<=NearestIndex(Routes[3],P(120,-34));i++) lowBranch.Add(Routes[3][i]);
            var highBranch=Smooth(P(120,-34),P(130,-12),P(134,16),P(134,51),P(122,78),P(90,98),P(28,108))
                ; for(int i=1;i<highBranch.Length;i++)lowBranch.Add(highBranch[i]);
            expanded[5]=JoinRoute(lowBranch.ToArray(),Routes[3],P(28,108));
            // Mountain-pass and saddle bypasses rejoin their parent route.
            branchPrefixLengths=new int[RouteCount];
            // These become routes 6–9: the two mountain passes plus two short spurs. parent sends
            // branches 0 and 2 onto route 0 and branches 1 and 3 onto route 3. Each prefix length
            // counts the branch's own points, including the last point that JoinRoute swaps for
            // the parent's point.
            var ridgeBranches=new[]{Smooth(MountainPassControls(0)),Smooth(MountainPassControls(1)),
                Smooth(P(-156,-166),P(-139,-157),P(-124,-145),P(-119,-142)),
                Smooth(P(156,-176),P(145,-163),P(132,-150),P(120,-141))};
            int[] parent={0,3,0,3};
            for(int branch=0;branch<ridgeBranches.Length;branch++){
                int route=6+branch;
                Vector3[] branchRoute=ridgeBranches[branch];
                branchPrefixLengths[route]=branchRoute.Length;
                expanded[route]=JoinRoute(branchRoute,expanded[parent[branch]],branchRoute[branchRoute.Length-1]);
            }
            Routes=expanded;
            // The distances of the four main routes are kept, and those of routes 4 and up are
            // computed the same backward way. longestRoute can therefore grow with a branch.
            var expandedDistances=new float[RouteCount][]; Array.Copy(distanceToGate,expandedDistances,4);
            for(int r=4;r<RouteCount;r++){expandedDistances[r]=new float[Routes[r].Length];
                for(int i=Routes[r].Length-2;i>=0;i--)expandedDistances[r][i]=expandedDistances[r][i+1]+Vector3.Distance(Routes[r][i],Routes[r][i+1]);
                longestRoute=Mathf.Max(longestRoute,expandedDistances[r][0]);}
            distanceToGate=expandedDistances;
        }
        /// <summary>
        /// Finds the point with the smallest squared distance to point. A tie keeps the earlier
        /// index, and an empty route returns 0.
        /// </summary>
        static int NearestIndex(Vector3[] route, Vector3 point) { int best=0; float score=float.MaxValue;
            for(int i=0;i<route.Length;i++){float d=(route[i]-point).sqrMagnitude;if(d<score){score=d;best=i;}} return best; }
        /// <summary>
        /// Snaps the branch's last point onto the route point nearest merge, then appends the rest
        /// of the route. If merge is nearest index 5 of a 10-point route, points 6–9 follow the
        /// branch.
        /// </summary>
        static Vector3[] JoinRoute(Vector3[] branch, Vector3[] route, Vector3 merge) {
            var joined=new List<Vector3>(branch); int i=NearestIndex(route,merge); joined[joined.Count-1]=route[i];
            for(int n=i+1;n<route.Length;n++) joined.Add(route[n]); return joined.ToArray(); }
        /// <summary>
        /// Routes 0–3 are always open. Route 6 opens at wave 4, 4 at wave 5, 7 at wave 7, and 5 at
        /// wave 8. Routes 8 and 9 open only from wave 10 onward, and any other index is
        /// never active.
        /// </summary>
        public static bool IsRouteActive(int route,int wave){if(route<0)return false;if(route<4)return true;if(route==4)return wave>=5;if(route==5)return wave>=8;if(route==6)return wave>=4;if(route==7)return wave>=7;return (route==8||route==9)&&wave>=10;}
        /// <summary>
        /// Any index outside 4–9 falls through to a one-based numbered label, so route 0 is
        /// "Mountain approach 1".
        /// </summary>
        public static string RouteName(int route) => route==9?"Blightscar Grotto":route==8?"Ashfang Den":route==7?"Eastwatch Mountain Pass":route==6?"Westwatch Mountain Pass":route==5?"Orc Warcamp":route==4?"Graveyard Crypt":"Mountain approach "+(route+1);
        /// <summary>
        /// Counts, per route, only enemies whose garrison assignment is negative. Harpies,
        /// FrostDrakes and OrcAirships each have their own counter. Every other kind, including
        /// OrcWarAirship, is counted as Ground.
        /// </summary>
        public IngressForecast[] ForecastIngress(int wave,int players){var p=BattleSimulation.RankedComposition(wave,players);var route=BattleSimulation.RouteAssignments(wave,players,p);var ga=BattleSimulation.GarrisonAssignments(wave,players,p);var result=new IngressForecast[Routes.Length];for(int i=0;i<result.Length;i++)result[i].Route=i;for(int i=0;i<p.Length;i++)if(ga[i]<0){int r=route[i];if(p[i].Kind==EnemyKind.Harpy)result[r].Harpies++;else if(p[i].Kind==EnemyKind.FrostDrake)result[r].Drakes++;else if(p[i].Kind==EnemyKind.OrcAirship)result[r].Airships++;else result[r].Ground++;}return result;}
        /// <summary>
        /// Starts from the route point at StartSegment. War airships then take their altitude
        /// there, FrostDrakes fly at a fixed 10, and harpies use HarpyCruiseHeight.
        /// </summary>
        public Vector3 SpawnPosition(int route, int wave, EnemyKind kind) { Vector3 p=Routes[route][StartSegment(route,wave)]; if(kind==EnemyKind.OrcWarAirship) p.y=BattleSimulation.WarAirshipAltitude(this,p); if(kind==EnemyKind.Harpy||kind==EnemyKind.FrostDrake) p.y=kind==EnemyKind.FrostDrake?10:HarpyCruiseHeight(route,wave); return p; }
        public Vector3[] IngressPath(int route, int wave, EnemyKind kind)
        {
            if(kind==EnemyKind.Harpy)return HarpyCorridorPath(route,wave,0f);
            // A FrostDrake flies a straight two-point line from its spawn to the route's last
            // point, kept at spawn height.
            if(kind==EnemyKind.Harpy||kind==EnemyKind.FrostDrake){Vector3 s=SpawnPosition(route,wave,kind),b=Routes[route][Routes[route].Length-1];b.y=s.y;return new[]{s,b};}
            // Ground and war-airship paths are the tail of the route from the start segment. Route
            // 5 at wave 8 starts at 0, so it copies all of its points.
            int start=StartSegment(route,wave); var result=new Vector3[Routes[route].Length-start];
            Array.Copy(Routes[route],start,result,0,result.Length);
            if(kind==EnemyKind.OrcWarAirship){for(int i=0;i<result.Length;i++)result[i].y=BattleSimulation.WarAirshipAltitude(this,result[i]);return result;}
            // Once the barrier is broken, the first point within 12 flat units of it (the last two
            // points are never tested) ends the walk. The path jumps from there straight to the
            // final point. With 20 points and a hit at i=7, the result holds points 0–7 plus the
            // last point.
            if(BarrierBroken)
                for(int i=0;i<result.Length-2;i++)
                    if(FlatDistance(result[i],BarrierPosition)<12)
                    {
                        var afterBreach=new Vector3[i+2];Array.Copy(result,afterBreach,i+1);
                        afterBreach[i+1]=result[result.Length-1];return afterBreach;
                    }
            return result;
        }
        // Candidate posts along all approaches; the chosen posts are sorted by
        // their distance to the gate.
        void DefinePosts()
        {
            var candidates=new List<PostCandidate>();
            // Samples every 4.5 units from d=9 to 6 short of the route's length. Samples within 22
            // of the river crossing z are skipped.
            for(int r=0;r<Routes.Length;r++)for(float d=9;d<distanceToGate[r][0]-6;d+=4.5f){
                Vector3 c=PointAtDistance(r,d,out Vector3 t);if(Mathf.Abs(c.z-RiverCrossingZ)<22)continue;
                // Side is the horizontal perpendicular to the route tangent. Low posts sit 3.8 off
                // the road and ridge posts 7.8 off.
                Vector3 side=Vector3.Cross(Vector3.up,t).normalized;
                for(int sideSign=-1;sideSign<=1;sideSign+=2)for(int ridge=0;ridge<2;ridge++){
                    bool high=ridge==1;Vector3 p=c+side*sideSign*(high?7.8f:3.8f);
                    float nearRoute=DistanceToRoutes(p);
                    // The nearest-route band (3–4.4 for low posts, 5.2–9.8 for ridge posts)
                    // rejects spots that crowd or drift from every road, not just their own. Spots
                    // near the river or outside the map box are rejected too.
                    if(nearRoute<(high?5.2f:3f)||nearRoute>(high?9.8f:4.4f)||RiverDistance(p)<10||Mathf.Abs(p.x)>155||p.z>150||p.z<-210)continue;
                    // Low posts sit at y .14. Ridge posts sit at 2.8, raised .35 on odd routes.
                    p.y=high?2.8f+(r%2)*.35f:.14f;candidates.Add(new PostCandidate{Position=p,Distance=d,Ridge=high});
                }
            }
            var chosen=new List<PostCandidate>();
            // There are four distance bands with cuts at 60, 120 and 230. Low targets are
            // 20+20+24+32 = 96 and ridge targets are 8+10+14+16 = 48, for 144 in total.
            float[] breaks={0,60,120,230,10000};int[] perLane={20,20,24,32};int[] ridgeTarget={8,10,14,16};
            for(int segment=0;segment<perLane.Length;segment++)for(int ridge=0;ridge<2;ridge++){
                bool wanted=ridge==1;int target=wanted?ridgeTarget[segment]:perLane[segment];
                var band=new List<PostCandidate>();
                foreach(PostCandidate p in candidates)if(p.Ridge==wanted&&p.Distance>=breaks[segment]&&p.Distance<breaks[segment+1])band.Add(p);
                // A skewed sequence visits both lanes/routes but still accepts
                // the nearest few valid spots if the ideal permutation collides.
                int picked=0;
                // The stride-97 index walks the band in a scattered order. When it revisits an
                // index, PostClear rejects the duplicate because its distance is 0. The linear
                // pass after it then fills whatever the scattered pass left short.
                for(int s=0;s<band.Count&&picked<target;s++){int id=(s*97+segment*13+ridge*7)%band.Count;PostCandidate p=band[id];if(!PostClear(p,chosen))continue;chosen.Add(p);picked++;}
                for(int id=0;id<band.Count&&picked<target;id++)if(PostClear(band[id],chosen)){chosen.Add(band[id]);picked++;}
            }
            // A fallback prevents a tighter future layout from silently losing
            // any purchasable post.
            foreach(bool wanted in new[]{false,true}){int target=wanted?48:96;int count=0;foreach(var p in chosen)if(p.Ridge==wanted)count++;
                foreach(var p in candidates){if(count>=target)break;if(p.Ridge==wanted&&PostClear(p,chosen)){chosen.Add(p);count++;}}}
            chosen.Sort((a,b)=>a.Distance.CompareTo(b.Distance));
            Slots=new Vector3[chosen.Count];SlotIsRidge=new bool[chosen.Count];slotDistances=new float[chosen.Count];
            // slotDistances comes from ClosestUnlockDistance, which at this point sees only the
            // four main routes.
            for(int i=0;i<chosen.Count;i++){Slots[i]=chosen[i].Position;SlotIsRidge[i]=chosen[i].Ridge;slotDistances[i]=ClosestUnlockDistance(Slots[i]);}
            if(chosen.Count!=144)Debug.LogError("Valley post generation expected 144 but found "+chosen.Count);
        }
        /// <summary>
        /// Required flat spacing is 5.8 between two ridge posts, 4.6 when exactly one is a ridge
        /// post, and 3.7 between two low posts.
        /// </summary>
        static bool PostClear(PostCandidate candidate,List<PostCandidate> chosen){foreach(var p in chosen){float needed=candidate.Ridge&&p.Ridge?5.8f:candidate.Ridge||p.Ridge?4.6f:3.7f;if(FlatDistance(candidate.Position,p.Position)<needed)return false;}return true;}
        /// <summary>
        /// Takes the smallest remaining distance to the gate over all route points within 10.5 flat
        /// units. It returns float.MaxValue when no point is that close.
        /// </summary>
        float ClosestUnlockDistance(Vector3 position)
        {
            float best=float.MaxValue;
            for(int r=0;r<Routes.Length;r++)for(int i=0;i<Routes[r].Length;i++)
                if(FlatDistance(position,Routes[r][i])<10.5f)
                    best=Mathf.Min(best,distanceToGate[r][i]);
            return best;
        }
        /// <summary>
        /// The wave is clamped to 1–10, then linear between anchors: 120 at wave 1, 160 at wave 4,
        /// 220 at wave 7 and longestRoute+1 at wave 10. Wave 2 gives 120 + 40/3 ≈ 133.3.
        /// </summary>
        public float FrontierLength(int wave) { wave=Mathf.Clamp(wave,1,10); return wave<=4 ? Mathf.Lerp(120f,160f,(wave-1)/3f) : wave<=7 ? Mathf.Lerp(160f,220f,(wave-4)/3f) : Mathf.Lerp(220f,longestRoute+1,(wave-7)/3f); }
        public int StartSegment(int route, int wave) {
            if(Routes==null||route<0||route>=Routes.Length)return 0;
            // Routes 4 and up start at 0 when active. Otherwise they start at their last point.
            if(route>=4)return IsRouteActive(route,wave)?0:Routes[route].Length-1;
            // Spawning aims 20 plus SpawnBuffer beyond the frontier. A route shorter than that
            // starts at 0. Otherwise start is the first point whose remaining distance fits: with
            // distance 150 and distances 300, 250, 200, 140, start is 3.
            float distance=FrontierLength(wave)+20+SpawnBuffer; int start=0;
            if(distance<distanceToGate[route][0]){
                start=Routes[route].Length-2;
                for(int i=0;i<distanceToGate[route].Length-1;i++)
                    if(distanceToGate[route][i]<=distance){start=i;break;}
            }
            Vector3 gate=Routes[0][Routes[0].Length-1];
            while(start>0&&FlatDistance(Routes[route][start],gate)<distance)start--;
            return start;
        }
        /// <summary>
        /// Averages the start points of the active routes, pulls the result 32% toward (0,0,155)
        /// and flattens y. Before the routes exist it returns (0,0,130).
        /// </summary>
        public Vector3 CouncilFocus(int wave) { if(Routes==null)return new Vector3(0,0,130); Vector3 c=Vector3.zero;int n=0;for(int r=0;r<Routes.Length;r++)if(IsRouteActive(r,wave)){c+=Routes[r][StartSegment(r,wave)];n++;}c/=Mathf.Max(1,n);Vector3 center=Vector3.Lerp(c,new Vector3(0,0,155),.32f);center.y=0;return center; }
        public bool IsSlotUnlocked(int slot,int wave){return Slots!=null&&slot>=0&&slot<Slots.Length&&IsPositionUnlocked(Slots[slot],wave);}
        /// <summary>
        /// Free-placed squads use their stored coordinates. Slotted squads use their post, and a
        /// null squad or a bad slot gives the origin.
        /// </summary>
        public Vector3 GetSquadPosition(SquadState squad) {
            if(squad==null)return Vector3.zero;
            if(squad.FreePlaced)return new Vector3(squad.X,squad.Y,squad.Z);
            if(Slots==null||squad.Slot<0||squad.Slot>=Slots.Length)return Vector3.zero;
            return Slots[squad.Slot]; }
        public bool IsHighGround(Vector3 p){ return p.y > 1.5f || GroundHeight(p) > 1.5f; }
        /// <summary>
        /// A point is unlocked within frontier+20 flat units of the gate. This is 20 less than the
        /// spawn distance plus SpawnBuffer in StartSegment. GarrisonGroundUnlocked can unlock a
        /// point as well.
        /// </summary>
        public bool IsPositionUnlocked(Vector3 p,int wave){if(Routes==null||!WithinCombatGroundBounds(p))return false;Vector3 gate=Routes[0][Routes[0].Length-1];return FlatDistance(p,gate)<=FrontierLength(wave)+20||GarrisonGroundUnlocked(p,wave);}
    }
}
