using UnityEngine;

namespace ZenneVik.RogueRacing
{
/// <summary>The debrief's top-down circuit map: the road painted from the track's centre line into a texture whose area is written back to track.a and track.size.</summary>
public class RRDebriefMapView:MonoBehaviour{
 Texture2D map;TrackDef painted;float paintedAspect;
 /// <summary>The map of the world's current circuit for a rect of the given aspect (width/height), or null without a race; painted again only for another track or aspect.</summary>
 public Texture Get(RRWorld world,float aspect){var track=world!=null&&world.simulation!=null?world.simulation.track:null;if(track==null||track.points==null||track.points.Length<2)return null;
  if(map!=null&&painted==track&&Mathf.Abs(paintedAspect-aspect)<.01f)return map;
  // The bounds get an 8% margin, then the short side grows so the area has the rect's aspect; a is the lower x,z corner.
  Vector2 min=new Vector2(float.MaxValue,float.MaxValue),max=-min;foreach(var p in track.points){min=Vector2.Min(min,new Vector2(p.x,p.z));max=Vector2.Max(max,new Vector2(p.x,p.z));}
  Vector2 size=(max-min)*1.08f+Vector2.one*4,centre=(min+max)*.5f;if(size.x/size.y<aspect)size.x=size.y*aspect;else size.y=size.x/aspect;
  track.a=centre-size*.5f;track.size=size;
  int w=640,h=Mathf.Clamp(Mathf.RoundToInt(w/aspect),64,1024);var px=new Color[w*h];var ground=new Color(.03f,.05f,.06f,.92f);for(int i=0;i<px.Length;i++)px[i]=ground;
  float scale=w/size.x,road=Mathf.Max(3,2.1f*scale);
  // Screen rows grow with z (DrawDebriefMap), and the top texture row is drawn at the top, so row h-1 is z = a.y.
  for(int pass=0;pass<2;pass++){float radius=pass==0?road+2:road;Color c=pass==0?new Color(.55f,.62f,.65f):new Color(.16f,.19f,.21f);float step=Mathf.Max(.05f,.5f/scale);
   for(float d=0;d<track.lap;d+=step){var p=track.At(d,0);Disc(px,w,h,(p.x-track.a.x)*scale,h-1-(p.z-track.a.y)*scale,radius,c);}}
  var s=track.At(0,0);Disc(px,w,h,(s.x-track.a.x)*scale,h-1-(s.z-track.a.y)*scale,road*.8f,Color.white);
  if(map!=null)Destroy(map);map=new Texture2D(w,h,TextureFormat.RGBA32,false);map.SetPixels(px);map.Apply();painted=track;paintedAspect=aspect;return map;}
 static void Disc(Color[] px,int w,int h,float cx,float cy,float r,Color c){for(int y=Mathf.Max(0,(int)(cy-r));y<=Mathf.Min(h-1,cy+r);y++)for(int x=Mathf.Max(0,(int)(cx-r));x<=Mathf.Min(w-1,cx+r);x++)if((x-cx)*(x-cx)+(y-cy)*(y-cy)<=r*r)px[y*w+x]=c;}
}
}
