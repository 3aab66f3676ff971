/*
 * Draws the fantasy league screens, the post-finish race phase and the race-pace toggle as
 * immediate-mode GUI on a 1920×1080 virtual layout, and sets the game up in Awake. The fantasy
 * views read and change the shared fantasy component (lineup lists, boost, editing and lock flags)
 * and read its JSON profile through the Json helpers; a boost chip is dragged across frames using
 * chipHeld, chipSource and chipHotspot. Once the player finishes, HandlePlayerFinish runs each
 * frame and hands off to AdvanceCooldown, which steps the simulation at a raised rate until it
 * completes, records the race and opens the results. Awake has to run first, because it loads the
 * catalog and saved players, migrates old data and creates the world, fantasy and other components
 * these methods use.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
public partial class RRGame : MonoBehaviour
{
 void FantasyUI(){Background("fantasy-console-v2");
  // Without a session token or a loaded profile, only the sign-in panel is drawn, and the method
  // returns before anything reads the profile.
  if(fantasy.token==""||fantasy.profile.Count==0){Panel(new Rect(510,240,900,560),.94f);Text(new Rect(570,280,780,90),"ROGUE RACING FANTASY LEAGUE",34,null,true);Text(new Rect(570,410,780,150),fantasy.notice,24,null,true);if(Button(new Rect(650,610,620,70),fantasy.busy?"WAITING FOR SIGN-IN…":"SIGN IN / CREATE ACCOUNT",!fantasy.busy))fantasy.StartLogin();if(Button(new Rect(650,710,620,55),"← GARAGE",true))Go("modes");return;}
  Panel(new Rect(200,45,1520,195),.94f);bool edit=fantasy.editing;
  // The spend is shown against the same $100m cap that filters the transfer list.
  Text(new Rect(235,65,1000,60),fantasy.created?fantasy.teamName.ToUpper():"CREATE YOUR TEAM",34);Text(new Rect(1340,75,330,50),"$"+fantasy.Cost+"m / $100m",30,null,true);
  // The team name can only be edited while the team is still being created; after that, this line
  // shows the round and the lock state.
  if(edit&&!fantasy.created)fantasy.teamName=GUI.TextField(new Rect(235,135,850,47),fantasy.teamName,32);else Text(new Rect(235,139,900,60),"ROUND "+Json.Num(fantasy.Weekend,"round",1)+" · "+(fantasy.Locked?"LOCKED":"PLANNING OPEN"),24);
  Text(new Rect(1335,145,340,60),"SEASON TOTAL\n"+Json.Num(fantasy.profile,"total",0)+" PTS",21,null,true);if(Button(new Rect(1740,65,155,55),"SIGN OUT",!fantasy.busy))fantasy.SignOut();
  Panel(new Rect(200,265,1070,360),.94f);Panel(new Rect(1300,265,420,360),.94f);
  Text(new Rect(235,278,1000,40),"DRIVERS",22,null,true);Text(new Rect(1315,278,390,40),"CONSTRUCTORS",22,null,true);Dictionary<string,Rect> lineupBoxes=new Dictionary<string,Rect>();
  // Each filled driver box is kept in lineupBoxes so a dragged chip can be dropped on it. In edit
  // mode, a left click removes the driver, unless it lands on the boosted driver's chip badge,
  // which is left for DrawChip. Removing the boosted driver also clears the boost.
  for(int i=0;i<5;i++){string id=i<fantasy.drivers.Count?fantasy.drivers[i]:"";Rect r=new Rect(235+i*200,330,185,265);FantasyCard(r,id,"DRIVER "+(i+1));if(id!=""){lineupBoxes[id]=r;if(edit&&Event.current.type==EventType.MouseDown&&r.Contains(virtualMouse)&&Event.current.button==0){if(fantasy.boost!=id||!new Rect(r.x+100,r.y-10,75,75).Contains(virtualMouse)){fantasy.drivers.Remove(id);if(fantasy.boost==id)fantasy.boost="";Event.current.Use();}}
   // The chip is skipped while it is held, so it seems to leave the card and follow the pointer.
   if(fantasy.boost==id&&!chipHeld)DrawChip(new Rect(r.x+100,r.y-10,75,75),id);}}
  // This check tests no mouse button, so any button removes a constructor.
  for(int i=0;i<2;i++){string id=i<fantasy.teams.Count?fantasy.teams[i]:"";Rect r=new Rect(1317+i*197,330,185,265);FantasyCard(r,id,"CONSTRUCTOR "+(i+1));if(id!=""&&edit&&Event.current.type==EventType.MouseDown&&r.Contains(virtualMouse)){fantasy.teams.Remove(id);Event.current.Use();}}
  if(edit){
   if(Button(new Rect(230,650,240,52),"DRIVERS",true))fantasy.constructors=false;if(Button(new Rect(485,650,280,52),"CONSTRUCTORS",true))fantasy.constructors=true;
   Panel(new Rect(200,712,1520,235),.94f);
   // The list keeps items of the current tab that are in neither list and still fit the cap. At a
   // cost of 96, an item priced 5 is hidden (101 > 100) and one priced 4 is shown.
   var available=Catalog.Fantasy.Where(c=>c.constructor==fantasy.constructors&&!fantasy.drivers.Contains(c.id)&&!fantasy.teams.Contains(c.id)&&fantasy.Cost+c.price<=100).ToList();
   // The content has rows of seven at 220 px and is at least 195 high. For example, 15 items give
   // ceil(15/7)=3 rows, which is 660 px.
   scroll=GUI.BeginScrollView(new Rect(220,730,1480,200),scroll,new Rect(0,0,1430,Mathf.Max(195,Mathf.Ceil(available.Count/7f)*220)),false,true);
   // Inside the scroll view, the hit test uses Event.current.mousePosition, which is in the
   // content's coordinates like these card rects, rather than virtualMouse.
   for(int i=0;i<available.Count;i++){FantasyItem item=available[i];Rect r=new Rect(i%7*202,(i/7)*220,187,205);FantasyCard(r,item.id,"");if(Event.current.type==EventType.MouseDown&&r.Contains(Event.current.mousePosition)){fantasy.Toggle(item);Event.current.Use();}}
   GUI.EndScrollView();
   if(Button(new Rect(1300,980,520,65),fantasy.busy?"SAVING…":(fantasy.created?"SAVE TRANSFERS":"CREATE TEAM"),!fantasy.busy))fantasy.Save(false,false);
   // Cancel throws away unsaved changes by running fantasy.Load again.
   if(fantasy.created&&Button(new Rect(1000,980,270,65),"CANCEL",true))StartCoroutine(fantasy.Load());
  }else{
   // A null teamDetail makes LeagueModal show the standings grid.
   if(Button(new Rect(235,650,240,55),"STANDINGS",true)){fantasy.teamDetail=null;modalScroll=Vector2.zero;modal="LEAGUE";}
   if(Button(new Rect(490,650,240,55),"RULES",true))modal="FANTASY RULES";
   // The last race is the history entry with the highest round, whatever the array order.
   Panel(new Rect(220,735,715,210),.94f);Panel(new Rect(965,735,735,210),.94f);Text(new Rect(250,751,655,38),"LAST RACE",26,null,true);var history=(Json.Arr(Json.Get(fantasy.profile,"history"))).Select(Json.Obj).OrderByDescending(h=>Json.Num(h,"round")).ToList();if(history.Count>0){var h=history[0];Text(new Rect(250,807,645,110),Json.Str(h,"name")+"\n"+Json.Str(h,"date")+" · "+Json.Num(h,"points")+" PTS",23);}else Text(new Rect(250,820,645,70),"No completed race yet. Points pending.",22);
   Text(new Rect(990,751,680,38),"NEXT RACE",26,null,true);Text(new Rect(990,805,680,50),Json.Str(fantasy.Weekend,"name","Awaiting published weekend"),24);Text(new Rect(990,865,680,65),fantasy.Countdown(),23,new Color(.75f,.9f,.45f));
   // The unassigned chip sits here, inside the mouse-up zone that clears the boost, so dropping it
   // back where it started means no boost.
   if(!chipHeld&&fantasy.boost=="")DrawChip(new Rect(870,645,80,80),"");
   if(!fantasy.Locked&&!fantasy.DeadlinePassed)if(Button(new Rect(1180,980,270,65),"TRANSFER",true)){fantasy.editing=true;scroll=Vector2.zero;}
   // Locking calls Save(true,false) and unlocking calls Save(false,true). Both are disabled once
   // the deadline has passed.
   if(Button(new Rect(1480,980,370,65),fantasy.Locked?"UNLOCK WEEKEND":"LOCK WEEKEND",!fantasy.busy&&!fantasy.DeadlinePassed))fantasy.Save(!fantasy.Locked,fantasy.Locked);
   // Season history reuses the league modal by building a teamDetail from the player's own
   // profile, with the same keys that a standings entry is read with.
   if(Button(new Rect(780,650,360,55),"SEASON HISTORY",true)){fantasy.teamDetail=new Dictionary<string,object>{{"name",fantasy.teamName},{"history",Json.Get(fantasy.profile,"history")},{"lineup",Json.Get(fantasy.profile,"team")}};modal="LEAGUE";}
  }
  Text(new Rect(420,1000,730,45),fantasy.notice,17);
  if(Button(new Rect(70,980,270,65),"← GARAGE",true))Go("modes");
  // The held chip is drawn offset by the hotspot so the point where it was grabbed stays under the
  // pointer. Every lineup box under the pointer gets a cyan top bar.
  if(chipHeld){Rect d=new Rect(virtualMouse.x-chipHotspot.x,virtualMouse.y-chipHotspot.y,chipSource.width,chipSource.height);Image(d,"boost-chip",ScaleMode.ScaleToFit);foreach(var entry in lineupBoxes)if(entry.Value.Contains(virtualMouse))Rect(new Rect(entry.Value.x,entry.Value.y,entry.Value.width,4),Color.cyan);
   // On release, the last matching driver box wins, and the zone around the chip's home overrides
   // it with "" to clear the boost. Anywhere else leaves target null, so the boost is unchanged
   // and nothing is saved, but the chip is let go in every case.
   if(Event.current.type==EventType.MouseUp&&Event.current.button==0){string target=null;foreach(var entry in lineupBoxes)if(entry.Value.Contains(virtualMouse))target=entry.Key;if(new Rect(770,630,220,100).Contains(virtualMouse))target="";chipHeld=false;if(target!=null){fantasy.boost=target;fantasy.Save(false,false);}Event.current.Use();}
   // Escape drops the chip without saving.
   if(Event.current.type==EventType.KeyDown&&Event.current.keyCode==KeyCode.Escape){chipHeld=false;Event.current.Use();}}
 }
 void DrawChip(Rect r,string source)
 {
  Image(r,"boost-chip",ScaleMode.ScaleToFit);
  // A drag starts only while the weekend is unlocked, the deadline hasn't passed and nothing is
  // busy. The hotspot is where the pointer sits inside the chip, and chipSource gives the size it
  // is drawn at while held.
  if(Event.current.type==EventType.MouseDown&&Event.current.button==0&&r.Contains(virtualMouse)&&!fantasy.Locked&&!fantasy.DeadlinePassed&&!fantasy.busy){chipHeld=true;chipSource=r;chipHotspot=virtualMouse-r.position;droppedBoost=source;Event.current.Use();}
 }
 /// <summary>
 /// An empty id draws a labelled "+" placeholder. An id not in the catalog leaves a bare panel.
 /// Otherwise the photo fills the top 55%, the name starts at 64% and the price sits at the bottom.
 /// </summary>
 void FantasyCard(Rect r,string id,string empty){Panel(r,.94f);if(id==""){Text(new Rect(r.x+8,r.y+60,r.width-16,130),empty+"\n+",22,null,true);return;}FantasyItem item=Catalog.Fantasy.FirstOrDefault(x=>x.id==id);if(item==null)return;Texture2D photo=Photo(id);if(photo!=null)GUI.DrawTexture(new Rect(r.x+10,r.y+12,r.width-20,r.height*.55f),photo,ScaleMode.ScaleToFit);Text(new Rect(r.x+6,r.y+r.height*.64f,r.width-12,55),item.name,18,null,true);Text(new Rect(r.x+6,r.y+r.height-36,r.width-12,28),"$"+item.price+"m",19,new Color(.74f,.84f,.49f),true);}
 void LeagueModal(){Rect r=new Rect(495,270,930,590);
  // The standings grid has three teams per row and is at least 570 high. For example, 7 teams give
  // 3 rows, which is 810 px.
  if(fantasy.teamDetail==null){var teams=(Json.Arr(Json.Get(fantasy.profile,"standings"))).Select(Json.Obj).ToList();modalScroll=GUI.BeginScrollView(r,modalScroll,new Rect(0,0,880,Mathf.Max(570,Mathf.Ceil(teams.Count/3f)*270)),false,true);
   for(int i=0;i<teams.Count;i++){var info=teams[i];Rect c=new Rect(i%3*290,(i/3)*270,270,250);Panel(c,.94f);Text(new Rect(c.x+15,c.y+20,240,80),"RR",52,new Color(.72f,.85f,.4f),true);Rect b=new Rect(c.x+12,c.y+115,246,120);if(Button(b,Json.Str(info,"name")+"\n#"+Json.Num(info,"rank")+" · "+Json.Num(info,"total")+" PTS",true)){fantasy.teamDetail=info;modalScroll=Vector2.zero;}}
   GUI.EndScrollView();
  }else{var info=fantasy.teamDetail;if(Button(new Rect(510,260,880,50),"← ALL TEAMS",true)){fantasy.teamDetail=null;return;}
   var history=(Json.Arr(Json.Get(info,"history"))).Select(Json.Obj).OrderByDescending(h=>Json.Num(h,"round")).ToList();
   // The height is a 200 px header plus 160 px per round, with a minimum of 500. For example, 4
   // rounds give 840.
   modalScroll=GUI.BeginScrollView(new Rect(495,330,930,520),modalScroll,new Rect(0,0,880,Mathf.Max(500,200+history.Count*160)),false,true);
   Text(new Rect(15,0,840,45),Json.Str(info,"name"),27);Text(new Rect(15,60,840,120),"LAST LOCKED ROSTER\n"+Roster(Json.Obj(Json.Get(info,"lineup"))),20);
   // Retrospective rounds always show "No boost". Otherwise the boost id is turned into its
   // catalog name.
   for(int i=0;i<history.Count;i++){var h=history[i];var l=Json.Obj(Json.Get(h,"lineup"));string boost=Json.Bool(h,"retrospective")?"No boost · retrospective":(Json.Str(l,"boost")==""?"No boost":"Boost: "+Catalog.Fantasy.FirstOrDefault(f=>f.id==Json.Str(l,"boost"))?.name);Panel(new Rect(5,200+i*160,860,145),.94f);Text(new Rect(20,212+i*160,830,130),"ROUND "+Json.Num(h,"round")+" · "+Json.Str(h,"name")+" · "+Json.Num(h,"points")+" PTS\n"+Roster(l)+"\n"+boost,19);}
   GUI.EndScrollView();
  }
 }
 /// <summary>
 /// Lists the drivers, then the constructors, each by catalog name, or by raw id if the catalog
 /// doesn't have it.
 /// </summary>
 string Roster(Dictionary<string,object> lineup){return string.Join(", ",Json.Arr(Json.Get(lineup,"drivers")).Concat(Json.Arr(Json.Get(lineup,"teams"))).Select(id=>Catalog.Fantasy.FirstOrDefault(f=>f.id==id.ToString())?.name??id.ToString()).ToArray());}
 /// <summary>
 /// Returns false until racer 0, the player, has finished. After that it takes over the frame: it
 /// ends any move animation, then handles the tutorial finish, then pause and Escape, then the
 /// cooldown.
 /// </summary>
 bool HandlePlayerFinish(float dt)
 {
  Racer player=sim.state.racers[0];
  if(player.finished==0)return false;
  // Lets the move in progress play out: after 1.25 s of anim, busy clears and movementBlend snaps
  // to 1.
  if(busy&&!paused&&modal==""){anim+=dt;world.Tick(dt,true);if(anim>=1.25f){busy=false;world.movementBlend=1;}return true;}
  // A tutorial finished without a DNF is recorded once, guarded by raceRecorded, and the
  // completion modal is set again every frame after that.
  if(sim.state.tutorial&&!player.dnf){if(!raceRecorded){profile.tutorialComplete=true;raceRecorded=true;sim.state.complete=sim.state.awarded=true;realRunning=busy=paused=false;selectedCard=-1;activeTutorial="";if(trainingLine)trainingLine.enabled=false;SaveRace();}modal="TUTORIAL COMPLETE";return true;}
  // Escape closes an open modal first, and only toggles pause when no modal is open.
  if(Input.GetKeyDown(KeyCode.Escape)){if(modal!="")modal="";else paused=!paused;}
  if(paused||modal!="")return true;
  selectedCard=-1;realRunning=busy=false;AdvanceCooldown(dt);
  // Saves the race every 10 seconds of cooldown.
  autosave+=dt;if(autosave>10){autosave=0;SaveRace();}
  return true;
 }
 public bool skippingCooldown{get;private set;}
 /// <summary>
 /// Does nothing outside a finished, non-tutorial race. It also unpauses, because AdvanceCooldown
 /// does nothing while paused.
 /// </summary>
 public void SkipCooldown(){if(screen!="race"||sim==null||sim.state.tutorial||sim.state.racers[0].finished==0)return;skippingCooldown=true;paused=false;}
 public void AdvanceCooldown(float dt)
 {
  // && binds before ||, so a tutorial race is skipped here unless the player had a DNF.
  if(paused||modal!=""||sim==null||sim.state.tutorial&&!sim.state.racers[0].dnf||sim.state.racers[0].finished==0)return;
  dt=Mathf.Clamp(dt,0,.1f);Racer player=sim.state.racers[0];
  // The step clock grows at 2×, 20× for a DNF or 60× while skipping, and is capped at 2, so at
  // most 20 steps run per frame. At 60 fps, the normal rate adds about 0.033 per frame, which is
  // one step every three frames, while a DNF gives about three steps per frame.
  finishStepClock=Mathf.Min(finishStepClock+dt*(skippingCooldown?60:player.dnf?20:2),2);
  // Each 0.1 of clock runs one simulation step. Once the simulation completes, the clock is still
  // used up but nothing is stepped.
  while(finishStepClock>=.1f){finishStepClock-=.1f;if(!sim.Complete){world.BeginMove();if(sim.state.realTime)sim.RealStep(.1f);else sim.Step(1f/36f,true);}}
  // While skipping, visual time runs 30× faster, split into ticks of at most 0.05. For example, dt
  // 0.1 becomes 3.0, which is 60 ticks.
  float remaining=dt*(skippingCooldown?30:1);
  while(remaining>0){float delta=Mathf.Min(.05f,remaining);world.Tick(delta,false);remaining-=delta;}
  // The race is recorded once. A DNF opens the results at once unless a skip is in progress.
  if(sim.Complete&&!raceRecorded){CompleteRace();if(player.dnf&&raceRecorded&&!skippingCooldown)modal="RACE RESULTS";}
  // A skip ends, and the results open, only when every racer has parked.
  if(skippingCooldown&&raceRecorded&&sim.Complete&&Enumerable.Range(0,sim.state.racers.Count).Select(i=>world.FinishParked(i)).All(x=>x)){skippingCooldown=false;modal="RACE RESULTS";}
 }
 void TutorialCompleteUI()
 {
  MachinedPanel(new Rect(500,360,920,300));
  Text(new Rect(545,395,830,55),"TUTORIAL COMPLETE",36,Color.cyan,true);
  Text(new Rect(555,475,810,60),"You’re ready to race. Your training progress is saved.",25,null,true);
  if(Button(new Rect(680,565,560,65),"CONTINUE TO GARAGE",true))Go("modes");
 }
 void RacePaceToggle(Rect r)
 {
  MachinedPanel(r);
  // A series value of 1 means real time and 3 means turn based.
  bool real=series==1;float half=(r.width-24)/2;
  Rect(new Rect(r.x+12+(real?half:0),r.y+12,half,r.height-24),new Color(.10f,.34f,.38f));
  Rect left=new Rect(r.x+12,r.y+12,half,r.height-24),right=new Rect(r.x+12+half,r.y+12,half,r.height-24);
  Text(left,"TURN BASED",22,real?Color.gray:Color.white,true);Text(right,"REAL TIME",22,real?Color.white:Color.gray,true);
  // Invisible buttons over each half catch the clicks, while the text and highlight are drawn
  // separately.
  if(GUI.Button(left,GUIContent.none,GUIStyle.none))series=3;if(GUI.Button(right,GUIContent.none,GUIStyle.none))series=1;
  Rect underline=new Rect(r.x+20+(real?half:0),r.yMax-17,half-16,4);Rect(underline,Color.cyan);
 }
 void FinishRaceUI()
 {
  bool done=world.FinishParked(0);
  // The skip message comes first, then the DNF message, then the parked or driving state.
  string message=skippingCooldown?"FAST-FORWARDING TO RESULTS…":(sim.state.racers[0].dnf?"DNF · FINISHING RACE AT 20× SPEED":(done?"RETURN COMPLETE":"CHEQUERED FLAG · AUTO DRIVE TO PITS"));
  MachinedPanel(new Rect(490,25,940,85));Text(new Rect(510,42,900,50),message,27,Color.cyan,true);
  if(Button(new Rect(1610,20,290,60),paused?"RESUME":"PAUSE · Esc",true))paused=!paused;BugShortcut();
  if(paused){RacePauseMenu();return;}
  // The skip button stays until the player has parked and the race has been recorded.
  if(!skippingCooldown&&(!done||!raceRecorded)&&Button(new Rect(1450,960,430,70),"SKIP TO RESULTS",true))SkipCooldown();
  if(done&&raceRecorded){if(Button(new Rect(750,960,420,70),"RACE RESULTS",true)){modal="RACE RESULTS";return;}}
  else if(done)Text(new Rect(550,960,820,60),"Finishing the remaining race…",24,null,true);
 }
 /// <summary>
 /// Fits the largest 16:9 area inside the screen, centred with bars, and flips y because
 /// Input.mousePosition starts at the bottom. For example, at 2560×1080 the scale is 1 and the
 /// origin x is 320, so the screen point (320,1080) maps to (0,0). The 0.0001 floor avoids dividing
 /// by zero for a zero-sized window.
 /// </summary>
 public static Vector2 ScreenToVirtual(Vector2 point,float width,float height){float scale=Mathf.Max(.0001f,Mathf.Min(width/1920,height/1080));Vector2 origin=new Vector2((width-1920*scale)/2,(height-1080*scale)/2);return new Vector2((point.x-origin.x)/scale,(height-point.y-origin.y)/scale);}
 public Vector2 VirtualPointer{get{return ScreenToVirtual(Input.mousePosition,Screen.width,Screen.height);}}

 void Awake()
 {
  Application.targetFrameRate=60;
  Catalog.Load();data=Store.Read<PlayerData>("players.json");
  // If the saved data has no profiles list, a fresh PlayerData is used instead.
  if(data.profiles==null)data=new PlayerData();
  // Data older than version 2 sets every profile to STANDARD access, makes sure both STANDARD and
  // HEX are unlocked, and is written back once so later loads skip this.
  if(data.version<2)
  {
   foreach(var old in data.profiles)
   {
    old.accessMode=ProfileAccessMode.STANDARD;
    if(!old.unlocked.Contains(ProfileAccessMode.STANDARD))old.unlocked.Add(ProfileAccessMode.STANDARD);
    if(!old.unlocked.Contains(ProfileAccessMode.HEX))old.unlocked.Add(ProfileAccessMode.HEX);
   }
   data.version=2;Store.Write("players.json",data);
  }
  foreach(var item in data.profiles)CareerRules.NormalizeEmptyRun(item);
  // profile stays null if no saved profile matches the active id.
  profile=data.profiles.FirstOrDefault(p=>p.id==data.active);
  // The HEX editor gets a back-reference to this game.
  portraits=gameObject.AddComponent<RRDriverPortraits>();world=gameObject.AddComponent<RRWorld>();fantasy=gameObject.AddComponent<RRFantasy>();hex=gameObject.AddComponent<RRHexEditor>();hex.game=this;AudioListener.volume=data.settings.master;
  // Convert only old profiles that never had individual display controls.
  if(!data.settings.displayConfigured){int old=Mathf.Clamp(data.settings.quality,0,5);data.settings.shadows=old>=2;data.settings.softShadows=old>=3;data.settings.smoothEdges=old>=4;data.settings.sharpSurfaces=old>=2;data.settings.distantDetail=old>=3;data.settings.vsync=old>=2;data.settings.displayConfigured=true;}
  RRDisplay.Apply(data.settings);
  // Setting RR_UNITY_VERIFY to "1" stops the switch to native exclusive fullscreen.
  if(Environment.GetEnvironmentVariable("RR_UNITY_VERIFY")!="1"&&data.settings.fullscreen)Screen.SetResolution(Display.main.systemWidth,Display.main.systemHeight,FullScreenMode.ExclusiveFullScreen);
  audio=gameObject.AddComponent<RRAudio>();
  StartCoroutine(gameObject.AddComponent<RRReports>().Retry());
  // In validation mode the starting screen is left unchanged.
  if(!ValidationMode)
   screen="title";
 }
}
}
