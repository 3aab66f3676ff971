using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenneVik.RogueRacing
{
    /// <summary>A championship season ("run"). An empty run (no calendar, no drivers) is what JsonUtility leaves of a null run.</summary>
    [Serializable] public class Career
    {
        public string id="";
        public int series=3,race;
        public bool ended,promoted;
        public int[] schedule=new int[0];
        public List<CareerDriver> drivers=new List<CareerDriver>();
        public List<TeamState> teams=new List<TeamState>();
        public StoryState story;
    }
    /// <summary>One season driver. points are standings points (spent on development, may go negative); earned are race points for team totals. available/availableAfter are parallel lists: a card is in the shop from race availableAfter on.</summary>
    [Serializable] public class CareerDriver
    {
        public string id="",name="";
        public int team,cash,points,earned;
        public List<string> deck=new List<string>(),owned=new List<string>(),available=new List<string>();
        public List<int> availableAfter=new List<int>();
    }
    /// <summary>One team of a season; straight and recharge give +5% per tier of five, developed from their base.</summary>
    [Serializable] public class TeamState
    {
        public string name="";
        public Livery livery=new Livery();
        public int straight,recharge,baseStraight,baseRecharge;
    }

    /// <summary>Career rules: profiles, seasons, standings, shop, packs, development and race results.</summary>
    public static class CareerRules
    {
        public const int Races=16;
        static readonly int[] RacePoints={25,18,15,12,10,8,6,4,2,1};
        static readonly string[] Rivals={"Park","Rao","Reyes","Sato","Silva","Diallo","Novak","Morgan","Vega","Quinn","Costa"};
        /// <summary>A new driver: the base deck as quick deck, its cards discovered, standard and hex access and series R3 unlocked, no season.</summary>
        public static Profile NewProfile(string name)
        {
            Catalog.Load();var deck=Catalog.PlayerStarter;
            return new Profile{id=Guid.NewGuid().ToString("N"),name=name,livery=Catalog.TeamLivery(0),quickDeck=deck,discoveries=deck.Distinct().ToList(),
                unlocked=new List<int>{ProfileAccessMode.STANDARD,ProfileAccessMode.HEX,3}};
        }
        /// <summary>Starts a season in a series: 16 catalogue circuits (easier and same-region circuits together, so each four-race group travels little),
        /// 12 drivers in 6 teams (team = index/2, the player is driver 0 with the profile livery), base 10 straight/recharge (+5 for rival teams per series above R3).
        /// A previous season carries the player's cash and cards over; the story state is seeded from the new season's id.</summary>
        public static void Begin(Profile profile,int series,RandomStream random=null,Career previous=null)
        {
            Catalog.Load();random=random??new RandomStream((uint)DateTime.UtcNow.Ticks);
            var pool=Catalog.Tracks.Select(t=>t.id).ToList();random.Shuffle(pool);
            var run=new Career{id=Guid.NewGuid().ToString("N"),series=series,
                schedule=Enumerable.Range(0,Races).Select(i=>Catalog.Tracks.First(t=>t.id==pool[i%pool.Count])).OrderBy(t=>t.hard).ThenBy(t=>t.region).Select(t=>t.id).ToArray()};
            for(int i=0;i<6;i++){int b=i==0?10:10+5*(3-series);var l=i==0?profile.livery.Copy():Catalog.TeamLivery(i);
                run.teams.Add(new TeamState{name=i==0?profile.name+" Racing":l.name,livery=l,straight=b,recharge=b,baseStraight=b,baseRecharge=b});}
            for(int i=0;i<12;i++){var deck=i==0?Catalog.PlayerStarter:RRAIDecks.Create((i-1)%5);
                run.drivers.Add(new CareerDriver{id=i==0?profile.id:Guid.NewGuid().ToString("N"),name=i==0?profile.name:Rivals[i-1],team=i/2,cash=150,deck=deck,owned=deck.ToList()});}
            var me=run.drivers[0];var old=previous?.drivers?.FirstOrDefault(d=>d.id==profile.id);
            if(old!=null){me.cash=old.cash;me.owned=old.owned.ToList();me.deck=old.deck.ToList();}
            me.available=me.owned.Distinct().ToList();me.availableAfter=me.available.Select(_=>0).ToList();
            profile.run=run;RRStory.Ensure(run);
        }
        /// <summary>"" when the saved season is usable (or absent/empty); otherwise why it cannot be played. Never changes the run.</summary>
        public static string RunIssue(Profile profile)
        {
            var r=profile?.run;if(r==null||EmptyRun(r))return "";
            int n=r.schedule?.Length??0;
            if(n!=Races)return "This saved championship is incomplete: its calendar holds "+n+" of "+Races+" races.";
            if(r.schedule.Any(id=>!Catalog.Tracks.Any(t=>t.id==id)))return "This saved championship visits a circuit this version does not have.";
            if(r.drivers==null||r.teams==null||!r.drivers.Any(d=>d.id==profile.id)||r.drivers.Any(d=>d.team<0||d.team>=r.teams.Count))return "This saved championship has a damaged driver or team list.";
            if(r.race<0||r.race>Races)return "This saved championship is at race "+r.race+", outside its calendar.";
            return "";
        }
        /// <summary>True for a run with neither calendar nor drivers.</summary>
        public static bool EmptyRun(Career run)=>(run.schedule==null||run.schedule.Length==0)&&(run.drivers==null||run.drivers.Count==0);
        /// <summary>An empty saved run becomes no run.</summary>
        public static void NormalizeEmptyRun(Profile profile){if(profile.run!=null&&EmptyRun(profile.run))profile.run=null;}
        /// <summary>Next season one series up, keeping the player's cash and cards; the new series is unlocked.</summary>
        public static void Promote(Profile profile)
        {
            var old=profile.run;Begin(profile,old.series-1,null,old);
            if(!profile.unlocked.Contains(old.series-1))profile.unlocked.Add(old.series-1);
        }
        /// <summary>Drivers by standings points, ties by race points, then by seat; also the career grid order.</summary>
        public static List<CareerDriver> Standings(Career run)=>run.drivers.OrderByDescending(d=>d.points).ThenByDescending(d=>d.earned).ToList();
        /// <summary>Team indexes by the sum of their drivers' earned race points, ties by index.</summary>
        public static List<int> TeamStandings(Career run)=>Enumerable.Range(0,run.teams.Count).OrderByDescending(t=>run.drivers.Where(d=>d.team==t).Sum(d=>d.earned)).ToList();
        /// <summary>A race deck of 5 to 40 cards using only owned copies.</summary>
        public static bool SetDeck(CareerDriver owner,List<string> deck)
        {
            if(deck.Count<5||deck.Count>40)return false;
            var left=owner.owned.ToList();foreach(var n in deck)if(!left.Remove(n))return false;
            owner.deck=deck.ToList();return true;
        }
        /// <summary>Shop price by rarity: Common $20, Uncommon $40, Rare $70.</summary>
        public static int Price(string card){var r=Catalog.Card(card).rarity;return r=="Rare"?70:r=="Uncommon"?40:20;}
        /// <summary>Buys one copy of a card that is in the shop (available since this race) while the season runs and the cash covers it.</summary>
        public static bool Buy(Career run,CareerDriver owner,string card)
        {
            int i=owner.available.IndexOf(card),price=Price(card);
            if(i<0||owner.availableAfter[i]>run.race||run.ended||owner.cash<price)return false;
            owner.cash-=price;owner.owned.Add(card);return true;
        }
        /// <summary>A Mixed pack costs $60, a themed pack $70.</summary>
        public static int PackPrice(string theme)=>theme=="Mixed"?60:70;
        static readonly Dictionary<string,string> Themes=new Dictionary<string,string>{{"Speed","Acceleration"},{"Braking","Braking"},{"Grip","Grip"}};
        /// <summary>Draws five cards (50% three Common + two Uncommon, 50% four Common + one Rare, duplicates possible; a themed pack draws three of its
        /// category and two of others), appends them to owned, charges the price when asked, and lists new names as discoveries and in the shop from the next race.
        /// Empty when the season has ended or the cash is short.</summary>
        public static List<string> Pack(Profile profile,CareerDriver owner,RandomStream random,bool charge,string theme)
        {
            var run=profile.run;var cards=new List<string>();int price=PackPrice(theme);
            if(run==null||run.ended||charge&&owner.cash<price)return cards;
            bool rare=random.Range(2)==0;var rarities=Enumerable.Range(0,5).Select(i=>i<(rare?4:3)?"Common":rare?"Rare":"Uncommon").ToList();random.Shuffle(rarities);
            Themes.TryGetValue(theme,out var category);
            for(int i=0;i<5;i++)
            {
                Func<CardDef,bool> fits=c=>category==null||(i<3)==(c.Category==category);
                var pool=Catalog.Cards.Where(c=>fits(c)&&c.rarity==rarities[i]).ToList();if(pool.Count==0)pool=Catalog.Cards.Where(fits).ToList();
                cards.Add(pool[random.Range(pool.Count)].name);
            }
            if(charge)owner.cash-=price;owner.owned.AddRange(cards);
            foreach(var n in cards){if(!profile.discoveries.Contains(n))profile.discoveries.Add(n);if(!owner.available.Contains(n)){owner.available.Add(n);owner.availableAfter.Add(run.race+1);}}
            return cards;
        }
        /// <summary>Spends one standing point on +1 straight or recharge for the owner's team while the season runs and the value is below base + 5 per started four-race group.</summary>
        public static bool Develop(Career run,CareerDriver owner,string area)
        {
            var t=run.teams[owner.team];bool straight=area=="straight";
            if(run.ended||owner.points<=0||(straight?t.straight:t.recharge)>=(straight?t.baseStraight:t.baseRecharge)+5*(run.race/4+1))return false;
            owner.points--;if(straight)t.straight++;else t.recharge++;return true;
        }
        /// <summary>Scores a finished career race once: 25-18-15-12-10-8-6-4-2-1 to points and earned, $25 + $5 a point to cash; the season moves on a race, ends after 16
        /// (promotion for a top-three finish) and the evening after the race opens.</summary>
        public static bool Record(Profile profile,RaceSimulation sim)
        {
            var run=profile.run;var st=sim.state;
            if(run==null||!st.career||st.awarded||run.ended||st.runId!=run.id||!sim.Complete)return false;
            var results=sim.Results();
            for(int i=0;i<results.Count;i++){var d=run.drivers.FirstOrDefault(x=>x.id==results[i].id);if(d==null)continue;
                int p=results[i].dnf||i>=RacePoints.Length?0:RacePoints[i];d.points+=p;d.earned+=p;d.cash+=25+5*p;}
            run.race++;run.ended=run.race>=Races;
            if(run.ended)run.promoted=Standings(run).FindIndex(d=>d.id==profile.id)<3;
            st.awarded=true;RRStory.AfterRace(profile,sim);return true;
        }
    }
}
