/*
 * Runs the between-race story evenings of a career and a command-line preview harness for them.
 * AfterRace resets the evening held in the run's StoryState and picks an incident from the race.
 * Prepare then offers three scenes, Select and Respond take the player's choice, RespondIncident
 * answers any incident, and Finish closes the evening. Every method reaches the shared state
 * through Ensure, and scene data is loaded once from a JSON resource. With the preview flag,
 * RRStoryPilot starts a throwaway career in a separate save folder. It advances race numbers
 * without simulating races and opens each evening in turn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public static class RRStory
    {
        /// <summary>
        /// Cached scene catalogue; it stays null until Scenes is first read.
        /// </summary>
        static StoryScene[] scenes;
        /// <summary>
        /// The first access parses the "Data/story-pilot" TextAsset with JsonUtility and keeps the
        /// result for the rest of the process.
        /// </summary>
        public static StoryScene[] Scenes=>scenes??(scenes=JsonUtility.FromJson<StoryCatalogue>(Resources.Load<TextAsset>("Data/story-pilot").text).scenes);
        /// <summary>
        /// Uses First, so an id missing from the catalogue throws rather than returning null.
        /// </summary>
        public static StoryScene Scene(string id)=>Scenes.First(s=>s.id==id);
        public static StoryState Ensure(Career run)
        {
            if(run.story!=null)return run.story;
            // FNV-1a hash of the run id seeds the story random stream, so two runs with the same
            // id draw the same offers; a null id hashes as an empty string.
            uint h=2166136261;foreach(char c in run.id??"")h=(h^c)*16777619;
            // Starting completedBreak at the current race means a story created mid-career never
            // counts earlier breaks as open.
            run.story=new StoryState{random=h,breakRace=run.race,completedBreak=run.race};
            return run.story;
        }
        public static bool Pending(Career run)=>run?.story!=null&&!run.story.resolved;
        /// <summary>
        /// Clears the previous evening and classifies the race just run into at most one incident.
        /// </summary>
        public static void AfterRace(Profile profile,RaceSimulation sim)
        {
            var run=profile.run;var s=Ensure(run);s.breakRace=run.race;s.resolved=false;
            s.selected=s.outcome=s.incident=s.incidentReply="";s.offers.Clear();s.incidentRivalId="";
            var moments=sim.state.moments??new List<RaceMoment>();
            // Incidents are checked in priority order: a battle involving the player, then
            // retirement, then leaving the track, then a setback after every fourth race when the
            // player is fourth or lower in the standings.
            var battle=moments.FirstOrDefault(m=>m.kind=="battle"&&(m.driver==profile.id||m.other==profile.id));
            if(battle!=null)
            {
                s.incidentRivalId=battle.driver==profile.id?battle.other:battle.driver;
                // The battle opponent becomes the long-term rival only while the rival thread is
                // still at step 0.
                if(s.rival==0)s.rivalId=s.incidentRivalId;
                s.incident="battle";
            }
            else if(sim.state.racers.First(r=>r.id==profile.id).dnf)s.incident="retirement";
            else if(moments.Any(m=>m.kind=="off_track"&&m.driver==profile.id))s.incident="off_track";
            else if(run.race%4==0&&CareerRules.Standings(run).FindIndex(d=>d.id==profile.id)>=3)s.incident="setback";
        }
        public static string Rival(Profile p)
        {
            var s=Ensure(p.run);var r=p.run.drivers.FirstOrDefault(x=>x.id==s.rivalId);
            // Without a stored rival, the first driver who is neither the player nor a team-mate
            // is chosen and kept, so the name stays stable.
            if(r==null)r=p.run.drivers.First(x=>x.id!=p.id&&x.team!=p.run.drivers.First(y=>y.id==p.id).team);
            s.rivalId=r.id;return r.name;
        }
        /// <summary>
        /// Calls Rival even when the text has no placeholder, so formatting any text can fix the
        /// rival choice.
        /// </summary>
        public static string Words(Profile p,string text)=>(text??"").Replace("{rival}",Rival(p));
        /// <summary>
        /// Maps a break to a quarter of the season: breakRace 1–4 gives 0, 5–8 gives 1, and 13 or
        /// later is clamped to 3.
        /// </summary>
        public static int Segment(StoryState s)=>Mathf.Clamp((s.breakRace-1)/4,0,3);
        public static bool Eligible(StoryState s,StoryScene e)
        {
            if(e.thread=="ambient")return true;
            if(s.completed.Contains(e.id))return false;
            if(e.thread=="main")
            {
                // At the final break, only the closing main scene qualifies, and only after step 7
                // is done.
                if(s.breakRace>=CareerRules.Races)return e.step==8&&s.main==7;
                int segment=Segment(s),max=segment==3?1:2;
                // Main scenes advance one step at a time, at most two per segment (one in the
                // last), and never past that segment's cap. Example: in segment 1 with main at 3,
                // step 4 qualifies once, but step 5 waits for segment 2.
                return e.step==s.main+1&&e.step<=7&&s.mainSegments[segment]<max&&e.step<=new[]{2,4,6,7}[segment];
            }
            if(s.breakRace>=CareerRules.Races)return false;
            if(e.thread=="friends")return e.step==s.friends+1;
            // Threads other than main, friends and rival, such as single scenes, are eligible
            // whenever they are not completed.
            return e.thread!="rival"||e.step==s.rival+1;
        }
        public static void Prepare(Profile p)
        {
            var s=Ensure(p.run);
            // Does nothing once offers, a choice or an outcome exist, so repeated calls leave an
            // evening unchanged.
            if(s.resolved||s.offers.Count>0||s.selected!=""||s.outcome!="")return;
            if(s.breakRace>=CareerRules.Races)
            {
                // The final break skips the offer list: it opens the closing scene directly or
                // writes the ending as the outcome.
                if(s.main==7)s.selected="m8";else s.outcome=Ending(p);
                return;
            }
            var rng=new RandomStream(s.random);
            // Ambient scenes are left out here and used only as filler when fewer than three
            // scenes are eligible.
            var all=Scenes.Where(e=>Eligible(s,e)&&e.thread!="ambient").ToList();
            var chosen=new List<StoryScene>();
            var main=all.FirstOrDefault(e=>e.thread=="main");
            if(main!=null)chosen.Add(main);
            StoryScene Pick(List<StoryScene> candidates)
            {
                if(candidates.Count==0)return null;
                // Prefers candidates whose art differs from scenes already chosen, but falls back
                // to all candidates if none do.
                var fresh=candidates.Where(e=>!chosen.Any(c=>c.art==e.art)).ToList();
                if(fresh.Count>0)candidates=fresh;
                var returning=candidates.Where(e=>s.seen.Any(v=>v.id==e.id&&v.race==s.breakRace-1)).ToList();
                // A scene offered at the previous break has a 55% chance to be picked again;
                // otherwise first-time offers are preferred.
                if(returning.Count>0&&rng.Range(100)<55)return returning[rng.Range(returning.Count)];
                var first=candidates.Where(e=>!returning.Contains(e)).ToList();
                return first.Count>0?first[rng.Range(first.Count)]:candidates[rng.Range(candidates.Count)];
            }
            var social=Pick(all.Where(e=>e.thread=="friends"||e.thread=="rival").ToList());if(social!=null)chosen.Add(social);
            var single=Pick(all.Where(e=>e.thread=="single").ToList());if(single!=null)chosen.Add(single);
            // Fills up to three slots; if nothing eligible remains, the first unchosen ambient
            // scene is used, and it throws if none exist.
            while(chosen.Count<3){chosen.Add(Pick(all.Where(e=>!chosen.Contains(e)).ToList())??Scenes.First(e=>e.thread=="ambient"&&!chosen.Contains(e)));}
            foreach(var e in chosen)
            {
                var v=s.seen.FirstOrDefault(x=>x.id==e.id);
                // Each offer keeps a 0–99 roll drawn now, so a chance outcome is fixed before the
                // player chooses.
                s.offers.Add(new StoryOffer{id=e.id,returning=v!=null,roll=rng.Range(100)});
                if(v==null){v=new StorySeen{id=e.id};s.seen.Add(v);}
                v.count++;v.race=s.breakRace;
            }
            // Shuffling hides the main scene's first position, and storing the stream state keeps
            // later draws from repeating.
            rng.Shuffle(s.offers);s.random=rng.state;
        }
        public static bool Select(Profile p,string id)
        {
            // A choice is accepted only for an offered id and only once per evening.
            var s=Ensure(p.run);if(s.resolved||s.selected!=""||s.outcome!=""||!s.offers.Any(o=>o.id==id))return false;
            s.selected=id;return true;
        }
        public static string Context(Profile p,StoryScene e)
        {
            var s=Ensure(p.run);string body=Words(p,e.body);
            if(e.thread=="main"&&e.step>1)
            {
                // Main scenes after the first add a line chosen by trust: 2 or more, below 0, or
                // in between.
                body+="\n\n"+(s.trust>=2?"Mara speaks freely with you now.":s.trust<0?"Mara is careful about what she promises you.":"You and Mara are still learning how much to trust each other.");
                if(e.step==5)body+=" "+(s.flags.Contains("secret")?"The early work was kept private; explaining its history will take care.":"Your shared test log gives you something concrete to show.");
                if(e.step==7)body+=" The approved unit improves "+(s.flags.Contains("recharge")?"battery recharge":"straight-line speed")+" by one tier (+5%) for both team cars.";
            }
            if(e.thread=="friends"&&e.step>1)body+="\n\n"+(s.flags.Contains("club")||s.flags.Contains("organise")?"They remember that you asked about the club before offering advice.":"They have made a point of asking how you are, not where you finished.");
            if(e.thread=="rival"&&e.step>1)body+="\n\n"+(s.respect>0?Words(p,"{rival} greets you without the old defensiveness."):Words(p,"{rival} keeps the conversation polite and competitive."));
            // With the "methods" flag, one sentence of r3's body is swapped for another; the match
            // needs the rival name already filled in.
            if(e.id=="r3"&&s.flags.Contains("methods"))
                body=body.Replace(Words(p,"{rival} returns the notes you lent them, with one extra page."),Words(p,"{rival} brings a page of their own notes. ‘You kept your method private. I still thought you might find this useful.’"));
            if(e.id=="m8")body+="\n\n"+Ending(p);
            return body;
        }
        public static string ChoiceDetails(StoryChoice c)
        {
            var items=new List<string>();
            if(c.cost>0)items.Add("Cost $"+c.cost);
            if(c.cash>0)items.Add("Receive $"+c.cash);
            if(!string.IsNullOrEmpty(c.card))items.Add("Receive "+c.card);
            // The spy effect is fixed text; its result comes from the offer roll in Respond.
            if(c.spy)items.Add("50% +1 speed tier / 50% −5 championship points");
            return string.Join(" · ",items);
        }
        public static bool Respond(Profile p,int index)
        {
            var run=p.run;var s=Ensure(run);if(s.resolved||s.selected==""||s.outcome!="")return false;
            var scene=Scene(s.selected);if(index<0||index>=scene.choices.Length)return false;
            var choice=scene.choices[index];
            // Fails without change when the player cannot pay the cost.
            var driver=run.drivers.First(d=>d.id==p.id);if(driver.cash<choice.cost)return false;
            // Applies the net amount in one step: cost 100 and cash 0 leaves the driver 100
            // poorer.
            driver.cash+=choice.cash-choice.cost;
            s.trust+=choice.trust;s.friendship+=choice.friends;s.respect+=choice.rival;
            if(!string.IsNullOrEmpty(choice.flag)&&!s.flags.Contains(choice.flag))s.flags.Add(choice.flag);
            string reply=Words(p,choice.reply);
            // The card is always added to owned, but added to available only once, with
            // availableAfter growing in step with it.
            if(!string.IsNullOrEmpty(choice.card)){driver.owned.Add(choice.card);
                if(!driver.available.Contains(choice.card)){driver.available.Add(choice.card);driver.availableAfter.Add(run.race);}
                if(!p.discoveries.Contains(choice.card))p.discoveries.Add(choice.card);}
            var team=run.teams[driver.team];
            if(choice.upgrade=="project")
            {
                // The project upgrade goes to recharge when the "recharge" flag was chosen
                // earlier, otherwise to straight-line speed; both current and base values rise by
                // 5.
                if(s.flags.Contains("recharge")){team.recharge+=5;team.baseRecharge+=5;}
                else {team.straight+=5;team.baseStraight+=5;}
            }
            if(choice.spy)
            {
                // Rolls 0–49 upgrade the team and 50–99 cost 5 points, an even split that the
                // offer fixed when it was made.
                int roll=s.offers.First(o=>o.id==scene.id).roll;
                if(roll<50)
                {
                    team.straight+=5;team.baseStraight+=5;
                    reply="The notes check out. Your engineers turn them into a straight-line upgrade: +1 tier (+5%) for both team cars. The $100 is spent.";
                    s.flags.Add("spy-upgrade");
                }
                else
                {
                    driver.points-=5;driver.earned-=5;
                    reply="The exchange is exposed. You lose 5 championship points, also deducted from the team total. The $100 is gone. Negative points are possible.";
                    s.flags.Add("spy-caught");
                }
            }
            // Thread progress is set to the scene's step, and only main steps up to 7 count
            // against the segment quota.
            if(scene.thread=="main"){s.main=scene.step;if(scene.step<=7)s.mainSegments[Segment(s)]++;}
            else if(scene.thread=="friends")s.friends=scene.step;
            else if(scene.thread=="rival")s.rival=scene.step;
            if(scene.thread!="ambient")s.completed.Add(scene.id);
            s.journal.Add("After race "+s.breakRace+": "+Words(p,scene.title)+" — "+choice.label+"\n"+reply);
            s.outcome=reply;
            // At the final break, the ending is appended to the outcome and the epilogue is marked
            // read.
            if(s.breakRace>=CareerRules.Races){s.epilogueRead=true;s.outcome+="\n\n"+Ending(p);}
            return true;
        }
        public static string Incident(Profile p)
        {
            var s=Ensure(p.run);
            switch(s.incident)
            {
                case "battle":
                    string rival=p.run.drivers.FirstOrDefault(d=>d.id==s.incidentRivalId)?.name??Rival(p);
                    return "As you leave, {rival} catches up. ‘We kept swapping places out there. I’d like to know what it looked like from your car.’".Replace("{rival}",rival);
                case "retirement":return "Your engineer finds you before you leave. ‘We’ll look at why the race ended. For tonight, tell me what you need from us.’";
                case "off_track":return "A mechanic brings the marked-up race notes. ‘That trip off the circuit is in the data. We can learn from it without making it your whole evening.’";
                case "setback":return "The manager closes the Big Race results sheet. ‘We’re behind where we hoped to be. The season continues. We need a response, not a resignation.’";
                default:return "";
            }
        }
        public static bool RespondIncident(Profile p,int answer)
        {
            // An incident can be answered only after the scene choice is resolved, and only once,
            // with answer 0 or 1.
            var s=Ensure(p.run);if(s.resolved||s.outcome==""||s.incident==""||s.incidentReply!=""||answer<0||answer>1)return false;
            // Talking it through always raises trust, and it raises respect when the battle was
            // with the current rival.
            if(answer==0){s.trust++;if(s.incident=="battle"&&s.incidentRivalId==s.rivalId)s.respect++;s.incidentReply="You agree to talk it through. They leave knowing you listened.";}
            else s.incidentReply="You ask for space tonight. They accept that the conversation can wait.";
            s.journal.Add(Incident(p)+"\n"+s.incidentReply);return true;
        }
        public static bool Finish(Profile p)
        {
            // Closing needs an outcome and, if there was an incident, its answer.
            var s=Ensure(p.run);if(s.resolved||s.outcome==""||(s.incident!=""&&s.incidentReply==""))return false;
            s.resolved=true;s.completedBreak=s.breakRace;if(s.breakRace==CareerRules.Races)s.epilogueRead=true;return true;
        }
        /// <summary>Before the travel spin: closes an evening that is fully answered, so the season loop moves on.</summary>
        public static void ApplyLoop(Profile p){if(p.run!=null)Finish(p);}
        /// <summary>After the spin: a pending evening gets its invitations.</summary>
        public static void ApplyState(Profile p){if(Pending(p.run))Prepare(p);}
        public static string Ending(Profile p)
        {
            var s=Ensure(p.run);var driver=p.run.drivers.First(d=>d.id==p.id);
            // Standings index is zero-based, so it is shifted to give a 1-based finishing
            // position.
            int pos=CareerRules.Standings(p.run).FindIndex(d=>d.id==p.id)+1;
            var lines=new List<string>{"You finish the season "+pos+" / "+p.run.drivers.Count+" with "+driver.points+" championship points."};
            lines.Add(s.main>=7?"Mara’s finished unit is part of the car you brought to the final race.":s.main>0?"Mara’s notebook still has unfinished work. This season did not settle everything.":"Mara continued her work while your evenings took you elsewhere.");
            lines.Add(s.friends>=4?"Your friends have headed home, but the connection goes both ways now.":s.friends>0?"There is still a conversation waiting with your friends from home.":"There are people at home you can still call.");
            if(s.rival>=3)lines.Add(Words(p,s.respect>0?"{rival} remains a competitor, and someone you can talk to.":"You and {rival} leave with respect for the contest, even without closeness."));
            else if(s.rival>0)lines.Add(Words(p,"You and {rival} have unfinished conversations."));
            if(s.flags.Contains("spy-caught"))lines.Add("The penalty stays in the record; the next season does not erase how it happened.");
            return string.Join("\n\n",lines);
        }
    }
    public sealed class RRStoryPilot:MonoBehaviour
    {
        /// <summary>
        /// True only when the process was started with the preview argument.
        /// </summary>
        public static bool Active;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Prepare(){Active=Environment.GetCommandLineArgs().Contains("--rr-story-pilot");if(!Active)return;
            Store.OverridePath=Path.Combine(Application.persistentDataPath,"StoryPilotPreview");RRReports.SuppressNetwork=true;}
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin(){if(Active)new GameObject("Story preview").AddComponent<RRStoryPilot>();}
        IEnumerator Start()
        {
            // Waits one frame so the game object has finished its own setup before the profile is
            // read.
            yield return null;var game=FindFirstObjectByType<RRGame>();
            if(game.profile?.run==null)
            {
                game.profile=CareerRules.NewProfile("Story Test Driver");
                game.data=new PlayerData();game.data.profiles.Add(game.profile);game.data.active=game.profile.id;
                CareerRules.Begin(game.profile,3);
                // The first driver is given 200 cash so that costed choices can be tried.
                game.profile.run.drivers[0].cash=200;
                Advance(game);
            }
            else if(RRStory.Pending(game.profile.run))game.OpenStory();else game.Go("career");
        }
        public static void Advance(RRGame game)
        {
            // Does nothing while an evening is still open or after the last race.
            var run=game.profile.run;if(RRStory.Pending(run)||run.race>=CareerRules.Races)return;
            run.race++;run.ended=run.race==CareerRules.Races;
            // Mirrors the reset in AfterRace but never sets an incident, because no race is
            // simulated.
            var s=RRStory.Ensure(run);s.breakRace=run.race;s.resolved=false;s.selected=s.outcome=s.incident=s.incidentReply="";s.offers.Clear();
            game.OpenStory();
        }
    }
}
