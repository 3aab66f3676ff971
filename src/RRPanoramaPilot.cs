/*
 * Preview mode started only by command-line flags. Before the scene loads, Prepare reads the flags
 * into the static Active and Tour, points Store at a separate folder and sets
 * RRReports.SuppressNetwork. After loading, Begin spawns this component. Start then fills RRGame
 * with a throwaway profile and starts a race. Update and OnGUI act only while a race is on screen,
 * adding a sky comparison toggle, tour navigation and a label.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing {
    /// <summary>Optional launch-only automation for previewing
    /// every circuit's scenery.  Normal play never enables it.</summary>
    public sealed class RRPanoramaPilot : MonoBehaviour {
        public static bool Active;
        public static bool Tour;

        RRGame game;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Prepare () {
            var args = Environment.GetCommandLineArgs();
            Tour = args.Contains("--rr-panorama-tour");
            Active = Tour || args.Contains("--rr-panorama-test");
            if (!Active) return;
            Store.OverridePath = Path.Combine(Application.persistentDataPath, "RiverbankSceneryTest");
            RRReports.SuppressNetwork = true;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin () { if (Active) new GameObject("Riverbank scenery test").AddComponent<RRPanoramaPilot>(); }

        IEnumerator Start () {
            // Waits one frame before looking up RRGame and replacing its profile and data.
            yield return null;
            game = FindFirstObjectByType<RRGame>();
            game.profile = CareerRules.NewProfile("Riverbank Test Driver");
            game.profile.tutorialComplete = true;
            game.profile.accessMode = 2;
            game.data = new PlayerData(); game.data.profiles.Add(game.profile); game.data.active = game.profile.id;
            game.series = 3;
            game.presentation = 1;
            game.trackId = 16;
            string requested = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--rr-panorama-track="));
            // The requested id is used only if it parses and matches a catalogue track. Otherwise
            // track 16 stays. For example, --rr-panorama-track=5 is honoured only when a track
            // with id 5 exists.
            if (requested != null && int.TryParse(requested.Substring("--rr-panorama-track=".Length), out int circuit) && Catalog.Tracks.Any(t => t.id == circuit)) game.trackId = circuit;
            game.StartRace(false, false);
        }

        void Update () {
            // Waits until a race screen with a live sim exists.
            if (game?.sim == null || game.screen != "race") return;
            if (Input.GetKeyDown(KeyCode.F8)) game.world.CompareCountryside(!game.world.CountrysideVisible);
            if (Tour && (Input.GetKeyDown(KeyCode.PageDown) || Input.GetKeyDown(KeyCode.PageUp))) {
                int direction = Input.GetKeyDown(KeyCode.PageDown) ? 1 : -1;
                int current = Array.FindIndex(Catalog.Tracks, t => t.id == game.trackId);
                // The index wraps both ways. From index 0, Page Up gives (0 - 1 + length) %
                // length, the last circuit. If the current id is not found, index -1 plus Page
                // Down lands on the first circuit.
                game.Go("modes"); game.trackId = Catalog.Tracks[(current + direction + Catalog.Tracks.Length) % Catalog.Tracks.Length].id; game.StartRace(false, false);
            }
        }

        void OnGUI () {
            if (game == null || game.screen != "race") return;
            GUIStyle style = new GUIStyle(GUI.skin.box) { fontSize = 14, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(12, 12, 6, 6) };
            // The box is taller and wider in tour mode to fit the extra help line.
            GUI.Box(new Rect(16, 16, Tour ? 580 : 480, Tour ? 65 : 44),
                game.sim.track.name.ToUpperInvariant() + " · " + (game.world.CountrysideVisible ? "PANORAMA" : "ORIGINAL SKY")
                + "\nF8: compare backgrounds   ·   Full tank: 3,500 m" + (Tour ? "\nPage Down / Page Up: next / previous circuit" : ""), style);
        }
    }
}
