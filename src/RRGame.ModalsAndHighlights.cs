/*
 * The main overlay and highlight-replay logic of the game screen. ModalUI dims the screen and
 * routes the current modal string to a full-screen handler or a framed panel body. WatchHighlights
 * builds the clip list and a separate replay simulation whose racers are copies. TickHighlights
 * then advances a source clock through the clips, and ApplyHighlightFrame poses the copied racers
 * from recorded frames before DrawHighlightWorld moves the broadcast camera. The rest draws the
 * procedural glass buttons, icon buttons, title and info screens, and runs a menu-limit
 * self-check.
 */
using System;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace ZenneVik.RogueRacing {
public partial class RRGame : MonoBehaviour {
    private void ModalUI() {
        // Dims the whole 1920x1080 virtual canvas at 55% black before any modal content, so every
        // modal, including the full-screen ones below, sits over a darkened game.
        Rect(new Rect(0,0,1920,1080), new Color(0,0,0,.55f));
        // These modals draw their own layout and return, so they get no shared panel, title or
        // close button.
        if(modal=="CARD CHOICE") { CardChoiceUI(); return; }
        if(modal=="RACE RESULTS") { DebriefUI(); return; }
        if(modal=="TUTORIAL COMPLETE") { TutorialCompleteUI(); return; }
        if(modal=="TRAINING BRIEFING") { TutorialBriefingUI(); return; }
        Rect r = new Rect(450,160,1020,760);
        MachinedPanel(r);
        Text(new Rect(485,185,870,58), modal,32);
        // The close button clears the modal string, which hides the overlay on the next GUI pass;
        // returning skips drawing a body for a modal that is already dismissed.
        if(modal!="TRAINING BRIEFING" && Button(new Rect(1360,180,75,50),"×",true)) { modal=""; return; }
        if(modal=="TRAINING BRIEFING") TutorialBriefingUI();
        else if(modal=="DRIVER PROFILE") ProfileModal();
        else if(modal=="DELETE THIS DRIVER?") DeleteDriverModal();
        else if(modal=="NEW CARDS") PackModal();
        else if(modal=="RACE RESULTS"){ var res = sim.Results(); for(int i=0;i<res.Count;i++) { var rr=res[i]; Text(new Rect(520,260+i*40,850,38),$"{i+1}   {rr.name}     {(rr.dnf?"DNF":$"Finished · {rr.cardsPlayed} cards")}",21,i==0?Color.yellow:(Color?)null);} if(Button(new Rect(690,820,540,65),sim.state.career?"CONTINUE CHAMPIONSHIP":"BACK TO GARAGE",true)) Go(sim.state.career?"career":"modes"); }
        else if(modal=="CREDITS") Text(new Rect(510,285,900,480), "ROGUE RACING · ZENNEVIK\n\nGame, original Formula car, interface and art direction: ZenneVik.\nEngine: Unity.\nIllustrated interface assets and environment artwork developed for Rogue Racing.\n\nPanorama photography: Poly Haven contributors (CC0).\nGullfoss, Iceland: Rowan Mill (CC BY 4.0).\nFull sources, licences and changes: RogueRacing_Data/StreamingAssets/Credits/Panoramas.txt.", 25);
        else if(modal=="RULES") Text(new Rect(510,270,900,530), @"Play any affordable cards before GO. Everyone resolves from the same boundary.

Speed cards change speed; grip adds 2% per point, capped at 240 km/h.
At a corner, spend one grip for normal wear. Every extra 20 km/h requires one rescue grip. Not enough grip sends the car off track.
Perfect entry earns one battery. Charge restores one battery per 250m; active-time backup takes around two ordinary turns. Service/recovery and empty fuel do not charge.
Refresh costs one battery and is limited to once per turn. Right-click one card to keep it.
Request a pit before the final lap. Service takes two resolves, one with Pit Preparation.
The GO pedal resolves one turn. Cars wait while you plan your next cards.", 23);
        else if(modal=="TRUSTED ACCESS"){ Text(new Rect(510,285,900,95),"Enter the shared trusted creator code. Fantasy does not require this code.",23); trustCode = GUI.PasswordField(new Rect(570,440,780,60), trustCode, '•'); if(Button(new Rect(690,560,540,65),"UNLOCK CREATOR",true)) { var access=Json.Obj(Json.Parse(Resources.Load<TextAsset>("Data/creator-access").text)); if(RRFantasy.Sha(trustCode.Trim())==Json.Str(access,"hash","")) { data.settings.trusted=true; data.settings.trustedStamp=RRFantasy.Sha(SystemInfo.deviceUniqueIdentifier+":UnityCreator1"); Save(); trustCode=""; Go("hex"); } else notice="Incorrect access code."; } }
        else if(modal=="REPORT BUG"){ Text(new Rect(510,260,900,65),"Describe what happened. Nothing is sent until you click SEND.",21); feedback=GUI.TextArea(new Rect(510,340,900,280),feedback); data.settings.record=GUI.Toggle(new Rect(520,650,860,45),data.settings.record," Include gameplay details for this report"); if(Button(new Rect(690,760,540,65),"SEND REPORT",feedback.Trim().Length>0)) { gameObject.AddComponent<RRReports>().QueueBug(feedback,sim,data.settings.record); feedback=""; modal=""; notice="Report queued. Failed delivery will retry when online."; } }
        else if(modal=="SAVE FAILED") Text(new Rect(510,285,900,450), Store.Error, 23);
        else if(modal=="LEAGUE") LeagueModal();
        else if(modal=="FANTASY RULES") Text(new Rect(510,275,900,550), "Choose five drivers and two constructors within $100m. One BOOST doubles one driver's points, including negatives.\n\nRace: 25,18,15,12,10,8,6,4,2,1. Qualifying top ten: 10 down to 1. Positions gained/lost: ±1, capped at ±10. Fastest lap +5. DNF/DNS −10, DSQ −15.\n\nSprint top eight: 8 down to 1. DNF/DNS −5, DSQ −10. No sprint qualifying, movement or fastest-lap bonus. Constructors score both drivers without boost.\n\nYour saved team and boost carry forward. Lock/unlock until the published deadline. Future boost choices stay private; scored history reveals them.\n\nIndependent free game, no prizes. Real results are supplied by the existing ZenneVik league service.", 23);
    }
    public void StartHexTest() {
        // A missing profile gets a placeholder so the race simulation and world setup always have
        // a driver.
        if(profile==null) profile=CareerRules.NewProfile("Studio test driver");
        var track = RRHexEditor.CompileTrack(hex.draft);
        // The draft is persisted before the editor closes, so the design survives the test race.
        Store.Write("hex-track-draft-v1.json", hex.draft);
        // The seed comes from the current UTC tick count cast to uint, so each test race differs.
        // Track index -1 marks the race as using customTrack, and the state is kept in
        // data.testRace before saving.
        hex.Close(); sim = RaceSimulation.New(1,3,3,profile,false,false,(uint)DateTime.UtcNow.Ticks); sim.track = track; sim.state.track = -1; sim.state.customTrack = track; data.testRace = sim.state; series = presentation = 3; raceRecorded=realRunning=paused=busy=false; autoFinish=0; activeTutorial=""; screen="race"; modal=""; world.Setup(sim,profile); Save();
    }
    /// <summary>
    /// Total clip length divided by the playback rate; WatchHighlights picks the rate so this
    /// equals the clip length clamped to 30–60 seconds.
    /// </summary>
    public float HighlightDuration => highlightClips.Sum(c => c.end - c.start) / highlightRate;
    public void WatchHighlights() {
        highlightClips = RRHighlightDirector.Build(sim.state);
        // With no clips, the call does nothing and the current screen stays as it is.
        if(highlightClips.Count == 0) return;
        highlightIndex = 0; highlightElapsed = 0; highlightFrame = 0; highlightPaused = false;
        float realSeconds = highlightClips.Sum(c => c.end - c.start);
        // Example: 120 s of clips gives a rate of 120/60 = 2, played in 60 s; 20 s gives 20/30 ≈
        // 0.67, slowed to last 30 s; 45 s plays at rate 1.
        highlightRate = realSeconds / Mathf.Clamp(realSeconds,30,60);
        highlightSource = highlightClips[0].start;
        var source = sim.state;
        // Racers are copied so posing the replay never touches the finished race state, which the
        // results screen still reads. Racer order must match the cars in each recorded frame,
        // because ApplyHighlightFrame pairs them by index.
        var replayState = new RaceSave {track=source.track,customTrack=source.customTrack,series=source.series,view=3,career=source.career,racers=source.racers.Select(r=>r.Copy()).ToList()};
        highlightSim = new RaceSimulation(replayState);
        // The cars are posed at the first clip start before the world is built, so the first drawn
        // frame already shows them in place.
        ApplyHighlightFrame();
        // highlightCameraClip = -1 forces a camera cut on the first draw, so the broadcast camera
        // starts on clip 0.
        world.Setup(highlightSim, profile); world.PrepareReplay(); highlightCars = world.cars.ToArray(); highlightCameraClip = -1; screen="highlights"; modal=""; selectedCard=-1; DrawHighlightWorld(0);
    }
    /// <summary>
    /// The screen check makes repeated calls harmless, for example Esc and the RESULTS button in
    /// the same frame. It rebuilds the world on the live simulation and reopens the results modal.
    /// </summary>
    public void ReturnFromHighlights() { if(screen!="highlights") return; screen="race"; world.Setup(sim,profile); world.view=presentation; modal="RACE RESULTS"; highlightSim=null; }
    public void TickHighlights(float dt) {
        if(Input.GetKeyDown(KeyCode.Escape)) { ReturnFromHighlights(); return; }
        if(Input.GetKeyDown(KeyCode.Space)) highlightPaused = !highlightPaused;
        if(highlightPaused) return;
        // Frame time is capped at 0.1 s, so a hitch cannot skip far ahead. Source time advances by
        // the capped time times the rate, while the on-screen counter advances by the capped time
        // alone.
        float remaining = Mathf.Min(dt,.1f) * highlightRate;
        highlightElapsed += Mathf.Min(dt,.1f);
        while(remaining > 0) {
            // Each pass consumes source time up to the current clip end. Leftover time spills into
            // the next clip, so one long frame can cross a clip boundary.
            var clip = highlightClips[highlightIndex]; float step = Mathf.Min(remaining,clip.end-highlightSource); highlightSource += step; remaining -= step;
            // The small tolerance keeps float rounding from leaving the source clock just short of
            // the end, which would otherwise stall the loop.
            if(highlightSource >= clip.end-.0001f) {
                // After the last clip the replay exits. Otherwise the clock jumps to the next clip
                // start, and the frame cursor resets to 0 so ApplyHighlightFrame can scan forward
                // from the start of the recording.
                highlightIndex++; if(highlightIndex>=highlightClips.Count){ReturnFromHighlights();return;} highlightSource=highlightClips[highlightIndex].start; highlightFrame=0;
            }
        }
        ApplyHighlightFrame(); DrawHighlightWorld(dt);
    }
    private void ApplyHighlightFrame() {
        // The recording must hold at least one frame, since frames[highlightFrame] is read
        // unconditionally.
        var frames=sim.state.replayFrames;
        while(highlightFrame+1<frames.Count && frames[highlightFrame+1].time<highlightSource) highlightFrame++;
        // The cursor only moves forward, to the last frame recorded before the source time. Near
        // the end, the next, outer and previous indices are clamped, so they may repeat the same
        // frame.
        int next=Mathf.Min(frames.Count-1,highlightFrame+1);
        var before=frames[highlightFrame]; var after=frames[next];
        var outerBefore=frames[Mathf.Max(0,highlightFrame-1)];
        var outerAfter=frames[Mathf.Min(frames.Count-1,next+1)];
        // Fraction of the way from the before frame to the after frame; it drives the linear speed
        // blend and the point where flags switch.
        float amount=Mathf.InverseLerp(before.time,after.time,highlightSource);
        for(int i=0;i<highlightSim.state.racers.Count;i++) {
            var racer=highlightSim.state.racers[i];
            var car=before.cars[i]; var target=after.cars[i];
            // Position and lane are sampled from four frames, the bracketing pair plus one
            // neighbour on each side with their times, rather than blended linearly.
            racer.pos=RRReplayMotion.Sample(outerBefore.cars[i].pos,car.pos,target.pos,outerAfter.cars[i].pos,outerBefore.time,before.time,after.time,outerAfter.time,highlightSource);
            racer.lane=RRReplayMotion.Sample(ReplayLane(outerBefore.cars[i],racer),ReplayLane(car,racer),ReplayLane(target,racer),ReplayLane(outerAfter.cars[i],racer),outerBefore.time,before.time,after.time,outerAfter.time,highlightSource);
            // Off-track, pit and DNF flags cannot blend, so they keep the earlier frame's value
            // until 95% of the gap has passed.
            racer.speed=Mathf.Lerp(car.speed,target.speed,amount); racer.off=amount<.95f?car.off:target.off; racer.pit=amount<.95f?car.pit:target.pit; racer.dnf=amount<.95f?car.dnf:target.dnf;
            // Finished is zeroed on every pose, so replay racers are never treated as having
            // finished.
            racer.finished=0;
        }
        highlightSim.state.turn=before.turn; highlightSim.state.clock=highlightSource;
    }
    /// <summary>
    /// A car that is off track or out is drawn 3.15 to the side given by the sign of the racer's
    /// offSide, negative meaning left. Other cars use the track's lane value at their position.
    /// </summary>
    private float ReplayLane(ReplayCar car,Racer racer) => car.off || car.dnf ? (racer.offSide<0?-1:1)*3.15f : sim.track.Lane(car.pos,car.lane);
    private void DrawHighlightWorld(float dt) {
        // A cut is detected when the clip index differs from the one the camera was last set up
        // for.
        bool cut = highlightCameraClip!=highlightIndex;
        world.TickReplay(dt,cut);
        if(cut) { broadcastCamera.Begin(sim.state,highlightSim.state,sim.track,highlightClips[highlightIndex],highlightIndex); highlightCameraClip=highlightIndex; }
        broadcastCamera.Draw(world.cameraMain,highlightCars,dt);
    }
    private bool MomentInHighlightShot(RaceMoment moment) {
        // With no second driver in the moment, that condition counts as met from the start.
        bool driver=false, other=string.IsNullOrEmpty(moment.other);
        // Subject indices address sim.state.racers and highlightCars in parallel; inactive cars do
        // not count as being in the shot.
        foreach(int index in broadcastCamera.Subjects) {
            if(!highlightCars[index].gameObject.activeSelf) continue;
            string id=sim.state.racers[index].id;
            if(id==moment.driver) driver=true;
            if(id==moment.other) other=true;
        }
        return driver && other;
    }
    private void HighlightsUI() {
        Panel(new Rect(25,25,1870,85),.91f);
        Text(new Rect(50,42,770,50),"RACE HIGHLIGHTS · "+sim.track.name,26);
        Text(new Rect(850,42,400,50),Mathf.FloorToInt(highlightElapsed)+" / "+Mathf.CeilToInt(HighlightDuration)+" s",23,null,true);
        if(Button(new Rect(1260,37,160,58),highlightPaused?"PLAY":"PAUSE",true)) highlightPaused=!highlightPaused;
        if(Button(new Rect(1440,37,200,58),highlightSubtitles?"SUBTITLES ON":"SUBTITLES OFF",true)) highlightSubtitles=!highlightSubtitles;
        if(Button(new Rect(1660,37,210,58),"RESULTS · Esc",true)) { ReturnFromHighlights(); return; }
        if(highlightSubtitles) {
            var clip=highlightClips[highlightIndex];
            // Candidate moments lie in the current clip, have already happened, are under 4 s old
            // and show their drivers in shot. The most important wins, with the latest breaking
            // ties; if none qualify, the clip's own caption is used.
            var moment=sim.state.moments.Where(m=>m.time>=clip.start&&m.time<=highlightSource && highlightSource-m.time<4 && MomentInHighlightShot(m)).OrderByDescending(m=>m.importance).ThenByDescending(m=>m.time).FirstOrDefault();
            string caption=moment==null?clip.caption:RRHighlightDirector.Caption(sim.state,moment);
            Panel(new Rect(300,905,1320,105),.94f); Text(new Rect(335,925,1250,65),caption,29,Color.white,true);
        }
    }
    public int ReplayClipForVerification => highlightIndex;
    public int ReplayStyleForVerification => broadcastCamera.Style;
    public string ReplayShotForVerification => broadcastCamera.ShotName;
    public void VerifyReplayFraming() {
        foreach(int index in broadcastCamera.Subjects) {
            if(!world.cars[index].gameObject.activeSelf) continue;
            Vector3 view=world.cameraMain.WorldToViewportPoint(world.cars[index].position);
            // Fails if an active subject is behind the camera (z ≤ 0) or outside the 8–92%
            // horizontal or 17–83% vertical part of the viewport.
            if(view.z<=0||view.x<.08f||view.x>.92f||view.y<.17f||view.y>.83f) throw new Exception("Highlight subject outside safe framing: "+highlightIndex+" / "+index+" / "+view);
        }
    }
    /// <summary>
    /// The UI offset is divided by the scale to convert it into 1920-wide canvas units, so the edge
    /// follows the real screen edge; the divisor is floored at 0.0001 to avoid division by zero.
    /// </summary>
    public float LeftEdge => -uiOffset.x/Mathf.Max(.0001f,sx)+32;
    /// <summary>
    /// The 112 inset equals an 80-wide icon plus the same 32 margin that LeftEdge uses.
    /// </summary>
    public float RightEdge => 1920+uiOffset.x/Mathf.Max(.0001f,sx)-112;
    Texture2D GlassTexture(float light) {
        int w=256,h=80; var t=new Texture2D(w,h,TextureFormat.RGBA32,false); t.wrapMode=TextureWrapMode.Clamp;
        for(int y=0;y<h;y++) for(int x=0;x<w;x++) {
            // The inset grows with distance from the middle row, up to about 17 px at the top and
            // bottom, which gives the plate angled ends. dist is the distance to the nearest edge
            // of that shape, and pixels with negative dist stay transparent.
            float inset=Mathf.Abs(y-h*.5f)*.43f,dist=Mathf.Min(Mathf.Min(x-inset,w-1-x-inset),Mathf.Min(y,h-1-y));
            Color c=Color.clear;
            if(dist>=0) {
                float grain=.025f*Mathf.Sin(y*.13f)+.012f*Mathf.Sin(x*.8f+y*1.3f); c=new Color(.025f+grain,.055f+grain,.068f+grain,.96f);
                // A 2 px light rim, then a 2 px dark band inside it; deeper pixels keep the
                // grained dark fill.
                if(dist<2) c=new Color(.65f,.73f,.76f); else if(dist<4) c=new Color(.09f,.15f,.19f);
                if(x-inset<8||w-1-x-inset<8) c=Color.Lerp(new Color(.20f,.24f,.27f),new Color(.84f,.87f,.88f),(float)y/h);
                // The top and bottom accent lines scale with light, so the pressed state (0.7)
                // dims them and hover (1.6) brightens them.
                if((y<3||y>h-4)&&x>20&&x<w-20) c=new Color(.12f,.72f*light,.88f*light);
                // Only light above 1 tints toward teal, at up to 28%; hover at 1.6 gets 0.6 × 0.28
                // ≈ 17% while keeping the pixel's alpha.
                c=Color.Lerp(c,new Color(.03f,.40f,.48f,c.a),Mathf.Clamp01(light-1)*.28f);
            }
            t.SetPixel(x,y,c);
        }
        t.Apply(); return t;
    }
    void ApplyGlassStyle() {
        glassNormal=GlassTexture(1);glassHover=GlassTexture(1.6f);glassDown=GlassTexture(.7f);
        buttonStyle.normal.background=glassNormal; buttonStyle.hover.background=glassHover; buttonStyle.active.background=glassDown;
        // The 26 px side borders keep the angled ends and end caps from stretching when buttons
        // are wider than the 256 px texture.
        buttonStyle.border=new RectOffset(26,26,9,9); buttonStyle.padding=new RectOffset(24,24,6,6); buttonStyle.fontStyle=FontStyle.Bold;
    }
    public void MenuIcon(Rect r,int index) {
        var t=Tex("menu-icons-019"); if(t==null) return;
        // Icons sit in a four-column sheet indexed row by row. Index 6 gives column 2, row 1. V is
        // flipped because texture coordinates start at the bottom.
        int col=index%4,row=index/4; GUI.DrawTextureWithTexCoords(r,t,new Rect(col*318f/1280,1f-(154+row*334+320)/1280f,.24609375f,.25f),true);
    }
    public bool IconButton(Rect r,int icon,string tooltip,bool enabled=true) {
        bool old=GUI.enabled; GUI.enabled=old && enabled;
        var color=GUI.color;
        // The icon is tinted cyan under the mouse and grey when disabled. The invisible button
        // drawn afterward takes the click.
        GUI.color=enabled?(r.Contains(Event.current.mousePosition)?new Color(.7f,1,1):Color.white):new Color(.45f,.45f,.45f);
        MenuIcon(r,icon); GUI.color=color;
        // GUI.enabled is restored so the disabled state does not leak into later controls.
        bool pressed=GUI.Button(r,new GUIContent("",tooltip),GUIStyle.none); GUI.enabled=old;
        if(pressed && audio!=null) audio.Click();
        return pressed;
    }
    public bool BackButton(string tooltip="Back")=>IconButton(new Rect(LeftEdge,966,80,80),0,tooltip);
    void SettingsShortcut(string from) { if(IconButton(new Rect(RightEdge,966,80,80),1,"Settings")) { returnScreen=from; Go("settings"); } }
    void BugShortcut() { if(IconButton(new Rect(LeftEdge,974,74,74),6,"Report a bug")) modal="REPORT BUG"; }
    bool FeatureButton(Rect r,string label,int icon) { bool b=Button(r,label,true); MenuIcon(new Rect(r.x+18,r.y+12,r.height-24,r.height-24),icon); return b; }
    /// <summary>
    /// Three card backs are stepped right and up to suggest a stack over a plain button.
    /// </summary>
    public bool DeckIconButton(Rect r) { bool b=Button(r,"",true); for(int i=0;i<3;i++) Image(new Rect(r.x+r.width*.26f+i*9,r.y+10-i*2,r.height*.51f,r.height-16),"rr-card-back",ScaleMode.ScaleToFit); return b; }
    void TitleUI() {
        Background("01-tire-worn-asphalt");
        Image(new Rect(590,165,740,360),"rr-logo",ScaleMode.ScaleToFit);
        if(FeatureButton(new Rect(590,615,740,100),"ENTER GARAGE",7)) Go("profiles");
        if(FeatureButton(new Rect(590,750,740,85),"TRACK DESIGN STUDIO",8)) Go("hex");
        if(IconButton(new Rect(LeftEdge,966,80,80),3,"Quit")) { Save(); Application.Quit(); }
        if(IconButton(new Rect(RightEdge-95,966,80,80),2,"Information")) Go("info");
        SettingsShortcut("title");
        Text(new Rect(700,1000,520,35),Version,16,null,true);
    }
    void InfoUI() {
        Background("menu-toolwall-019");
        Image(new Rect(0,0,1920,1080),"menu-noticeboard-019",ScaleMode.StretchToFill);
        Color ink=new Color(.07f,.09f,.09f);
        Text(new Rect(650,110,620,70),"ROGUE RACING",42,ink,true);
        Text(new Rect(680,175,560,40),"I N F O R M A T I O N",20,ink,true);
        void Card(Rect r,string title,string body,Action click) {
            // The panel is inset 45 px from the given rectangle's top-left corner; a null click
            // action leaves out the OPEN button.
            Rect panel=new Rect(r.x+45,r.y+45,r.width-45,r.height-45);
            Panel(panel,.94f);
            Rect icon=new Rect(panel.x+35,panel.y+42,44,44);
            Image(new Rect(icon.x-4,icon.y-2,52,48),"rr-label-plate",ScaleMode.ScaleToFit);
            Text(icon,"i",20,new Color(.06f,.06f,.07f),true);
            Text(new Rect(panel.x+100,panel.y+30,panel.width-130,48),title,22,ink);
            Text(new Rect(panel.x+35,panel.y+105,panel.width-75,70),body,17,new Color(.17f,.18f,.18f));
            if(click!=null && Button(new Rect(panel.x+35,panel.y+panel.height-72,panel.width-70,52),"OPEN",true)) click();
        }
        Card(new Rect(225,265,430,250),"ABOUT THE GAME","A turn-based racing\ncard game.",null);
        Card(new Rect(720,270,420,250),"HOW TO PLAY","Plan your cards.\nPress GO. Race.",()=>Go("rules"));
        Card(new Rect(1190,270,390,250),"ZENNEVIK WEBSITE","News and updates  ↗",()=>Application.OpenURL("https://www.zennevik.com"));
        Card(new Rect(480,585,510,270),"JOIN THE DISCORD","Meet the community  ↗",()=>Application.OpenURL("https://discord.gg/example"));
        Card(new Rect(1075,585,510,270),"CREDITS","The people behind the game  →",()=>Go("credits"));
        if(BackButton("Back")) Go("title");
        SettingsShortcut("info");
    }
    // Verifier check: deck changes and pack pricing cannot exceed rules.
    public void VerifyMenuLimits() {
        // The current deck and career flag are saved first, because the checks overwrite them and
        // the originals are put back afterward.
        var previous=editDeck; bool previousCareer=editingCareer; editingCareer=false; editDeck=Enumerable.Repeat("Accelerate 20",Catalog.QuickCopies("Accelerate 20")).ToList();
        // A deck already holding the maximum copies of a card must refuse one more.
        if(AddDeckCard("Accelerate 20")) throw new Exception("Deck exceeded available copies");
        // A full 40-card deck must refuse any addition.
        editDeck=Enumerable.Repeat("Brake 20",40).ToList(); if(AddDeckCard("Grip")) throw new Exception("Deck exceeded forty cards");
        editDeck=previous; editingCareer=previousCareer;
        int cash=Owner.cash,previousCards=Owner.owned.Count; Owner.cash=100;
        // With 100 cash, one mixed pack must give five cards, leave 40 cash and add exactly five
        // owned cards.
        bool packed=CareerRules.Pack(profile,Owner,new RandomStream(417),true,"Mixed").Count==5 && Owner.cash==40 && Owner.owned.Count==previousCards+5;
        // The added cards and the cash are restored and saved before the result is checked, so a
        // failing check still leaves the inventory unchanged.
        Owner.owned.RemoveRange(previousCards,Owner.owned.Count-previousCards); Owner.cash=cash; Save();
        if(!packed) throw new Exception("Pack purchase inventory/cash mismatch");
        if(Owner.points==0 && (CanDevelop("straight")||CanDevelop("recharge"))) throw new Exception("Development enabled without points");
    }
    /// <summary>
    /// The career driver whose id matches the profile; null if the profile, the run or a matching
    /// driver is missing.
    /// </summary>
    CareerDriver Owner=>profile?.run?.drivers?.FirstOrDefault(d=>d!=null&&d.id==profile.id);
    void CareerUI() => TravelCareerUI();
}
}
