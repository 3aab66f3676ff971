/*
 * Builds the tutorial race: a small fixed circuit, a seeded simulation on it, and a
 * lesson-by-lesson fixed hand. It also provides a speed preview. The record types hold per-turn
 * samples and tutorial progress for saving with the race. Prepare deals each lesson's hand from
 * the parallel Cards and Lessons arrays. UpgradeSavedTraining trims older saves to the three-lap
 * layout.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    [System.Serializable]
    public class SpeedSample
    {
        public float distance;
        public float speed;
        public float target;
        public SpeedSample(float d,float s,float t){distance=d;speed=s;target=t;}
    }
    [System.Serializable]
    public class TurnRecord
    {
        public int turn;
        public int lap;
        public int grip;
        public int battery;
        public float start;
        public float end;
        public float fuel;
        public bool service;
        public bool recovery;
        public string outcome="";
        public List<string> cards=new List<string>();
        public List<SpeedSample> samples=new List<SpeedSample>();
    }
    public class RRTrackSurface : MonoBehaviour { }
    [System.Serializable]
    public class TutorialProgress
    {
        public int lap;
        public int lesson;
        public bool cardDone;
        public bool crashSeen;
        public bool crashPlanned;
        public bool recovered;
        public bool waitingService;
        /// <summary>
        /// Lesson progress saved with the race; required names the card the current lesson expects.
        /// </summary>
        public int lessonTurn=1;
        public string @required="";
        public string briefing="welcome";
    }
    public static class RRTraining
    {
        public static TrackDef Track()
        {
            var p=new List<Vector3>();
            // Four quarter-circle arcs of radius 8, centred at (±22, ±10) and 17 points each,
            // joined by straight lines into a rounded rectangle.
            for(int side=0;side<4;side++)for(int i=0;i<=16;i++)
            {
                float a=(-90f+side*90f+i*90f/16)*Mathf.Deg2Rad,x=(side<2?22:-22)+8*Mathf.Cos(a),
                    z=(side==0||side==3?-10:10)+8*Mathf.Sin(a);p.Add(new Vector3(x,0,z));
            }
            // Repeating the first point closes the loop so the cumulative lengths include the
            // final straight.
            p.Add(p[0]);
            var d=new float[p.Count];
            for(int i=1;i<p.Count;i++)d[i]=d[i-1]+Vector3.Distance(p[i-1],p[i]);
            float length=d.Last();
            string[] names={"Learning Bend","Grip Corner","Recovery Turn","Pit Approach"};
            var corners=new List<CornerDef>();
            // Corner entry and exit are converted from world distance to the 0–1000 lap scale. The
            // arcs total about 50 of roughly 178 units, so Learning Bend spans about 0 to 70.
            for(int c=0;c<4;c++)corners.Add(new CornerDef{name=names[c],entry=d[c*17]/length*1000f,
                exit=d[c*17+16]/length*1000f,min=60,max=c==0?100:140});
            return new TrackDef {
                id=-2,name="Rookie Training Circuit",region="Training",laps=3,
                lap=1000,finish=3000,points=p.ToArray(),lengths=d,length=length,
                startOffset=length*.25f,corners=corners.ToArray()};
        }
        public static RaceSimulation New(Profile profile)
        {
            RaceSimulation s=RaceSimulation.New(1,3,3,profile,false,true,7139);
            s.state.track=-2;s.state.customTrack=Track();s.track=s.state.customTrack;
            s.state.training=new TutorialProgress();
            // The player starts at 60 and the others at 50; each car is placed 170 lap units
            // further back, with a full tank.
            for(int i=0;i<s.state.racers.Count;i++){var r=s.state.racers[i];r.speed=r.targetSpeed=i==0?60:50;r.pos=-i*170;r.fuel=RaceSimulation.FuelCapacity;}
            Prepare(s);return s;
        }
        public static void UpgradeSavedTraining(RaceSave state,TrackDef track)
        {
            // Only tutorial saves with progress and more than three laps are changed.
            if(!state.tutorial||state.training==null||track.laps<=3)return;
            track.laps=3;track.finish=track.lap*3;
            var t=state.training;t.lap=Mathf.Min(t.lap,2);
            var player=state.racers[0];
            // From lap 2 onward, a pit armed under the old layout is cancelled along with its
            // briefing.
            if(t.lap>=2){player.pitArmed=false;if(t.briefing=="pit")t.briefing="";}
            // A player already past the shortened finish is placed on the line and marked
            // finished.
            if(player.pos>=track.finish){player.pos=track.finish;player.finished=1;player.pit=0;
                t.required="";t.briefing="";}
        }
        public static readonly string[] Cards=new[]{"Accelerate 20","Brake 20","Grip","Charge 1",
            "Boost","Draw 1","Fuel","Pit Preparation"};
        public static readonly string[] Lessons=new[]{
            "ACCELERATION · Click Accelerate 20 to raise it, then click again to play. Blue arrows add 20 km/h each. The yellow line shows exactly where GO will take you.",
            "BRAKING · Play Brake 20. Red arrows remove speed in steps of 20. Watch the yellow line shorten before you press GO.",
            "GRIP · Play Grip. Corners wear grip; spare grip can rescue excess entry speed. Grip also adds a small speed bonus.",
            "BATTERY · Play Charge 1. Battery symbols are costs; FREE costs nothing. Battery refills through distance travelled. Watch the lamps on your wheel.",
            "COMBINATION CARDS · Play Boost. It adds both speed and grip. Check the next corner before committing to GO.",
            "TACTICS · Play Draw 1. It adds a card to your NEXT hand draw, rather than immediately. Right-click a card to keep it on refresh; F / REFRESH costs one battery.",
            "FUEL · Play Fuel. The gauge measures remaining travel distance. Pitting refills fuel and repairs grip, so plan your stop before the final lap.",
            "PIT PREPARATION · Play Pit Preparation. It shortens your next service and can only be used once per race. This lesson will request your pit automatically; the other cars wait while we explain the next stage."};
        public static void Prepare(RaceSimulation sim)
        {
            var t=sim.state.training;var me=sim.state.racers[0];
            if(t.lesson<Cards.Length)
            {
                // Lesson index selects the required card, and Lessons holds the matching text at
                // the same index.
                t.required=Cards[t.lesson];t.cardDone=false;
                // The required card is dealt first with four fixed cards, so a lesson card such as
                // Brake 20 can appear twice.
                me.hand=new List<string>{t.required,"Brake 20","Charge 1","Grip","Accelerate 20"};
                me.energy=Mathf.Max(me.energy,3);me.lockIndex=-1;
            }
            else
            {
                t.required="";
                // After the last lesson, the hand is refilled only when fewer than two cards
                // remain.
                if(me.hand.Count<2)me.hand=new List<string>{"Accelerate 20","Brake 20","Grip","Charge 1","Fuel"};
            }
        }
        public static float Preview(RaceSimulation sim)
        {
            // The JSON round trip gives a separate copy of the state, so stepping the preview
            // leaves the live race unchanged.
            var d=JsonUtility.FromJson<RaceSave>(JsonUtility.ToJson(sim.state));
            var preview=new RaceSimulation(d);float before=d.racers[0].pos;
            preview.Step(.5f,true);
            // Returns the distance the player would gain in half a time unit; a negative change is
            // reported as 0.
            return Mathf.Max(0,d.racers[0].pos-before);
        }
    }
}
