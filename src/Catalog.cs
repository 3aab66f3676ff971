using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing {
    /// <summary>A card. speed is added to the car's speed and draw to its next hand; the other effects are rules in RaceSimulation keyed by name.</summary>
    [Serializable] public class CardDef {
        public string name="",rarity="Common",art="",description="";
        public int cost,speed,draw;
        public string[] lines;
        /// <summary>Speed cards sort by sign; the rest by their art: grip, battery or fuel, else tactics.</summary>
        public string Category=>speed>0?"Acceleration":speed<0?"Braking":art=="grip"?"Grip":art=="battery"||art=="fuel"?"Resources":"Tactics";
    }

    /// <summary>The game's fixed data from Resources/Data: circuits, cards, decks, team liveries and the fantasy league field.</summary>
    public static class Catalog {
        [Serializable] class TrackFile { public TrackRow[] tracks; }
        [Serializable] class TrackRow { public int id,laps; public string name,region; public bool hard; public float[] line; public CornerRow[] corners; }
        [Serializable] class CornerRow { public int at; public string name; }
        [Serializable] class CardFile { public CardDef[] cards; public List<string> starter,playerStarter; }
        [Serializable] class TeamFile { public Livery[] liveries; public FantasyItem[] fantasy; }

        /// <summary>Race metres per world unit of centre line, and the spacing of the smoothed line's points.</summary>
        const float MetresPerUnit=5.5f,Spacing=.75f;
        public static TrackDef[] Tracks;
        public static CardDef[] Cards;
        public static List<string> Starter;
        public static FantasyItem[] Fantasy;
        static List<string> playerStarter;
        static Livery[] liveries;
        static Dictionary<string,CardDef> byName;

        /// <summary>The player's base deck, a fresh list on every read so editing it changes nothing here.</summary>
        public static List<string> PlayerStarter=>new List<string>(playerStarter);

        static T Read<T>(string file)=>JsonUtility.FromJson<T>(Resources.Load<TextAsset>("Data/"+file).text);
        /// <summary>Reads the data once; later calls return at once.</summary>
        public static void Load() {
            if(Tracks!=null)return;
            var cards=Read<CardFile>("cards");
            foreach(var c in cards.cards)if(c.lines!=null&&c.lines.Length==0)c.lines=null;
            Cards=cards.cards;byName=Cards.ToDictionary(c=>c.name);Starter=cards.starter;playerStarter=cards.playerStarter;
            var teams=Read<TeamFile>("teams");liveries=teams.liveries;Fantasy=teams.fantasy;
            Tracks=Read<TrackFile>("tracks").tracks.Select(Build).ToArray();
        }
        /// <summary>"Overdrive [1 use]" gives "Overdrive": a copy suffix is dropped.</summary>
        public static string BaseCardName(string token){int i=token.IndexOf(" [",StringComparison.Ordinal);return i<0?token:token.Substring(0,i);}
        public static CardDef Card(string name){Load();byName.TryGetValue(BaseCardName(name),out var c);return c;}
        /// <summary>Copies of a discovered card allowed in a quick-play deck: 6 common, 3 uncommon, 1 rare.</summary>
        public static int QuickCopies(string name){var c=Card(name);return c==null?0:c.rarity=="Rare"?1:c.rarity=="Uncommon"?3:6;}
        /// <summary>Team preset i (0..5) as a new Livery.</summary>
        public static Livery TeamLivery(int index){Load();return liveries[index].Copy();}

        /// <summary>
        /// Smooths the control points into a closed centre line (centripetal Catmull-Rom through every point,
        /// about one point per .75 units) and measures it. Race distance 0 is the first control point; the lap is
        /// the line length in race metres rounded to 10. A corner runs from the control point before its apex to the
        /// one after it, and its top speed comes from the tightest radius there; the pit lane lies outside the loop.
        /// </summary>
        static TrackDef Build(TrackRow row) {
            var c=new List<Vector3>();for(int i=0;i+1<row.line.Length;i+=2)c.Add(new Vector3(row.line[i],0,row.line[i+1]));
            int n=c.Count;var p=new List<Vector3>();var starts=new int[n];
            for(int i=0;i<n;i++){starts[i]=p.Count;int k=Mathf.Max(2,Mathf.CeilToInt(Vector3.Distance(c[i],c[(i+1)%n])/Spacing));
                for(int j=0;j<k;j++)p.Add(Spline(c[(i+n-1)%n],c[i],c[(i+1)%n],c[(i+2)%n],j/(float)k));}
            p.Add(p[0]);
            var d=new float[p.Count];for(int i=1;i<p.Count;i++)d[i]=d[i-1]+Vector3.Distance(p[i-1],p[i]);
            float length=d[d.Length-1],lap=Mathf.Round(length*MetresPerUnit/10)*10;
            var t=new TrackDef{id=row.id,name=row.name,region=row.region,laps=row.laps,hard=row.hard,lap=lap,finish=lap*row.laps,
                points=p.ToArray(),lengths=d,length=length,startOffset=length};
            t.corners=row.corners.Select(k=>Corner(k.name,p,d,starts[k.at-1],starts[k.at+1],length,lap)).ToArray();
            var centre=Vector3.zero;for(int i=1;i<p.Count;i++)centre+=p[i]/(p.Count-1);
            t.pitSide=Vector3.Dot(t.PitSideDirection,p[0]-centre)>0?1:-1;
            return t;
        }
        /// <summary>Top speed √(25 m/s² · radius) in km/h, rounded to 10 within 60..200; the band below it is 40 km/h wide.</summary>
        static CornerDef Corner(string name,List<Vector3> p,float[] d,int from,int to,float length,float lap) {
            float bend=0;int n=p.Count-1;
            for(int i=from;i<=to;i++){Vector3 a=p[(i-2+n)%n],b=p[i%n],e=p[(i+2)%n];
                bend=Mathf.Max(bend,Vector3.Angle(b-a,e-b)*Mathf.Deg2Rad/Mathf.Max(1e-4f,(Vector3.Distance(a,b)+Vector3.Distance(b,e))/2));}
            float max=Mathf.Clamp(Mathf.Round(3.6f*Mathf.Sqrt(25*MetresPerUnit/Mathf.Max(bend,1e-3f))/10)*10,60,200);
            return new CornerDef{name=name,entry=d[from]/length*lap,exit=d[to]/length*lap,min=max-40,max=max};
        }
        /// <summary>Centripetal Catmull-Rom between p1 and p2 (Barry-Goldman pyramid), t in 0..1.</summary>
        static Vector3 Spline(Vector3 p0,Vector3 p1,Vector3 p2,Vector3 p3,float t) {
            float t1=Knot(p0,p1),t2=t1+Knot(p1,p2),t3=t2+Knot(p2,p3),u=Mathf.Lerp(t1,t2,t);
            Vector3 L(Vector3 a,Vector3 b,float ta,float tb)=>(a*(tb-u)+b*(u-ta))/(tb-ta);
            Vector3 a1=L(p0,p1,0,t1),a2=L(p1,p2,t1,t2),a3=L(p2,p3,t2,t3);
            return L(L(a1,a2,0,t2),L(a2,a3,t1,t3),t1,t2);
        }
        static float Knot(Vector3 a,Vector3 b)=>Mathf.Max(1e-4f,Mathf.Sqrt(Vector3.Distance(a,b)));
    }
}
