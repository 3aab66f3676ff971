using System;
using System.Collections.Generic;

namespace ZenneVik.RogueRacing
{
    /// <summary>Root of the Resources text asset Data/story-pilot.</summary>
    [Serializable] public class StoryCatalogue{public StoryScene[] scenes=new StoryScene[0];}
    /// <summary>One evening scene. thread is main (steps 1-8), friends, rival, single or ambient; art names the picture Story/art; texts may hold {rival}.</summary>
    [Serializable] public class StoryScene{public string id="",thread="",title="",repeatTitle="",teaser="",body="",art="";public int step;public StoryChoice[] choices=new StoryChoice[0];}
    /// <summary>One response: costs and pays dollars, moves trust/friends/rival, sets a flag, gives a card, a "project" upgrade or the spy gamble.</summary>
    [Serializable] public class StoryChoice{public string label="",reply="",flag="",card="",upgrade="";public int cost,cash,trust,friends,rival;public bool spy;}
    /// <summary>Story progress of one season. A new state counts as resolved, so it opens no evening until a race or preview asks for one.</summary>
    [Serializable] public class StoryState
    {
        public uint random;
        public int breakRace,completedBreak,main,friends,rival,trust,friendship,respect;
        public int[] mainSegments=new int[4];
        public bool resolved=true,epilogueRead;
        public string selected="",outcome="",incident="",incidentReply="",incidentRivalId="",rivalId="";
        public List<string> completed=new List<string>(),flags=new List<string>(),journal=new List<string>();
        public List<StoryOffer> offers=new List<StoryOffer>();
        public List<StorySeen> seen=new List<StorySeen>();
    }
    /// <summary>One invitation of the current evening; roll (0-99) is fixed when offered.</summary>
    [Serializable] public class StoryOffer{public string id="";public bool returning;public int roll;}
    /// <summary>How often a scene was offered and at which break last.</summary>
    [Serializable] public class StorySeen{public string id="";public int count,race;}
}
