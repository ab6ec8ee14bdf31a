/*
 * Draws the short-lived battle visuals for siege impacts and for shots in flight, building each
 * frame's look from a normalized time t by placing pieces through Particle. DrawSiegeImpact
 * centres a layered burst on effect.To. DrawProjectile picks a look from effect.SourceKind and
 * moves it between effect.From and effect.To. Both keep no state between calls, so the picture
 * comes from t and the effect's fields, apart from one trail that also reads Time.time. Ground
 * heights come from lightingTerrain when it is set.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Pritanor
{
    public sealed partial class BattlePresentation
    {
        /// <summary>
        /// The impact is built from overlapping time windows. The flash lasts until t=.27, the
        /// blast ring until .62 and the ground ring until .84. The smoke cloud grows in between .06
        /// and .3, and debris runs for the whole span. SourceKind 20 uses its own smaller burst
        /// instead.
        /// </summary>
        void DrawSiegeImpact(BattleEffect effect, float t)
        {
            // Size is floored at .8 so small effects still spread visibly; fade falls linearly
            // from 1 at t=0 to 0 at t=1.
            t=Mathf.Clamp01(t); float size=Mathf.Max(.8f,effect.Size); float fade=1-t;
            if(effect.SourceKind==20){
                // The flash grows with t but is multiplied by (1-t/.3), so it reaches zero at
                // t=.3; at t=.15 the factor is .5.
                if(t<.3f)Particle(10,effect.To+Vector3.up*.18f,Vector3.one*(.8f+t*size*1.4f)*(1-t/.3f));
                // An angle step of 2.39996 rad per piece scatters the 18 pieces around the circle
                // without forming regular spokes.
                for(int i=0;i<18;i++){float a=i*2.39996f;
                    Vector3 dir=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a));
                    // Outward distance grows linearly with t, in three speed bands picked by i%3:
                    // .6, .78 and .96 of size*t.
                    Vector3 at=effect.To+dir*(.2f+size*t*(.6f+(i%3)*.18f));
                    // Sin(t*PI) is zero at both ends and peaks at t=.5, so pieces rise and fall
                    // back.
                    at.y+=.12f+Mathf.Sin(t*Mathf.PI)*(.65f+(i%4)*.3f);
                    // The i%4 test runs first, so i=0 gives 5, i=3 gives 7 and i=1 gives 6.
                    Particle(i%4==0?5:i%3==0?7:6,at,Vector3.one*(.2f+(i%3)*.07f)*fade,Quaternion.Euler(t*260,i*47,t*170));
                    if(i%2==0)Particle(11,effect.To+dir*(size*t*.55f)+Vector3.up*(.3f+t*1.3f),Vector3.one*(.18f+t*.45f)*fade);
                }
                // Returning here skips the whole standard impact below.
                return;
            }
            // Scale is size/3 clamped to .65..1.8: size 3 gives 1, size .8 gives .65 and size 9
            // gives 1.8.
            Vector3 center=effect.To;float scale=Mathf.Clamp(size/3,.65f,1.8f);
            // Explosion is 1 at t=0 and reaches 0 at t=.27, after which the flash pair is skipped.
            float explosion=Mathf.Clamp01(1-t/.27f);
            if(explosion>0){
                Particle(10,center+Vector3.up*(.48f+t*.9f)*scale,new Vector3(1.8f,1.15f,1.8f)*scale*explosion,Quaternion.Euler(0,25,0));
                Particle(12,center+Vector3.up*(.95f+t*.8f)*scale,new Vector3(1.05f,1.3f,1.05f)*scale*explosion,Quaternion.Euler(0,-20,12));
            }
            float blast=Mathf.Clamp01(1-t/.62f);
            // Mushroom eases from 0 to 1 over t=0...62 and then holds at 1, but blast also reaches
            // 0 at .62, so these pieces vanish as they reach full spread.
            float mushroom=Mathf.Sin(Mathf.Min(1,t/.62f)*Mathf.PI*.5f);
            // Six pieces sit 60 degrees apart, turned by .24 rad; even ones rise to 1.2 and odd
            // ones to .83, so the cloud top is uneven.
            if(blast>0)for(int i=0;i<6;i++){float a=i*Mathf.PI/3+.24f;Vector3 dir=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a));
                Vector3 at=center+dir*(size*(.1f+mushroom*.38f))+Vector3.up*(.34f+mushroom*(i%2==0?1.2f:.83f))*scale;
                float s=(.66f+mushroom*.74f)*scale*blast;Quaternion rot=Quaternion.Euler(i*17+t*75,i*61,t*83);
                Particle(5,at,new Vector3(s,s*1.3f,s),rot);Particle(10,at-dir*s*.18f+Vector3.up*s*.38f,Vector3.one*s*.58f,rot);}
            // Radius eases out with 1-(1-ash)^2: at ash=.5 that gives .75, so the radius is
            // Lerp(.12,1,.75)=.78 of size.
            float ash=Mathf.Clamp01(t/.64f),radius=size*Mathf.Lerp(.12f,1,1-(1-ash)*(1-ash));
            // GroundMark stays 1 until t=.54 and then fades to 0 at t=.84.
            float groundMark=Mathf.Clamp01((.84f-t)/.3f);
            // The ring has 24 segments 15 degrees apart. Each segment's length is the arc of one
            // step, radius*PI/12, plus .035, so neighbours overlap and the ring closes.
            if(groundMark>0)for(int i=0;i<24;i++){float a=i*Mathf.PI/12;Vector3 at=center+new Vector3(Mathf.Cos(a),0,Mathf.Sin(a))*radius;
                // Each segment snaps to the terrain height when lightingTerrain is present,
                // otherwise to the impact height, plus a small hump that peaks at ash=.5.
                at.y=(lightingTerrain?lightingTerrain.GroundHeight(at):center.y)+.08f+.13f*Mathf.Sin(ash*Mathf.PI);
                // Turning by -a degrees about Y lines each segment's long z axis up with the
                // circle's tangent at its angle.
                float s=(.16f+.14f*(1-ash))*scale*groundMark;Particle(t<.22f?10:6,at,new Vector3(s,.09f*scale*groundMark,radius*Mathf.PI/12+.035f),Quaternion.Euler(0,-a*Mathf.Rad2Deg,0));}
            // SmoothStep over InverseLerp gives 0 before t=.06 and 1 from t=.3.
            float cloudEntrance=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.06f,.3f,t));
            if(cloudEntrance>0)for(int i=0;i<10;i++){float a=i*2.39996f+t*.7f;Vector3 dir=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a));
                Vector3 at=center+dir*size*(.12f+t*(.25f+(i%3)*.08f));at.y+=(.28f+t*(1.4f+(i%3)*.65f))*scale;
                // Using Sqrt(fade) keeps the cloud longer than a linear fade would: at t=.75 fade
                // is .25 but the factor is .5.
                float puff=(.5f+t*1.35f)*scale*cloudEntrance*Mathf.Sqrt(fade);
                Particle(i%3==0?6:11,at,new Vector3(puff,puff*(1.05f+(i%2)*.25f),puff),Quaternion.Euler(i*31+t*78,i*53,-t*62));}
            // Debris flies through the whole span, shrinking with fade.
            for(int i=0;i<12;i++){
                float a=i*2.39996f;Vector3 dir=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a));
                Vector3 at=center+dir*size*t*(.65f+(i%3)*.16f);
                float ground=lightingTerrain?lightingTerrain.GroundHeight(at):center.y;
                // Taking the higher of the impact height and the ground keeps debris from sinking
                // below either.
                at.y=Mathf.Max(center.y,ground)+.14f+Mathf.Sin(t*Mathf.PI)*(1.1f+(i%4)*.45f)*scale;
                float s=(.17f+(i%3)*.055f)*scale*fade;
                Particle(i%3==0?7:11,at,new Vector3(s,s*.75f,s*1.8f),
                    Quaternion.Euler(i*33+t*380,i*47,t*270));
                // Every third debris piece gets an extra piece whose first argument comes from
                // SiegeStarAccent(effect.SourceStar).
                if(i%3==0)Particle(SiegeStarAccent(effect.SourceStar),at+Vector3.up*.1f*scale,
                    new Vector3(.09f,.24f,.09f)*scale*fade,Quaternion.Euler(0,i*37,t*180));
            }
        }

        /// <summary>
        /// The special sources at or above FriendlyCount, and the two fixed codes, are checked
        /// first. After that, in-range sources are cast to UnitKind and matched, every branch
        /// returns, and fallbackColor is used only when nothing matches.
        /// </summary>
        void DrawProjectile(BattleEffect effect,float t,int fallbackColor)
        {
            int source=effect.SourceKind;
            // The source equal to FriendlyCount reuses the enemy missile look with the Orc kind.
            if(source==FriendlyCount){DrawEnemyMissile(effect,t,EnemyKind.Orc);return;}
            // Only source 6 with SequenceIndex 91 takes the stake look; other source 6 effects go
            // on to the unit-kind checks.
            if(source==6&&effect.SequenceIndex==91){DrawGarrisonStake(effect,t);return;}
            if(source==14){DrawSapperBomb(effect,t);return;}
            if(source==FriendlyCount+17){
                if(effect.IsAbility){DrawShadowStep(effect,t);return;}
                Vector3 step=effect.To-effect.From;
                // When From and To almost coincide, the identity rotation is used instead of
                // looking along a near-zero vector.
                Quaternion rot=step.sqrMagnitude>.001f?Quaternion.LookRotation(step):Quaternion.identity;
                // Each of the three streaks lags by .1 in t*1.5, so they reach To at t=.67, .73
                // and .8 while shrinking by (1-t).
                for(int i=0;i<3;i++)Particle(i==0?8:9,
                    Vector3.Lerp(effect.From,effect.To,Mathf.Clamp01(t*1.5f-i*.1f)),
                    new Vector3(.055f,.045f,.40f-i*.07f)*(1-t),rot);
                return;
            }
            if(source==FriendlyCount+16){
                Vector3 steam=effect.To-effect.From;
                // This shot moves in a straight line with no arc.
                Vector3 at=Vector3.Lerp(effect.From,effect.To,t);
                Quaternion rot=steam.sqrMagnitude>.001f?Quaternion.LookRotation(steam):Quaternion.identity;
                bool poison=effect.IsAbility;
                Particle(poison?13:11,
                    at,Vector3.one*(poison?.19f:.34f),
                    Quaternion.Euler(t*300,t*180,45));
                // Eight pieces spiral behind the shot at radius .18, each one .13 further back
                // along the travel axis.
                for(int i=0;i<8;i++){float a=t*14f+i*.86f;
                    Vector3 img=rot*new Vector3(Mathf.Cos(a)*.18f,Mathf.Sin(a)*.18f,-i*.13f);
                    Particle(poison?13:9,
                        at+img,Vector3.one*(.14f-i*.012f));
                }
                return;
            }
            // The flattened forward vector keeps the sweep level; the sweep is drawn around
            // effect.To, not along the path.
            if(source==FriendlyCount+2){
                Vector3 forward=effect.To-effect.From;forward.y=0;
                Quaternion rot=forward.sqrMagnitude>.001f?Quaternion.LookRotation(forward):Quaternion.identity;
                for(int i=0;i<6;i++){float a=(t*1.1f+i*.08f-.65f)*Mathf.PI;
                    // The ability sweeps in the vertical plane at radius 1.1; otherwise the sweep
                    // is a horizontal arc of radius 1.25 at height .2.
                    Vector3 wake=effect.IsAbility?new Vector3(0,Mathf.Cos(a)*1.1f,Mathf.Sin(a)*1.1f)
                        :new Vector3(Mathf.Sin(a)*1.25f,.2f,Mathf.Cos(a)*1.25f);
                    Particle(7,effect.To+rot*wake,new Vector3(.14f,.10f,.36f)*(1-t),rot);
                }
                // The ability adds 12 pieces spreading out to radius 2.5*t, bobbing with Sin(t*PI)
                // less .45.
                if(effect.IsAbility)for(int i=0;i<12;i++){float a=i*2.4f;
                    Particle(6,
                        effect.To+new Vector3(Mathf.Cos(a)*t*2.5f,Mathf.Sin(t*Mathf.PI)*.7f-.45f,Mathf.Sin(a)*t*2.5f),
                        Vector3.one*.13f*(1-t));
                }
                return;
            }
            // Any source outside 0..FriendlyCount that is not handled above falls back to the
            // Ranger look.
            UnitKind kind=source>=0&&source<FriendlyCount?(UnitKind)source:UnitKind.Ranger;
            // The thrust is five streaks; the first uses 12 and each later one lags .09 and is
            // shorter by .08.
            if(kind==UnitKind.Pikeman&&source>=0&&source<FriendlyCount){
                Vector3 forward=effect.To-effect.From;
                Quaternion rot=forward.sqrMagnitude>.001f?Quaternion.LookRotation(forward):Quaternion.identity;
                for(int i=0;i<5;i++)Particle(i==0?12:8,
                    Vector3.Lerp(effect.From,effect.To,Mathf.Clamp01(t*1.55f-i*.09f)),
                    new Vector3(.05f,.05f,.7f-i*.08f)*(1-t),rot);
                return;
            }
            // These three kinds share a slash of eight segments for abilities; the first three use
            // 10, and the segments thin with (1-t).
            if(effect.IsAbility&&source>=0&&(kind==UnitKind.Oathblade
                ||kind==UnitKind.DawnKnight||kind==UnitKind.ScoutBrigade)){
                Vector3 forward=effect.To-effect.From;
                Quaternion rot=forward.sqrMagnitude>.001f?Quaternion.LookRotation(forward):Quaternion.identity;
                for(int i=0;i<8;i++){
                    float local=Mathf.Clamp01(t*1.4f-i*.065f);
                    float thickness=(1-t)*(.12f-i*.007f);
                    Particle(i<3?10:8,Vector3.Lerp(effect.From,effect.To,local),
                        new Vector3(thickness,.055f,1f-i*.07f),rot);
                }
                return;
            }
            // Melee kinds other than ScoutBrigade, plus ScoutBrigade with SequenceIndex 0, draw a
            // swing arc at 45 percent of the way to the target instead of a flying shot.
            if(source>=0&&source<FriendlyCount&&(CouncilModel.Definitions[source].IsMelee
                &&kind!=UnitKind.ScoutBrigade||kind==UnitKind.ScoutBrigade&&effect.SequenceIndex==0)){
                Vector3 at=Vector3.Lerp(effect.From,effect.To,.45f);
                Vector3 forward=effect.To-effect.From;forward.y=0;
                Quaternion rot=forward.sqrMagnitude>.001f?Quaternion.LookRotation(forward):Quaternion.identity;
                for(int i=0;i<4;i++){float a=(t*.9f+i*.12f-.55f)*Mathf.PI;
                    Particle(kind==UnitKind.SunTemplar?10:8,
                        at+rot*new Vector3(Mathf.Sin(a)*.65f,0,Mathf.Cos(a)*.65f),
                        new Vector3(.08f,.05f,.25f)*(1-t),rot*Quaternion.Euler(0,a*Mathf.Rad2Deg,0));
                }
                return;
            }
            // An unmatched source at or above FriendlyCount was mapped to Ranger and passes
            // source>=0, so it takes the angled look; negative sources match none of the three
            // flags.
            bool cannon=source>=0&&(kind==UnitKind.BombardCannon
                ||kind==UnitKind.MortarBattery||kind==UnitKind.Sapper);
            bool angled=source>=0&&(kind==UnitKind.Ranger||kind==UnitKind.Arbalest
                ||kind==UnitKind.WindrunnerSentinel||kind==UnitKind.WyrmBane);
            bool gyrocopter=source>=0&&(kind==UnitKind.DwarfEngineer||kind==UnitKind.ScoutBrigade||kind==UnitKind.DwarfGyrocopter);
            // Arc height is 3.6 for cannons, .32 for angled shots, 0 for the straight gyrocopter
            // group and .9 for everything else.
            float arc=cannon?3.6f:angled?.32f:gyrocopter?0:.9f;
            // Height adds Sin(t*PI)*arc, so the peak is at t=.5.
            Vector3 at2=Vector3.Lerp(effect.From,effect.To,t)+Vector3.up*Mathf.Sin(t*Mathf.PI)*arc;
            // Tangent is the path's derivative over t. It climbs at t=0, is level at t=.5 and
            // descends at t=1; at t=0 a cannon's vertical part is 3.6*PI, about 11.3.
            Vector3 tangent=effect.To-effect.From+Vector3.up*Mathf.Cos(t*Mathf.PI)*arc*Mathf.PI;
            Quaternion rot2=tangent.sqrMagnitude>.001f?Quaternion.LookRotation(tangent):Quaternion.identity;
            if(angled){
                float length=kind==UnitKind.WyrmBane?1.55f:kind==UnitKind.Arbalest?.82f:1.05f;
                Particle(6,at2,new Vector3(.045f,.045f,length),rot2);
                // One piece sits at the front end at half the length; the next line places one 40
                // percent back.
                Particle(8,at2+rot2*Vector3.forward*(length*.5f),new Vector3(.12f,.09f,.20f),rot2);
                Particle(kind==UnitKind.WindrunnerSentinel?4:
                    12,at2-rot2*Vector3.forward*(
                    length*.4f),new Vector3(.20f,.035f,.22f),rot2);
                if(effect.IsAbility&&kind==UnitKind.WindrunnerSentinel)for(int i=0;i<6;i++){
                    float phase=i*1.65f+t*12;
                    Vector3 swirl=rot2*new Vector3(Mathf.Sin(phase)*.12f,Mathf.Cos(phase)*.12f,-.2f-i*.14f);
                    Particle(i%3==0?12:4,at2+swirl,
                        new Vector3(.055f,.045f,.27f)*(1-i*.1f),rot2);
                }
                if(effect.IsAbility&&kind==UnitKind.Ranger)
                {
                    Vector3 shot=at2+rot2*Vector3.forward*(length*.5f);
                    Particle(10,shot,
                        new Vector3(.16f,.19f,.26f),rot2);
                    for(int i=0;i<6;i++)
                    {
                        float back=(i+1)*.17f;
                        // This wobble uses Time.time and effect.Id rather than t, so it keeps
                        // moving over real time and differs between effects.
                        float wave=Mathf.Sin(Time.time*25+effect.Id+i*2.3f);
                        Vector3 trail=shot-tangent.normalized*back
                            +Vector3.up*(.04f*i+wave*.06f);
                        float size=.18f-i*.022f;
                        Particle(i%3==0?10:5,trail,
                            new Vector3(size,size*(1.1f+wave*.2f),size*1.6f),rot2);
                    }
                    return;
                }
                return;
            } else if(cannon){
                // Cannon ball size is .38 for MortarBattery, .30 for BombardCannon and .24 for
                // Sapper.
                float scale=kind==UnitKind.MortarBattery?.38f:kind==UnitKind.BombardCannon?.30f:.24f;
                Particle(11,at2,Vector3.one*scale,Quaternion.Euler(t*600,t*180,15));
                Particle(8,at2,new Vector3(scale*1.08f,scale*.2f,scale*1.08f),rot2);
                Particle(10,at2+Vector3.up*scale*.65f,Vector3.one*.09f);
                // A small puff trails .30 behind along the direction of travel.
                Particle(6,at2-tangent.normalized*.30f,Vector3.one*.10f);
                return;
            } else if(gyrocopter){
                Particle(10,at2,new Vector3(.075f,.075f,.42f),rot2);
                Particle(12,
                    at2-tangent.normalized*.36f,new Vector3(.025f,.025f,.58f),rot2);
                return;
            } else if(source>=0 && kind==UnitKind.Alchemist){
                Quaternion spin=Quaternion.Euler(t*560,0,t*300);
                // The ability scales the vial and every offset by 1.55.
                float vial=effect.IsAbility?1.55f:1f;
                Particle(4,at2,new Vector3(.23f,.27f,.23f)*vial,spin);
                Particle(13,at2+spin*Vector3.down*.04f*vial,
                    new Vector3(.19f,.18f,.25f)*vial,spin);
                Particle(6,at2+spin*Vector3.up*.20f*vial,new Vector3(.11f,.11f,.11f)*vial,spin);
                // Three drops trail at .15 steps, bobbing with t and shrinking from .09 to .054.
                for(int i=0;i<3;i++)Particle(13,
                    at2-tangent.normalized*(i+1)*.15f
                    +Vector3.up*Mathf.Sin(i+t*12)*.08f,
                    Vector3.one*(.09f-i*.018f));
                return;
            } else if(source>=0 && kind==UnitKind.FrostMage){
                Vector3 aim=rot2*Vector3.forward;
                // The ability scales the bolt and its swirl by 1.65.
                float charge=effect.IsAbility?1.65f:1f;
                Particle(4,at2,new Vector3(.22f,.18f,.65f)*charge,
                    rot2*Quaternion.Euler(0,0,45));
                Particle(12,at2+aim*.21f*charge,
                    new Vector3(.10f,.10f,.32f)*charge,rot2);
                for(int i=0;i<5;i++){
                    float phase=i*Mathf.PI*.4f+t*12;
                    Vector3 swirl=rot2*new Vector3(Mathf.Sin(phase)*.27f*charge,
                        Mathf.Cos(phase)*.27f*charge,-.18f);
                    Particle(i%2==0?4:8,at2+swirl,
                        new Vector3(.055f,.09f,.25f)*charge,
                        rot2*Quaternion.Euler(0,0,phase*Mathf.Rad2Deg));
                }
                // Four trail pieces sit .24 apart, shrinking from .118 to .052.
                for(int i=1;i<=4;i++)Particle(i%2==0?12:4,
                    at2-tangent.normalized*(i*.24f),
                    Vector3.one*(.14f-i*.022f));
                return;
            } else if(source>=0 && kind==UnitKind.Geomancer){
                Quaternion spin=Quaternion.Euler(t*330,t*180,24);
                Particle(6,at2,new Vector3(.40f,.34f,.54f),spin);
                Particle(11,
                    at2+new Vector3(-.09f,-.07f,.06f),Vector3.one*.28f,spin);
                // Four pieces circle in a fixed world plane, not turned by rot2, with radii .38
                // and .25.
                for(int i=0;i<4;i++){float a=i*Mathf.PI*.5f+t*9;
                    Vector3 pillar=new Vector3(Mathf.Sin(a)*.38f,Mathf.Cos(a)*.25f,0);
                    Particle(6,at2+pillar,new Vector3(.12f,.14f,.16f),spin);
                    Particle(4,at2+pillar*.72f,Vector3.one*.055f);}
                return;
            } else if(source>=0 && kind==UnitKind.AetherColossus){
                Particle(9,at2,Vector3.one*.38f,Quaternion.Euler(t*240,45,t*180));
                Particle(4,at2,Vector3.one*.25f,Quaternion.Euler(45,t*320,0));
                // Twelve pieces 30 degrees apart orbit in the plane across the direction of
                // travel.
                for(int i=0;i<12;i++){
                    float angle=i*Mathf.PI/6+t*7;
                    Vector3 orbit=rot2*new Vector3(Mathf.Cos(angle)*.5f,
                        Mathf.Sin(angle)*.5f,0);
                    Particle(i%3==0?10:9,
                        at2+orbit,new Vector3(.09f,.09f,.16f),rot2);
                }
                return;
            } else if(source<0&&effect.Size>.4f){
                Particle(6,at2,Vector3.one*effect.Size,Quaternion.Euler(t*450,t*260,t*95));
                Particle(13,at2+new Vector3(.16f,.10f,.08f),Vector3.one*effect.Size*.65f);
                Particle(11,at2+new Vector3(-.11f,-.08f,.06f),Vector3.one*effect.Size*.5f);
                return;
            }
            // As a last resort, fallbackColor is used for a head and a tail, with minimum sizes
            // .09 and .04.
            Particle(fallbackColor,at2,Vector3.one*Mathf.Max(.09f,effect.Size),rot2);
            Particle(fallbackColor,at2-tangent.normalized*.22f,
                Vector3.one*Mathf.Max(.04f,effect.Size*.5f));
        }
    }
}
