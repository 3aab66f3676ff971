/*
 * Defines the serializable replay records: per-car frame state, timestamped race moments, turn
 * telemetry and highlight clips. RRHighlightDirector.Build turns a saved race's frames and moments
 * into highlight clips. It starts with an opening clip and a finish clip, adds windows around the
 * most important remaining moments, and pads with a middle clip if coverage is short. It then
 * orders and merges the clips and lists the drivers each one features. Caption turns a moment into
 * a sentence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing {
    /// <summary>Captured per-driver turn telemetry.</summary>
    [Serializable] public class DriverTelemetry {
        public string id;
        public List<TurnRecord> turns = new List<TurnRecord>();
    }

    [Serializable] public class ReplayCar {
        public float pos, lane, speed;
        public bool off, dnf;
        public int pit, finished;
    }

    [Serializable] public class ReplayFrame {
        public float time;
        public int turn;
        public List<ReplayCar> cars = new List<ReplayCar>();
    }

    [Serializable] public class RaceMoment {
        public string kind, driver, other;
        public float time;
        public int importance;
    }

    [Serializable] public class HighlightClip {
        public float start, end;
        public string caption, driver;
        public List<string> subjects = new List<string>();
    }

    public static class RRHighlightDirector {
        /// <summary>
        /// An unknown or null id becomes "A driver", so captions never show a blank name.
        /// </summary>
        static string Name (RaceSave race, string id) { return race.racers.FirstOrDefault(r => r.id == id)?.name ?? "A driver"; }

        public static string Caption (RaceSave race, RaceMoment e) {
            string a = Name(race, e.driver), b = Name(race, e.other);
            switch (e.kind) {
                case "battle": return a + " and " + b + " trade places again.";
                case "pass": return a + " moves ahead of " + b + ".";
                case "off_track": return a + " runs off track.";
                case "recovery": return a + " rejoins after an off-track moment.";
                case "retirement": return a + " retires from the race.";
                case "finish": return a + " reaches the chequered flag.";
                default: return "The race continues.";
            }
        }

        /// <summary>Bounded, repeatable selection of important moments
        /// from the recorded race timeline.</summary>
        public static List<HighlightClip> Build (RaceSave race) {
            var clips = new List<HighlightClip>();
            // A race needs at least two frames spanning 0.01 s or more, or it gets no clips.
            if (race.replayFrames == null || race.replayFrames.Count < 2) return clips;
            float first = race.replayFrames[0].time, last = race.replayFrames.Last().time;
            if (last - first < .01f) return clips;
            var finish = race.moments?.FirstOrDefault(e => e.kind == "finish");
            // Without a finish moment, the last frame's time is treated as the finish.
            float finishTime = finish?.time ?? last;

            void add (float start, float end, string caption, string driver = "") {
                // Every clip is clipped to the recorded range. Empty or inverted results are
                // dropped silently.
                start = Mathf.Max(first, start); end = Mathf.Min(last, end);
                if (end > start) clips.Add(new HighlightClip { start = start, end = end, caption = caption, driver = driver });
            }
            // The caption depends on whether the recording starts at the race start (before 0.1 s)
            // or partway through.
            add(first, first + 12, first < 0.1f ? "The field heads into the opening corners." : "The available race recording begins here.");
            // Covers 10 s before the finish to 2 s after it.
            add(Mathf.Max(first, finishTime - 10), Mathf.Min(last, finishTime + 2), "The run to the chequered flag.", finish?.driver ?? "");

            // Highest importance first, earliest breaking ties, so the same race always yields the
            // same choice.
            foreach (var e in (race.moments ?? new List<RaceMoment>()).Where(e => e.kind != "finish").OrderByDescending(e => e.importance).ThenBy(e => e.time)) {
                if (clips.Count >= 6) break;
                float s = Mathf.Max(first, e.time - 4), en = Mathf.Min(last, s + 8);
                // Windows within 2 s of an existing clip are skipped. A moment at 50 gives 46–54,
                // which is rejected against a clip at 55–60 because 54 > 53.
                if (!clips.Any(c => s < c.end + 2 && en > c.start - 2)) add(s, en, "Following " + Name(race, e.driver) + ".", e.driver);
            }
            // This filler is not checked for overlap; the merge below absorbs any clash.
            if (clips.Sum(c => c.end - c.start) < 30) { float mid = (first + finishTime) * .5f; add(mid - 5, mid + 5, "Through the middle stages of the race."); }
            clips = clips.OrderBy(c => c.start).ToList();

            var merged = new List<HighlightClip>();
            foreach (var c in clips) {
                // Clips that touch or overlap are fused, keeping the caption and driver of the
                // earlier clip.
                if (merged.Count > 0 && c.start <= merged.Last().end) merged.Last().end = Mathf.Max(merged.Last().end, c.end);
                else merged.Add(c);
            }
            foreach (var clip in merged) {
                if (!string.IsNullOrEmpty(clip.driver)) clip.subjects.Add(clip.driver);
                if (finish != null && clip.start <= finish.time && clip.end >= finish.time && !clip.subjects.Contains(finish.driver)) clip.subjects.Add(finish.driver);
                // Other moments inside the clip that involve its driver add both drivers of that
                // moment as subjects.
                foreach (var m in (race.moments ?? new List<RaceMoment>()).Where(m => m.time >= clip.start && m.time <= clip.end && m.kind != "finish" && (m.driver == clip.driver || m.other == clip.driver))) {
                    if (!string.IsNullOrEmpty(m.driver) && !clip.subjects.Contains(m.driver)) clip.subjects.Add(m.driver);
                    if (!string.IsNullOrEmpty(m.other) && !clip.subjects.Contains(m.other)) clip.subjects.Add(m.other);
                }
            }
            return merged;
        }
    }
}
