using System.Collections;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
/// <summary>The career travel globe: a shaded sphere with a graticule, the season's destinations as markers, turned by dragging.</summary>
public class RRCareerGlobe:MonoBehaviour{
 const int Size=256;
 float yaw,tilt,paintedYaw=999,paintedTilt=999;bool aimed,dragging;Vector2 last;Texture2D globe,dot;
 /// <summary>Draws the globe in r and returns the id of the destination clicked this event, else 0. The first draw faces the next race; a drag turns the globe (tilt held within ±60°).</summary>
 public int Draw(RRGame game,Rect r,int[] schedule,int race){
  float radius=Mathf.Min(r.width,r.height)*.5f-6;Vector2 c=r.center;var e=Event.current;int picked=0;
  if(!aimed){var next=Track(schedule[Mathf.Clamp(race,0,schedule.Length-1)]);if(next!=null){var s=Spot(next);yaw=-s.y;tilt=s.x;}aimed=true;}
  if(e.type==EventType.MouseDown&&e.button==0&&(e.mousePosition-c).magnitude<radius){dragging=true;last=e.mousePosition;}
  if(dragging){if(!Input.GetMouseButton(0))dragging=false;else{var d=e.mousePosition-last;yaw+=d.x*.4f;tilt=Mathf.Clamp(tilt+d.y*.3f,-60,60);last=e.mousePosition;}}
  if(globe==null||Mathf.Abs(yaw-paintedYaw)>.25f||Mathf.Abs(tilt-paintedTilt)>.25f)Paint();
  GUI.DrawTexture(new Rect(c.x-radius,c.y-radius,radius*2,radius*2),globe);
  var view=View();var old=GUI.color;
  for(int n=0;n<schedule.Length;n++){var t=Track(schedule[n]);if(t==null)continue;var s=Spot(t);var v=view*Sphere(s.x,s.y);if(v.z<.05f)continue;
   float size=n==race?20:12;var at=new Vector2(c.x+v.x*radius,c.y-v.y*radius);
   GUI.color=n<race?new Color(.5f,.55f,.58f):n==race?Color.cyan:new Color(1,.78f,.3f);GUI.DrawTexture(new Rect(at.x-size/2,at.y-size/2,size,size),dot);GUI.color=old;
   if(GUI.Button(new Rect(at.x-14,at.y-14,28,28),new GUIContent("",(n+1)+" "+t.name),GUIStyle.none))picked=t.id;}
  return picked;}
 /// <summary>Turns the globe by the given degrees over 1.2 s with an eased start and stop.</summary>
 public IEnumerator Spin(float degrees){float start=yaw,t=0;while(t<1){t=Mathf.Min(1,t+Time.unscaledDeltaTime/1.2f);yaw=start+degrees*t*t*(3-2*t);yield return null;}}
 static TrackDef Track(int id){foreach(var t in Catalog.Tracks)if(t.id==id)return t;return null;}
 Quaternion View(){return Quaternion.Euler(tilt,0,0)*Quaternion.Euler(0,yaw,0);}
 static Vector3 Sphere(float lat,float lon){lat*=Mathf.Deg2Rad;lon*=Mathf.Deg2Rad;return new Vector3(Mathf.Cos(lat)*Mathf.Sin(lon),Mathf.Sin(lat),Mathf.Cos(lat)*Mathf.Cos(lon));}
 /// <summary>Latitude (x) and longitude (y) of a circuit's region (0,0 when unknown); circuits sharing a region sit a little apart by id.</summary>
 static Vector2 Spot(TrackDef t){var p=System.Array.Find(Places,x=>x.StartsWith(t.region+":"))?.Split(':')??new[]{"","0","0"};var inv=System.Globalization.CultureInfo.InvariantCulture;
  return new Vector2(float.Parse(p[1],inv),float.Parse(p[2],inv)+(t.id%5-2)*1.5f);}
 static readonly string[] Places={"England:52:-1","Finland:62:26","Portugal:39.5:-8","Sweden:60:15","France:46:2","Italy:43:12","Switzerland:46.8:8.2","Norway:61:8","Arizona:34:-111","Netherlands:52.2:5.3","Germany:51:10","Hungary:47:19","Scotland:57:-4","Ireland:53:-8","Spain:40:-4","Canada:45:-75",
  "Louisiana:30.5:-91.5","Japan:36:138","Singapore:1.3:103.8","Australia:-25:134","New Zealand:-42:172","Argentina:-34:-64","Brazil:-15:-47","Mexico:23:-102","Iceland:64.9:-19","Estonia:59:25","Morocco:32:-6","Azerbaijan:40.4:49.9","South Africa:-30:25"};
 /// <summary>Renders the visible hemisphere: ocean shaded towards the rim and lit from the upper left, graticule every 30°, transparent outside the disc.</summary>
 void Paint(){if(globe==null){globe=new Texture2D(Size,Size,TextureFormat.RGBA32,false);dot=new Texture2D(32,32,TextureFormat.RGBA32,false);var d=new Color[32*32];for(int i=0;i<d.Length;i++){float u=(i%32-15.5f)/16,v=(i/32-15.5f)/16,q=u*u+v*v;d[i]=new Color(1,1,1,Mathf.Clamp01((1-q)*6))*(q<.35f?1:.8f);}dot.SetPixels(d);dot.Apply();}
  var px=new Color[Size*Size];var back=Quaternion.Inverse(View());
  for(int y=0;y<Size;y++)for(int x=0;x<Size;x++){float u=(x+.5f)/Size*2-1,v=(y+.5f)/Size*2-1,q=u*u+v*v;if(q>1)continue;float z=Mathf.Sqrt(1-q);var w=back*new Vector3(u,v,z);
   float lat=Mathf.Asin(Mathf.Clamp(w.y,-1,1))*Mathf.Rad2Deg,lon=Mathf.Atan2(w.x,w.z)*Mathf.Rad2Deg;bool line=Mathf.Abs(Mathf.Repeat(lat+1,30)-1)<.9f||Mathf.Abs(Mathf.Repeat(lon+1,30)-1)<.9f/Mathf.Max(.2f,Mathf.Cos(lat*Mathf.Deg2Rad));
   float light=.35f+.65f*Mathf.Clamp01(z*.8f-u*.25f+v*.25f);Color c=line?new Color(.3f,.75f,.85f):new Color(.05f,.22f,.36f);c*=light;c.a=Mathf.Clamp01((1-Mathf.Sqrt(q))*Size*.5f);px[y*Size+x]=c;}
  globe.SetPixels(px);globe.Apply();paintedYaw=yaw;paintedTilt=tilt;}
}
}
