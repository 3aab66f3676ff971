/*
 * Runs the three-lap training race as a small state machine kept in sim.state.training, on top of
 * the normal race simulation. BeginTutorial builds the training sim and opens the briefing modal.
 * TutorialCanGo gates each GO press, and TutorialCardPlayed marks the lesson's required card as
 * played. TutorialTick advances lessons, stages the forced crash and recovery, and raises pit
 * briefings; a non-empty briefing key plus the modal holds play until TutorialBriefingUI's button
 * calls AcknowledgeTutorial. DrawTrainingPreview keeps the yellow first-lap movement line cached
 * and redrawn, and most state changes are followed by SaveRace.
 */
using System.Collections.Generic;
using UnityEngine;
using ZenneVik.RogueRacing;

namespace ZenneVik.RogueRacing
{
    public partial class RRGame : MonoBehaviour
    {
            public void BeginTutorial()
    {
        // Without a profile nothing starts and the current screen stays as it is.
        if (profile==null) return;
        // data.race is pointed at the new sim's state, so the training race is what SaveRace
        // persists.
        sim = RRTraining.New(profile); data.race=sim.state;
        // presentation 3 is the overhead view used for the first two laps; selectedCard -1 means
        // no card is raised.
        presentation=3; series=3; raceRecorded=false; paused=busy=realRunning=false; selectedCard=-1;
        screen="race"; activeTutorial=RRTraining.Lessons[0];
        // world.Setup runs after sim is replaced so the scene is built from the training race; the
        // modal then holds play until acknowledged.
        world.Setup(sim,profile); modal="TRAINING BRIEFING"; SaveRace();
    }
    /// <summary>
    /// Checked before a GO move; returning false blocks it. Outside a training race it never
    /// blocks.
    /// </summary>
    public bool TutorialCanGo()
    {
        if (sim==null || !sim.state.tutorial || sim.state.training==null) return true;
        var tutorial=sim.state.training; var me=sim.state.racers[0];
        // A pending briefing reopens the modal instead of letting the move happen.
        if (tutorial.briefing!="") { modal="TRAINING BRIEFING"; return false; }
        // While the car is in the pit, lesson requirements are skipped so service can run on GO.
        if (me.pit>0) return true;
        // Blocks until the lesson's required card is played and rewrites the hint; required "grip"
        // gives "PLAY GRIP FIRST · " followed by the lesson text.
        if (!tutorial.cardDone && tutorial.required!="") { activeTutorial="PLAY "+tutorial.required.ToUpperInvariant()+" FIRST · "+RRTraining.Lessons[tutorial.lesson]; return false; }
        // In the first two laps each accepted GO requests a pit, so the car stops at the end of
        // the lap.
        if (tutorial.lap<2) me.pitArmed=true; return true;
    }
    /// <summary>
    /// The ordinal, case-sensitive match with training.required decides whether the lesson counts
    /// as done.
    /// </summary>
    void TutorialCardPlayed(string name)
    { if (sim.state.tutorial && sim.state.training!=null && name==sim.state.training.required) sim.state.training.cardDone=true; }
    /// <summary>
    /// Each branch that opens a briefing saves and returns early, so later steps wait until the
    /// briefing is acknowledged.
    /// </summary>
    public void TutorialTick()
    {
        if (sim==null || !sim.state.tutorial || sim.state.training==null)
        {
            // Hides any yellow line left over from an earlier training race.
            if (trainingLine!=null) trainingLine.enabled=false;
            return;
        }
        var tutorial=sim.state.training; var me=sim.state.racers[0];
        // realRunning is cleared so the race stays stopped while a briefing is up.
        if (tutorial.briefing!="") { modal="TRAINING BRIEFING"; realRunning=false; return; }
        if (busy) return;
        // waitingService, set by AcknowledgeTutorial at a pit, clears only once the car has left
        // the pit, so the next pit entry can raise a new briefing.
        if (me.pit==0) tutorial.waitingService=false;
        // Pit entry on laps 0 and 1 raises the pit briefing; the final lap has none.
        if (me.pit>0 && tutorial.lap<2 && !tutorial.waitingService) { tutorial.briefing="pit"; realRunning=false; modal="TRAINING BRIEFING"; SaveRace(); return; }
        // A lesson advances only once a turn has passed since lessonTurn, so the card and the
        // advance never land in the same turn; Prepare sets up the next lesson and the raised card
        // is dropped.
        if (tutorial.lap==0 && tutorial.cardDone && tutorial.required!="" && sim.state.turn>tutorial.lessonTurn) { tutorial.lesson++; RRTraining.Prepare(sim); selectedCard=-1; tutorial.lessonTurn=sim.state.turn; SaveRace(); }
        // After every lesson card has been covered on the first lap, the crash sequence runs once.
        if (tutorial.lap==0 && tutorial.lesson>=RRTraining.Cards.Length && !tutorial.crashSeen)
        {
            // The probe starts 0.01 past the car so the distance is measured ahead of it, not at
            // its own position.
            float distance; sim.track.Next(me.pos+0.01f,out distance);
            // This race is deliberately set up so the crash cannot be avoided:
            // high entry speed, no rescue grip, visible off-track consequence.
            if (!tutorial.crashPlanned && distance<125f && me.pit==0)
            {
                // Zero grip, speed 240 and no miracle set up the next GO; crashPlanned keeps this
                // from repeating.
                tutorial.crashPlanned=true; me.grip=0; me.speed=me.targetSpeed=240f; me.miracle=false;
                tutorial.briefing="crash"; modal="TRAINING BRIEFING"; SaveRace(); return;
            }
            // Leaving the track marks the crash as seen and switches to the recovery briefing.
            if (me.off) { tutorial.crashSeen=true; tutorial.briefing="recovery"; modal="TRAINING BRIEFING"; SaveRace(); return; }
        }
        // The first tick back on track after the crash slows the car to 80 and prepares the
        // training again, once.
        if (tutorial.crashSeen && !me.off && !tutorial.recovered)
        { tutorial.recovered=true; me.speed=me.targetSpeed=80f; RRTraining.Prepare(sim); SaveRace(); }
        if (tutorial.lap<2 && me.pit==0) me.pitArmed=true;
        // First lap shows the current lesson, then the crash, recovery or follow-the-line prompt
        // in turn; later laps get fixed texts.
        activeTutorial = tutorial.lap==0
            ? (tutorial.lesson<RRTraining.Lessons.Length
                ? RRTraining.Lessons[tutorial.lesson]
                : tutorial.crashPlanned && !tutorial.crashSeen
                    ? "TRAINING CRASH · Press GO to see what happens when you enter too fast without rescue grip."
                    : me.off
                        ? "RECOVERY · Press GO once to rejoin safely."
                        : "Follow the yellow line. Your pit stop is requested. Use GO through service.")
            : tutorial.lap==1 ? "LAP 2 · Overhead view without the yellow line. Plan with the corner arrows and distance. Your next pit is requested."
            : "FINAL LAP · Use your cockpit display to plan your cards, then GO. Bring the car home.";
        // Drawn last so the line reflects speed, grip and lesson changes made above.
        DrawTrainingPreview();
    }
    void DrawTrainingPreview()
    {
        // Rendered from the same simulation and deck state as movement, not as
        // a decorative preliminary animation, so the assisted line always tells
        // the truth and is deterministic for exact reproduction.
        var tutorial=sim.state.training; var me=sim.state.racers[0];
        // The line is rebuilt when missing or no longer under the current world.root.
        if (trainingLine==null || !trainingLine.transform.IsChildOf(world.root))
        {
            // The stale object is destroyed before its replacement is created.
            if (trainingLine!=null) Object.Destroy(trainingLine.gameObject);
            trainingLine=new GameObject("Tutorial yellow GO distance").AddComponent<LineRenderer>();
            trainingLine.transform.SetParent(world.root,false); trainingLine.useWorldSpace=false;
            // The material is created once and reused; points are local to world.root because
            // useWorldSpace is off.
            trainingLine.startWidth=trainingLine.endWidth=.13f; trainingLine.sharedMaterial=trainingMaterial!=null?trainingMaterial:trainingMaterial=new Material(Shader.Find("Sprites/Default")){color=new Color(1,.86f,.04f)};
            // -1 makes the cache check below fail, so the new line gets points.
            trainingPreviewTurn=-1;
        }
        // Shown only on the first lap, outside the pit and while not busy.
        trainingLine.enabled=tutorial.lap==0 && me.pit==0 && !busy;
        if (!trainingLine.enabled) return;
        // Rebuild the future only when its real input changes: turn, played
        // cards, pit request or car position.
        if (trainingPreviewTurn==sim.state.turn && trainingPreviewCards==me.cardsPlayed+me.refreshTurn*37+(me.pitArmed?100000:0) && Mathf.Approximately(trainingPreviewPos,me.pos)) return;
        // The card signature folds three inputs into one int: cardsPlayed 2, refreshTurn 3 and an
        // armed pit give 2+111+100000 = 100113.
        trainingPreviewTurn=sim.state.turn; trainingPreviewCards=me.cardsPlayed+me.refreshTurn*37+(me.pitArmed?100000:0); trainingPreviewPos=me.pos;
        // Preview returns the distance ahead to draw; 65 points make 64 equal segments.
        float distance=RRTraining.Preview(sim); trainingLine.positionCount=65;
        // Each point samples the car's lane and sits 0.12 units above it; with pos 500 and
        // distance 128, point 32 lies at 564.
        for(int i=0;i<=64;i++){float p=me.pos+distance*i/64f; trainingLine.SetPosition(i,sim.track.At(p,sim.track.Lane(p,me.lane))+Vector3.up*.12f);}
    }
    /// <summary>
    /// With no training state it only clears the modal.
    /// </summary>
    public void TutorialBriefingUI()
    {
        if (sim==null || sim.state.training==null) { modal=""; return; }
        var tutorial=sim.state.training;
        // "pit" has no text of its own and falls through to the lap-based texts; lap still holds
        // the lap just finished because AcknowledgeTutorial increments it on confirm.
        string text=tutorial.briefing=="welcome"
            ? "Welcome to your three-lap training race.\n\nStart in overhead view. Raise a card, click it again to play, then press GO. The yellow line shows the exact movement from your current cards and settings.\n\nEach early lesson gives you the card it needs. Esc or the × lowers an inspected card. Your progress is saved."
            : tutorial.briefing=="crash" ? "A controlled mistake\n\nWe have set up this training attempt with too much speed and no rescue grip. Press GO after this message to experience an off-track failure.\n\nThis is a safe lesson. Your next GO will recover the car; the same rules apply in a normal race."
            : tutorial.briefing=="recovery" ? "You went off track\n\nToo much entry speed and too little grip caused the failure. You lose movement and speed.\n\nPress GO once to recover, then keep your speed under control. The tutorial will bring you to the pit."
            : tutorial.lap==0
            ? "Pit stop — end of lap 1\n\nThe action is paused. Service restores fuel and grip.\n\nThe yellow movement line goes away for the next lap. You will stay in overhead view. Use the corner direction, coloured arrows and distance to plan."
            : tutorial.lap==1
            ? "Pit stop — end of lap 2\n\nYou do NOT need to pit every lap in normal racing. These stops are just for training.\n\nNext we switch to cockpit view. Nothing else changes: choose your cards, then GO. You still control when everyone moves."
            : "Your final training pit stop\n\nThis is the last action we will force. Use the cockpit display to plan your cards.\n\nChoose your cards, then press GO to move the whole field. Esc pauses the race and opens settings.";
        var bodyStyle=new GUIStyle(textStyle){fontSize=25,wordWrap=true};
        // The panel grows with the text wrapped at 900, plus 190 for title and button, and is
        // centred in a 1080-high layout.
        float bodyHeight=bodyStyle.CalcHeight(new GUIContent(text),900),panelHeight=bodyHeight+190,y=(1080-panelHeight)/2;
        MachinedPanel(new Rect(450,y,1020,panelHeight));
        Text(new Rect(490,y+25,940,45),"TRAINING BRIEFING",32);Text(new Rect(510,y+90,900,bodyHeight),text,25);
        if (Button(new Rect(690,y+110+bodyHeight,540,60),"UNDERSTOOD — CONTINUE",true)) AcknowledgeTutorial();
    }
    void TutorialHintUI()
    {
        // High-contrast HUD text rather than a chat bubble so the instruction
        // stays with the machined display and is easy to read from across the
        // room on a big TV.
        // The cockpit panel is intentionally much smaller, so its hint is narrower;
        // draw it there, outside the display area, with a local dark surface.
        float width=presentation==1?480:1040,height=new GUIStyle(textStyle){fontSize=20,wordWrap=true}.CalcHeight(new GUIContent(activeTutorial),width);
        // Cockpit view (presentation 1) puts the narrower panel at 35,325; other views use
        // 420,190.
        float x=presentation==1?35:420,y=presentation==1?325:190;
        MachinedPanel(new Rect(x,y,width+40,height+32)); Text(new Rect(x+20,y+16,width,height),activeTutorial,20);
    }
    /// <summary>
    /// After a pit briefing, confirming also moves training to the next lap and view.
    /// </summary>
    public void AcknowledgeTutorial()
    {
        var me=sim.state.racers[0]; var tutorial=sim.state.training;
        if (tutorial.briefing=="pit")
        {
            // waitingService stops TutorialTick reopening this briefing while still in the pit.
            // From lap 2 the pit request is cleared. pitExit for lap 1 on a 1000-long lap is 1110.
            tutorial.lap++; tutorial.waitingService=true; if(tutorial.lap>=2) me.pitArmed=false; me.pitExit=tutorial.lap*sim.track.lap+110f;
            // Lap two is still overhead, but the line has gone. The final lap
            // brings the player into cockpit view.
            presentation=tutorial.lap<2?3:1; sim.state.view=presentation; world.view=presentation; world.look=0; sim.state.realTime=false; series=3; sim.state.series=series;
            // Each pit briefing resets the hand to the same five cards and the speed to 80.
            me.hand=new List<string>{"Accelerate 20","Brake 20","Grip","Charge 1","Fuel"}; me.speed=me.targetSpeed=80;
            // Clearing required and setting cardDone lifts the card gate in TutorialCanGo for
            // later laps.
            tutorial.required=""; tutorial.cardDone=true; if (trainingLine!=null) trainingLine.enabled=false;
        }
        // lessonTurn is set to the current turn, so lesson advancement needs at least one more
        // turn.
        tutorial.briefing=""; modal=""; tutorial.lessonTurn=sim.state.turn; SaveRace();
            }

    private int careerPreview=-1;
    private int circuitPhotoId=-1;
    private readonly Dictionary<int,Texture2D> cornerCueTextures=new Dictionary<int,Texture2D>();
    string inspectedDeckCard="", dragDeckCard="", dragDeckOrigin="";
    readonly Rect rackArea=new Rect(225,235,1470,265), deckArea=new Rect(225,620,1470,265);
    private bool matchSuit=true;
    private string riskOutcome="";
    Dictionary<string,Texture2D> photos=new Dictionary<string,Texture2D>();
    /// <summary>
    /// A non-empty modal means a modal is open; the training code uses "TRAINING BRIEFING".
    /// </summary>
    public string screen="home", returnScreen="modes", notice="", modal="", profileName="", liveryName="", trustCode="", feedback="";
    /// <summary>
    /// In the training code, presentation 1 is cockpit view and 3 is overhead view.
    /// </summary>
    public int series=3, presentation=3,trackId=1,selectedCard=-1,settingsDrawer=-1;
    /// <summary>
    /// activeTutorial holds the hint text drawn by TutorialHintUI.
    /// </summary>
    public string category="All", deckBack="tracks", activeTutorial="";
    public Dictionary<string,Texture2D>textures=new Dictionary<string,Texture2D>();
    string activeBackground="01-tire-worn-asphalt", droppedBoost="";
    public string studioBack="title";
    readonly Dictionary<TrackDef,Texture2D>mapTextures=new Dictionary<TrackDef,Texture2D>();
    List<HighlightClip>highlightClips=new List<HighlightClip>();
    float highlightRate=1f;bool highlightSubtitles=true;
    readonly RRBroadcastCamera broadcastCamera=new RRBroadcastCamera();
    int highlightCameraClip=-1;
    string deckCategory="All", presetName="";
    List<Decoration>decorations=new List<Decoration>();
    string editingProfile="";
    readonly string[] suitNames={"Charcoal / Black","Purple / White","Blue / White","Red / Black"};
    public int debriefTurn=-1;
    string debriefRace="";
    int cabinetDrawer=-1;
    string shopTab="Cards", shopCategory="All", shopInspected="";
    List<string> revealedPack=new List<string>();
    public string storyPreview="";
    readonly List<TableCard> looseCards=new List<TableCard>();
    string movingFromDeck="", tableFilter="All";
    readonly Rect tableSurface=new Rect(45,215,1390,655), tableDeckSpot=new Rect(1480,270,360,400), openDeckMat=new Rect(300,235,1100,580);
    readonly string[] tableCategories={"All","Acceleration","Braking","Grip","Resources","Tactics"};
    class TableCard{public string name;public Vector2 at;}
    /// <summary>
    /// Cache key of the last yellow-line rebuild; the -1 and -999 starting values make the first
    /// comparison fail.
    /// </summary>
    int trainingPreviewTurn=-1, trainingPreviewCards=-1;
    float trainingPreviewPos=-999f;
    }
}
