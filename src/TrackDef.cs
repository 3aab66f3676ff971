using System;
using UnityEngine;

namespace ZenneVik.RogueRacing {
    /// <summary>A corner: entry and exit are centre-line positions scaled to lap units; min..max is the perfect-entry band in km/h.</summary>
    [Serializable] public class CornerDef { public string name=""; public float entry,exit,min,max; }

    /// <summary>
    /// A circuit. points is a closed centre line in world units (last point equals the first), lengths its
    /// cumulative distances and length the total; lap is the race distance of one lap and finish the race length.
    /// </summary>
    [Serializable] public class TrackDef {
        public int id,laps,pitSide;
        public string name="",region="";
        public bool hard;
        public float lap,finish,length,startOffset,pitEntryOffset,pitExitOffset;
        public Vector3[] points;
        public float[] lengths;
        public CornerDef[] corners=new CornerDef[0];
        /// <summary>Debrief map area: lower x,z corner and x,z extent.</summary>
        public Vector2 a,size;

        /// <summary>Race distance x sits at centre-line position Repeat(x/lap·length + length − startOffset, length), for any x.</summary>
        float Arc(float distance)=>Mathf.Repeat(distance/lap*length+length-startOffset,length);
        /// <summary>Index i of the segment points[i-1]..points[i] holding centre-line position s.</summary>
        int Segment(float s){int i=Array.BinarySearch(lengths,s);if(i<0)i=~i;return Mathf.Clamp(i,1,points.Length-1);}
        /// <summary>Direction through a point from its neighbours; the closing point shares the first point's neighbours.</summary>
        Vector3 PointTangent(int i){int n=points.Length;return (i==0||i==n-1?points[1]-points[n-2]:points[i+1]-points[i-1]).normalized;}
        /// <summary>Centre-line point at race distance d plus lane world units to the left of travel.</summary>
        public Vector3 At(float distance,float lane=0){float s=Arc(distance);int i=Segment(s);var t=Tangent(distance);
            return Vector3.Lerp(points[i-1],points[i],Mathf.InverseLerp(lengths[i-1],lengths[i],s))+new Vector3(-t.z,0,t.x)*lane;}
        /// <summary>Unit direction of travel, blended between the point tangents so lane offsets never jump at a point.</summary>
        public Vector3 Tangent(float distance){float s=Arc(distance);int i=Segment(s);
            return Vector3.Lerp(PointTangent(i-1),PointTangent(i),Mathf.InverseLerp(lengths[i-1],lengths[i],s)).normalized;}
        /// <summary>Lateral offset of a lane slot; lanes run parallel to the centre line.</summary>
        public float Lane(float distance,float lane)=>lane;
        /// <summary>Race-lap distance of a corner's entry, in [0, lap).</summary>
        public float Entry(CornerDef c)=>Mathf.Repeat(c.entry+startOffset/length*lap,lap);
        /// <summary>Corner length in lap units; a corner may cross the lap line.</summary>
        float Span(CornerDef c)=>Mathf.Repeat(c.exit-c.entry,lap);
        /// <summary>The corner whose entry comes next at or after d; ahead is the distance to it.</summary>
        public CornerDef Next(float distance,out float ahead){CornerDef next=null;ahead=lap;
            foreach(var c in corners){float gap=Mathf.Repeat(Entry(c)-distance,lap);if(next==null||gap<ahead){next=c;ahead=gap;}}return next;}
        public bool InCorner(float distance){foreach(var c in corners)if(Mathf.Repeat(distance-Entry(c),lap)<=Span(c))return true;return false;}
        /// <summary>True past the last corner exit of the final lap and before the finish.</summary>
        public bool OnFinalStraight(float distance){float last=0;foreach(var c in corners)last=Mathf.Max(last,Entry(c)+Span(c));
            return distance<finish&&distance>finish-lap+last;}
        /// <summary>Pit lane entry before and exit after the lap line, in lap units: 120 and 110 unless the track sets them.</summary>
        public float PitEntryOffset=>pitEntryOffset>0?pitEntryOffset:120;
        public float PitExitOffset=>pitExitOffset>0?pitExitOffset:110;
        /// <summary>World direction from the road to the pit lane at the line: left of travel, or right when pitSide is negative.</summary>
        public Vector3 PitSideDirection{get{var t=Tangent(0);return new Vector3(-t.z,0,t.x)*(pitSide<0?-1:1);}}
    }
}
