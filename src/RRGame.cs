/*
 * Draws the immediate-mode GUI screens for the career travel hub and circuit selection, and
 * supplies helpers for cornering cues and lettering on the halo. The career hub shows driver and
 * team standings beside a globe and the current four-race schedule group. A primary button then
 * routes to the story, a race, a promotion or a new career. Circuit selection renders a photo of
 * the chosen track off-screen through the shared world camera and caches it by track id. Corner
 * helpers turn speed margins and track geometry into step counts and directions, drawn as
 * generated arrow textures kept in the cornerCueTextures cache.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace ZenneVik.RogueRacing
{
public partial class RRGame:MonoBehaviour{
public const string Version="Unity 0.1.13";
public PlayerData data;
public Profile profile;
/// <summary>
/// circuitPhoto holds the last rendered track preview, and circuitRendering is set while
/// RenderCircuitPhoto runs, so at most one render starts from the circuit screen.
/// </summary>
public RRDriverPortraits portraits;RRCareerGlobe globe;Texture2D circuitPhoto;bool circuitRendering;public RRWorld world;public RRFantasy fantasy;public RRHexEditor hex;
public RaceSimulation sim;public int liveryRegion=0;public bool raceDisplayOpen;public bool paused,busy,realRunning;public bool raceRecorded;public bool showHistory,showLeague;public bool constructorsTab;public float anim,realAccumulator,autosave;
public float settingsOpen;Vector2 dragDeckStart;bool deckDragging;
     public List<string> editDeck;List<string> tableDraft;bool deckPickedUp;bool tableDragging;TableCard movingLoose;Vector2 tableDragStart,tableDragOffset;public Vector2 scroll,scroll2,modalScroll;
public Livery editedLivery;Texture2D displayTick;Livery driverLivery;int colorPart;public Rect LastGoRect;Color suitBody,suitTrim;
     GUIStyle textStyle,titleStyle,buttonStyle,smallStyle,cardStyle;Texture2D white;
/// <summary>
/// uiOffset, sx and sy map real screen pixels back into GUI coordinates in HaloScreen.
/// </summary>
Vector2 virtualMouse,uiOffset;float sx,sy;GUIStyle panelStyle;RRCarPortrait carPortrait;bool chipHeld;Rect chipSource;Vector2 chipHotspot;RaceSimulation riskPreview;Vector2 cardChoiceScroll;
     LineRenderer trainingLine;Material trainingMaterial;
float finishStepClock,autoFinish;public RRAudio audio;public bool ValidationMode;public System.Action<string> OnMilestone;
RaceSimulation highlightSim;int highlightIndex;float highlightSource,highlightElapsed;bool highlightPaused;int highlightFrame;Transform[] highlightCars;
Texture2D glassNormal,glassHover,glassDown;bool editingCareer;int sceneryKind;Vector2 sceneryScroll;
int creationModel=0,creationScheme=0,creationAccess=0;
Profile pendingProfile;
Texture2D telemetryStroke;public int debriefDriver,debriefLap;Vector2 playedScroll;RRDebriefMapView debriefMap;Vector2 displayDrawerScroll;Texture2D cabinetSteel,cabinetPaint,cabinetFelt;bool storyIncident;Vector2 storyScroll;
/// <summary>
/// Rows start at y=280 and step 49 pixels. Driver rows show each driver's points, while team rows
/// add up the earned value of every driver on that team. The player's team comes from the driver
/// whose id matches the profile, so that driver must be in run.drivers. Each name's font shrinks
/// one point at a time from 18, down to no less than 11, until it fits the width left after the
/// rank and points columns (240 px for a 395-wide box).
/// </summary>
void CareerStandingsPanel(Rect box,bool teams,Career run){MachinedPanel(box);Text(new Rect(box.x+20,210,box.width-40,45),teams?"TEAM STANDINGS":"DRIVER STANDINGS",23);int mine=System.Linq.Enumerable.First(run.drivers,d=>d.id==profile.id).team;var drivers=CareerRules.Standings(run);var teamsList=CareerRules.TeamStandings(run);int rows=teams?teamsList.Count:drivers.Count;for(int i=0;i<rows;i++){int team=teams?teamsList[i]:drivers[i].team;bool me=teams?team==mine:drivers[i].id==profile.id;float y=280+i*49;Rect(new Rect(box.x+15,y,box.width-30,44),me?new Color(.02f,.2f,.25f):new Color(.05f,.08f,.1f));string name=teams?run.teams[team].name:drivers[i].name;int pts=teams?System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(run.drivers,d=>d.team==team),d=>d.earned):drivers[i].points;Text(new Rect(box.x+24,y+8,32,32),(i+1).ToString(),18,me?Color.cyan:UnityEngine.Color.white);var nameStyle=new GUIStyle(GUI.skin.label){fontSize=18,alignment=TextAnchor.MiddleLeft,clipping=TextClipping.Clip,normal={textColor=me?Color.cyan:Color.white}};while(nameStyle.fontSize>11&&nameStyle.CalcSize(new GUIContent(name)).x>box.width-155)nameStyle.fontSize--;GUI.Label(new Rect(box.x+58,y+8,box.width-155,32),name,nameStyle);Text(new Rect(box.xMax-95,y+8,78,32),pts+" PTS",17,null,true);}if(teams)Text(new Rect(box.x+22,840,box.width-44,65),"Combined race points\nfrom both team drivers",17,null,true);}
/// <summary>
/// When RunIssue reports a problem, only the message panel is drawn and the saved run is left
/// untouched.
/// </summary>
void TravelCareerUI(){Background("menu-garage-019");if(profile==null){Go("profiles");return;}MenuBrand("CAREER CHAMPIONSHIP",profile.name+" · R"+(profile.run?.series??3));if(BackButton("Back")){Go("modes");return;}SettingsShortcut("career");string issue=CareerRules.RunIssue(profile);if(issue!=""){Panel(new Rect(420,250,1080,280),.94f);Text(new Rect(460,290,1000,190),issue+"\nYour saved championship has been kept.",26);return;}
var run=profile.run;
// A missing or empty run is replaced by a fresh series-3 run and saved before anything reads it.
if(run==null||CareerRules.EmptyRun(run)){CareerRules.Begin(profile,3,null,null);Save();run=profile.run;}
CareerStandingsPanel(new Rect(35,185,395,750),false,run);CareerStandingsPanel(new Rect(1490,185,395,750),true,run);Panel(new Rect(450,185,1020,750),.9f);
if(globe==null)globe=gameObject.AddComponent<RRCareerGlobe>();
// The globe returns a positive track id when a destination is picked; that id then overrides the
// default preview.
int choice=globe.Draw(this,new Rect(465,230,535,570),run.schedule,run.race);if(choice>0)careerPreview=choice;
// next is capped at 15, so a finished 16-race run still indexes the schedule; the group shows four
// races. For example, race 9 gives group 2, which lists schedule entries 8 to 11.
int next=Mathf.Min(15,run.race);int group=Mathf.Min(3,next/4);
Text(new Rect(1010,220,425,70),"GROUP "+(group+1)+"  ·  $"+Owner.cash,28,Color.cyan);
for(int q=0;q<4;q++){int n=group*4+q;var t=System.Linq.Enumerable.First(Catalog.Tracks,x=>x.id==run.schedule[n]);if(Button(new Rect(1010,330+q*108,425,90),(n+1)+"  "+t.name+"\n"+(n<run.race?"COMPLETE":n==next?"NEXT RACE":t.region),true))careerPreview=t.id;}
// With no explicit pick (careerPreview 0), the preview is the next scheduled track.
var preview=System.Linq.Enumerable.First(Catalog.Tracks,t=>t.id==(careerPreview>0?careerPreview:run.schedule[next]));
Text(new Rect(470,853,980,50),preview.name+"  ·  "+preview.region+"  ·  "+preview.laps+" laps",22,null,true);
Text(new Rect(480,800,510,30),"Drag the globe · select a destination",17,null,true);
StoryPilotControls();
// The deck editor works on a copy of the owner's deck, and deckBack sends it back to this screen.
if(DeckIconButton(new Rect(470,960,130,75))){editDeck=Owner.deck.ToList();editingCareer=true;deckBack="career";Go("deck");}
if(Button(new Rect(620,960,300,75),"CARD SHOP",true))Go("shop");
// Button priority runs pending story first, then racing while the run is open, then promotion to
// the next-lower series number, and finally a new career.
if(RRStory.Pending(run)){if(Button(new Rect(950,960,500,75),run.race==CareerRules.Races?"SEASON FINALE":"SPEND YOUR EVENING",true)){OpenStory();return;}}
else if(!run.ended){if(Button(new Rect(950,960,500,75),"RACE  →",true)){StartRace(true);return;}}
else if(run.promoted&&run.series>1){if(Button(new Rect(950,960,500,75),"PROMOTE TO R"+(run.series-1),true)){CareerRules.Promote(profile);Save();return;}}
else if(Button(new Rect(950,960,500,75),"NEW CAREER",true)){profile.run=null;CareerRules.Begin(profile,3,null,null);Save();}}
/// <summary>
/// The panel is built from layered rectangles: a shadow offset by (6,9), a light rim, two darker
/// insets, a top highlight line and four 4-pixel rivets near the corners.
/// </summary>
void MachinedPanel(Rect r){Rect(new Rect(r.x+6,r.y+9,r.width,r.height),new Color(0,0,0,.7f));Rect(r,new Color(.25f,.3f,.32f));Rect(new Rect(r.x+2,r.y+2,r.width-4,r.height-4),new Color(.085f,.11f,.13f));Rect(new Rect(r.x+10,r.y+10,r.width-20,r.height-20),new Color(.025f,.043f,.052f));Rect(new Rect(r.x+12,r.y+11,r.width-24,2),new Color(.38f,.44f,.46f));foreach(float x in new[]{r.x+6,r.xMax-10})foreach(float y in new[]{r.y+6,r.yMax-10})Rect(new Rect(x,y,4,4),new Color(.5f,.55f,.57f));}
bool CircuitButton(Rect r,string label,bool enabled=true){return Button(r,label,enabled);}
/// <summary>
/// Each frame forces presentation 1 and series 3 before drawing.
/// </summary>
void CircuitSelectionUI(){presentation=1;series=3;Background("menu-garage-019");Text(new Rect(80,40,1500,55),"SELECT CIRCUIT",40);
MachinedPanel(new Rect(65,120,480,800));MachinedPanel(new Rect(565,120,1290,800));
// The scroll content is 108 pixels per track, matching the row spacing below.
scroll=GUI.BeginScrollView(new Rect(85,140,440,760),scroll,new Rect(0,0,414,Catalog.Tracks.Length*108),false,true);
for(int i=0;i<Catalog.Tracks.Length;i++){var t=Catalog.Tracks[i];var r=new Rect(0,i*108,412,98);var old=GUI.backgroundColor;GUI.backgroundColor=t.id==trackId?new Color(.18f,.85f,.9f):new Color(.53f,.62f,.65f);if(Button(r,"",true))trackId=t.id;GUI.backgroundColor=old;MiniMap(new Rect(r.x+220,r.y+10,180,70),t,null);Text(new Rect(r.x+15,r.y+25,210,60),t.name,22);if(t.id==trackId)Rect(new Rect(2,r.y+5,4,88),Color.cyan);}GUI.EndScrollView();
var track=System.Linq.Enumerable.First(Catalog.Tracks,t=>t.id==trackId);
Text(new Rect(600,145,1150,48),track.name.ToUpperInvariant(),36);
Text(new Rect(602,198,1120,35),track.region.ToUpperInvariant()+"   ·   "+track.laps+" LAPS   ·   "+(int)track.finish+" m"+(track.hard?"   ·   HARD":""),21);
var photo=new Rect(590,250,1240,530);Rect(photo,Color.black);
// A cached photo is shown only when its id matches the selected track. Otherwise the render
// coroutine starts, and the circuitRendering check keeps it from starting again on every frame.
if(circuitPhoto!=null&&circuitPhotoId==trackId)GUI.DrawTexture(photo,circuitPhoto,ScaleMode.ScaleToFit);else{Text(photo,"PREPARING CIRCUIT…",24,Color.cyan,true);if(!circuitRendering)StartCoroutine(RenderCircuitPhoto(trackId));}
if(IconButton(new Rect(595,805,80,80),0,"Back to garage"))Go("modes");Text(new Rect(710,818,350,50),"TURN-BASED RACING",22,Color.cyan,true);
if(DeckIconButton(new Rect(1190,805,140,80))){editDeck=profile.quickDeck.ToList();deckBack="tracks";Go("deck");}
// The start button stays disabled while a preview is rendering, since that render borrows the
// world and its camera.
var oldColor=GUI.backgroundColor;GUI.backgroundColor=new Color(.7f,1,.25f);if(CircuitButton(new Rect(1420,805,395,80),"START RACE  →",!circuitRendering))StartRace();GUI.backgroundColor=oldColor;}
     /// <summary>
     /// The coroutine waits one frame and gives up if the player has already left the circuit
     /// screen. It then builds a throwaway simulation with a fixed seed and loads it into the world
     /// so the track can be photographed.
     /// </summary>
     IEnumerator RenderCircuitPhoto(int id){circuitRendering=true;yield return null;if(screen!="tracks"){circuitRendering=false;yield break;}var simulation=RaceSimulation.New(id,3,3,profile,seed:12345);world.Setup(simulation,profile);world.follow=false;var track=simulation.track;
// The axis-aligned bounds of the track points give the center the camera aims at.
var min=track.points[0];var max=track.points[0];foreach(var p in track.points){min=Vector3.Min(min,p);max=Vector3.Max(max,p);}
// The camera aspect matches the 1240x530 photo rect. The camera is tilted 48° down and 8° around,
// and sits 500 units back along its forward axis from the track center.
var camera=world.cameraMain;camera.orthographic=true;camera.aspect=1240f/530;camera.transform.rotation=Quaternion.Euler(48,8,0);var target=(min+max)*.5f;camera.transform.position=target-camera.transform.forward*500;
// Orthographic size is half the view height, so each point needs |y|+4 vertically and
// (|x|+4)/aspect horizontally. For example, a point at local x=200 with aspect about 2.34 needs
// about 87. The largest need, plus 4%, wins.
float size=1;foreach(var p in track.points){var local=camera.transform.InverseTransformPoint(p);size=Mathf.Max(size,Mathf.Abs(local.y)+4,(Mathf.Abs(local.x)+4)/camera.aspect);}camera.orthographicSize=size*1.04f;camera.farClipPlane=1500;
camera.clearFlags=CameraClearFlags.SolidColor;camera.backgroundColor=new Color(.025f,.043f,.052f);
     // Workshop floor and table parts are hidden so only the circuit appears on the plain
     // background.
     foreach(var r in world.root.GetComponentsInChildren<Renderer>())if(r.name=="Workshop floor"||r.name=="Table leg"||r.name=="Table rubber foot")r.enabled=false;
world.leftMirror.enabled=world.rightMirror.enabled=false;
world.cockpitWheel.gameObject.SetActive(false);
world.hudWheel.gameObject.SetActive(false);
// After the frame ends, the camera renders once into an 1860x795 target with 4x antialiasing,
// which has the same aspect as the photo rect. The pixels are copied into a new texture, replacing
// and destroying the old one. The camera target and active render texture are then restored and
// the world is cleared. circuitRendering is reset whether or not the screen is still open.
yield return new WaitForEndOfFrame();if(screen=="tracks"){var renderTarget=new RenderTexture(1860,795,24){antiAliasing=4};var previous=RenderTexture.active;camera.targetTexture=renderTarget;camera.Render();RenderTexture.active=renderTarget;if(circuitPhoto!=null)Destroy(circuitPhoto);circuitPhoto=new Texture2D(1860,795,TextureFormat.RGB24,false);circuitPhoto.ReadPixels(new Rect(0,0,1860,795),0,0);circuitPhoto.Apply();circuitPhotoId=id;camera.targetTexture=null;RenderTexture.active=previous;renderTarget.Release();Destroy(renderTarget);world.Clear();}circuitRendering=false;}
/// <summary>
/// The loop changes are applied and saved before switching screens. If the globe does not exist
/// yet, one frame is yielded so that drawing the travel screen can create it. The story state is
/// applied only after the 35-step spin, and busy is cleared last.
/// </summary>
public IEnumerator CareerAdvanceTransition(){if(world!=null)world.Clear();RRStory.ApplyLoop(profile);Save();Go(profile.run.ended?"career":"travel");if(globe==null)yield return null;yield return globe.Spin(35);RRStory.ApplyState(profile);Save();busy=false;}

/// <summary>
/// Projects a halo point to the screen and converts it to GUI space, flipping y because screen
/// coordinates start at the bottom-left.
/// </summary>
Vector2 HaloScreen(float across,float down){var p=world.cameraMain.WorldToScreenPoint(world.HaloPoint(across,down));return new Vector2((p.x-uiOffset.x)/sx,(Screen.height-p.y-uiOffset.y)/sy);}
/// <summary>
/// Draws each character on its own, placed and rotated to follow the halo's curve on screen.
/// </summary>
void HaloText(float across,float down,float width,string value,int size,Color color){
var origin=HaloScreen(across,down);
var style=new GUIStyle(textStyle){fontSize=size,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter};style.normal.textColor=color;
float whole=0;foreach(var ch in value)whole+=style.CalcSize(new GUIContent(ch.ToString())).x;
// When the measured text is too wide, the font scales in proportion, with a floor of 11, and is
// measured again. For example, size 20 with 160 px of text in a 100 px width becomes 12.
if(whole>width){style.fontSize=Mathf.Max(11,Mathf.FloorToInt(size*width/whole));whole=0;foreach(var ch in value)whole+=style.CalcSize(new GUIContent(ch.ToString())).x;}
float cursor=-whole*.5f;var previous=GUI.matrix;foreach(var ch in value){float w=style.CalcSize(new GUIContent(ch.ToString())).x;
float desired=origin.x+cursor+w*.5f;float along=across;
// Four Newton steps search for the halo parameter whose screen x lands at the glyph center. The
// slope is a central difference over ±0.001, floored at 1 to keep the step bounded, and the result
// is clamped to ±0.98.
for(int i=0;i<4;i++){var a=HaloScreen(along+.001f,down).x;var b=HaloScreen(along-.001f,down).x;float derivative=(a-b)/.002f;along=Mathf.Clamp(along+(desired-HaloScreen(along,down).x)/Mathf.Max(1,derivative),-.98f,.98f);}
// Each glyph's rotation follows the on-screen tangent, sampled ±0.003 around its position.
var p=HaloScreen(along,down);var ahead=HaloScreen(along+.003f,down);var behind=HaloScreen(along-.003f,down);var tangent=ahead-behind;float angle=Mathf.Atan2(tangent.y,tangent.x)*Mathf.Rad2Deg;
// The rotation is composed onto the incoming GUI matrix, which is restored once every glyph is
// drawn.
GUI.matrix=previous*Matrix4x4.TRS(new Vector3(p.x,p.y,0),Quaternion.Euler(0,0,angle),Vector3.one);
GUI.Label(new Rect(-w*.5f-2,-18,w+4,36),ch.ToString(),style);cursor+=w;}GUI.matrix=previous;}
/// <summary>
/// Returns whole 20-unit margins under the corner's max as positive steps and any excess as
/// negative steps, with a 0.01 tolerance. For example, with max 120, speed 80 gives 2, speed 119
/// gives 0 and speed 130 gives -1.
/// </summary>
public static int CornerSpeedSteps(float speed,CornerDef corner)=>speed<=corner.max+.01f?Mathf.FloorToInt((corner.max-speed+.01f)/20):-Mathf.CeilToInt((speed-corner.max)/20);
/// <summary>
/// CornerDirection wraps the sweep with Repeat so corners crossing the lap line still work. It adds
/// up signed angles between 32 tangent samples, from half a unit before entry to half a unit past
/// exit, around the up axis. Under 3° means no direction; otherwise the sign gives 1 or -1.
/// TelemetryLabel stacks a value in the top 60% above a grey capacity line.
/// </summary>
public static int CornerDirection(TrackDef track,CornerDef corner){float start=track.Entry(corner);float sweep=Mathf.Repeat(corner.exit-corner.entry,track.lap);float turn=0;Vector3 last=track.Tangent(start-.5f);for(int s=1;s<=32;s++){Vector3 next=track.Tangent(start+sweep*s/32+.5f);turn+=Vector3.SignedAngle(last,next,Vector3.up);last=next;}return Mathf.Abs(turn)<3?0:(turn>0?1:-1);}GUIStyle cabinetControl;void TelemetryLabel(Rect r,string value,string capacity){Text(new Rect(r.x,r.y,r.width,r.height*.6f),value,Mathf.CeilToInt(r.height*.45f));Text(new Rect(r.x,r.y+r.height*.58f,r.width,r.height*.42f),capacity,Mathf.CeilToInt(r.height*.34f),new Color(.8f,.82f,.85f),true);}
/// <summary>
/// Textures are cached by key: 1 and 2 for left and right chevrons, 11 and 12 for left and right
/// glyphs. Direction 0 shares the right-facing ones. Each texture is a 96x96 white image whose
/// alpha comes from the distance to a polyline.
/// </summary>
Texture2D CornerCueTexture(int direction,bool glyph){int key=glyph?10+(direction<0?1:2):direction<0?1:2;if(cornerCueTextures.TryGetValue(key,out var texture))return texture;texture=new Texture2D(96,96,TextureFormat.RGBA32,false){filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp};var pixels=new Color[96*96];var pts=new List<Vector2>();if(glyph){
// The glyph is a curved stroke ending in an arrowhead, and the chevron is a three-point angle.
// Pixels are mirrored for leftward directions. Alpha falls from opaque to clear over about one
// pixel at stroke half-widths of 0.055 or 0.085 in texture units.
for(int i=0;i<=32;i++){float a=i/32f;pts.Add(new Vector2(.25f+.48f*a*a,.15f+.65f*a));}var tip=pts[pts.Count-1];pts.Add(tip+new Vector2(-.24f,-.02f));pts.Add(tip);pts.Add(tip+new Vector2(-.03f,-.24f));}else{pts.Add(new Vector2(.25f,.15f));pts.Add(new Vector2(.75f,.5f));pts.Add(new Vector2(.25f,.85f));}for(int y=0;y<96;y++)for(int x=0;x<96;x++){var p=new Vector2((x+.5f)/96,(y+.5f)/96);if(direction<0)p.x=1-p.x;float d=10;for(int i=1;i<pts.Count;i++){var a=pts[i-1];var edge=pts[i]-a;d=Mathf.Min(d,(p-a-edge*Mathf.Clamp01(Vector2.Dot(p-a,edge)/edge.sqrMagnitude)).magnitude);}float alpha=Mathf.Clamp01(((glyph?.055f:.085f)-d)*96);pixels[y*96+x]=new Color(1,1,1,alpha);}texture.SetPixels(pixels);texture.Apply();cornerCueTextures[key]=texture;return texture;}
/// <summary>
/// Zero steps shows the curved glyph in place of chevrons.
/// </summary>
void CornerArrows(Vector2 center,int direction,int steps,float spacing,float height,Color colour){if(steps==0){var before=GUI.color;GUI.color=colour;GUI.DrawTexture(new Rect(center.x-height*.55f,center.y-height*.55f,height*1.1f,height*1.1f),CornerCueTexture(direction,true),ScaleMode.StretchToFill,true);GUI.color=before;return;}
int count=Mathf.Abs(steps);int rows=Mathf.CeilToInt(count/6f);var previous=GUI.color;GUI.color=colour;
for(int index=0;index<count;index++){int row=index/6;int columns=Mathf.Min(6,count-row*6);
// Chevrons wrap into rows of six, and each row is centered on its own count. For example, 8 steps
// gives a row of six above a centered row of two.
float x=center.x+(index%6-(columns-1)*.5f)*spacing;float y=center.y+(row-(rows-1)*.5f)*height*1.35f;
GUI.DrawTexture(new Rect(x-spacing*.5f,y-height*.65f,spacing,height*1.3f),CornerCueTexture(direction,false),ScaleMode.StretchToFill,true);}
GUI.color=previous;}
/// <summary>
/// Draws the single curved glyph as a size-by-size square and restores the previous GUI color.
/// </summary>
void CornerGlyph(Vector2 center,int direction,float size,Color color){var before=GUI.color;GUI.color=color;GUI.DrawTexture(new Rect(center.x-size*.5f,center.y-size*.5f,size,size),CornerCueTexture(direction,true),ScaleMode.StretchToFill,true);GUI.color=before;}
}
}
