/*
 * Immediate-mode GUI screens for a partial game class: the livery editor, settings tabs, the
 * scenery decorator, driver selection, creation and deletion, the garage menu, and helpers for the
 * post-race telemetry debrief. Each UI method redraws its screen on every GUI pass, so edits made
 * through sliders and text fields go straight into shared fields such as editedLivery,
 * decorations, profile and data. Screen changes go through Go with a screen key, and confirmation
 * dialogs are opened by assigning a title to modal. Persistent changes are written with Save, and
 * some flows act on its result before closing a dialog or moving on.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;
namespace ZenneVik.RogueRacing{
public partial class RRGame:MonoBehaviour{
/// <summary>
/// The three region buttons set liveryRegion to 0, 1 or 2, and c is copied from the matching colour
/// of editedLivery so the sliders below edit just that region.
/// </summary>
void LiveryUI(){Panel(new Rect(35,35,485,1000),.96f);Text(new Rect(65,60,425,60),"LIVERY STUDIO",34);Text(new Rect(65,130,425,75),profile.onboardingPending?"Choose a team preset, edit your colours, then SAVE & USE to begin.":"Edit team colours and save your livery.",21);string[]r={"BODY","WINGS / SIDEPODS","ACCENTS"};for(int i=0;i<3;i++)if(Button(new Rect(65,230+i*60,425,50),r[i],true))liveryRegion=i;Color c=liveryRegion==0?editedLivery.body:liveryRegion==1?editedLivery.wings:editedLivery.accent;
// Alpha is forced to 1 so that a preset or edit can never make a region transparent.
Text(new Rect(65,440,60,35),"RED",18);c.r=GUI.HorizontalSlider(new Rect(150,450,330,30),c.r,0,1);Text(new Rect(65,505,75,35),"GREEN",18);c.g=GUI.HorizontalSlider(new Rect(150,515,330,30),c.g,0,1);Text(new Rect(65,570,75,35),"BLUE",18);c.b=GUI.HorizontalSlider(new Rect(150,580,330,30),c.b,0,1);c.a=1;
// Color is a struct, so the edited copy has to be stored back into its region, after which the
// preview model and the swatch are updated every frame.
if(liveryRegion==0)editedLivery.body=c;else if(liveryRegion==1)editedLivery.wings=c;else editedLivery.accent=c;world.ApplyPreview(editedLivery);Rect(new Rect(65,630,425,55),c);
// The livery name field is limited to 24 characters.
liveryName=GUI.TextField(new Rect(65,715,425,50),liveryName,24);
// A blank or all-space name falls back to "Custom". The team livery is replaced only when
// Owner.team is a valid index into profile.run.teams. During onboarding the flag is cleared, saved
// again, and the method returns at once so nothing more of this screen is drawn after Go.
if(Button(new Rect(65,785,425,55),"SAVE & USE THIS LIVERY",true)){editedLivery.name=liveryName.Trim().Length>0?liveryName.Trim():"Custom";profile.livery=editedLivery.Copy();if(Owner!=null&&profile.run.teams!=null&&Owner.team>=0&&Owner.team<profile.run.teams.Count)profile.run.teams[Owner.team].livery=editedLivery.Copy();Save();notice="Team livery saved.";if(profile.onboardingPending){profile.onboardingPending=false;Save();Go("tutorial-offer");return;}}
// Presets are appended with the untrimmed name, and no check for an existing preset with the same
// name is made.
if(Button(new Rect(65,855,425,55),"SAVE PRESET",true)){editedLivery.name=liveryName;data.settings.liveries.Add(editedLivery.Copy());Save();}
// The back button stays disabled until onboarding is finished, so a first-time driver has to save
// a livery.
if(Button(new Rect(65,945,425,55),profile.onboardingPending?"FINISH LIVERY FIRST":"← GARAGE",!profile.onboardingPending))Go("modes");
// These six buttons load the team presets from Catalog.TeamLivery for indices 0 to 5.
Panel(new Rect(560,850,1290,160),.88f);for(int i=0;i<6;i++){Livery l=Catalog.TeamLivery(i);if(Button(new Rect(560+i*210,855,200,65),l.name,true)){editedLivery=l;liveryName=l.name;}}
// Cycles through saved presets, moving on from the first preset whose name matches the current
// name and wrapping to the start. With no match, FindIndex gives -1, so index 0 loads. With 3
// presets and a match at index 2, (2+1)%3 = 0.
if(data.settings.liveries.Count>0&&Button(new Rect(1290,930,530,50),"LOAD SAVED PRESET",true)){var list=data.settings.liveries;int n=(list.FindIndex(l=>l.name==liveryName)+1)%list.Count;editedLivery=list[n].Copy();liveryName=editedLivery.name;}
Text(new Rect(600,960,1200,34),"Changes update the model immediately. Your rivals use their own distinct team colours.",18,null,true);}
/// <summary>
/// The tab index picks the content: 0 holds the audio sliders, each ranging 0 to 1; 1 holds display
/// options; 2 holds rules and the tutorial; 3 holds recording and report toggles; any other index
/// shows creator tools.
/// </summary>
void SettingsContents(int index,Rect r){if(index==0){Text(new Rect(r.x,r.y,150,30),"MASTER",18);data.settings.master=GUI.HorizontalSlider(new Rect(r.x+180,r.y+12,590,25),data.settings.master,0,1);Text(new Rect(r.x,r.y+45,150,30),"MUSIC",18);data.settings.music=GUI.HorizontalSlider(new Rect(r.x+180,r.y+55,590,25),data.settings.music,0,1);Text(new Rect(r.x,r.y+90,150,30),"SOUND FX",18);data.settings.sfx=GUI.HorizontalSlider(new Rect(r.x+180,r.y+100,590,25),data.settings.sfx,0,1);}
else if(index==1)DisplayControls(r);
else if(index==2){if(Button(new Rect(r.x,r.y,770,58),"CONTROLS & RACING RULES",true))modal="RULES";if(Button(new Rect(r.x,r.y+75,770,58),"REPLAY TUTORIAL",profile!=null))BeginTutorial();}
else if(index==3){data.settings.record=GUI.Toggle(new Rect(r.x,r.y+15,770,45),data.settings.record," Record gameplay locally (optional)");data.settings.shareReports=GUI.Toggle(new Rect(r.x,r.y+75,770,45),data.settings.shareReports," Share completed play reports with ZenneVik (optional)");}
else{Text(new Rect(r.x,r.y,850,35),"Creator tools are open during this playtest.",20);if(Button(new Rect(r.x,r.y+50,770,65),"OPEN TRACK STUDIO",true))Go("hex");}}
/// <summary>
/// kind indexes the scenery name tables, and position is stored in world.root local space.
/// DecorationFile is the JSON shape saved per track.
/// </summary>
[System.Serializable]public class Decoration{public int kind;public Vector3 position;public float angle;}[System.Serializable]public class DecorationFile{public int track;public List<Decoration> items=new List<Decoration>();}
void DecorateUI(){Panel(new Rect(20,20,310,1030),.94f);Text(new Rect(40,45,270,60),"DECORATOR",28);
// Button order here must match the prefab name table in MakeDecoration, because sceneryKind is the
// index into it. The scroll content is 65 units tall per entry.
string[]n={"TREE","HOUSE","BARRIER","GRANDSTAND","LAMP","GARAGE","TYRE WALL","MARSHAL POST","GANTRY","SERVICE TROLLEY","WORKSHOP TABLE","OAK TREE","BIRCH TREE","POPLAR TREE","SCOTS PINE","SPRUCE TREE"};sceneryScroll=GUI.BeginScrollView(new Rect(35,135,285,420),sceneryScroll,new Rect(0,0,260,n.Length*65),false,true);for(int i=0;i<n.Length;i++)if(Button(new Rect(0,i*65,255,58),n[i],true))sceneryKind=i;GUI.EndScrollView();
// Undo drops the newest piece and rebuilds the whole scene set instead of destroying one object.
if(Button(new Rect(45,570,260,65),"UNDO PLACEMENT",true)&&decorations.Count>0){decorations.RemoveAt(decorations.Count-1);RebuildDecoration();}
// The layout file is keyed by trackId. When Write fails, Store.Error becomes the notice.
if(Button(new Rect(45,665,260,65),"SAVE LAYOUT",true))notice=Store.Write("decoration-"+trackId+".json",new DecorationFile{track=trackId,items=decorations})?"Scenery layout saved.":Store.Error+".";
// Loading replaces the whole in-memory list with the file's items, then rebuilds.
if(Button(new Rect(45,750,260,65),"LOAD LAYOUT",true)){decorations=Store.Read<DecorationFile>("decoration-"+trackId+".json").items;RebuildDecoration();}
if(Button(new Rect(45,920,260,65),profile.onboardingPending?"FINISH LIVERY FIRST":"← GARAGE",!profile.onboardingPending))Go("modes");
Text(new Rect(420,30,1300,80),"Click the field to place scenery · Right-drag rotates · WASD moves · Scroll zooms\nPieces stay clear of the road. Your current racing tracks are unchanged.",21);
}
/// <summary>
/// Clicks count only when virtualMouse.x is right of the 350 line, which clears the decorator
/// panel. The ray hits a flat plane at y=0, and the point is turned into root space. It is rejected
/// if it lies within 4 units of any of 300 evenly spaced centre-line samples; on a 1200-unit lap
/// these fall every 4 units.
/// </summary>
void DecorationInput(){if(Input.GetMouseButtonDown(0)&&virtualMouse.x>350){Ray ray=world.cameraMain.ScreenPointToRay(Input.mousePosition);float d;if(new Plane(Vector3.up,0).Raycast(ray,out d)){Vector3 p=ray.GetPoint(d);p=world.root.InverseTransformPoint(p);if(Enumerable.Range(0,300).Any(i=>Vector3.Distance(p,simTrack().At(i*simTrack().lap/300f,0))<4)){notice="Too close to the road.";return;}var item=new Decoration{kind=sceneryKind,position=p};decorations.Add(item);MakeDecoration(item);}}}
TrackDef simTrack()=>world.simulation.track;
void MakeDecoration(Decoration d){
var names=new[]{"BroadleafTree","PaddockHouse","ArmcoBarrier","Grandstand","LightMast","PitGarage","TyreBarrier","MarshalPost","TimingGantry","PitServiceTrolley","WorkshopTable","OakTree","BirchTree","PoplarTree","ScotsPine","SpruceTree"};
// Out-of-range kinds are clamped to the first or last prefab. Height is reset to the ground height
// at that point. The "User scenery" name is the marker RebuildDecoration searches for.
Vector3 p=d.position;p.y=world.GroundHeight(p);var o=world.EnvironmentProp(names[Mathf.Clamp(d.kind,0,names.Length-1)],p,d.angle,.335f);o.name="User scenery";}
/// <summary>
/// Every object under world.root named "User scenery" is destroyed, then each entry in decorations
/// is recreated, so the scene mirrors the list.
/// </summary>
void RebuildDecoration(){foreach(var t in world.root.GetComponentsInChildren<Transform>().Where(t=>t.name=="User scenery"))Destroy(t.gameObject);foreach(var d in decorations)MakeDecoration(d);}
void MenuBrand(string title,string subtitle=""){Image(new Rect(35,25,180,110),"rr-logo",ScaleMode.ScaleToFit);
// The subtitle is drawn only when it is non-empty.
Text(new Rect(340,65,1240,60),title,36,null,true);if(subtitle!="")Text(new Rect(370,130,1180,55),subtitle,20,null,true);}
void Portrait(Rect r,Profile person){GUI.DrawTexture(r,portraits.Get(person),ScaleMode.ScaleToFit,true);}
/// <summary>
/// Returns the click; selected only adds a 3-unit green underline near the bottom edge and does not
/// change the result.
/// </summary>
bool Choice(Rect r,string label,bool selected){bool clicked=Button(r,label,true);if(selected)Rect(new Rect(r.x+2,r.y+r.height-4,r.width-4,3),new Color(.68f,.9f,.46f));return clicked;}
/// <summary>
/// Cards are shown three per page. visible centres the row: with 2 profiles, left = (1920 - (780 +
/// 70)) / 2 = 535. scroll.x holds the page, rounded and clamped to 0..(total-1)/3, and is written
/// back. Each card is an invisible button that opens the profile dialog for that driver.
/// </summary>
void ProfilesUI(){Background("menu-lounge-019");Panel(new Rect(635,10,650,70),.85f);Text(new Rect(650,20,620,45),"CHOOSE YOUR DRIVER",34,null,true);int total=data.profiles.Count;int visible=Mathf.Min(3,Mathf.Max(1,total));float width=390,gap=70,left=(1920-(visible*width+(visible-1)*gap))/2f;int page=Mathf.Clamp(Mathf.RoundToInt(scroll.x),0,Mathf.Max(0,(total-1)/3));scroll.x=page;for(int i=0;i<3;i++){int dataIndex=page*3+i;if(dataIndex>=total)break;Profile p=data.profiles[dataIndex];Rect r=new Rect(left+i*(width+gap),285,width,590);Portrait(new Rect(r.x,r.y,width,510),p);Panel(new Rect(r.x+10,r.y+516,width-20,58),.92f);Text(new Rect(r.x+20,r.y+524,width-40,40),p.name,26,Color.white,true);if(GUI.Button(r,GUIContent.none,GUIStyle.none)){pendingProfile=p;modal="DRIVER PROFILE";}}
// Paging buttons appear only with more than three profiles and disable at either end.
if(total==0)Text(new Rect(450,380,1020,180),"Create your first driver to begin racing. Choose a character and racing suit, then build your team.",30,null,true);if(total>3){if(Button(new Rect(400,820,190,50),"← PREVIOUS",page>0))scroll.x=page-1;if(Button(new Rect(1330,820,190,50),"NEXT →",(page+1)*3<total))scroll.x=page+1;}
// Creation is enabled only below three profiles. An empty editingProfile marks new-driver mode,
// and the creation choices are reset.
if(Button(new Rect(710,900,500,70),total<3?"CREATE NEW DRIVER":"3 DRIVER PROFILES",total<3)){editingProfile="";profileName="";creationModel=creationScheme=creationAccess=0;InitDriverEdit(null);Go("create-driver");}
if(BackButton("Back"))Go("title");SettingsShortcut("profiles");}
public void SelectDriverModel(int index){creationModel=Mathf.Clamp(index,0,3);}
/// <summary>
/// Loads the driver's current choices into the creation fields. Setting editingProfile to its id
/// makes CommitDriver update that profile instead of adding one.
/// </summary>
public void EditDriver(Profile person){editingProfile=person.id;profileName=person.name;creationModel=person.portrait;creationScheme=person.outfitScheme;creationAccess=person.accessMode;InitDriverEdit(person);Go("create-driver");}
/// <summary>
/// Sets up new-driver mode with model and suit scheme clamped to 0..3 and access to 0..2, without
/// changing screen.
/// </summary>
public void ConfigureDriverCreation(int model,int scheme,int access){editingProfile="";creationModel=Mathf.Clamp(model,0,3);creationScheme=Mathf.Clamp(scheme,0,3);creationAccess=Mathf.Clamp(access,0,2);InitDriverEdit(null);}
/// <summary>
/// Silently ignores a blank name. In edit mode editingProfile must match an existing id. The name
/// is trimmed and cut to 30 characters. The livery comes from driverLivery when set, otherwise the
/// profile keeps its own.
/// </summary>
public void CommitDriver(){if(profileName.Trim().Length==0)return;if(editingProfile==""&&data.profiles.Count>=3){notice="Three driver profiles maximum. Select or edit an existing driver.";return;}Profile p=editingProfile==""?CareerRules.NewProfile(profileName):data.profiles.First(x=>x.id==editingProfile);p.name=profileName.Trim().Substring(0,Mathf.Min(30,profileName.Trim().Length));p.portrait=creationModel;p.outfitScheme=creationScheme;p.accessMode=creationAccess;p.livery=(driverLivery??p.livery).Copy();p.suitMatchesLivery=matchSuit;p.customSuit=true;p.suitBody=suitBody;p.suitTrim=suitTrim;
// If the driver has a run, the team of the racer with the same id takes a copy of the new livery.
if(p.run!=null){var racer=p.run.drivers.FirstOrDefault(d=>d.id==p.id);if(racer!=null)p.run.teams[racer.team].livery=p.livery.Copy();}
// Any access above 0 adds unlocks 1 and 2 without duplicates; access 2 also marks every catalogue
// card as discovered. Navigation and clearing editingProfile happen only if Save succeeds, so a
// failed save leaves the edit target in place.
if(creationAccess>0){if(!p.unlocked.Contains(2))p.unlocked.Add(2);if(!p.unlocked.Contains(1))p.unlocked.Add(1);}if(creationAccess==2)p.discoveries=Catalog.Cards.Select(c=>c.name).ToList();bool create=editingProfile=="";if(create){p.onboardingPending=false;data.profiles.Add(p);}profile=p;data.active=p.id;if(Save()){editingProfile="";Go(create?"tutorial-offer":"modes");}}
/// <summary>
/// Without a pending profile the dialog closes itself.
/// </summary>
void ProfileModal(){if(pendingProfile==null){modal="";return;}
// The suit label checks the livery match first, then a custom suit, then the named scheme clamped
// to 0..3. Selecting clears a pending onboarding flag and routes to the tutorial offer instead of
// the garage.
Portrait(new Rect(510,255,340,460),pendingProfile);Text(new Rect(910,275,470,80),pendingProfile.name,32,null,true);Text(new Rect(910,365,470,110),(pendingProfile.suitMatchesLivery?"Suit matches car":pendingProfile.customSuit?"Custom racing suit":suitNames[Mathf.Clamp(pendingProfile.outfitScheme,0,3)])+"\n"+pendingProfile.livery.name,22,null,true);if(Button(new Rect(975,540,310,65),"SELECT",true)){profile=pendingProfile;data.active=profile.id;Save();if(profile.onboardingPending){profile.onboardingPending=false;Save();Go("tutorial-offer");}else Go("modes");}
if(IconButton(new Rect(1000,650,90,90),4,"Edit driver and livery",true))EditDriver(pendingProfile);if(IconButton(new Rect(1170,650,90,90),5,"Delete driver",true))modal="DELETE THIS DRIVER?";
}
/// <summary>
/// A saved race owned by this driver is dropped too, and the active profile is cleared if it was
/// this one. The dialog closes only after a successful Save.
/// </summary>
void DeleteDriverModal(){Text(new Rect(530,300,850,200),"Delete "+pendingProfile.name+" and their Unity progression? This cannot be undone.",28,null,true);if(Button(new Rect(690,600,540,65),"DELETE THIS DRIVER",true)){if(data.race!=null&&data.race.profileId==pendingProfile.id)data.race=null;data.profiles.Remove(pendingProfile);if(data.active==pendingProfile.id){data.active="";profile=null;}if(Save()){pendingProfile=null;modal="";}}}
void ModesUI(){Background("menu-garage-019");
MenuBrand("DRIVER GARAGE",profile.name+" · "+profile.livery.name);
Portrait(new Rect(1255,60,630,855),profile);
// Single race sets series to 3, the overhead mode, before opening track selection.
if(FeatureButton(new Rect(200,330,880,115),"SINGLE RACE",9)){series=3;presentation=1;Go("tracks");}
if(FeatureButton(new Rect(200,495,880,115),"CAREER CHAMPIONSHIP",10)){presentation=1;Go("career");}
// Offered only for this driver's own unfinished saved race.
if(data.race!=null&&data.race.profileId==profile.id&&!data.race.complete&&Button(new Rect(270,690,740,75),"CONTINUE SAVED RACE",true))ResumeRace();
if(Button(new Rect(270,790,740,75),"FANTASY LEAGUE",true))Go("fantasy");
if(IconButton(new Rect(1515,865,90,90),4,"Edit driver and livery",true))EditDriver(profile);
if(BackButton("Back"))Go("profiles");SettingsShortcut("modes");}
/// <summary>
/// &amp;&amp; binds tighter than ||, so this is true for access mode 2, or for a custom profile
/// with unlock 1.
/// </summary>
bool OverheadUnlocked=>profile!=null&&(profile.accessMode==2||profile.custom&&profile.unlocked.Contains(1));
/// <summary>
/// Any access mode above 0 opens every series; otherwise the series must be in the unlock list.
/// </summary>
bool CanUseSeries(int selected)=>profile!=null&&(profile.accessMode>0||profile.unlocked.Contains(selected));
void RaceKindUI(){Background("01-tire-worn-asphalt");MenuBrand(series==3?"OVERHEAD VIEW":"REAL-TIME RACING","Choose a single race or continue your championship.");Rect singleRect=new Rect(540,230,350,525),careerRect=new Rect(1030,230,350,525);Image(singleRect,"menu-single",ScaleMode.ScaleToFit);Image(careerRect,"menu-career",ScaleMode.ScaleToFit);if(GUI.Button(singleRect,GUIContent.none,GUIStyle.none))Go("tracks");if(GUI.Button(careerRect,GUIContent.none,GUIStyle.none))Go("career");if(BackButton("Back"))Go("modes");}
void TelemetryStroke(Vector2 a,Vector2 b,Color color,float width=2){
// Created once: a 1x32 strip whose alpha ramps over 4 pixels at each end (y=2 gives 0.5, y=31
// gives 0) for soft line edges.
if(!telemetryStroke){telemetryStroke=new Texture2D(1,32,TextureFormat.RGBA32,false);telemetryStroke.wrapMode=TextureWrapMode.Clamp;telemetryStroke.filterMode=FilterMode.Bilinear;for(int y=0;y<32;y++){float edge=Mathf.Clamp01(Mathf.Min(y,31-y)/4f);telemetryStroke.SetPixel(0,y,new Color(1,1,1,edge));}telemetryStroke.Apply();}
Matrix4x4 old=GUI.matrix;
Color oldColor=GUI.color;
Vector2 d=b-a;
// Near-zero segments return before the matrix or colour is touched, so nothing needs restoring.
if(d.sqrMagnitude<.00001f)return;
GUI.color=color;
// Composes with the existing GUI matrix so any screen scaling still applies, then moves to a and
// rotates toward b.
GUI.matrix=old*Matrix4x4.TRS(new Vector3(a.x,a.y,0),Quaternion.Euler(0,0,Mathf.Atan2(d.y,d.x)*Mathf.Rad2Deg),Vector3.one);
// Overshoots each end by 0.4 and draws 1.3 times the width centred on the line, leaving room for
// the soft edges; width 2 gives a rect from -1.3 with height 2.6.
GUI.DrawTexture(new Rect(-.4f,-width*.65f,d.magnitude+.8f,width*1.3f),telemetryStroke);
GUI.matrix=old;GUI.color=oldColor;
}
/// <summary>
/// Driver 0 reads the main telemetry; others are matched by racer id. A missing record yields an
/// empty list, never null.
/// </summary>
List<TurnRecord> DebriefHistory()=>debriefDriver==0?sim.state.telemetry??new List<TurnRecord>():sim.state.driverTelemetry?.FirstOrDefault(d=>d.id==sim.state.racers[debriefDriver].id)?.turns??new List<TurnRecord>();
/// <summary>
/// Resets the selected turn and picks the one nearest the start of the current debrief lap.
/// </summary>
void ChooseDebriefDriver(Racer racer){debriefDriver=sim.state.racers.IndexOf(racer);debriefTurn=-1;SelectTelemetry(debriefLap*sim.track.lap);}
/// <summary>
/// Red above target+3, cyan below target-12, green between; with target 100, 104 is red, 87 cyan
/// and 90 green.
/// </summary>
Color SpeedInk(float speed,float target)=>speed>target+3?new Color(1,.24f,.23f):speed<target-12?new Color(.02f,.85f,1):new Color(.5f,.94f,.3f);
/// <summary>
/// Keeps turns overlapping the debrief lap's distance window and ranks them by gap to distance (0
/// when inside), breaking ties by distance to the turn's midpoint. With a 1000 lap, lap 1 and
/// distance 1500, a 1400-1600 turn wins. The stored index is into the full history, and the scroll
/// resets.
/// </summary>
public void SelectTelemetry(float distance){var history=DebriefHistory();if(history==null||history.Count==0){debriefTurn=-1;return;}var chosen=history.Where(t=>t.end>=debriefLap*sim.track.lap&&t.start<(debriefLap+1)*sim.track.lap).OrderBy(t=>distance<t.start?t.start-distance:distance>t.end?distance-t.end:0).ThenBy(t=>Mathf.Abs((t.start+t.end)*.5f-distance)).FirstOrDefault();debriefTurn=chosen==null?-1:history.IndexOf(chosen);playedScroll=Vector2.zero;}
}}
