/*
 * Builds the river with its banks, bridges and waterfalls, plus trees, ruins and fixed landmarks,
 * as geometry added to a Group through the shared Box, Rock, Cone and Ribbon helpers keyed by
 * material name. Most solid pieces are also added to obstacles, so later placement can keep clear
 * of them. Movable landmarks get their spot from LandmarkPosition, which checks routes, the river
 * and garrison clearance, and returns positiveInfinity when every try fails, so callers test
 * Finite before building. LateUpdate runs each frame to turn world-space labels toward the camera
 * and scale them to a steady on-screen size.
 */
using UnityEngine;
namespace Pritanor{public sealed partial class CanyonTerrain : MonoBehaviour{
private void LateUpdate()
{
    // Labels matter only while at least one of the two roots exists.
    if (planningRoot == null && bossApproachRoot == null) return;
    Camera camera = Camera.main;
    if (camera == null) return;
    UpdateBossSpawnSkulls(camera);
    foreach (Transform label in labels)
    {
        // Destroyed labels and labels under an inactive parent are skipped, and their own active
        // flag is left as it was.
        if (label == null || label.parent == null || !label.parent.gameObject.activeInHierarchy) continue;
        Vector3 viewport = camera.WorldToViewportPoint(label.position);
        // z > 0 rejects points behind the camera, and the margins beyond 0..1 keep labels alive
        // slightly off-screen so they don't pop at the edges.
        bool visible = viewport.z > 0f && viewport.x > -0.16f && viewport.x < 1.16f && viewport.y > -0.12f && viewport.y < 1.12f;
        if (label.gameObject.activeSelf != visible) label.gameObject.SetActive(visible);
        if (!visible) continue;
        // Copying the camera rotation keeps the text parallel to the view plane.
        label.rotation = camera.transform.rotation;
        // Compensate for perspective and gameplay zoom so labels remain roughly the same
        // apparent size while still shrinking as a creature or the world is seen from farther away.
        float viewportHeight = Mathf.Max(600, camera.pixelHeight);
        // In perspective, the visible height at depth z is 2·z·tan(fov/2). Example: fov 60, z 50
        // and 1000 pixels give 2·50·0.577/1000 ≈ 0.058 units per pixel. Depth is floored at 1 so
        // labels very near the camera don't collapse.
        float worldUnitsPerPixel = camera.orthographic
            ? 2f * camera.orthographicSize / viewportHeight
            : 2f * Mathf.Max(1f, viewport.z) * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f) / viewportHeight;
        MeshRenderer renderer = label.GetComponent<MeshRenderer>();
        // Falls back to 1.8 when there is no renderer or the bounds are degenerate, so the
        // division below never uses zero.
        float textHeight = renderer == null ? 1.8f : renderer.localBounds.size.y;
        if (textHeight < 0.001f) textHeight = 1.8f;
        // Labels parented directly under the boss approach root aim for 20 pixels; all others aim
        // for 36.
        float desiredPixels = bossApproachRoot != null && label.parent == bossApproachRoot.transform ? 20f : 36f;
        // Example: 36 × 0.058 / 1.8 ≈ 1.15. The clamp to 0.25..18 stops far labels from growing
        // without limit, so they shrink with distance once the cap is hit.
        label.localScale = Vector3.one * Mathf.Clamp(desiredPixels * worldUnitsPerPixel / textHeight, 0.25f, 18f);
    }
}

/// <summary>
/// Generated meshes are not freed by destroying their GameObject, so the meshes of every
/// MeshFilter, inactive children included, are destroyed first. Destroy is used in play mode and
/// DestroyImmediate in the editor.
/// </summary>
static void RemoveObject(GameObject obj){if(obj==null)return;obj.SetActive(false);foreach(var filter in obj.GetComponentsInChildren<MeshFilter>(true)){if(filter.sharedMesh!=null){if(Application.isPlaying)Destroy(filter.sharedMesh);else DestroyImmediate(filter.sharedMesh);}}if(Application.isPlaying)Destroy(obj);else DestroyImmediate(obj);}
/// <summary>
/// Horizontal distance on the XZ plane, ignoring height.
/// </summary>
static float FlatDistance(Vector3 a,Vector3 b){return new Vector2(a.x-b.x,a.z-b.z).magnitude;}
private void BuildRiver(Group terrain)
{
    // The four ribbons nest by width (16, 12.2, 9.9, 3.4) while the last argument rises from .028
    // to .078. The depth flag is on only for these layers and is switched back off right after.
    terrain.DecorativePatchDepth=true;
    Ribbon(terrain["riverBank"],river,16f,.028f);
    Ribbon(terrain["riverDeep"],river,12.2f,.052f);
    Ribbon(terrain["water"],river,9.9f,.065f);
    Ribbon(terrain["waterLight"],river,3.4f,.078f);
    terrain.DecorativePatchDepth=false;
    // Starting at 2 and stopping before Length-2 keeps i-1 and i+1 in range. The central
    // difference gives the local flow direction, and crossing it with up gives the horizontal bank
    // normal.
    for(int i=2;i<river.Length-2;i+=3)
    {
        Vector3 direction=(river[i+1]-river[i-1]).normalized;
        Vector3 side=Vector3.Cross(Vector3.up,direction);
        for(int sign=-1;sign<=1;sign+=2)
        {
            Vector3 p=river[i]+side*sign*Range(6.8f,8.2f);
            // Spots within 5 of a route or 3.5 of a slot are skipped, so banks near roads stay
            // bare.
            if(DistanceToRoutes(p)<5f||DistanceToSlots(p)<3.5f)continue;
            Rock(terrain,i%2==0?"stone":"moss",p,Range(.7f,1.9f),Range(.4f,1.3f),7);
            // The four reeds step outward from the rock at 1.2, 1.4, 1.6 and 1.8.
            for(int reed=0;reed<4;reed++)Cone(terrain,"reeds",p+side*(1.2f+reed*.2f),.18f,Range(.8f,1.7f),4);
        }
        // Because i runs 2, 5, 8, 11, …, the test i%6==2 picks 2, 8, 14, …, which is every other
        // sampled point.
        if(i%6==2)Box(terrain,"foam",river[i]+new Vector3(0,.09f,0),new Vector3(Range(.8f,2.2f),.035f,.13f),-15);
    }
    // Each crossing gets a bridge at its own x and the shared RiverCrossingZ.
    for(int crossing=0;crossing<RiverCrossingCount;crossing++)Bridge(terrain,RiverCrossingX(crossing));
    // The two waterfalls mirror each other on x; the ±1 direction flips which side the cliff and
    // the falling water are on.
    Waterfall(terrain,new Vector3(-166f,0f,-57f),20f,1);
    Waterfall(terrain,new Vector3(166f,0f,-54f),16f,-1);
}
/// <summary>
/// Brute-force search for the nearest river sample point (not the segment between points),
/// comparing squared distances and taking one square root at the end. With no river it returns
/// MaxValue, so every river-distance check passes.
/// </summary>
float RiverDistance(Vector3 p){if(river==null)return float.MaxValue;float best=float.MaxValue;foreach(var q in river)best=Mathf.Min(best,new Vector2(p.x-q.x,p.z-q.z).sqrMagnitude);return Mathf.Sqrt(best);}
void Bridge(Group g,float x)
{
    BuildBridgeRamps(g,x);
    Vector3 center=new Vector3(x,0,RiverCrossingZ);
    Box(g,"wood",center+Vector3.up*1.03f,new Vector3(8.2f,.35f,25),0);
    // 34 planks spaced .72 apart run from z -12 to 11.76 along the 25-long deck, and every fourth
    // plank uses roadStone.
    for(int i=0;i<34;i++)Box(g,i%4==0?"roadStone":"woodLight",center+new Vector3(0,1.26f,-12+i*.72f),new Vector3(8.3f,.16f,.62f),0);
    for(int side=-1;side<=1;side+=2)
    {
        Box(g,"woodLight",center+new Vector3(side*4,2.55f,0),new Vector3(.23f,.3f,25),0);
        Box(g,"wood",center+new Vector3(side*4,1.95f,0),new Vector3(.17f,.18f,25),0);
        // Seven posts spaced 4 apart span z -12..12 on each rail.
        for(int i=0;i<7;i++)Box(g,"wood",center+new Vector3(side*4,1.45f,-12+i*4),new Vector3(.42f,2.9f,.42f),0);
        for(int end=-1;end<=1;end+=2)
        {
            Rock(g,"stoneLight",center+new Vector3(side*4.3f,0,end*12),1.1f,2.8f,6);
            Rock(g,"window",center+new Vector3(side*4.3f,2.8f,end*12),.32f,.55f,5);
        }
    }
}
void Waterfall(Group g,Vector3 p,float height,int direction)
{
    // The cliff rock sits 4 behind the water and its moss cap sits near the top, both opposite the
    // direction the fall faces.
    Rock(g,"stoneDark",p-Vector3.right*direction*4,7,height,7);
    Rock(g,"moss",p-Vector3.right*direction*5+Vector3.up*(height-.5f),6,.7f,8);
    Vector3 center=p+Vector3.right*direction*2.5f;
    for(int i=0;i<5;i++)
    {
        // Five strips alternate between waterLight and foam across z -2.5..1.7, with a slight x
        // jitter on the odd strips.
        Vector3 d=center+new Vector3((i%2)*.08f,0,-2.5f+i*1.05f);
        string material=i%2==0?"waterLight":"foam";
        Box(g,material,d+Vector3.up*height*.5f,new Vector3(.2f,height,.95f),0);
    }
    Rock(g,"water",center+Vector3.up*.06f,6.2f,.06f,12);
    for(int i=0;i<14;i++)
    {
        // Stepping the angle by 2.4 radians spreads the 14 foam patches around the pool without
        // lining them up.
        float a=i*2.4f;
        Vector3 f=center+new Vector3(Mathf.Sin(a)*Range(1,4),.19f,Mathf.Cos(a)*Range(1,4));
        Box(g,"foam",f,new Vector3(Range(.35f,.9f),.09f,Range(.2f,.6f)),i*23);
    }
}
void Broadleaf(Group g,Vector3 p,float height,bool autumn)
{
    // The obstacle is recorded before the corruption check, so dead trees block placement too.
    obstacles.Add(new PlacementObstacle{Position=p,Radius=.9f,Top=height,Tree=true});
    // Above .73 corruption a dead tree replaces the broadleaf, and no canopy is built.
    if(Corruption(p)>.73f){DeadTree(g,p,height);return;}
    Box(g,"wood",p+Vector3.up*height*.37f,new Vector3(.4f,height*.74f,.4f),0);
    string material=autumn?"autumn":"leaves";
    Rock(g,material,p+Vector3.up*height*.48f,height*.34f,height*.38f,8);
    Rock(g,autumn?"goldStone":"leavesLight",p+new Vector3(-height*.09f,height*.7f,.1f),height*.26f,height*.3f,7);
    Rock(g,material,p+new Vector3(height*.2f,height*.51f,height*.1f),height*.23f,height*.25f,7);
    Rock(g,"leavesYoung",p+new Vector3(height*.1f,height*.77f,-height*.06f),height*.16f,height*.19f,6);
}
void Ruin(Group g,Vector3 p)
{
    // A spot too close to garrison clearance is retried 32 units forward. If that search also
    // fails, no ruin is built.
    if(NearGarrisonClearance(p,9f)){p=LandmarkPosition(p+Vector3.forward*32f,9f);if(!Finite(p))return;}
    p.y=GroundHeight(p);
    // These obstacles match the five pillar positions below, with x from -6 to 6 and odd pillars
    // set back 2 in z.
    for(int i=0;i<5;i++)obstacles.Add(new PlacementObstacle{Position=p+new Vector3(-6+i*3,0,i%2*2),Radius=1.1f,Top=8,Tree=true});
    Rock(g,"moss",p,8,.28f,9);
    for(int i=0;i<5;i++)
    {
        Vector3 q=p+new Vector3(-6+i*3,0,i%2*2);
        // Even pillars are 4.4 tall and odd ones 7, each centred at half its height with a cap
        // just above.
        Box(g,"stone",q+Vector3.up*(i%2==0?2.2f:3.5f),new Vector3(1.5f,i%2==0?4.4f:7,1.7f),0);
        Box(g,"stoneLight",q+Vector3.up*(i%2==0?4.5f:7.1f),new Vector3(1.9f,.4f,2),0);
    }
    // The lintel at z 2 rests on the two tall odd pillars at x ±3, whose tops sit at 7.0.
    Box(g,"stone",p+new Vector3(0,7.3f,2),new Vector3(8,.7f,1.9f),0);
    for(int i=0;i<9;i++)Rock(g,"stoneLight",p+new Vector3(Range(-8,8),.3f,Range(-5,6)),Range(.4f,1.1f),Range(.25f,1.3f),6);
}
void Landmarks(Group g)
{
    // Dismantled watchpost near the eastern road.
    Vector3 post=LandmarkPosition(new Vector3(83,0,-30),6.5f);
    // LandmarkPosition returns positiveInfinity when no spot fits, and then the watchpost is
    // skipped entirely.
    if(Finite(post))
    {
        CityHouse(g,post,new Vector3(8,3.7f,6),1);
        Box(g,"wood",post+new Vector3(0,1.4f,-3.08f),new Vector3(1.5f,2.8f,.22f),0);
        for(int i=0;i<4;i++)Box(g,"woodLight",post+new Vector3(-3+i*2,.18f,-4.2f),new Vector3(1.8f,.36f,2),0);
        for(int side=-1;side<=1;side+=2)Box(g,"wood",post+new Vector3(side*3.3f,1.5f,-4.8f),new Vector3(.3f,3,.3f),0);
        Standard(g,post+new Vector3(3.4f,2.1f,-3.15f),.85f,1.4f,-1);
        // One wide obstacle covers the whole watchpost instead of one per piece.
        obstacles.Add(new PlacementObstacle{Position=post,Radius=6.5f,Top=post.y+7,Tree=true});
    }
    // Standing monument circle in the central field.
    Vector3 circleCenter=LandmarkPosition(new Vector3(106,0,-155),7);
    if(Finite(circleCenter))for(int i=0;i<5;i++)
    {
        // Five stones sit 72° apart on a 4.8 radius. Each stone is grounded on its own, and their
        // heights cycle 3.5, 4.3, 5.1.
        float a=i*Mathf.PI*2/5;
        Vector3 p=circleCenter+new Vector3(Mathf.Cos(a)*4.8f,0,Mathf.Sin(a)*4.8f);
        p.y=GroundHeight(p);
        float h=3.5f+i%3*.8f;
        Box(g,i%2==0?"stone":"stoneLight",p+Vector3.up*h*.5f,new Vector3(1.25f,h,1),i*19);
        Box(g,"goldStone",p+new Vector3(0,h*.65f,-.54f),new Vector3(.12f,1.05f,.075f),0);
        obstacles.Add(new PlacementObstacle{Position=p,Radius=1.15f,Top=p.y+h,Tree=true});
    }
    // A ruined cairn near the west road.
    Vector3 cairn=LandmarkPosition(new Vector3(-12,0,-130),5);
    if(Finite(cairn))
    {
        Box(g,"stoneDark",cairn+Vector3.up*.38f,new Vector3(4.8f,.76f,4.8f),0);Box(g,"stoneLight",cairn+Vector3.up*1.05f,new Vector3(3.6f,.62f,3.6f),0);
        for(int sign=-1;sign<=1;sign+=2)Box(g,"stone",cairn+new Vector3(sign*.65f,2.25f,0),new Vector3(.85f,1.8f,.95f),0);
        Box(g,"stoneLight",cairn+new Vector3(0,4.1f,0),new Vector3(2.4f,2.1f,1.35f),0);Box(g,"stone",cairn+new Vector3(0,5.6f,-.02f),new Vector3(1.25f,1.2f,1.2f),0);
        Box(g,"deep",cairn+new Vector3(0,5.65f,-.66f),new Vector3(.92f,.13f,.1f),0);
        Box(g,"stoneDark",cairn+new Vector3(-1.15f,3.35f,-.45f),new Vector3(1.4f,2.7f,.55f),0);Box(g,"goldStone",cairn+new Vector3(-1.15f,3.35f,-.76f),new Vector3(.18f,1.8f,.1f),0);
        Box(g,"stoneLight",cairn+new Vector3(1.35f,2.8f,-.3f),new Vector3(.27f,3.6f,.28f),0);Box(g,"stone",cairn+new Vector3(1.35f,3.65f,-.3f),new Vector3(1.25f,.3f,.4f),0);
        obstacles.Add(new PlacementObstacle{Position=cairn,Radius=3.5f,Top=cairn.y+6.4f,Tree=true});
    }
    // Swamp patches along the long east-west strip, kept off the roads and raised ground.
    for(int i=0;i<15;i++)
    {
        // x runs from -145 to 135 in steps of 20, and z cycles -71, -73.3, -75.6. Patches near
        // routes or on ground above .35 are dropped.
        Vector3 p=new Vector3(-145+i*20,0,-71-i%3*2.3f);
        if(DistanceToRoutes(p)<5f||GroundHeight(p)>.35f)continue;
        p.y=GroundHeight(p)+.02f;
        Rock(g,"swampMud",p,4.3f,.02f,9);
        Rock(g,"swampMurk",p+new Vector3(.5f,.025f,-.5f),2.3f,.012f,8);
    }
}
/// <summary>
/// The two centres cover the chapel and cemetery area and the camp that RecipeLandmarks builds. The
/// padding widens the 22-unit radius.
/// </summary>
static bool NearRecipeSite(Vector3 p,float padding){float limit=22f+padding;return FlatDistance(p,new Vector3(-102,0,-8))<limit||FlatDistance(p,new Vector3(129,0,-150))<limit;}
void RecipeLandmarks(Group g)
{
    // Clearing first means a rebuild replaces the graves instead of appending to them.
    cemeteryGraves.Clear();
    cemeteryPlots=null;
    // The chapel is placed at a fixed spot without route or garrison checks, unlike the graves and
    // camp pieces.
    Vector3 chapel=new Vector3(-102,0,-19);chapel.y=GroundHeight(chapel);
    Box(g,"stoneDark",chapel+Vector3.up*.25f,new Vector3(14,.5f,11),0);
    for(int side=-1;side<=1;side+=2)
    {
        Box(g,"stone",chapel+new Vector3(side*4.7f,3.3f,0),new Vector3(3.7f,6.6f,8),0);
        Box(g,"stoneLight",chapel+new Vector3(side*2.65f,2.65f,3.45f),new Vector3(1.1f,5.3f,1.3f),0);
    }
    Box(g,"stoneDark",chapel+new Vector3(0,3.2f,-3.7f),new Vector3(12,6.4f,.8f),0);
    Box(g,"stoneLight",chapel+new Vector3(0,6.45f,0),new Vector3(13,.9f,9.3f),0);
    Box(g,"stone",chapel+new Vector3(0,7.3f,0),new Vector3(10,.8f,7.5f),0);
    Box(g,"caveShadow",chapel+new Vector3(0,2.3f,3.9f),new Vector3(4.2f,4.6f,.12f),0);
    Box(g,"oldBone",chapel+new Vector3(0,5.25f,4.6f),new Vector3(1.8f,1.2f,.35f),0);
    for(int side=-1;side<=1;side+=2)Box(g,"deep",chapel+new Vector3(side*.45f,5.35f,4.81f),new Vector3(.38f,.3f,.1f),0);
    Box(g,"blightCrack",chapel+new Vector3(0,2.2f,4.01f),new Vector3(.1f,3.1f,.04f),0);
    obstacles.Add(new PlacementObstacle { Position=chapel,Radius=7.3f,Top=chapel.y+7.7f,Tree=true });
    // A 4×6 grid covers x -122..-84 and z -5..19. Only graves that survive the route and garrison
    // checks are added to cemeteryGraves.
    for(int row=0;row<4;row++)for(int column=0;column<6;column++)
    {
        Vector3 p=new Vector3(-122+column*7.6f,0,-5+row*8);
        if(DistanceToRoutes(p)<6.2f||NearGarrisonClearance(p,2f))continue;
        p.y=GroundHeight(p);
        cemeteryGraves.Add(p);
        Box(g,"stoneDark",p+new Vector3(0,.18f,1),new Vector3(2.3f,.36f,4.3f),0);
        // The last argument flips between 8 and -8 by column.
        Box(g,"stoneLight",p+Vector3.up*1.1f,new Vector3(1.5f,2.2f,.5f),column%2==0?8:-8);
        Box(g,"oldBone",p+new Vector3(0,1.2f,-.3f),new Vector3(.17f,1.2f,.08f),0);
        Box(g,"oldBone",p+new Vector3(0,1.45f,-.3f),new Vector3(.72f,.17f,.08f),0);
        obstacles.Add(new PlacementObstacle { Position=p,Radius=1.55f,Top=p.y+2.2f,Tree=true });
    }
    Vector3 camp=new Vector3(129,0,-150);camp.y=GroundHeight(camp);
    for(int sign=-1;sign<=1;sign+=2)
    {
        Vector3 tent=camp+new Vector3(sign*13,0,0);tent.y=GroundHeight(tent);
        // A tent blocked by garrison clearance is skipped, but its row of posts below is still
        // attempted.
        if(!NearGarrisonClearance(tent,7f))
        {
        Box(g,"wood",tent+Vector3.up*.2f,new Vector3(10,.4f,11),0);
        // Base corners and a peak 6 up, each extruded 10 along +z: two quads form the roof slopes
        // and two triangles close the front and back.
        Vector3 left=tent+new Vector3(-5,.4f,-5),right=tent+new Vector3(5,.4f,-5),peak=tent+new Vector3(0,6,-5),backward=Vector3.forward*10;
        g["campHide"].Quad(left,left+backward,peak+backward,peak,0);g["enemyRust"].Quad(peak,peak+backward,right+backward,right,0);g["campHide"].Tri(left,peak,right,0);g["caveShadow"].Tri(left+backward,right+backward,peak+backward,0);
        for(int side=-1;side<=1;side+=2)Box(g,"woodLight",tent+new Vector3(side*4.8f,2.4f,4.8f),new Vector3(.3f,4.8f,.3f),0);
        obstacles.Add(new PlacementObstacle { Position=tent,Radius=7,Top=tent.y+6,Tree=true });
        }
        for(int i=0;i<8;i++)
        {
            // Eight posts per side at x ±22 run along z from -15 to 16.5.
            Vector3 post=camp+new Vector3(sign*22,0,-15+i*4.5f);post.y=GroundHeight(post);
            if(NearGarrisonClearance(post,1f))continue;
            Box(g,"wood",post+Vector3.up*2.2f,new Vector3(.75f,4.4f,.75f),0);
            Cone(g,"oldBone",post+Vector3.up*4.35f,.5f,1.2f,5);
            obstacles.Add(new PlacementObstacle{Position=post,Radius=.75f,Top=post.y+5.5f,Tree=true});
        }
    }
    // The cage is not checked against garrison clearance.
    Vector3 cage=camp+new Vector3(-17,0,-19);cage.y=GroundHeight(cage);
    Box(g,"wood",cage+Vector3.up*4,new Vector3(1.4f,8,1.4f),0);Box(g,"enemyRust",cage+new Vector3(0,6,0),new Vector3(6.5f,1.1f,1.3f),0);
    Box(g,"oldBone",cage+new Vector3(0,7.6f,-.85f),new Vector3(3.2f,2.5f,1.8f),0);
    for(int side=-1;side<=1;side+=2){Box(g,"deep",cage+new Vector3(side*.83f,7.9f,-1.8f),new Vector3(.75f,.55f,.15f),0);Cone(g,"oldBone",cage+new Vector3(side*1.55f,7.7f,-.6f),.35f,2.1f,5);}
    obstacles.Add(new PlacementObstacle { Position=cage,Radius=3.5f,Top=cage.y+10,Tree=true });
    Vector3 circle=camp+new Vector3(12,0,-19);circle.y=GroundHeight(circle);
    // Seven stones sit on a radius of 5; any stone too near garrison clearance is simply left out.
    for(int i=0;i<7;i++)
    {
        float a=i*Mathf.PI*2/7;
        Vector3 rubbing=circle+new Vector3(Mathf.Cos(a)*5,0,Mathf.Sin(a)*5);rubbing.y=GroundHeight(rubbing);
        if(NearGarrisonClearance(rubbing,1.3f))continue;
        Box(g,"stoneDark",rubbing+Vector3.up*1.7f,new Vector3(1.4f,3.4f,1),i*19);
        Box(g,"blightCrack",rubbing+new Vector3(0,1.8f,-.56f),new Vector3(.16f,1.7f,.08f),0);
        obstacles.Add(new PlacementObstacle { Position=rubbing,Radius=1,Top=rubbing.y+3.4f,Tree=true });
    }
}
Vector3 LandmarkPosition(Vector3 wanted,float radius)
{
    // Up to 12 tries spiral outward. Integer division makes the radius 0 for tries 0–2, then 3, 6
    // and 9, so the wanted spot is tried first; for example, try 4 uses angle 9.6 at radius 3. A
    // spot is rejected within radius+4 of a route, within radius+7 of a river point, or near
    // garrison clearance.
    for(int i=0;i<12;i++)
    {
        float a=i*2.4f;
        Vector3 p=wanted+new Vector3(Mathf.Cos(a),0,Mathf.Sin(a))*(i/3)*3;
        if(DistanceToRoutes(p)<radius+4||RiverDistance(p)<radius+7||NearGarrisonClearance(p,radius))continue;
        p.y=GroundHeight(p);
        return p;
    }
    // When every try fails the result is non-finite, and callers must check it with Finite.
    return Vector3.positiveInfinity;
}
}}
