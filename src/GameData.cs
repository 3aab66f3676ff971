using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing {
    /// <summary>One car's race state, saved inside RaceSave. A new car starts with a full tank, full grip, 3 battery and 60 km/h.</summary>
    [Serializable] public class Racer {
        public string id="",name="",deckArchetype="",committed="",pendingChoice="",serviceRestore="",lastCorner="";
        public int team,energy=3,grip=5,finished,pit,lockIndex=-1,nextDraw,cardsPlayed,refreshTurn,sequence,doubleStint,offSide,lostPositions,straightTier,rechargeTier;
        /// <summary>Turn markers start far in the past so no once-per-turn or last-turn rule fires on turn 1.</summary>
        public int commitTurn=-99,towTurn=-99,perfectTurn=-99,signalTurn,switchTurn,coastTurn,slowChargeTurn;
        public float pos,lane,speed=60,targetSpeed=60,fuel=RaceSimulation.FuelCapacity,charge,emptySeconds,finishTick,pitEntry,pitExit,wait;
        public bool dnf,off,stalled,miracle,miracleUsed,rhythm,cleanRhythm,serviceKit,pitArmed,pitChargeLocked,pitPrepared,pitPreparationUsed;
        public List<string> deck=new List<string>(),hand=new List<string>(),discard=new List<string>(),exhausted=new List<string>(),checks=new List<string>();
        public List<float> timingSplits=new List<float>();
        /// <summary>An independent copy: every list is copied, so changing the copy never moves the original.</summary>
        public Racer Copy(){var r=(Racer)MemberwiseClone();r.deck=deck.ToList();r.hand=hand.ToList();r.discard=discard.ToList();r.exhausted=exhausted?.ToList();r.checks=checks.ToList();r.timingSplits=timingSplits.ToList();return r;}
    }

    /// <summary>The whole state of a race; the autosave and the hex test drive. Turns count from 1.</summary>
    [Serializable] public class RaceSave {
        public int track,series,view,turn=1;
        public float clock;
        public uint randomState;
        public bool realTime,career,tutorial,complete,awarded;
        public string profileId="",resultId="",runId="";
        public TrackDef customTrack;
        public TutorialProgress training;
        public List<Racer> racers=new List<Racer>();
        public List<string> playedThisTurn=new List<string>();
        public List<TurnRecord> telemetry=new List<TurnRecord>();
        public List<DriverTelemetry> driverTelemetry=new List<DriverTelemetry>();
        public List<ReplayFrame> replayFrames=new List<ReplayFrame>();
        public List<RaceMoment> moments=new List<RaceMoment>();
    }

    /// <summary>Car colours. pattern -1 means custom colours, 0..5 a team preset.</summary>
    [Serializable] public class Livery {
        public string name="";
        public Color body=Color.white,wings=Color.white,accent=Color.white,trim=Color.white;
        public int pattern=-1;
        public Livery Copy()=>(Livery)MemberwiseClone();
    }

    /// <summary>Player settings in players.json. A fresh file reads as the legacy High preset (quality 3), converted to display controls at start-up; sound is at full volume; sharing is off until chosen.</summary>
    [Serializable] public class Settings {
        public float master=1,music=1,sfx=1;
        public int quality=3;
        public bool displayConfigured,fullscreen=true,shadows,softShadows,smoothEdges,sharpSurfaces,distantDetail,vsync,record,shareReports,trusted;
        public string trustedStamp="";
        public List<Livery> liveries=new List<Livery>();
    }

    /// <summary>Root of players.json. version stays 0 in old files so the start-up migration runs once.</summary>
    [Serializable] public class PlayerData {
        public int version;
        public string active="";
        public List<Profile> profiles=new List<Profile>();
        public Settings settings=new Settings();
        public RaceSave race,testRace;
    }

    /// <summary>A driver profile: identity, looks, unlocks, decks and the current career run.</summary>
    [Serializable] public class Profile {
        public string id="",name="";
        public int accessMode,portrait,outfitScheme;
        public bool custom,onboardingPending,tutorialComplete,tutorialSkipped,suitMatchesLivery=true,customSuit;
        public Color suitBody=Color.black,suitTrim=Color.white;
        public Livery livery=new Livery();
        public Career run;
        public List<int> unlocked=new List<int>();
        public List<string> quickDeck=new List<string>(),discoveries=new List<string>();
    }

    /// <summary>Profile access modes; stored as plain ints in Profile.accessMode and Profile.unlocked.</summary>
    public static class ProfileAccessMode { public const int STANDARD=0,HEX=1; }

    /// <summary>A track-studio file. Only schema "rogue-racing-hex" version 1 is accepted by the editor.</summary>
    [Serializable] public class HexDraft {
        public string schema="rogue-racing-hex",name="";
        public int version=1,laps=3;
        public float tile_radius=6;
        public List<HexPiece> pieces=new List<HexPiece>();
    }

    /// <summary>One hex tile: axial cell q,r, kind -2..2 (0 straight, ±1 sweep, ±2 tight) and entry/exit sides 0..5.</summary>
    [Serializable] public class HexPiece {
        public int q,r,kind,entry,exit;
        public HexPiece Copy()=>(HexPiece)MemberwiseClone();
    }

    /// <summary>Seeded xorshift generator. Its whole state is the public uint, so saving it and seeding a new stream with it continues the same sequence.</summary>
    public class RandomStream {
        public uint state;
        /// <summary>Seed 0 would stick at 0 in xorshift, so it is replaced by a fixed odd constant.</summary>
        public RandomStream(uint seed){state=seed==0?0x9E3779B9u:seed;}
        uint Next(){state^=state<<13;state^=state>>17;state^=state<<5;return state;}
        /// <summary>An int in [0,max); 0 when max is 0 or less.</summary>
        public int Range(int max)=>max<=0?0:(int)(Next()%(uint)max);
        /// <summary>Fisher-Yates shuffle in place.</summary>
        public void Shuffle<T>(List<T> list){for(int i=list.Count-1;i>0;i--){int j=Range(i+1);var t=list[i];list[i]=list[j];list[j]=t;}}
    }
}
