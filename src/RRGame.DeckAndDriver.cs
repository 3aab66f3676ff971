/*
 * Draws several screens of the racing game from shared RRGame state: the in-race corner and
 * standings HUD, the deck-building workbench, display settings, the driver and livery editor, and
 * the card-choice modal. The deck screen edits the shared editDeck list through paging counters
 * held in scroll and scroll2. It also sets drag fields that DeckDragUI reads after the rack and
 * deck are drawn. The driver editor keeps its working livery and suit colours in fields that
 * InitDriverEdit fills when driverLivery is null. The Risk Assessment choice runs a throwaway
 * RaceSimulation built from a JSON copy of the live race state, so trial plays never touch the
 * real racer.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace ZenneVik.RogueRacing {
public partial class RRGame : MonoBehaviour {
    /// <summary>
    /// Treats racers[0] as the player. Draws either the compact halo overlay (presentation 1) or
    /// the full top bar, and both use the same corner, ranking and lap values worked out first.
    /// </summary>
    void CornerHUD() {
        // Next is queried from just past the player's position and writes the distance to that
        // corner into dist, which the final-straight case later overwrites.
        var me=sim.state.racers[0]; float dist; var c=sim.track.Next(me.pos+.001f,out dist);
        int step=CornerSpeedSteps(sim.Effective(me),c); int dir=CornerDirection(sim.track,c);
        // Negative steps show red, positive steps blue and zero green, matching the arrow and
        // glyph colours below.
        var stepColor=step<0?new Color32(255,105,105,255):step>0?new Color32(118,207,255,255):new Color32(196,247,121,255);
        var dirSign=dir<0?"LEFT":dir>0?"RIGHT":"STRAIGHT";
        var ranked=sim.state.racers.OrderByDescending(r=>r.pos).ToList();
        // Picks a three-row standings window that starts one place above the player. With 8
        // racers: index 4 gives rows 3..5, the leader gives 0..2, and last place (7) is clamped to
        // 5..7. Fields of three or fewer always start at 0.
        int first=Mathf.Clamp(ranked.IndexOf(me)-1,0,Mathf.Max(0,ranked.Count-3));
        // Lap is floor(pos/lap)+1, with negative positions treated as 0 and the result capped at
        // the lap count. For example, lap 1000 and pos 2500 give lap 3.
        int lapNow=Mathf.Min(sim.track.laps,Mathf.FloorToInt(Mathf.Max(0f,me.pos)/sim.track.lap)+1);
        bool final=sim.track.OnFinalStraight(me.pos);
        // On the final straight the readout becomes the distance to the finish line, never below
        // zero.
        if(final) dist=Mathf.Max(0f,sim.track.finish-me.pos);
        var callout=final?"CHEQUERED FLAG":$"{c.name.ToUpper()} · {dirSign}";
        // In the halo presentation nothing is drawn while the look angle exceeds 55 in either
        // direction.
        if(presentation==1&&Mathf.Abs(world.look)>55f) return;
        if(presentation==1){HaloText(0,.33f,330,callout,17,Color.white);HaloText(0,.79f,230,$"{Mathf.CeilToInt(dist)} m",32,Color.white);
            // Straight corners (dir 0) share the right-hand arrow position.
            var across=dir<0?-.26f:.26f;
            // Arrows shrink once the step magnitude passes 6, presumably to fit more of them in
            // the same space.
            if(!final) CornerArrows(HaloScreen(across,.61f),dir,step,Mathf.Abs(step)>6?18:26,Mathf.Abs(step)>6?18:30,stepColor);
            for(int n=first;n<Mathf.Min(ranked.Count,first+3);n++){var r=ranked[n];
                // The custom format prints gaps as +N, −N with a typographic minus, or plain 0.
                // The player's own row shows no gap.
                HaloText(-.66f,.32f+(n-first)*.23f,290,$"{n+1}  {r.name} "+(r==me?"":$"{r.pos-me.pos:+0;−0;0} m"),17,r==me?Color.cyan:Color.white);}
            HaloText(.65f,.36f,245,$"LAP {lapNow} / {sim.track.laps}",21,Color.white);
            // Halo mode shows whole seconds or the turn number. The return keeps the full top bar
            // from also drawing.
            HaloText(.60f,.73f,180,sim.state.realTime?$"{sim.state.clock:0}s":"TURN "+sim.state.turn,17,Color.white);return;}
        if(me.miracle){Panel(new Rect(780,140,360,45),.94f);Text(new Rect(790,145,340,35),"MIRACLE ARMED",21,new Color(.55f,1,.82f),true);}
        Panel(new Rect(10,8,1900,120),.91f);Rect(new Rect(10,126,1900,2),Color.cyan);
        Text(new Rect(35,22,300,70),sim.track.name,24);
        string names="";for(int n=first;n<Mathf.Min(ranked.Count,first+3);n++){var r=ranked[n];names+=$"{n+1}  {r.name} "+(r==me?"":$"{r.pos-me.pos:+0;−0;0} m")+"\n";}
        Text(new Rect(350,18,350,100),names,17,Color.cyan);
        Text(new Rect(720,12,480,35),callout,20,default,true);
        Text(new Rect(830,53,260,55),$"{Mathf.CeilToInt(dist)} m",34,Color.white,true);
        float arrowX=dir<0?770:1150;
        if(!final) CornerArrows(new Vector2(arrowX,80),dir,step,Mathf.Abs(step)>6?22:30,Mathf.Abs(step)>6?22:34,stepColor);
        // The full bar shows the clock to one decimal place, unlike the halo view.
        Text(new Rect(1515,23,290,75),$"LAP {lapNow} / {sim.track.laps}\n"+(sim.state.realTime?$"{sim.state.clock:0.0}s":"TURN "+sim.state.turn),20);
        if(!final) CornerGlyph(new Vector2(1830,73),dir,55,stepColor);
    }
    /// <summary>
    /// The copy limit comes from owned copies in career mode and from the catalog's quick-play
    /// allowance otherwise. The card is refused once the deck holds 40 cards or this name has
    /// reached its limit, and the bool reports whether it was added.
    /// </summary>
    bool AddDeckCard(string name) {
        int limit=editingCareer?Owner.owned.Count(c=>c==name):Catalog.QuickCopies(name);
        if(editDeck.Count>=40||editDeck.Count(c=>c==name)>=limit)return false;editDeck.Add(name);return true;
    }
    void DeckCardEvent(Rect rect,string name,string origin){
        // Only a left-button press inside the card counts. It marks the card as inspected and
        // records a possible drag with its origin ("rack" or "deck") and the start position. Use()
        // consumes the event so later controls in this frame do not react to the same click.
        if(Event.current.type==EventType.MouseDown && Event.current.button==0 && rect.Contains(Event.current.mousePosition)){
            inspectedDeckCard=name;dragDeckCard=name;dragDeckOrigin=origin;dragDeckStart=virtualMouse;deckDragging=false;Event.current.Use();}
    }
    void LegacyDeckUI(){DeckWorkbench();
        // A missing deck starts from the catalog starter deck.
        if(editDeck==null) editDeck=Catalog.PlayerStarter;
        Text(new Rect(300,55,1320,55),"BUILD YOUR DECK",36,null,true);
        string[] categories={"All","Acceleration","Braking","Grip","Resources","Tactics"};
        // Changing category sends both pagers back to their first page.
        for(int c=0;c<categories.Length;c++) if(Choice(new Rect(225+c*245,130,237,54),categories[c],deckCategory==categories[c])){deckCategory=categories[c];scroll=scroll2=Vector2.zero;}
        Text(new Rect(460,190,1000,35),"AVAILABLE CARDS",23,null,true);
        // Builds a list with one entry per available copy. Career mode uses owned copies. Quick
        // play repeats each discovered card by its quick-copy count, so counting a name gives its
        // copy limit.
        var ownedNames=editingCareer?Owner.owned:profile.discoveries.SelectMany(name=>Enumerable.Repeat(name,Catalog.QuickCopies(name))).ToList();
        var inventory=Catalog.Cards.Where(c=>(deckCategory=="All"||c.Category==deckCategory)&&ownedNames.Contains(c.name)).ToList();
        // scroll.y holds the rack page index and is clamped to the pages that exist. For example,
        // 13 cards give (13-1)/6 = 2, so pages 0..2, and an empty list stays on page 0.
        int rackPage=Mathf.Clamp((int)scroll.y,0,Mathf.Max(0,(inventory.Count-1)/6));scroll.y=rackPage;
        DeckPager(190,inventory.Count,ref scroll);
        GUI.BeginGroup(rackArea);
        // Six slots per page, 245 px apart. The loop stops early on a partly filled last page.
        for(int i=0;i<6;i++){int index=rackPage*6+i;if(index>=inventory.Count)break;var card=inventory[index];float x=i*245,y=0;
            DeckSlot(x);var rect=new Rect(x+62,y+8,120,195);CardFace(rect,card.name,inspectedDeckCard==card.name,true,false);
            DeckCardEvent(rect,card.name,"rack");
            int inDeck=editDeck.Count(c=>c==card.name),max=ownedNames.Count(c=>c==card.name);
            // The add button is enabled only while this name has fewer copies in the deck than are
            // available and the deck is under 40.
            if(Button(new Rect(x+24,y+210,197,42),$"+ ADD · {inDeck} in deck",inDeck<max&&editDeck.Count<40))AddDeckCard(card.name);}
        GUI.EndGroup();
        Text(new Rect(460,572,1000,35),"YOUR RACE DECK",23,null,true);
        // The mat lists each name once. Its slot's remove button shows and removes copies one at a
        // time.
        var selected=editDeck.Distinct().Where(name=>deckCategory=="All"||Catalog.Card(name).Category==deckCategory).ToList();
        int deckPage=Mathf.Clamp((int)scroll2.y,0,Mathf.Max(0,(selected.Count-1)/6));scroll2.y=deckPage;
        DeckPager(572,selected.Count,ref scroll2);
        GUI.BeginGroup(deckArea);
        for(int i=0;i<6;i++){int index=deckPage*6+i;if(index>=selected.Count)break;string name=selected[index];float x=i*245,y=0;
            DeckSlot(x);var rect=new Rect(x+62,y+8,120,195);CardFace(rect,name,inspectedDeckCard==name,true,false);
            DeckCardEvent(rect,name,"deck");
            // List.Remove takes out a single copy of the name.
            if(Button(new Rect(x+24,y+210,197,42),"− REMOVE · ×"+editDeck.Count(c=>c==name),true))editDeck.Remove(name);}
        GUI.EndGroup();
        Text(new Rect(235,905,1450,29),$"{editDeck.Count}/40 cards · minimum 5    Acceleration {editDeck.Count(c=>Catalog.Card(c).Category=="Acceleration")} · Braking {editDeck.Count(c=>Catalog.Card(c).Category=="Braking")} · Grip {editDeck.Count(c=>Catalog.Card(c).Category=="Grip")}",20);
        // An empty inspectedDeckCard shows the usage hint instead of a card description.
        Text(new Rect(235,942,1450,31),inspectedDeckCard==""?"Drag cards between the rack and mat, use + / −, or select a card for details.":inspectedDeckCard+" · "+Catalog.Card(inspectedDeckCard).description,18);
        if(IconButton(new Rect(225,982,74,74),0,"Back",true)){editingCareer=false;Go(deckBack);}
        if(Button(new Rect(490,992,350,54),"RESET TO BASE DECK",true))editDeck=Catalog.PlayerStarter;
        if(editingCareer&&Button(new Rect(865,992,300,54),"CARD SHOP",true))Go("shop");
        // Saving is enabled only for 5 to 40 cards. In career mode CareerRules.SetDeck must accept
        // the copies; if it refuses, a notice is shown and the method returns, leaving the player
        // on this screen.
        if(Button(new Rect(1290,992,405,54),"SAVE DECK →",editDeck.Count>=5&&editDeck.Count<=40))
        {if(editingCareer){if(!CareerRules.SetDeck(Owner,editDeck)){notice="You do not own those card copies.";return;}}
         else profile.quickDeck=new System.Collections.Generic.List<string>(editDeck);
         // After either save path the career flag is cleared, data is saved and the screen returns
         // to deckBack.
         editingCareer=false;Save();Go(deckBack);}
        // Called last so drag handling runs after every card's mouse-down has been checked this
        // frame.
        DeckDragUI();
    }
    /// <summary>
    /// Layers the deck screen's cabinet frame behind the rack and mat. The upper block holds the
    /// available-card rack, the lower block the race deck and its button strip.
    /// </summary>
    void DeckWorkbench(){
        Background("deck-workbench-background");CabinetInit();
        Rect(new Rect(0,0,1920,1080),new Color(.008f,.012f,.015f,.94f));
        ChestPanel(new Rect(175,30,1570,505),cabinetSteel);ChestPanel(new Rect(198,48,1524,465),cabinetPaint);
        ChestPanel(new Rect(216,115,1488,389),cabinetFelt);ChestPanel(new Rect(175,550,1570,515),cabinetSteel);
        ChestPanel(new Rect(198,567,1524,477),cabinetFelt);ChestPanel(new Rect(215,985,1490,65),cabinetPaint);
        // Screws sit at the outer corners of both cabinet blocks.
        foreach(var x in new[]{188f,1732f})foreach(var y in new[]{44f,520f,564f,1052f})CabinetScrew(x,y);
        foreach(var x in new[]{202f,1711f}){Rect(new Rect(x,90,4,370),new Color(.12f,.65f,.7f));Rect(new Rect(x,605,4,320),new Color(.12f,.65f,.7f));}
    }
    void DeckSlot(float x){ChestPanel(new Rect(x+16,0,213,260),cabinetPaint);GUI.DrawTexture(new Rect(x+23,5,199,200),cabinetFelt);}
    /// <summary>
    /// The page index lives in page.y and is changed by the ‹ and › buttons, which are disabled at
    /// the first and last page. The label shows pages counted from 1.
    /// </summary>
    void DeckPager(float y,int count,ref Vector2 page){
        int maxPage=Mathf.Max(0,(count-1)/6);
        if(Button(new Rect(231,y,55,35),"‹",page.y>0))page.y--;
        Text(new Rect(292,y,105,35),((int)page.y+1)+" / "+(maxPage+1),17,null,true);
        if(Button(new Rect(403,y,55,35),"›",page.y<maxPage))page.y++;
    }
    /// <summary>
    /// Builds the 32×32 tick texture once and returns the cached copy afterwards.
    /// </summary>
    Texture2D DisplayTick(){
        if(displayTick!=null)return displayTick;
        displayTick=new Texture2D(32,32,TextureFormat.RGBA32,false);displayTick.filterMode=FilterMode.Bilinear;
        // The flipped row index lets the tick endpoints be given in top-down coordinates.
        for(int y=0;y<32;y++)for(int x=0;x<32;x++){var p=new Vector2(x,31-y);
            // Each pixel takes its distance to the nearer of the tick's two line segments.
            float d=Mathf.Min(SegmentDistance(p,new Vector2(6,16),new Vector2(13,24)),SegmentDistance(p,new Vector2(13,24),new Vector2(26,7)));
            // Alpha is 2.2 minus that distance, clamped to 0..1. Pixels within 1.2 px are fully
            // opaque and fade out by 2.2 px, which anti-aliases the stroke.
            displayTick.SetPixel(x,y,new Color(.7f,1,.3f,Mathf.Clamp01(2.2f-d)));}
        displayTick.Apply();return displayTick;
    }
    void DisplayControls(Rect r){
        // The ToggleRows value is passed by ref through every row, so b.changed shows whether any
        // toggle moved this frame.
        var b=new ToggleRows{r=r,game=this};
        data.settings.fullscreen=ToggleRow(0,"Fullscreen","Fill the display, or play in a window.",data.settings.fullscreen,true,ref b);
        data.settings.shadows=ToggleRow(78,"Shadows","Cars and scenery cast shadows. Turning this off reduces graphics work.",data.settings.shadows,true,ref b);
        // The soft-shadow row is interactive only while shadows are on.
        data.settings.softShadows=ToggleRow(156,"Soft shadow edges","Soften shadow edges; available when shadows are on.",data.settings.softShadows,data.settings.shadows,ref b);
        data.settings.smoothEdges=ToggleRow(234,"Smoother edges","Reduce jagged edges on the cars, fences and track (4× anti-aliasing).",data.settings.smoothEdges,true,ref b);
        data.settings.sharpSurfaces=ToggleRow(312,"Sharper road textures","Keep surfaces sharper when viewed at an angle.",data.settings.sharpSurfaces,true,ref b);
        data.settings.distantDetail=ToggleRow(390,"Detailed distant scenery","Keep detailed scenery models visible farther away.",data.settings.distantDetail,true,ref b);
        data.settings.vsync=ToggleRow(468,"Match display refresh","Reduce screen tearing by matching the display refresh rate.",data.settings.vsync,true,ref b);
        // Any change marks the display as configured. It then sets fullscreen-window mode at the
        // native display size, or a 1600×900 window, and applies and saves the rest of the
        // settings.
        if(b.changed){
            data.settings.displayConfigured=true;
            if(data.settings.fullscreen)Screen.SetResolution(Display.main.systemWidth,Display.main.systemHeight,FullScreenMode.FullScreenWindow);
            else Screen.SetResolution(1600,900,FullScreenMode.Windowed);
            RRDisplay.Apply(data.settings);Save();
        }
    }
    /// <summary>
    /// Without a profile the editor starts from the first team livery with the suit matching it. A
    /// profile with a custom suit keeps its own suit colours, otherwise the current scheme's
    /// defaults are used. Part selection returns to BODY.
    /// </summary>
    void InitDriverEdit(Profile p=null){driverLivery=(p?.livery??Catalog.TeamLivery(0)).Copy();matchSuit=p==null||p.suitMatchesLivery;
        suitBody=p!=null&&p.customSuit?p.suitBody:RRDriverPortraits.Primary[creationScheme];suitTrim=p!=null&&p.customSuit?p.suitTrim:RRDriverPortraits.Trim[creationScheme];colorPart=0;}
    /// <summary>
    /// Edits red, green and blue from 0 to 1 and labels each on a 0..255 scale. The returned colour
    /// is always fully opaque.
    /// </summary>
    Color ColorSliders(Rect r,Color c){string[] names={"R","G","B"};float[] v={c.r,c.g,c.b};
        for(int i=0;i<3;i++){
            Text(new Rect(r.x,r.y+i*32,26,25),names[i],16);
            v[i]=GUI.HorizontalSlider(new Rect(r.x+38,r.y+10+i*32,r.width-105,22),v[i],0,1);
            Text(new Rect(r.x+r.width-58,r.y+i*32,55,25),Mathf.RoundToInt(v[i]*255).ToString(),15,null,true);
        }return new Color(v[0],v[1],v[2]);}
    // One workflow for driver and car: the first livery a player sees is their first livery.
    void CreateDriverUI(){
        // A null working livery starts a fresh edit, from the profile being edited or from
        // defaults for a new driver.
        if(driverLivery==null)InitDriverEdit(editingProfile==""?null:data.profiles.FirstOrDefault(p=>p.id==editingProfile));
        Background("menu-lounge-019");
        Panel(new Rect(45,25,1830,1020),.94f);
        Text(new Rect(80,50,1260,55),editingProfile==""?"CREATE DRIVER & TEAM":"EDIT DRIVER & LIVERY",34);
        // The portrait preview is rebuilt each frame from the current choices, so edits show at
        // once.
        var preview=new Profile{portrait=creationModel,outfitScheme=creationScheme,livery=driverLivery,suitMatchesLivery=matchSuit,customSuit=true,suitBody=suitBody,suitTrim=suitTrim};
        GUI.DrawTexture(new Rect(105,145,420,410),portraits.Get(preview),ScaleMode.ScaleToFit);
        // The car portrait component is added to this object the first time the editor is drawn.
        if(carPortrait==null)carPortrait=gameObject.AddComponent<RRCarPortrait>();
        GUI.DrawTexture(new Rect(640,160,1160,395),carPortrait.Get(driverLivery),ScaleMode.ScaleToFit);
        // Identity and portrait selection sit under the protected portrait column, away from the car.
        Text(new Rect(95,565,420,32),"DRIVER NAME",18);
        profileName=GUI.TextField(new Rect(95,610,470,50),profileName,30);
        Text(new Rect(95,685,470,30),"CHARACTER",18);
        for(int i=0;i<4;i++)if(Choice(new Rect(95+i*120,725,110,44),"DRIVER "+(i+1),creationModel==i))SelectDriverModel(i);
        Text(new Rect(95,799,470,30),"SUIT",18);
        if(Choice(new Rect(95,840,470,50),matchSuit?"MATCHING CAR LIVERY":"INDEPENDENT SUIT COLOURS",matchSuit))matchSuit=!matchSuit;
        // Scheme swatches appear only for independent suit colours. Picking one resets both suit
        // colours to that scheme.
        if(!matchSuit)for(int i=0;i<4;i++){var rr=new Rect(95+i*120,909,110,45);
            if(Choice(rr,"",creationScheme==i)){creationScheme=i;suitBody=RRDriverPortraits.Primary[i];suitTrim=RRDriverPortraits.Trim[i];}
            Rect(new Rect(rr.x+25,rr.y+12,28,20),RRDriverPortraits.Primary[i]);Rect(new Rect(rr.x+55,rr.y+12,28,20),RRDriverPortraits.Trim[i]);}
        // The primary livery axis. Pattern presets are swappable starting points.
        Text(new Rect(650,555,1100,32),"TEAM PRESETS",18);
        // Two rows of three presets. A preset is highlighted while the livery's pattern equals its
        // index.
        for(int i=0;i<6;i++){var l=Catalog.TeamLivery(i);if(Choice(new Rect(650+i%3*385,603+i/3*60,370,48),l.name,driverLivery.pattern==i))driverLivery=l;}
        string[] parts=matchSuit?new[]{"BODY","WINGS","ACCENT"}:new[]{"BODY","WINGS","ACCENT","SUIT","SUIT TRIM"};
        for(int i=0;i<parts.Length;i++)if(Choice(new Rect(650+i*(1150f/parts.Length),741,1140f/parts.Length,42),parts[i],colorPart==i))colorPart=i;
        // Switching to a matching suit cuts the list from five parts to three, so a selected SUIT
        // or SUIT TRIM falls back to ACCENT.
        colorPart=Mathf.Clamp(colorPart,0,parts.Length-1);
        Color editing=colorPart==0?driverLivery.body:colorPart==1?driverLivery.wings:colorPart==2?driverLivery.accent:colorPart==3?suitBody:suitTrim;
        Color edited=ColorSliders(new Rect(655,811,710,110),editing);
        // Changing a car colour sets pattern to -1 so no preset stays highlighted. Suit colour
        // changes leave the pattern alone.
        if(edited!=editing){if(colorPart<3)driverLivery.pattern=-1;if(colorPart==0)driverLivery.body=edited;else if(colorPart==1)driverLivery.wings=edited;else if(colorPart==2)driverLivery.accent=edited;else if(colorPart==3)suitBody=edited;else suitTrim=edited;}
        Text(new Rect(1420,800,365,28),"LIVERY NAME",17);
        driverLivery.name=GUI.TextField(new Rect(1420,838,365,46),driverLivery.name,24);
        // Creating or saving needs a name that is not blank after trimming.
        if(Button(new Rect(1420,950,365,60),editingProfile==""?"CREATE DRIVER":"SAVE CHANGES",profileName.Trim().Length>0))CommitDriver();
        if(BackButton("Back"))Go("profiles");
    }
    void CardChoiceUI(){
        // The pending choice on the player's racer names the card whose modal is open.
        var r=sim.state.racers[0];MachinedPanel(new Rect(260,160,1400,730));Text(new Rect(300,185,1300,55),r.pendingChoice.ToUpperInvariant(),30);
        if(r.pendingChoice=="Risk Assessment") {
            if(riskPreview==null){
                // A JSON round trip gives the preview its own copy of the race state. Clearing
                // pendingChoice in the copy keeps the preview from reopening this choice.
                var save=JsonUtility.FromJson<RaceSave>(JsonUtility.ToJson(sim.state));
                save.racers[0].pendingChoice="";riskPreview=new RaceSimulation(save);
                riskOutcome="Try a sequence, then preview one GO. Your real hand and resources stay unchanged.";}
            var pv=riskPreview.state.racers[0];
            Text(new Rect(300,250,1300,60),riskOutcome,22);
            Text(new Rect(300,315,1300,40),$"Speed {riskPreview.Effective(pv):F0} · Grip {pv.grip} · Battery {pv.energy} · Fuel {pv.fuel:F0}",22);
            for(int i=0;i<pv.hand.Count;i++){
                string name=pv.hand[i];
                // Trial plays are allowed only before a GO is previewed, which the outcome text
                // starting with "Try" signals. Risk Assessment, the listed choice cards and any
                // card Blocked rejects are excluded.
                if(Button(new Rect(310+i%5*260,390+i/5*60,250,52),name,
                    riskOutcome.StartsWith("Try")&&name!="Risk Assessment"&&
                    !new[]{"Engineer Call","Commitment","Switch Plan","Service Kit"}.Contains(Catalog.BaseCardName(name))&&
                    riskPreview.Blocked(pv,name)==""))
                    riskPreview.Play(pv,i,false);
            }
            if(Button(new Rect(320,765,360,65),"PREVIEW GO",riskOutcome.StartsWith("Try"))){
                riskPreview.Step(.5f,true);
                // Movement is the preview racer's position minus the real one. It is followed by
                // DNF, off track, pit or the last corner, checked in that order.
                riskOutcome="Projected movement "+(pv.pos-r.pos).ToString("F0")+" m · "+(pv.dnf?"DNF":pv.off?"OFF TRACK":pv.pit>0?"PIT":pv.lastCorner)+". Projection uses current rivals' plans.";
            }
            // Clearing the preview lets the next frame rebuild it from the live state.
            if(Button(new Rect(700,765,360,65),"RESET PREVIEW",true)){riskPreview=null;riskOutcome="";}
            if(Button(new Rect(1080,765,510,65),"RETURN TO PLANNING",true)){r.pendingChoice="";riskPreview=null;modal="";SaveRace();}
            return;
        }
        Text(new Rect(300,250,1300,70),r.pendingChoice=="Service Kit"?"Choose one exhausted card to restore at your next planned pit. Strict once-per-race cards are excluded.":r.pendingChoice=="Engineer Call"?"Choose one of the top three cards. The others keep their draw order.":r.pendingChoice=="Commitment"?"Choose a card to keep for next turn at one less battery. It cannot be played this turn.":"Choose one card to discard and replace from the draw pile.",23);
        // Cards sit in rows of seven, 280 px tall, with at least 380 px of content. For example,
        // nine cards make two rows, which is 560 px.
        var cards=sim.ChoiceCards(r);cardChoiceScroll=GUI.BeginScrollView(new Rect(300,340,1300,390),cardChoiceScroll,new Rect(0,0,1260,Mathf.Max(380,Mathf.Ceil(cards.Count/7f)*280f)));
        for(int i=0;i<cards.Count;i++){var rect=new Rect(i%7*180+12,i/7*280,155,250);
            // An invisible button over each card makes the choice. The loop stops once one is
            // chosen.
            CardFace(rect,cards[i],false,true,false);if(GUI.Button(rect,GUIContent.none,GUIStyle.none)){sim.ChooseCard(r,i);modal="";SaveRace();break;}}
        GUI.EndScrollView();
        // When no cards qualify, the player can only clear the choice and continue.
        if(cards.Count==0&&Button(new Rect(600,780,700,60),"CONTINUE — NO ELIGIBLE CARDS",true))
        {r.pendingChoice="";modal="";SaveRace();}
    }
    /// <summary>
    /// Caches each Resources lookup by id, including a null result, so a missing photo is looked up
    /// only once.
    /// </summary>
    Texture2D Photo(string id){
        if(!photos.ContainsKey(id))photos[id]=Resources.Load<Texture2D>("Fantasy/"+id);
        return photos[id];
    }
}}
