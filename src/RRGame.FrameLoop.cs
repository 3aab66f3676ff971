using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace ZenneVik.RogueRacing{
public partial class RRGame:MonoBehaviour{
const float TableCardW=110,TableCardH=178;
/// <summary>
/// Styles are built once. Every frame the 1920×1080 canvas is fitted by the smaller axis and
/// centred, the current screen is drawn (inactive while a modal is open), then the modal and the
/// notice line.
/// </summary>
void OnGUI(){if(textStyle==null){textStyle=new GUIStyle(GUI.skin.label){fontSize=20,wordWrap=true};textStyle.normal.textColor=new Color(.88f,.93f,.94f);titleStyle=new GUIStyle(textStyle){fontSize=40,fontStyle=FontStyle.Bold};smallStyle=new GUIStyle(textStyle){fontSize=15};cardStyle=new GUIStyle(textStyle){fontSize=13,alignment=TextAnchor.MiddleCenter};white=Texture2D.whiteTexture;var dark=new Texture2D(1,1);dark.SetPixel(0,0,new Color(.02f,.035f,.045f));dark.Apply();panelStyle=new GUIStyle{normal={background=dark}};buttonStyle=new GUIStyle(GUI.skin.button){fontSize=21,wordWrap=true,alignment=TextAnchor.MiddleCenter};buttonStyle.normal.textColor=new Color(.86f,.93f,.95f);buttonStyle.hover.textColor=Color.white;ApplyGlassStyle();}
sx=sy=Mathf.Max(.0001f,Mathf.Min(Screen.width/1920f,Screen.height/1080f));uiOffset=new Vector2((Screen.width-1920*sx)/2,(Screen.height-1080*sy)/2);GUI.matrix=Matrix4x4.TRS(uiOffset,Quaternion.identity,new Vector3(sx,sy,1));virtualMouse=VirtualPointer;
bool free=modal=="";GUI.enabled=free;DrawScreen();GUI.enabled=true;if(!free)ModalUI();
if(notice!="")Text(new Rect(360,1040,1200,34),notice,19,new Color(1,.85f,.35f),true);}
/// <summary>
/// "home" is the title screen and "travel" the career screen that CareerAdvanceTransition spins
/// the globe on; "rules" and "credits" arrive as modals over "info" (see Go).
/// </summary>
void DrawScreen(){switch(screen){case "title":case "home":TitleUI();break;case "info":InfoUI();break;case "profiles":ProfilesUI();break;case "create-driver":CreateDriverUI();break;case "tutorial-offer":TutorialOfferUI();break;case "modes":ModesUI();break;case "race-kind":RaceKindUI();break;case "livery":LiveryUI();break;case "tracks":CircuitSelectionUI();break;case "deck":TableDeckUI();break;case "career":case "travel":CareerUI();break;case "shop":ShopUI();break;case "story":StoryUI();break;case "settings":SettingsUI();break;case "hex":hex.DrawUI();break;case "decorate":DecorateUI();break;case "race":if(sim!=null)RaceUI();break;case "highlights":HighlightsUI();break;case "fantasy":FantasyUI();break;}}
/// <summary>
/// The cards, GO, PIT and REFRESH live on the 3D wheels, which draw themselves. After the player
/// finishes, the finish panel takes over, with its own pause button and pause menu.
/// </summary>
void RaceUI(){if(sim.state.racers[0].finished>0){FinishRaceUI();return;}CornerHUD();if(activeTutorial!="")TutorialHintUI();if(Button(new Rect(1610,140,290,55),paused?"RESUME":"PAUSE · Esc",true))paused=!paused;BugShortcut();if(paused)RacePauseMenu();}
/// <summary>
/// Editors and the highlight reel tick on their screens. A race waits out the 1.25 s move after
/// GO; pause or an open modal freezes it, and nothing is autosaved then.
/// </summary>
void Update(){float dt=Time.deltaTime;AnimateCabinet();
if(screen=="hex")hex.Tick();
else if(screen=="decorate"&&world.root!=null){DecorationInput();world.CameraInput(dt,virtualMouse.x<=350);world.Tick(dt,false);}
else if(screen=="highlights")TickHighlights(dt);
else if(screen=="race"&&sim!=null)RaceTick(dt);}
/// <summary>
/// Esc lowers a raised card, else closes the modal, else toggles pause; F refreshes the hand. A
/// card choice left open reopens its modal, since no turn can resolve until it is made.
/// </summary>
void RaceTick(float dt){TutorialTick();if(HandlePlayerFinish(dt))return;var me=sim.state.racers[0];
if(Input.GetKeyDown(KeyCode.Escape)){if(selectedCard>=0)selectedCard=-1;else if(modal!="")modal="";else paused=!paused;}
if(modal==""&&me.pendingChoice!="")modal="CARD CHOICE";bool hold=paused||modal!="";
if(Input.GetKeyDown(KeyCode.F)&&!hold)sim.Refresh(me);
if(busy&&!hold&&(anim+=dt)>=1.25f)busy=false;world.Tick(hold?0:dt,busy);world.CameraInput(dt,hold);
if(!hold&&(autosave+=dt)>10){autosave=0;SaveRace();}}
/// <summary>
/// Changes screen at once, closing any modal. Entering the studio opens the editor and remembers
/// where to return (never the race it was left from); leaving closes it. The livery studio edits
/// a copy in the showroom, and the decorator builds the world of trackId.
/// </summary>
public void Go(string to){string from=screen;modal=notice="";scroll=scroll2=Vector2.zero;
if(to=="rules"||to=="credits"){modal=to.ToUpperInvariant();to="info";}
screen=to;if(from=="hex"&&to!="hex")hex.Close();
if(to=="hex"&&from!="hex"){if(from!="race")studioBack=from;hex.Open();}
else if(to=="livery"){editedLivery=profile.livery.Copy();liveryName=editedLivery.name;world.Showroom(editedLivery);}
else if(to=="decorate"){if(profile==null)profile=CareerRules.NewProfile("Studio test driver");world.Setup(RaceSimulation.New(trackId,3,3,profile),profile);decorations=new List<Decoration>();}}
/// <summary>
/// Draws with the buttonStyle of the moment and the caller's GUI.backgroundColor; a disabled button
/// restores the caller's GUI.enabled afterwards.
/// </summary>
public bool Button(Rect r,string label,bool enabled=true){bool old=GUI.enabled;GUI.enabled=old&&enabled;bool pressed=GUI.Button(r,label,buttonStyle);GUI.enabled=old;if(pressed&&audio!=null)audio.Click();return pressed;}
/// <summary>
/// A wrapped label in textStyle metrics at the given size; no colour means the default ink.
/// </summary>
public void Text(Rect r,string text,int size,Color? color=null,bool center=false){var style=new GUIStyle(textStyle){fontSize=size,alignment=center?TextAnchor.MiddleCenter:TextAnchor.UpperLeft};style.normal.textColor=color??textStyle.normal.textColor;GUI.Label(r,text,style);}
public void Panel(Rect r,float alpha=.94f){var old=GUI.color;GUI.color=new Color(1,1,1,alpha);GUI.Box(r,GUIContent.none,panelStyle);GUI.color=old;}
void Rect(Rect r,Color c){var old=GUI.color;GUI.color=c;GUI.DrawTexture(r,white);GUI.color=old;}
/// <summary>
/// Fills the whole window, letterbox included, so wide screens show no bars; a missing texture
/// leaves a dark fill.
/// </summary>
void Background(string name){activeBackground=name;var full=new Rect(-uiOffset.x/sx,-uiOffset.y/sy,Screen.width/sx,Screen.height/sy);Rect(full,new Color(.02f,.03f,.035f));var t=Tex(name);if(t!=null)GUI.DrawTexture(full,t,ScaleMode.ScaleAndCrop);}
void Image(Rect r,string name,ScaleMode mode){var t=Tex(name);if(t!=null)GUI.DrawTexture(r,t,mode);}
/// <summary>
/// UI art under Resources/UI, loaded once per name; a missing texture is cached as null too.
/// </summary>
Texture2D Tex(string name){if(!textures.TryGetValue(name,out var t))textures[name]=t=Resources.Load<Texture2D>("UI/"+name);return t;}
/// <summary>
/// Unavailable cards are drawn under a dark veil.
/// </summary>
void CardFace(Rect r,string card,bool raised,bool available,bool locked){RRCardPainter.Shared.Draw(r,Catalog.Card(card),raised,locked);if(!available)Rect(r,new Color(0,0,0,.55f));}
/// <summary>
/// The circuit outline seen from above, fitted into a 256×100 texture built once per track. The
/// track list passes no race, so nothing is drawn for it.
/// </summary>
void MiniMap(Rect r,TrackDef track,RaceSimulation race){if(!mapTextures.TryGetValue(track,out var t)){t=new Texture2D(256,100,TextureFormat.RGBA32,false);t.SetPixels(new Color[256*100]);var p=track.points;float x0=p.Min(q=>q.x),x1=p.Max(q=>q.x),z0=p.Min(q=>q.z),z1=p.Max(q=>q.z),k=Mathf.Min(244/Mathf.Max(1,x1-x0),88/Mathf.Max(1,z1-z0));
Vector2 At(Vector3 q)=>new Vector2(128+(q.x-(x0+x1)/2)*k,50+(q.z-(z0+z1)/2)*k);
for(int i=0;i<p.Length;i++){Vector2 a=At(p[i]),b=At(p[(i+1)%p.Length]);int n=Mathf.CeilToInt((b-a).magnitude)+1;for(int s=0;s<=n;s++){var c=Vector2.Lerp(a,b,s/(float)n);for(int d=0;d<4;d++)t.SetPixel((int)c.x+d%2,(int)c.y+d/2,Color.white);}}t.Apply();mapTextures[track]=t;}GUI.DrawTexture(r,t,ScaleMode.ScaleToFit);}
/// <summary>
/// Finishes a drag begun by DeckCardEvent: it counts as a drag after 8 units of movement, and a
/// rack card dropped on the mat is added, a mat card dropped on the rack is removed.
/// </summary>
void DeckDragUI(){if(dragDeckCard=="")return;if((virtualMouse-dragDeckStart).magnitude>8)deckDragging=true;if(deckDragging)CardFace(new Rect(virtualMouse.x-60,virtualMouse.y-97,120,195),dragDeckCard,true,true,false);
if(Event.current.type!=EventType.MouseUp)return;if(deckDragging){if(dragDeckOrigin=="rack"&&deckArea.Contains(virtualMouse))AddDeckCard(dragDeckCard);else if(dragDeckOrigin=="deck"&&rackArea.Contains(virtualMouse))editDeck.Remove(dragDeckCard);}dragDeckCard="";deckDragging=false;Event.current.Use();}
/// <summary>
/// Keeps a whole loose card on the table surface.
/// </summary>
Vector2 ClampTable(Vector2 at)=>new Vector2(Mathf.Clamp(at.x,tableSurface.x,tableSurface.xMax-TableCardW),Mathf.Clamp(at.y,tableSurface.y,tableSurface.yMax-TableCardH));
/// <summary>
/// The deck table: cards not in the deck lie loose on the table. A loose card is dragged around
/// and joins the deck when dropped on it or clicked without moving. Clicking the deck opens it;
/// a card taken from the open deck goes back on the table where it is released. Nothing is
/// committed before SAVE DECK; RESET TO BASE DECK lays out the base deck again.
/// </summary>
void TableDeckUI(){BeginTableDeck();Background("deck-workbench-background");var e=Event.current;bool Down()=>e.type==EventType.MouseDown&&e.button==0;
Text(new Rect(45,40,1390,60),"BUILD YOUR DECK",38,null,true);
for(int c=0;c<tableCategories.Length;c++)if(Choice(new Rect(45+c*232,140,222,54),tableCategories[c],tableFilter==tableCategories[c]))tableFilter=tableCategories[c];
foreach(var card in looseCards)if(TableVisible(card.name))CardFace(new Rect(card.at.x,card.at.y,TableCardW,TableCardH),card.name,card==movingLoose,true,false);
Panel(tableDeckSpot,.9f);for(int i=0;i<Mathf.Min(6,editDeck.Count);i++)Image(new Rect(tableDeckSpot.x+95+i*3,tableDeckSpot.y+40-i*3,170,275),"rr-card-back",ScaleMode.ScaleToFit);Text(new Rect(tableDeckSpot.x,tableDeckSpot.yMax-70,tableDeckSpot.width,50),editDeck.Count+" / 40 CARDS",24,null,true);
if(deckPickedUp){Panel(openDeckMat,.97f);var names=editDeck.Distinct().Where(TableVisible).ToList();for(int i=0;i<names.Count&&i<33;i++){var r=new Rect(openDeckMat.x+20+i%11*98,openDeckMat.y+15+i/11*160,90,146);CardFace(r,names[i],false,true,false);Text(new Rect(r.x,r.yMax,r.width,14),"×"+editDeck.Count(n=>n==names[i]),12,null,true);if(Down()&&r.Contains(virtualMouse)){movingFromDeck=names[i];tableDragOffset=new Vector2(TableCardW/2,TableCardH/2);tableDragging=true;deckPickedUp=false;e.Use();}}
if(Button(new Rect(openDeckMat.xMax-230,openDeckMat.yMax-62,210,50),"CLOSE DECK",true))deckPickedUp=false;}
else if(Down()){if(tableDeckSpot.Contains(virtualMouse)){deckPickedUp=true;e.Use();}else{var hit=looseCards.LastOrDefault(c=>TableVisible(c.name)&&new Rect(c.at.x,c.at.y,TableCardW,TableCardH).Contains(virtualMouse));if(hit!=null){movingLoose=hit;tableDragStart=virtualMouse;tableDragOffset=virtualMouse-hit.at;tableDragging=true;e.Use();}}}
if(movingFromDeck!="")CardFace(new Rect(virtualMouse.x-tableDragOffset.x,virtualMouse.y-tableDragOffset.y,TableCardW,TableCardH),movingFromDeck,true,true,false);
if(tableDragging&&e.type==EventType.MouseDrag&&movingLoose!=null)movingLoose.at=ClampTable(virtualMouse-tableDragOffset);
if(tableDragging&&e.type==EventType.MouseUp){if(movingLoose!=null&&(tableDeckSpot.Contains(virtualMouse)||(virtualMouse-tableDragStart).magnitude<6)&&!TableAdd(movingLoose.name))notice="No more copies of that card fit in the deck.";if(movingFromDeck!=""&&!tableDeckSpot.Contains(virtualMouse))TableRemove(movingFromDeck,virtualMouse-tableDragOffset);movingLoose=null;movingFromDeck="";tableDragging=false;e.Use();}
Text(new Rect(45,890,1390,34),"Drag a card onto your deck, or click it · Click the deck to open it and take cards out · A deck holds 5 to 40 cards",19,null,true);
if(BackButton("Back")){editingCareer=false;Go(deckBack);}
if(Button(new Rect(1480,790,360,60),"RESET TO BASE DECK",true))editDeck=Catalog.PlayerStarter;
if(Button(new Rect(1480,700,360,70),"SAVE DECK  →",editDeck.Count>=5&&editDeck.Count<=40)){if(SaveTableDeck()){editingCareer=false;Go(deckBack);}else notice="You do not own those card copies.";}}
/// <summary>
/// Draw state for the display checkboxes; changed is set when any row is toggled.
/// </summary>
struct ToggleRows{public Rect r;public RRGame game;public bool changed;}
/// <summary>
/// One checkbox row at y inside b.r: a tick box, the label and its help line. A locked row is
/// greyed and cannot be toggled.
/// </summary>
static bool ToggleRow(float y,string label,string help,bool value,bool enabled,ref ToggleRows b){var g=b.game;var row=new Rect(b.r.x,b.r.y+y,b.r.width,70);var box=new Rect(row.x,row.y+10,36,36);g.Rect(box,new Color(.1f,.15f,.17f,enabled?1:.4f));if(value)GUI.DrawTexture(box,g.DisplayTick());g.Text(new Rect(row.x+54,row.y,row.width-54,32),label,21,enabled?(Color?)null:Color.gray);g.Text(new Rect(row.x+54,row.y+32,row.width-54,40),help,15,new Color(.6f,.66f,.68f));bool old=GUI.enabled;GUI.enabled=old&&enabled;if(GUI.Button(row,new GUIContent("",label),GUIStyle.none)){value=!value;b.changed=true;}GUI.enabled=old;return value;}
/// <summary>
/// Distance from p to the segment a–b.
/// </summary>
static float SegmentDistance(Vector2 p,Vector2 a,Vector2 b){var e=b-a;return (p-a-e*Mathf.Clamp01(Vector2.Dot(p-a,e)/e.sqrMagnitude)).magnitude;}
/// <summary>
/// Writes players.json; a failure opens the SAVE FAILED modal with the reason.
/// </summary>
public bool Save(){if(Store.Write("players.json",data))return true;modal="SAVE FAILED";return false;}
/// <summary>
/// A track-studio test drive (track -1) saves into testRace so the normal saved race is left
/// alone; the tutorial (track -2) saves as the normal race.
/// </summary>
public void SaveRace(){if(sim==null)return;if(sim.state.track==-1)data.testRace=sim.state;else data.race=sim.state;Save();}
/// <summary>
/// A career race runs the next scheduled circuit, otherwise trackId. The release flow is always
/// turn-based (series 3). save=false keeps the start in memory only.
/// </summary>
public void StartRace(bool career=false,bool save=true){if(profile==null)return;series=3;sim=RaceSimulation.New(career?profile.run.schedule[profile.run.race]:trackId,series,presentation,profile,career,false,(uint)System.DateTime.UtcNow.Ticks);BeginRace();if(save)SaveRace();}
/// <summary>
/// Continues the saved race; the simulation shares its state with data.race, so later saves
/// update it.
/// </summary>
public void ResumeRace(){if(data.race==null)return;sim=new RaceSimulation(data.race);BeginRace();}
/// <summary>
/// Clears every race-time flag so nothing from an earlier race carries over, then builds the world.
/// </summary>
void BeginRace(){sim.state.realTime=false;presentation=sim.state.view;raceRecorded=paused=busy=realRunning=raceDisplayOpen=skippingCooldown=false;finishStepClock=autoFinish=autosave=anim=0;selectedCard=-1;riskPreview=null;activeTutorial="";Go("race");world.Setup(sim,profile);}
/// <summary>
/// One GO resolves one turn, then the move plays out over 1.25 s. It is refused while a move
/// plays or after the player has finished; gate=false skips the tutorial's GO check.
/// </summary>
public void Resolve(bool gate=true){if(sim==null||busy||sim.state.racers[0].finished>0||gate&&!TutorialCanGo())return;selectedCard=-1;world.BeginMove();sim.Step(.5f,true);busy=true;anim=0;}
/// <summary>
/// The first select raises a card, selecting the raised card plays it. A refused play leaves it
/// raised and shows why; a card that asks for a choice opens CARD CHOICE.
/// </summary>
public void SelectCard(int index){if(sim==null)return;var me=sim.state.racers[0];if(index<0||index>=me.hand.Count)return;if(selectedCard!=index){selectedCard=index;return;}string name=me.hand[index];if(!sim.Play(me,index)){notice=sim.message;return;}selectedCard=-1;TutorialCardPlayed(name);if(me.pendingChoice!="")modal="CARD CHOICE";}
/// <summary>
/// Runs once per race. A career race is scored through CareerRules.Record, then travels on
/// through CareerAdvanceTransition with its results shown over the globe.
/// </summary>
void CompleteRace(){if(raceRecorded)return;raceRecorded=sim.state.complete=true;bool career=sim.state.career&&CareerRules.Record(profile,sim);SaveRace();if(career){busy=true;StartCoroutine(CareerAdvanceTransition());modal="RACE RESULTS";}}
}
}
