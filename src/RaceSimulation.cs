/*
 * Runs a card-driven car race in either fixed turns (Step) or continuous time (RealStep), mutating
 * the RaceSave held in state. Each racer draws cards from deck to hand to discard. Playing a card
 * passes Blocked, which includes ExpandedBlocked, then Play, which calls ExpandedEffect; together
 * they change speed, grip (0–5), battery (0–5) and fuel. Advance then moves each car, leaders
 * first, and Reserve keeps it clear of cars already moved, using the pre-move copies in boundary.
 * Advance also checks corners, pit stops, fuel burn and recharge. Around each Step, BeginTelemetry
 * and EndTelemetry record per-turn samples, replay frames and race moments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace ZenneVik.RogueRacing {
/// <summary>
/// The random stream is rebuilt from state.randomState and written back after every Step and
/// RealStep, so the save always holds the stream position.
/// </summary>
public class RaceSimulation {
 /// <summary>
 /// Cards named in singleUse are added to exhausted and removed from every pile when played, and
 /// ExpandedBlocked refuses them afterwards. FuelCapacity is in metres, because Advance subtracts
 /// distance moved from fuel.
 /// </summary>
 static readonly string[] singleUse={"Miracle","Pit Preparation","Last Push","Emergency Reserve","Pit Lane Charge","Final Lap Reserve","Service Kit","Risk Assessment"}; public const float FuelCapacity=3500f;
 /// <summary>
 /// These two names are excluded from Service Kit restoration by Restorable and also have dedicated
 /// used flags on the racer.
 /// </summary>
 public static bool StrictOnce(string n)=>n=="Miracle"||n=="Pit Preparation";
 /// <summary>
 /// replayBefore is the snapshot taken at the start of a Step and compared in RecordReplayEnd.
 /// message is the latest status text, overwritten by Play, Refresh, Retire and the player's corner
 /// outcomes.
 /// </summary>
 ReplayFrame replayBefore;public RaceSave state;public TrackDef track;public RandomStream random;public string message="Choose cards, then GO. Everyone moves together.";
 /// <summary>
 /// Copies of every racer taken just before movement. Reserve reads each rival's start position and
 /// lane from it, and ExpandedTurnEnd compares positions against it. It is null until the first
 /// Step or RealStep.
 /// </summary>
 List<Racer> boundary;
 /// <summary>
 /// recordings holds one TurnRecord per racer id for the current Step only. pendingPlayed collects
 /// the cards each racer played since the last Step and supplies the card list for rivals' records.
 /// </summary>
 readonly Dictionary<string,TurnRecord> recordings=new Dictionary<string,TurnRecord>();readonly Dictionary<string,List<string>> pendingPlayed=new Dictionary<string,List<string>>();
 /// <summary>
 /// Lazily built reference lap, rebuilt whenever track refers to a different TrackDef.
 /// </summary>
 RRLapReference referenceLap;TrackDef referenceTrack;
 /// <summary>
 /// A custom track is used only for a negative track id with at least four points; otherwise the
 /// catalogue track with that id is required. The used flags for Pit Preparation and Miracle are
 /// reconstructed from armed flags and the recorded played cards. A save that lacks the flags
 /// therefore still has those cards stripped from all piles.
 /// </summary>
 public RaceSimulation(RaceSave data){Catalog.Load();state=data;track=data.track<0&&data.customTrack!=null&&data.customTrack.points!=null&&data.customTrack.points.Length>=4?data.customTrack:Catalog.Tracks.First(t=>t.id==data.track);RRTraining.UpgradeSavedTraining(state,track);random=new RandomStream(data.randomState);foreach(var c in state.racers){if(c.pitPrepared||c==state.racers[0]&&((state.playedThisTurn?.Contains("Pit Preparation")??false)||(state.telemetry?.Any(t=>t.cards.Contains("Pit Preparation"))??false)))c.pitPreparationUsed=true;if(c.pitPreparationUsed)ExhaustPitPreparation(c);MigrateExpanded(c);}}
 /// <summary>
 /// Commitment discounts the reserved token by 1 on the turn it was reserved for. For example, a
 /// cost-2 card committed for this turn costs 1, and the result never drops below 0.
 /// </summary>
 public int CardCost(Racer c,string token)=>Mathf.Max(0,Catalog.Card(token).cost-(c.committed==token&&c.commitTurn==state.turn?1:0));
 public bool Restorable(string n)=>!StrictOnce(Catalog.BaseCardName(n))&&Catalog.BaseCardName(n)!="Service Kit";
 /// <summary>
 /// Removes every copy whose base name matches from hand, deck and discard, and keeps lockIndex on
 /// the same card. For example, with hand [A, Miracle, B] and lockIndex 2, removing Miracle makes
 /// lockIndex 1. If the locked card itself is removed, lockIndex becomes -1.
 /// </summary>
 void ExhaustName(Racer c,string name){if(c.lockIndex>=0&&c.lockIndex<c.hand.Count){if(Catalog.BaseCardName(c.hand[c.lockIndex])==name)c.lockIndex=-1;else c.lockIndex-=c.hand.Take(c.lockIndex).Count(n=>Catalog.BaseCardName(n)==name);}c.hand.RemoveAll(n=>Catalog.BaseCardName(n)==name);c.deck.RemoveAll(n=>Catalog.BaseCardName(n)==name);c.discard.RemoveAll(n=>Catalog.BaseCardName(n)==name);}
 /// <summary>
 /// The player's history comes from state.telemetry and a rival's from its driverTelemetry entry.
 /// An armed Miracle or any recorded Miracle play marks it used and strips remaining copies.
 /// </summary>
 void MigrateExpanded(Racer c){if(c.exhausted==null)c.exhausted=new List<string>();var t=c==state.racers.FirstOrDefault()?state.telemetry:state.driverTelemetry?.FirstOrDefault(d=>d.id==c.id)?.turns;if(c.miracle||(t?.Any(x=>x.cards.Contains("Miracle"))??false)||(c==state.racers.FirstOrDefault()&&(state.playedThisTurn?.Contains("Miracle")??false)))c.miracleUsed=true;if(c.miracleUsed)ExhaustName(c,"Miracle");}
 /// <summary>
 /// Returns "" when the card may be played, otherwise a reason. In real time the check uses
 /// targetSpeed, because Play changes that value rather than speed. Reservation, pending choice and
 /// single-use checks come before the per-card rules. Open Road and similar lookups start at
 /// pos+.01 so that a corner at the current position is not counted.
 /// </summary>
 public string ExpandedBlocked(Racer c,string token){var n=Catalog.BaseCardName(token);float s=state.realTime?c.targetSpeed:c.speed;if(c.committed==token&&c.commitTurn>state.turn)return "Reserved for next turn";if(!string.IsNullOrEmpty(c.pendingChoice))return "Finish choosing for "+c.pendingChoice;if(n=="Miracle"&&c.miracleUsed)return "Miracle already used this race";if(singleUse.Contains(n)&&c.exhausted.Contains(n))return "Already used this race";switch(n){case "Patient Launch":return s<100?"":"Requires speed below 100 km/h";case "Second Gear":case "Slow Charge":if(s>=80)return"Requires speed below 80 km/h";if(n=="Slow Charge"&&c.slowChargeTurn==state.turn)return "Once per turn";break;case "Open Road":track.Next(c.pos+.01f,out float d);if(d<=250)return"Needs more than 250 m to next corner";break;case "Measured Exit":if(c.perfectTurn!=state.turn-1)return"Requires a perfect entry last turn";break;case "Last Push":if(!track.OnFinalStraight(c.pos))return"Final finishing straight only";break;case "Tow Release":if(c.towTurn!=state.turn&&!NearRival(c,20,true))return"Begin turn within 20 m behind a rival";break;case "Deep Braking":case "Brake Harvest":if(s<80)return"Requires at least 80 km/h";break;case "Settle the Car":case "Lift and Coast":if(s<60)return"Requires at least 60 km/h";if(n=="Lift and Coast"&&c.coastTurn==state.turn)return"Once per turn";break;case "Cold Tyres":if(c.grip>1)return"Requires 0 or 1 grip";break;case "Warm-up Lap":if(c.pos>=track.lap)return"First lap only";break;case "Clean Rhythm":if(c.cleanRhythm)return"Already armed";break;case "Emergency Reserve":if(c.energy!=0)return"Requires zero battery";break;case "Pit Lane Charge":if(!c.pitArmed||c.pos>=track.finish-track.lap)return"Arm a planned pit first";break;case "Fuel Margin":if(c.fuel>=600)return"Requires less than 600 m fuel";break;case "Final Lap Reserve":if(c.pos<track.finish-track.lap)return"Final lap only";break;case "Steady Hands":if(s<40)return"Requires at least 40 km/h";if(c.rhythm)return"Corner Rhythm already armed";break;case "Scout Ahead":if(c.hand.Any(x=>Catalog.Card(x).speed>0))return"Requires no acceleration cards in hand";break;case "Small Toolbox":if(c.hand.Count>2)return"Final two cards in hand only";break;case "Comeback":if(c.lostPositions<2)return"Lose two on-track positions last turn";break;case "Clear Air":if(NearRival(c,30,false))return"Requires 30 m of clear air";break;case "Service Kit":if(c.serviceKit)return"Already armed";if(!c.exhausted.Any(Restorable))return"No eligible exhausted card";break;case "Commitment":if(c.committed!="")return"Card already reserved";if(c.hand.Count<2)return"Requires another card in hand";break;case "Engineer Call":if(c.deck.Count==0)return"Draw pile is empty";break;case "Double Stint":if(c.doubleStint>0)return"Already armed";break;case "Switch Plan":if(c.switchTurn==state.turn)return"Once per turn";if(c.hand.Count<2)return"Requires another card";if(c.deck.Count==0)return"Draw pile is empty";break;case "Team Signal":if(c.signalTurn>=state.turn)return"Already signalled";if(!state.career||!state.racers.Any(r=>r!=c&&r.team==c.team&&r.finished==0&&!r.off&&r.pit==0&&Mathf.Abs(r.pos-c.pos)<60))return "Requires active career teammate within 60 m";break;}return "";}
 /// <summary>
 /// Gaps wrap around the lap. In ahead mode only the forward gap counts, and it must be above .01
 /// so the car itself or a car level with it is excluded. For example, with lap 1000, c at 990 and
 /// o at 1005, the forward gap is 15, which is within 20. Otherwise the smaller of the two
 /// directions is used. Finished, off-track and pitting cars are ignored.
 /// </summary>
 bool NearRival(Racer c,float range,bool ahead)=>state.racers.Any(o=>o!=c&&o.finished==0&&!o.off&&o.pit==0&&(ahead?Mathf.Repeat(o.pos-c.pos,track.lap)>.01f&&Mathf.Repeat(o.pos-c.pos,track.lap)<=range:Mathf.Min(Mathf.Repeat(o.pos-c.pos,track.lap),Mathf.Repeat(c.pos-o.pos,track.lap))<=range));
 /// <summary>
 /// Runs after Play's base effect and after the token was appended to discard. Overdrive relies on
 /// that order: it removes the last discard entry and puts back a "[1 use]" copy, or exhausts a
 /// variant that is already limited. Choice cards set pendingChoice. For rivals (not racers[0]) the
 /// choice resolves at once with index 0, except Risk Assessment, which is simply cleared.
 /// </summary>
 void ExpandedEffect(Racer c,string token){var n=Catalog.BaseCardName(token);switch(n){case "Patient Launch":case "Comeback":case "Cold Tyres":c.grip=Mathf.Min(5,c.grip+1);break;case "Deep Braking":case "Settle the Car":case "Warm-up Lap":c.grip=Mathf.Min(5,c.grip+2);break;case "Rubber Reserve":c.grip=Mathf.Min(5,c.grip+3);break;case "Brake Harvest":case "Slow Charge":c.energy=Mathf.Min(5,c.energy+2);if(n=="Slow Charge")c.slowChargeTurn=state.turn;break;case "Lift and Coast":c.fuel=Mathf.Min(FuelCapacity,c.fuel+150);c.coastTurn=state.turn;break;case "Clean Rhythm":c.cleanRhythm=true;break;case "Emergency Reserve":c.energy=Mathf.Min(5,c.energy+1);break;case "Pit Lane Charge":c.energy=Mathf.Min(5,c.energy+2);c.pitChargeLocked=true;break;case "Fuel Margin":case "Final Lap Reserve":c.fuel=Mathf.Min(FuelCapacity,c.fuel+(n=="Fuel Margin"?400:500));if(c.stalled){c.stalled=false;c.speed=c.targetSpeed=20;}break;case "Steady Hands":c.rhythm=true;break;case "Clear Air":c.grip=Mathf.Min(5,c.grip+1);c.energy=Mathf.Min(5,c.energy+1);break;case "Double Stint":c.doubleStint=2;break;case "Service Kit":case "Commitment":case "Engineer Call":case "Switch Plan":case "Risk Assessment":c.pendingChoice=n;break;case "Team Signal":c.signalTurn=state.turn+1;break;}if(n=="Miracle")c.miracleUsed=true;if(c.committed==token&&c.commitTurn==state.turn){c.committed="";c.commitTurn=-99;}if(n=="Switch Plan")c.switchTurn=state.turn;if(n=="Overdrive"){c.discard.RemoveAt(c.discard.Count-1);if(token=="Overdrive")c.discard.Add("Overdrive [1 use]");else c.exhausted.Add(token);}if(singleUse.Contains(n)){c.exhausted.Add(n);ExhaustName(c,n);}if(c!=state.racers.FirstOrDefault()&&c.pendingChoice!=""){if(c.pendingChoice=="Risk Assessment")c.pendingChoice="";else ChooseCard(c,0);}}
 /// <summary>
 /// The deck's end is its top, as in Draw. Engineer Call offers the top three cards reversed, so
 /// index 0 is the top card.
 /// </summary>
 public List<string> ChoiceCards(Racer c)=>c.pendingChoice=="Engineer Call"?c.deck.AsEnumerable().Reverse().Take(3).ToList():c.pendingChoice=="Service Kit"?c.exhausted.Where(Restorable).ToList():(c.pendingChoice=="Commitment"||c.pendingChoice=="Switch Plan")?c.hand.ToList():new List<string>() ;
 /// <summary>
 /// For Engineer Call, the reversed index maps back to deck position Count-1-index. For example,
 /// with deck [a,b,c,d] the list is [d,c,b], and index 1 removes c at position 2. Switch Plan swaps
 /// a hand card for the top deck card and fixes lockIndex. Commitment locks the chosen card for
 /// next turn so Refresh keeps it. Service Kit only records the card; it is restored at pit exit.
 /// </summary>
 public bool ChooseCard(Racer c,int index){var list=ChoiceCards(c);if(index<0||index>=list.Count)return false;var name=list[index];if(c.pendingChoice=="Engineer Call"){c.hand.Add(name);c.deck.RemoveAt(c.deck.Count-1-index);}else if(c.pendingChoice=="Switch Plan"){c.discard.Add(c.hand[index]);c.hand.RemoveAt(index);if(c.lockIndex==index)c.lockIndex=-1;else if(c.lockIndex>index)c.lockIndex--;c.hand.Add(c.deck[c.deck.Count-1]);c.deck.RemoveAt(c.deck.Count-1);}else if(c.pendingChoice=="Commitment"){c.committed=name;c.commitTurn=state.turn+1;c.lockIndex=index;}else if(c.pendingChoice=="Service Kit"){c.serviceKit=true;c.serviceRestore=name;}else return false;c.pendingChoice="";return true;}
 /// <summary>
 /// Called when a pit stop completes. The restored card goes back into the deck, and Overdrive
 /// always returns as its one-use variant.
 /// </summary>
 void RestoreServiceCard(Racer c){if(!c.serviceKit)return;c.serviceKit=false;if(Restorable(c.serviceRestore)&&c.exhausted.Remove(c.serviceRestore))c.deck.Add(Catalog.BaseCardName(c.serviceRestore)=="Overdrive"?"Overdrive [1 use]":c.serviceRestore);c.serviceRestore="";}
 /// <summary>
 /// lostPositions counts rivals now ahead that were level or behind before the move. For example, c
 /// moving 500→600 while o moves 480→620 counts 1. The count is zero if c was or is in the pits. A
 /// commitment set during turn T (commitTurn T+1) survives the end of T and is cleared at the end
 /// of T+1.
 /// </summary>
 void ExpandedTurnEnd(){foreach(var c in state.racers){var before=boundary.First(r=>r.id==c.id);c.lostPositions=before.pit>0||c.pit>0?0:state.racers.Count(o=>o!=c&&o.pit==0&&o.finished==0&&o.pos>c.pos&&boundary.First(b=>b.id==o.id).pos<=before.pos);c.towTurn=NearRival(c,20,true)?state.turn+1:-99;if(c.commitTurn<=state.turn){c.committed="";c.commitTurn=-99;}}}
 /// <summary>
 /// Lane order tried by Reserve; the current lane comes first unless a signalled career teammate is
 /// within 60 m. In that case the racer at or ahead of the mate first tries lane 1.15 and the one
 /// behind tries -1.15, splitting them. Distinct drops the duplicate lane.
 /// </summary>
 IEnumerable<float> LaneChoices(Racer c,float lane){var mate=state.racers.FirstOrDefault(o=>o!=c&&o.team==c.team&&o.finished==0&&o.pit==0&&Mathf.Abs(o.pos-c.pos)<60&&(o.signalTurn==state.turn||c.signalTurn==state.turn));if(mate!=null&&state.career)return new[]{c.pos>=mate.pos?1.15f:-1.15f,lane,0,-1.15f,1.15f}.Distinct();return new[]{lane,-1.15f,0,1.15f}.Distinct();}
 /// <summary>
 /// Flat priorities for expanded cards. PlanAI takes the larger of this and its own score, so these
 /// act as minimum values.
 /// </summary>
 float ExpandedAIScore(Racer c,string token,bool near){switch(Catalog.BaseCardName(token)){case "Fuel Margin":case "Final Lap Reserve":return c.fuel<Mathf.Min(1200,track.finish-c.pos+100)?70:0;case "Slow Charge":case "Emergency Reserve":case "Pit Lane Charge":return c.energy<4?55:0;case "Cold Tyres":case "Warm-up Lap":case "Rubber Reserve":return c.grip<3?25:0;case "Clean Rhythm":case "Double Stint":return near?18:0;case "Clear Air":return c.grip<4?12:0;case "Service Kit":return c.pitArmed?20:0;case "Engineer Call":case "Switch Plan":return c.hand.Count<3?10:0;case "Team Signal":return near?5:0;}return 0;}
 /// <summary>
 /// Frames store effective, grip-scaled speed rather than raw speed.
 /// </summary>
 ReplayFrame Snapshot(float time)=>new ReplayFrame{time=time,turn=state.turn,cars=state.racers.Select(r=>new ReplayCar{pos=r.pos,lane=r.lane,speed=Effective(r),off=r.off,dnf=r.dnf,pit=r.pit,finished=r.finished}).ToList()};
 /// <summary>
 /// Only the very first call stores the starting frame, because the list is empty then.
 /// </summary>
 void RecordReplayStart(){if(state.replayFrames==null)state.replayFrames=new List<ReplayFrame>();if(state.moments==null)state.moments=new List<RaceMoment>();replayBefore=Snapshot(state.clock);if(state.replayFrames.Count==0)state.replayFrames.Add(replayBefore);}
 void Moment(string kind,int i,int j,float time,int importance)=>state.moments.Add(new RaceMoment{kind=kind,driver=state.racers[i].id,other=j<0?"":state.racers[j].id,time=time,importance=importance});
 /// <summary>
 /// Compares cars by index between the two snapshots, so racers must keep their order within a
 /// Step.
 /// </summary>
 void RecordReplayEnd(float duration){
  if(replayBefore==null)return;float time=state.clock+duration;var after=Snapshot(time);int old=state.moments.Count;
  for(int i=0;i<after.cars.Count;i++){var b=replayBefore.cars[i];var c=after.cars[i];
   if(!b.off&&c.off)Moment("off_track",i,-1,time,7);
   if(b.off&&!c.off&&!c.dnf)Moment("recovery",i,-1,time,3);
   if(!b.dnf&&c.dnf)Moment("retirement",i,-1,time,8);
   // Only the first finish moment of the race gets importance 10, including a finish added earlier
   // in this same loop.
   if(b.finished==0&&c.finished>0&&!c.dnf)Moment("finish",i,-1,time,state.moments.Any(m=>m.kind=="finish")?5:10);
   for(int j=i+1;j<after.cars.Count;j++){var p=replayBefore.cars[j];var q=after.cars[j];
    // Passes are judged only between cars that stayed on track, out of the pits and unfinished at
    // the start.
    bool ranking=!b.off&&!c.off&&!p.off&&!q.off&&b.pit<=0&&c.pit<=0&&p.pit<=0&&q.pit<=0&&b.finished<=0&&p.finished<=0;
    // A pass is a sign flip of the gap within 100 m. For example, a before-gap of 500-510=-10 and
    // an after-gap of 530-525=+5 give a negative product, so car i took the lead.
    if(ranking&&(b.pos-p.pos)*(c.pos-q.pos)<0&&Mathf.Abs(c.pos-q.pos)<100){int lead=c.pos>q.pos?i:j,behind=lead==i?j:i;Moment("pass",lead,behind,time,4);string first=state.racers[i].id,second=state.racers[j].id;
     // A battle needs at least two passes between the pair within 25 s, counting this one, and no
     // battle for them in the last 12 s.
     if(state.moments.Count(m=>m.kind=="pass"&&time-m.time<=25&&((m.driver==first&&m.other==second)||(m.driver==second&&m.other==first)))>=2&&!state.moments.Any(m=>m.kind=="battle"&&time-m.time<12&&((m.driver==first&&m.other==second)||(m.driver==second&&m.other==first))))Moment("battle",lead,behind,time,9);}
   }
  }
  // Keeps a frame when at least .5 s have passed since the last stored one, when a moment was
  // added, or when the race is complete.
  if(time-state.replayFrames.Last().time>=.5f||state.moments.Count>old||Complete)state.replayFrames.Add(after);
 }
 /// <summary>
 /// Fuel as a 0–1 share of a full tank.
 /// </summary>
 public static float FuelFraction(float fuel)=>Mathf.Clamp01(fuel/FuelCapacity);
 /// <summary>
 /// A tutorial ends once the player finishes without a DNF. Otherwise every racer needs
 /// finished&gt;0, which Retire also sets.
 /// </summary>
 public bool Complete=>state.tutorial&&state.racers.Count>0&&state.racers[0].finished>0&&!state.racers[0].dnf||state.racers.All(c=>c.finished>0);
 /// <summary>
 /// The field has 4 cars in a tutorial, the run's driver count in a career, or 12, matching the
 /// names array. Cars start 9 m apart behind the line, cycling lanes -1.15/0/1.15, paired into
 /// teams by i/2. The player uses the quick deck only if it has at least 5 cards. Quick-race rivals
 /// take shuffled archetype decks in turn. The player is moved to index 0 because the code treats
 /// racers[0] as the player.
 /// </summary>
 public static RaceSimulation New(int track,int series,int view,Profile profile,bool career=false,bool tutorial=false,uint seed=12345){Catalog.Load();var save=new RaceSave{track=track,series=series,view=view,realTime=series==1,profileId=profile.id,career=career,tutorial=tutorial,resultId=System.Guid.NewGuid().ToString("N"),runId=career?profile.run.id:"",randomState=seed};var sim=new RaceSimulation(save);string[] names={profile.name,"Park","Rao","Reyes","Sato","Silva","Diallo","Novak","Morgan","Vega","Quinn","Costa"};int count=tutorial?4:career?profile.run.drivers.Count:12;var standings=career?CareerRules.Standings(profile.run):null;var decks=Enumerable.Range(0,RRAIDecks.Names.Length).ToList();if(!career&&!tutorial)sim.random.Shuffle(decks);for(int i=0;i<count;i++){CareerDriver d=career?standings[i]:null;var c=new Racer{id=d?.id??(i==0?profile.id:Guid.NewGuid().ToString("N")),name=d?.name??names[i],team=d?.team??i/2,pos=-i*9,lane=(i%3-1)*1.15f,deck=(d?.deck??(i==0?(profile.quickDeck.Count>=5?profile.quickDeck:Catalog.PlayerStarter):tutorial?Catalog.Starter:RRAIDecks.Create(decks[(i-1)%decks.Count]))).ToList(),offSide=i%2==0?-1:1};if(!career&&!tutorial&&i>0)c.deckArchetype=RRAIDecks.Names[decks[(i-1)%decks.Count]];if(d!=null){c.straightTier=profile.run.teams[d.team].straight/5;c.rechargeTier=profile.run.teams[d.team].recharge/5;}sim.random.Shuffle(c.deck);sim.Draw(c);save.racers.Add(c);}var playerIndex=save.racers.FindIndex(c=>c.id==profile.id);if(playerIndex>0){var player=save.racers[playerIndex];save.racers.RemoveAt(playerIndex);save.racers.Insert(0,player);}save.randomState=sim.random.state;return sim;}
 /// <summary>
 /// A lap has three gates at multiples of lap/3, and each gate crossed between start and end gets a
 /// time interpolated by distance. In real time the clock has already advanced, so time is counted
 /// back. In turns it is added forward. For example, with lap 3000, start 950, end 1150 and factor
 /// .5, the gate at 1000 has fraction .25, giving time clock+.45 s.
 /// </summary>
 void RecordGates(Racer c,float start,float end,float factor){int first=Mathf.Max(1,Mathf.FloorToInt(Mathf.Max(0,start)/(track.lap/3))+1),last=Mathf.FloorToInt(end/(track.lap/3));for(int gate=first;gate<=last;gate++){float fraction=(gate*track.lap/3-start)/Mathf.Max(.001f,end-start);float time=state.realTime?state.clock-factor*3.6f*(1-fraction):state.clock+factor*3.6f*fraction;c.timingSplits.Add(Mathf.Max(0,time));}}
 /// <summary>
 /// A lane is free if every active car is at least needed away along the lap, using the signed
 /// wrap-around gap, or at least .7 apart sideways. needed converts 1.9 track.length units into lap
 /// distance.
 /// </summary>
 bool Rejoin(Racer c){float needed=1.9f/track.length*track.lap;foreach(var lane in new[]{c.lane,-1.15f,0,1.15f}.Distinct())if(state.racers.Where(r=>r!=c&&r.pit==0&&!r.off&&r.finished==0).All(r=>Mathf.Abs(Mathf.Repeat(c.pitExit-r.pos+track.lap/2,track.lap)-track.lap/2)>=needed||Mathf.Abs(track.Lane(c.pitExit,lane)-track.Lane(r.pos,r.lane))>=.7f)){c.lane=lane;return true;}return false;}
 /// <summary>
 /// Grip adds 2% per point, capped at 240. For example, speed 200 with grip 5 gives 220.
 /// </summary>
 public float Effective(Racer c)=>Mathf.Min(240,c.speed*(1+.02f*c.grip));
 /// <summary>
 /// Inverse of Effective, so scaled speed cannot exceed 240. For example, grip 5 caps raw speed at
 /// about 218.2.
 /// </summary>
 public void Cap(Racer c){float cap=240/(1+.02f*c.grip);c.speed=Mathf.Min(c.speed,cap);c.targetSpeed=Mathf.Min(c.targetSpeed,cap);}
 /// <summary>
 /// Matches the exact token, unlike ExhaustName, which compares base names.
 /// </summary>
 void ExhaustPitPreparation(Racer c){if(c.lockIndex>=0&&c.lockIndex<c.hand.Count){if(c.hand[c.lockIndex]=="Pit Preparation")c.lockIndex=-1;else c.lockIndex-=c.hand.Take(c.lockIndex).Count(n=>n=="Pit Preparation");}c.hand.RemoveAll(n=>n=="Pit Preparation");c.deck.RemoveAll(n=>n=="Pit Preparation");c.discard.RemoveAll(n=>n=="Pit Preparation");}
 /// <summary>
 /// Fills the hand to 5 plus any draw bonus, then resets the bonus. An empty deck is refilled by
 /// shuffling the discard. Drawing stops when both are empty.
 /// </summary>
 public void Draw(Racer c){if(c.miracleUsed)ExhaustName(c,"Miracle");if(c.pitPreparationUsed)ExhaustPitPreparation(c);int size=5+c.nextDraw;c.nextDraw=0;while(c.hand.Count<size){if(c.deck.Count==0){c.deck=c.discard.ToList();c.discard.Clear();random.Shuffle(c.deck);}if(c.deck.Count==0)break;var card=c.deck[c.deck.Count-1];c.deck.RemoveAt(c.deck.Count-1);c.hand.Add(card);}}
 public bool Slipstream(Racer c)=>state.racers.Any(o=>o!=c&&o.finished==0&&!o.off&&o.pit==0&&Mathf.Repeat(o.pos-c.pos,track.lap)>.01f&&Mathf.Repeat(o.pos-c.pos,track.lap)<=30);
 /// <summary>
 /// Expanded rules are checked first. The battery check uses the token's cost, so a Commitment
 /// discount applies.
 /// </summary>
 public string Blocked(Racer c,string name){string reason=ExpandedBlocked(c,name);if(reason!="")return reason;string token=name;name=Catalog.BaseCardName(name);if(name=="Pit Preparation"&&c.pitPreparationUsed)return "Pit Preparation already used this race";if(c.finished>0||c.off||c.pit>0)return "Not available during recovery/service";if(c.energy<CardCost(c,token))return "Not enough battery";if(name=="Second Wind"&&c.energy!=0)return "Requires zero battery";if(name=="Calculated Risk"&&c.grip<2)return "Requires 2 grip";if(name=="Regenerative Braking"&&c.speed<60)return "Requires at least 60 km/h";if(name=="Slipstream"&&!Slipstream(c))return "Requires a car within 30m ahead";if(name=="Miracle"&&c.miracle||name=="Corner Rhythm"&&c.rhythm||name=="Pit Preparation"&&c.pitPrepared||name=="Perfect Sequence"&&c.sequence>0)return "Already armed";return "";}
 /// <summary>
 /// With planning, real-time AI writes speed, which RealStep has temporarily loaded with
 /// targetSpeed. Speed is clamped to 20–300 and then capped by grip. The card is removed before
 /// ExpandedEffect runs, and lockIndex shifts if an earlier card was removed.
 /// </summary>
 public bool Play(Racer c,int index,bool planning=false){if(index<0||index>=c.hand.Count)return false;string name=c.hand[index],effect=Catalog.BaseCardName(name);string check=Blocked(c,name);if(check!=""){message=check;return false;}var card=Catalog.Card(effect);c.energy-=CardCost(c,name);c.nextDraw+=card.draw;float s=state.realTime&&!planning?c.targetSpeed:c.speed;s=Mathf.Clamp(s+card.speed,20,300);switch(effect){case "Grip":case "Boost":case "Trail Braking":c.grip=Mathf.Min(5,c.grip+1);break;case "Charge":c.energy=Mathf.Min(5,c.energy+3);break;case "Charge 1":c.energy=Mathf.Min(5,c.energy+1);break;case "Second Wind":c.energy=Mathf.Min(5,c.energy+2);break;case "Regenerative Braking":case "Slipstream":c.energy=Mathf.Min(5,c.energy+1);break;case "Fuel":c.fuel=Mathf.Min(FuelCapacity,c.fuel+750);if(c.stalled){c.stalled=false;s=20;}break;case "Fresh Rubber":c.grip=5;break;case "Calculated Risk":c.grip-=2;break;case "Miracle":c.miracle=true;break;case "Corner Rhythm":c.rhythm=true;break;case "Pit Preparation":c.pitPrepared=true;c.pitPreparationUsed=true;break;case "Perfect Sequence":c.sequence=2;break;}if(state.realTime&&!planning)c.targetSpeed=s;else c.speed=s;Cap(c);c.hand.RemoveAt(index);c.discard.Add(name);c.cardsPlayed++;RememberPlayed(c,effect);if(c==state.racers[0]){if(state.playedThisTurn==null)state.playedThisTurn=new List<string>();state.playedThisTurn.Add(effect);}if(c.lockIndex==index)c.lockIndex=-1;else if(c.lockIndex>index)c.lockIndex--;if(effect=="Pit Preparation")ExhaustPitPreparation(c);ExpandedEffect(c,name);message=effect+" played";return true;}
 /// <summary>
 /// Costs 1 battery and is limited to once per turn in turn mode. A locked card survives as the new
 /// hand[0] while the rest is discarded and redrawn.
 /// </summary>
 public bool Refresh(Racer c){if(state.tutorial&&state.training!=null&&c==state.racers[0]&&state.training.required!=""){message="Finish this card lesson before refreshing your hand.";return false;}if(!string.IsNullOrEmpty(c.pendingChoice)||c.finished>0||c.off||c.pit>0||c.energy<1||c.hand.Count==0||(!state.realTime&&c.refreshTurn==state.turn))return false;string locked=c.lockIndex>=0&&c.lockIndex<c.hand.Count?c.hand[c.lockIndex]:null;if(locked!=null)c.hand.RemoveAt(c.lockIndex);c.discard.AddRange(c.hand);c.hand.Clear();if(locked!=null)c.hand.Add(locked);c.lockIndex=locked!=null?0:-1;c.energy--;c.refreshTurn=state.turn;Draw(c);message="Hand refreshed";return true;}
 /// <summary>
 /// Setting finished to at least 1 makes Complete count the retired car. dnf sorts it last in
 /// Results.
 /// </summary>
 public void Retire(Racer c){c.dnf=true;c.finished=Math.Max(1,state.turn);c.speed=c.targetSpeed=0;c.charge=c.emptySeconds=0;c.pitArmed=false;c.stalled=false;message=c.name+" retired. The rest of the field continues.";}
 /// <summary>
 /// Acts only at zero fuel for a car not finished or pitting. A true result stops Advance. If any
 /// fuel-restoring card remains in any pile, the car stalls in place until one is played; otherwise
 /// it retires.
 /// </summary>
 public bool FuelStop(Racer c){if(c.finished>0||c.pit>0||c.fuel>0)return false;c.fuel=0;c.charge=c.emptySeconds=0;c.speed=c.targetSpeed=0;if(c.hand.Concat(c.deck).Concat(c.discard).Any(n=>n=="Fuel"||n=="Fuel Margin"||n=="Final Lap Reserve"))c.stalled=true;else Retire(c);return true;}
 /// <summary>
 /// The AI arms a pit before the final lap when its fuel cannot cover the smaller of the distance
 /// to the finish and the next pit entry plus a lap plus 100 m. It plays at most 10 cards, each
 /// time choosing the highest positive score. Speed cards score by how much closer they bring
 /// effective speed to the target: the corner window midpoint when braking, else 160. For example,
 /// at effective 150 with target 100, grip 2 and a -30 card, the result is 124.8, scoring
 /// 50-24.8=25.2.
 /// </summary>
 public void PlanAI(Racer c){if(c.finished>0||c.off||c.pit>0)return;float toEntry=Mathf.Repeat(track.lap-track.PitEntryOffset-c.pos,track.lap);c.pitArmed=c.pos<track.finish-track.lap&&c.fuel<Mathf.Min(track.finish-c.pos,toEntry+track.lap+100)&&c.pos+toEntry<track.finish-100;for(int n=0;n<10;n++){var corner=track.Next(c.pos+.01f,out float before);bool braking=before<Mathf.Max(150,c.speed*.6f);float want=braking?(corner.min+corner.max)/2:160;int choice=-1;float score=0;for(int i=0;i<c.hand.Count;i++){var name=c.hand[i];if(Blocked(c,name)!="")continue;float v=0;var card=Catalog.Card(name);if((name=="Charge" || name=="Charge 1") && c.energy<5)v=60;else if(name=="Fuel"&&c.fuel<Mathf.Min(2750,track.finish-c.pos+100))v=70;else if(name=="Second Wind")v=90;else if(name=="Miracle"&&braking&&c.grip<2)v=40;else if(name=="Pit Preparation"&&c.pitArmed)v=35;else if(name=="Corner Rhythm"&&c.grip<5)v=15;else if(card.draw>0&&c.nextDraw<3&&c.energy-card.cost>=1)v=8;else if(card.speed!=0||name=="Grip"||name=="Fresh Rubber"){float after=c.speed+card.speed;int nextGrip=name=="Fresh Rubber"?5:c.grip+((name=="Grip"||name=="Boost"||name=="Trail Braking")?1:0);float capped=Mathf.Min(240,Mathf.Clamp(after,20,300)*(1+.02f*Mathf.Min(5,nextGrip)));v=Mathf.Abs(Effective(c)-want)-Mathf.Abs(capped-want);if(braking&&capped>corner.max)v-=40;if(c.grip<2&&capped<=corner.max&&nextGrip>c.grip)v+=25;}v=Mathf.Max(v,ExpandedAIScore(c,name,braking));if(v>score){score=v;choice=i;}}if(choice<0)break;Play(c,choice,true);}if(c.energy>0&&c.hand.Count>0&&(c.speed<80||Effective(c)>track.Next(c.pos+.01f,out _).max))Refresh(c);if(c.stalled&&c.fuel==0)Retire(c);}
 /// <summary>
 /// Nothing moves while any choice is pending. Leaders move first, with ties broken by id, so each
 /// car reserves space only against cars already moved. factor*3.6 is the turn's duration in
 /// seconds: the default .5 gives 1.8 s, and a car at 100 km/h covers 50 m.
 /// </summary>
 public void Step(float factor=.5f,bool ai=true){if(state.racers.Any(c=>!string.IsNullOrEmpty(c.pendingChoice)))return;foreach(var c in state.racers.Skip(1))if(ai)PlanAI(c);BeginTelemetry();boundary=state.racers.Select(c=>c.Copy()).ToList();var done=new List<Racer>();foreach(var racer in state.racers.OrderByDescending(c=>c.pos).ThenBy(c=>c.id)){Advance(racer,factor,done);done.Add(racer);}EndTelemetry(factor*3.6f);ExpandedTurnEnd();state.turn++;state.clock+=factor*3.6f;state.randomState=random.state;state.complete=Complete;}
 /// <summary>
 /// The turn number is derived from tenths of clock seconds. AI planning runs when that count is a
 /// multiple of 20. Speed eases toward targetSpeed at 40 km/h per second when slowing and 20 when
 /// speeding up. Passing dt/3.6 as factor turns km/h times seconds into metres.
 /// </summary>
 public void RealStep(float dt){state.clock+=dt;state.turn=(int)(state.clock*10)+1;bool planTick=(int)(state.clock*10)%20==0;foreach(var racer in state.racers)if(racer.finished<=0){if(racer.wait>0)racer.wait=Mathf.Max(0,racer.wait-dt);if(planTick&&racer!=state.racers[0]){float kmh=racer.speed;racer.speed=racer.targetSpeed;PlanAI(racer);racer.targetSpeed=racer.speed;racer.speed=kmh;}racer.speed=Mathf.MoveTowards(racer.speed,racer.targetSpeed,(racer.targetSpeed<racer.speed?40:20)*dt);Cap(racer);}boundary=state.racers.Select(c=>c.Copy()).ToList();var done=new List<Racer>();foreach(var racer in state.racers.OrderByDescending(c=>c.pos)){Advance(racer,dt/3.6f,done);done.Add(racer);}state.randomState=random.state;state.complete=Complete;}
 /// <summary>
 /// Tries holding back 0, 1, 2… whole metres and, for each, every lane from LaneChoices. Each try
 /// samples 25 points along both this car's path and each moved rival's path from its boundary
 /// copy. A lane change completes in the first quarter of the move. An overlap already present at
 /// the first sample is ignored so cars starting side by side are not frozen. It returns 0 when no
 /// option is clear.
 /// </summary>
 public float Reserve(Racer c,float amount,List<Racer> reserved){float needed=1.9f/track.length*track.lap;float lane=c.lane;foreach(float holdBack in Enumerable.Range(0,Mathf.CeilToInt(amount)+1).Select(i=>(float)i)){foreach(var newLane in LaneChoices(c,lane)){bool clear=true;float allowed=Mathf.Max(0,amount-holdBack);foreach(var other in reserved){if(other.off||other.pit>0||other.finished>0)continue;var o=boundary?.FirstOrDefault(x=>x.id==other.id)??other;for(int i=0;i<=24;i++){float fraction=i/24f,after=c.pos+allowed*fraction,reservedPos=Mathf.Lerp(o.pos,other.pos,fraction);float gap=Mathf.Abs(Mathf.Repeat(after-reservedPos+track.lap/2,track.lap)-track.lap/2),lateral=Mathf.Abs(track.Lane(after,Mathf.Lerp(lane,newLane,Mathf.Min(1,fraction*4)))-track.Lane(reservedPos,Mathf.Lerp(o.lane,other.lane,Mathf.Min(1,fraction*4))));if(gap<needed&&lateral<.7f){float originalGap=Mathf.Abs(Mathf.Repeat(c.pos-o.pos+track.lap/2,track.lap)-track.lap/2);if(i==0&&originalGap<needed)continue;clear=false;break;}}if(!clear)break;}if(clear){c.lane=newLane;return allowed;}}}return 0;}
 /// <summary>
 /// A pit stop lasts two Advance calls, or one with Pit Preparation. The final call waits until
 /// Rejoin finds a lane. On exit the car is placed at pitExit with full fuel, grip 5, at least 3
 /// battery and a fresh hand.
 /// </summary>
 public void Advance(Racer c,float factor,List<Racer> reserved){if(c.finished>0||FuelStop(c))return;Cap(c);if(c.wait>0)return;if(c.pit>0){if(c.pit==1&&!Rejoin(c)){if(state.realTime)c.wait=.3f;return;}c.pit--;if(c.pit==0){RecordGates(c,c.pos,c.pitExit,factor);c.pos=c.pitExit;c.fuel=FuelCapacity;c.energy=Mathf.Max(3,c.energy);c.grip=5;RestoreServiceCard(c);c.pitChargeLocked=false;c.discard.AddRange(c.hand);c.hand.Clear();c.lockIndex=-1;Draw(c);}else if(state.realTime)c.wait=2;return;}
 // Recovery costs one Advance without movement. Speed is lowered so that effective speed fits the
 // next corner's maximum.
 if(c.off){c.off=false;c.speed=Mathf.Min(c.speed,track.Next(c.pos+.01f,out _).max/(1+.02f*c.grip));c.targetSpeed=c.speed;return;}
 // straightTier adds 5% per tier outside corners, and movement never exceeds remaining fuel. The
 // pit is disarmed if the next entry falls in the final lap; otherwise movement stops at the
 // entry.
 float start=c.pos,distance=Mathf.Min(c.fuel,c.speed*factor*(track.InCorner(c.pos)?1:1+.05f*c.straightTier));float toEntry=Mathf.Repeat(track.lap-track.PitEntryOffset-Mathf.Repeat(c.pos,track.lap),track.lap);if(c.pos+toEntry>=track.finish-track.lap)c.pitArmed=false;if(c.pitArmed)distance=Mathf.Min(distance,toEntry);distance=Reserve(c,distance,reserved);
 // Corners are visited in order ahead. The key lap:index makes each corner count once per lap,
 // even across several calls.
 foreach(var corner in track.corners.OrderBy(k=>Mathf.Repeat(track.Entry(k)-c.pos,track.lap))){float actual=Mathf.Repeat(track.Entry(corner)-c.pos,track.lap);if(actual>distance+.0001f)continue;string key=Mathf.FloorToInt((c.pos+actual)/track.lap)+":"+Array.IndexOf(track.corners,corner);if(c.checks.Contains(key))continue;c.checks.Add(key);
  // Entering a corner always spends one grip if available. Each 20 km/h over the maximum then
  // needs one more grip, and an active Double Stint covers one of them. For example, at speed 175,
  // maximum 130 and grip 4, one grip is spent on entry, leaving 3. The overspeed needs
  // ceil(45/20)=3 more, so grip ends at 0, the car stays on track and exits at 115.
  float speed=Effective(c);AddTelemetry(c,c.pos+actual,speed);int usedNow=Mathf.Min(1,c.grip);c.grip-=usedNow;int needed=Mathf.CeilToInt(Mathf.Max(0,speed-corner.max)/20);int usedStint=c.doubleStint>0?Mathf.Min(1,needed):0;if(c.doubleStint>0)c.doubleStint--;int usedCard=Mathf.Min(c.grip,Mathf.Max(0,needed-usedStint));c.grip-=usedCard;usedCard+=usedStint;
  // Being off track truncates the move at the corner and cuts speed by 20, 40 or 80 km/h as the
  // grip shortfall grows, with a floor of 20. An armed Miracle absorbs one such failure. A perfect
  // entry earns battery and settles Perfect Sequence, Clean Rhythm and Corner Rhythm. The new
  // speed is stored divided by the grip factor so that Effective reproduces the clamped entry
  // speed.
  bool offTrack=speed>corner.max&&usedCard<needed;bool perfect=speed>=corner.min&&speed<=corner.max;if(c.sequence>0){c.sequence=perfect?c.sequence-1:0;if(perfect&&c.sequence==0)c.energy=Mathf.Min(5,c.energy+3);}if(perfect){c.perfectTurn=state.turn;if(c.cleanRhythm){c.fuel=Mathf.Min(FuelCapacity,c.fuel+100);c.cleanRhythm=false;}c.energy=Mathf.Min(5,c.energy+1);if(c.rhythm){c.grip=Mathf.Min(5,c.grip+usedNow);c.rhythm=false;}}if(offTrack&&!c.miracle){c.off=true;c.charge=0;c.speed=Mathf.Max(20,c.speed-(needed-usedCard<=2?20:needed-usedCard<=4?40:80));distance=actual;c.wait=state.realTime?2:0;c.lastCorner="OFF TRACK · "+Mathf.CeilToInt(speed)+" / "+corner.max+" km/h";break;}if(offTrack){c.miracle=false;c.lastCorner="Miracle prevented an off-track failure";}else{c.speed=Mathf.Clamp(speed-usedCard*20,20,corner.max)/(1+.02f*c.grip);c.lastCorner=perfect?"PERFECT ENTRY · +1 battery":speed<corner.min?"SLOW SAFE ENTRY":"RESCUED · "+usedCard+" grip";}AddTelemetry(c,c.pos+actual+.001f,Effective(c));if(c==state.racers[0])message=c.lastCorner;
 }
 // Fuel burns one unit per metre moved. Distance charges battery at one point per 250 m, scaled by
 // rechargeTier. For example, 300 m gives +1 with 50 left. Time also tops up one point per 3.6 s
 // below full.
 if(c.pitArmed&&toEntry<=distance&&!c.off){distance=toEntry;c.pitEntry=c.pos+distance;c.pitExit=c.pitEntry+track.PitEntryOffset+track.PitExitOffset;c.pit=c.pitPrepared?1:2;c.pitPrepared=false;c.pitArmed=false;c.wait=state.realTime?2:0;}c.pos=Mathf.Min(track.finish,c.pos+distance);float moved=c.pos-start;RecordGates(c,start,c.pos,factor);c.fuel=Mathf.Max(0,c.fuel-moved);if(!c.off&&c.pit==0){c.charge+=moved*(1+.05f*c.rechargeTier);while(c.charge>=250){c.charge-=250;c.energy=Mathf.Min(5,c.energy+1);c.emptySeconds=0;}if(c.energy<5){c.emptySeconds+=factor*3.6f*(1+.05f*c.rechargeTier);if(c.emptySeconds>=3.6f){c.energy++;c.emptySeconds=0;c.charge=0;}}else c.emptySeconds=0;}
 // finishTick adds the fraction of this move needed to reach the line. For example, start 2980,
 // finish 3000 and distance 40 give turn+.5, which ranks finishers within the same turn.
 if(c.hand.Count==0)Draw(c);if(c.pos>=track.finish){c.finished=state.turn;c.finishTick=state.turn+(track.finish-start)/Mathf.Max(distance,.001f);c.miracle=c.rhythm=c.pitPrepared=false;c.nextDraw=c.sequence=0;}FuelStop(c);}
 /// <summary>
 /// Non-DNF cars come first, then earlier finishTick, then unfinished cars by distance covered.
 /// </summary>
 public List<Racer> Results()=>state.racers.OrderBy(c=>c.dnf).ThenBy(c=>c.finished>0?c.finishTick:float.MaxValue).ThenByDescending(c=>c.pos).ToList();
 public void RememberPlayed(Racer racer,string card){if(!pendingPlayed.TryGetValue(racer.id,out var queue))pendingPlayed[racer.id]=queue=new List<string>();queue.Add(card);}
 public float ReferenceSpeed(float distance){if(referenceLap==null||referenceTrack!=track){referenceTrack=track;referenceLap=new RRLapReference(track);}return referenceLap.Speed(distance);}
 /// <summary>
 /// Only unfinished racers get a record. The lap is clamped so grid positions behind the line count
 /// as lap 0.
 /// </summary>
 void BeginTelemetry(){if(state.telemetry==null)state.telemetry=new List<TurnRecord>();if(state.playedThisTurn==null)state.playedThisTurn=new List<string>();if(state.driverTelemetry==null)state.driverTelemetry=new List<DriverTelemetry>();recordings.Clear();RecordReplayStart();foreach(var c in state.racers)if(c.finished<=0){List<string> cards=c==state.racers[0]?state.playedThisTurn.ToList():pendingPlayed.TryGetValue(c.id,out var pending)?pending.ToList():new List<string>();recordings[c.id]=new TurnRecord{turn=state.turn,lap=Mathf.Clamp(Mathf.FloorToInt(Mathf.Max(0,c.pos)/track.lap),0,track.laps-1),start=c.pos,grip=c.grip,battery=c.energy,fuel=c.fuel,service=c.pit>0,recovery=c.off,cards=cards};AddTelemetry(c,c.pos,Effective(c));}}
 /// <summary>
 /// Samples are dropped for racers with no record this Step.
 /// </summary>
 void AddTelemetry(Racer p,float distance,float speed){if(recordings.TryGetValue(p.id,out var record))record.samples.Add(new SpeedSample(distance,speed,ReferenceSpeed(distance)));}
 /// <summary>
 /// The player's records go to state.telemetry and each rival's to its own driverTelemetry entry.
 /// The per-turn played lists are cleared only after the replay moments are computed.
 /// </summary>
 void EndTelemetry(float duration){foreach(var p in state.racers){if(!recordings.TryGetValue(p.id,out var record))continue;record.end=p.pos;record.service|=p.pit>0;record.recovery|=p.off;record.outcome=p.dnf?"DNF":p.off?"OFF TRACK":record.service?"PIT SERVICE":record.recovery?"RECOVERY":p.lastCorner;AddTelemetry(p,p.pos,Effective(p));if(p==state.racers[0])state.telemetry.Add(record);else {var driver=state.driverTelemetry.FirstOrDefault(d=>d.id==p.id);if(driver==null)state.driverTelemetry.Add(driver=new DriverTelemetry{id=p.id});driver.turns.Add(record);}}RecordReplayEnd(duration);state.playedThisTurn.Clear();pendingPlayed.Clear();recordings.Clear();}
}}
