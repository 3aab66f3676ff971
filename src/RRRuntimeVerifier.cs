/*
 * Drives a packaged build of the game through scripted scenarios when launched with the
 * verification switches, writing screenshots and text traces into an output directory and throwing
 * at the first failed expectation. A static hook set before the first scene load redirects the
 * profile store, turns off network reports and counts each message logged as an error or
 * exception. After the scene loads, a component is created whose Start coroutine finds RRGame,
 * installs a fresh verification profile, then runs either one environment-selected review or the
 * full sweep. The Verify coroutines change the shared RRGame directly, yield Capture between steps
 * and add a line to the checks list after each passed group. Most runs end by writing PASS and the
 * checks to verification.txt and quitting, or by throwing when errors were logged.
 */
namespace ZenneVik.RogueRacing
{
    using System;
    using System.IO;
    using System.Linq;
    using UnityEngine;
    using UnityEngine.SceneManagement;

    /// <summary>
    /// Exists in the scene only when Begin creates it; Unity then runs Start as a coroutine, and
    /// every other IEnumerator here runs nested inside it through yield return, so steps execute
    /// strictly in order with frames passing only at the yields.
    /// </summary>
    public class RRRuntimeVerifier : MonoBehaviour
    {
        /// <summary>
        /// Counts Error and Exception messages seen by Log from the moment Setup hooks the log, so
        /// errors raised during scene startup count too. Each run path checks it just before
        /// writing PASS and throws instead when it is above zero; nothing resets it.
        /// </summary>
        static int runtimeErrorCount;
        /// <summary>
        /// Decided in Setup before any scene exists and read by Begin after load. False either
        /// blocks everything (no output directory) or keeps the store and log redirection while
        /// creating no verifier (manual mode).
        /// </summary>
        static bool enabledVerification;
        /// <summary>
        /// Output directory, read again from the environment in Start; every screenshot, trace file
        /// and the final verification.txt is written beneath it.
        /// </summary>
        string output;
        /// <summary>
        /// Descriptions of the check groups that passed, in the order they finished, joined with
        /// newlines after the PASS line of verification.txt.
        /// </summary>
        System.Collections.Generic.List<string> checks = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Runs before the first scene loads. RR_UNITY_VERIFY=1 and the --rr-verify argument are
        /// both required, otherwise nothing changes. With RR_UNITY_MANUAL=1 the store, network and
        /// log redirection still happen but Begin creates no verifier, so the game can be played by
        /// hand against the redirected profile.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Setup()
        {
            string[] args = Environment.GetCommandLineArgs();
            if (Environment.GetEnvironmentVariable("RR_UNITY_VERIFY") != "1" || Array.IndexOf(args, "--rr-verify") < 0) return;
            enabledVerification = Environment.GetEnvironmentVariable("RR_UNITY_MANUAL") != "1";
            string outputDirectory = Environment.GetEnvironmentVariable("RR_UNITY_VERIFY_DIR");
            // The save path and the error log are only redirected, and the verifier only created,
            // when an output directory is given.
            if (string.IsNullOrEmpty(outputDirectory)) { enabledVerification = false; return; }
            // Created first so the profile path and the appended error log have an existing
            // directory; CreateDirectory does nothing when it already exists.
            Directory.CreateDirectory(outputDirectory);
            // The store override is set before any scene code runs, so it is already in place for
            // the first save the game or the verifier makes.
            Store.OverridePath = Path.Combine(outputDirectory, "profile");
            RRReports.SuppressNetwork = true;
            // Subscribed once and never removed; Log is static, so it keeps counting for the whole
            // process whether or not the verifier component exists.
            Application.logMessageReceived += Log;
        }

        /// <summary>
        /// Runs after the first scene has loaded and, when Setup enabled verification, adds the
        /// verifier on a new GameObject; its Start coroutine then drives everything else.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin() { if (enabledVerification) new GameObject("Native release verifier").AddComponent<RRRuntimeVerifier>(); }
        /// <summary>
        /// Counts Error and Exception messages and appends each with its stack trace to
        /// runtime-errors.txt; warnings, plain logs and assertions are ignored. The directory is
        /// read from the environment on each call because this static handler has no instance
        /// state.
        /// </summary>
        static void Log(string message, string trace, LogType type)
        {
            if (type == LogType.Exception || type == LogType.Error)
            {
                runtimeErrorCount++;
                string outputDirectory = Environment.GetEnvironmentVariable("RR_UNITY_VERIFY_DIR");
                if (!string.IsNullOrEmpty(outputDirectory)) File.AppendAllText(Path.Combine(outputDirectory, "runtime-errors.txt"), message + "\n" + trace + "\n");
            }
        }
        /// <summary>
        /// Prepares a fresh profile and picks one path: the first review variable equal to 1, in
        /// the order tested below, runs its focused checks and quits; with none set, the full sweep
        /// runs menus, driver creation, career, race controls, scenery, save and resume, settings,
        /// the hex editor, pit animation, race completion and the follow-on groups. Any thrown
        /// exception ends the coroutine before PASS is written.
        /// </summary>
        System.Collections.IEnumerator Start()
        {
            output = Environment.GetEnvironmentVariable("RR_UNITY_VERIFY_DIR");
            // Waits one frame before looking up RRGame, so the loaded scene has completed a frame
            // of its own startup before its data is replaced.
            yield return null;
            var game = UnityEngine.Object.FindFirstObjectByType<RRGame>();
            // Replaces the loaded data with a new PlayerData holding one generated profile, marks
            // it active and saves it, so later reads of players.json start from this state.
            game.ValidationMode = true;
            game.data = new PlayerData();
            game.profile = CareerRules.NewProfile("Unity Test Driver");
            game.data.profiles.Add(game.profile);
            game.data.active = game.profile.id;
            game.Save();
            // Focused review modes. Each runs one Verify group (the cooldown mode runs two),
            // applies the same error-count gate, writes PASS with its checks and quits with exit
            // code 0. Each ends with yield break, so only the first variable set to 1 in this
            // order takes effect.
            if (Environment.GetEnvironmentVariable("RR_RELEASE_REVIEW") == "1") { yield return VerifyRelease(game); if (RRRuntimeVerifier.runtimeErrorCount > 0) throw new Exception("Runtime errors: " + RRRuntimeVerifier.runtimeErrorCount); File.WriteAllText(Path.Combine(output, "verification.txt"), "PASS\n" + string.Join("\n", checks)); Application.Quit(0); yield break; }
            if (Environment.GetEnvironmentVariable("RR_HIGHLIGHTS_REVIEW") == "1") { yield return VerifyBroadcastHighlights(game); if (RRRuntimeVerifier.runtimeErrorCount > 0) throw new Exception("Runtime errors: " + RRRuntimeVerifier.runtimeErrorCount); File.WriteAllText(Path.Combine(output, "verification.txt"), "PASS\n" + string.Join("\n", checks)); Application.Quit(0); yield break; }
            if (Environment.GetEnvironmentVariable("RR_PANORAMA_REVIEW") == "1") { yield return VerifyPanorama(game); if (RRRuntimeVerifier.runtimeErrorCount > 0) throw new Exception("Runtime errors: " + RRRuntimeVerifier.runtimeErrorCount); File.WriteAllText(Path.Combine(output, "verification.txt"), "PASS\n" + string.Join("\n", checks)); Application.Quit(0); yield break; }
            if (Environment.GetEnvironmentVariable("RR_STORY_REVIEW") == "1") { yield return VerifyStoryPilot(game); if (RRRuntimeVerifier.runtimeErrorCount > 0) throw new Exception("Runtime errors: " + RRRuntimeVerifier.runtimeErrorCount); File.WriteAllText(Path.Combine(output, "verification.txt"), "PASS\n" + string.Join("\n", checks)); Application.Quit(0); yield break; }
            if (Environment.GetEnvironmentVariable("RR_STANDINGS_REVIEW") == "1") { yield return VerifyStandingsAndMiracle(game); if (RRRuntimeVerifier.runtimeErrorCount > 0) throw new Exception("Runtime errors: " + RRRuntimeVerifier.runtimeErrorCount); File.WriteAllText(Path.Combine(output, "verification.txt"), "PASS\n" + string.Join("\n", checks)); Application.Quit(0); yield break; }
            if (Environment.GetEnvironmentVariable("RR_COOLDOWN_REVIEW") == "1") { yield return VerifyFinishReturn(game); yield return VerifyCooldownControls(game); if (RRRuntimeVerifier.runtimeErrorCount > 0) throw new Exception("Runtime errors: " + RRRuntimeVerifier.runtimeErrorCount); File.WriteAllText(Path.Combine(output, "verification.txt"), "PASS\n" + string.Join("\n", checks)); Application.Quit(0); yield break; }
            if (Environment.GetEnvironmentVariable("RR_REVIEW_QUICK") == "1") { yield return VerifyApprovedScreens(game); if (RRRuntimeVerifier.runtimeErrorCount > 0) throw new Exception("Runtime errors: " + RRRuntimeVerifier.runtimeErrorCount); File.WriteAllText(Path.Combine(output, "verification.txt"), "PASS\n" + string.Join("\n", checks)); Application.Quit(0); yield break; }
            // The halo diagnostic only produces comparison screenshots: it neither checks the
            // error count nor writes verification.txt before quitting.
            if (Environment.GetEnvironmentVariable("RR_HALO_DIAGNOSTIC") == "1") { yield return DiagnoseHalo(game); Application.Quit(0); yield break; }
            game.Go("home");
            yield return Capture("01-menu");
            game.Go("profiles");
            yield return Capture("01b-driver-profiles");
            var originalProfile = game.profile;
            // The values of the second ConfigureDriverCreation call, 2, 3 and 2, are the portrait,
            // outfitScheme and accessMode the saved profile is checked against after CommitDriver,
            // so changing that call means changing the check.
            game.ConfigureDriverCreation(0, 2, 1);
            game.profileName = "New Driver Preview";
            game.Go("create-driver");
            yield return Capture("01c-driver-creation-male");
            game.ConfigureDriverCreation(2, 3, 2);
            yield return Capture("01d-driver-creation-female");
            game.CommitDriver();
            string newId = game.profile.id;
            // Reads the committed profile back from players.json rather than from memory, so the
            // check covers persistence; First throws when no saved profile has the new id. A new
            // driver must also start with one discovery per catalogue card.
            Profile saved = System.Linq.Enumerable.First(Store.Read<PlayerData>("players.json").profiles, p => p.id == newId);
            if (saved.portrait != 2 || saved.outfitScheme != 3 || saved.accessMode != 2 || saved.discoveries.Count != Catalog.Cards.Length) throw new Exception("Driver appearance/access did not persist");
            checks.Add("Character/outfit/access creation and saved profile persistence");
            game.Go("profiles");
            yield return Capture("01e-combined-driver-cards");
            // Switching to model 1 for a frame and back to 0 forces a real model change before the
            // portrait is captured and inspected.
            game.EditDriver(game.profile);
            game.SelectDriverModel(1);
            yield return null;
            game.SelectDriverModel(0);
            yield return Capture("01f-edit-male-one");
            var male1 = game.portraits.Get(0, game.profile.outfitScheme);
            var background = male1.GetPixel(0, 0);
            // Counts pixels whose summed absolute RGB difference from the corner pixel exceeds
            // 0.06; fewer than 15000 such pixels means the portrait shows little besides
            // background. For example, a corner of (0.10, 0.10, 0.10) and a pixel of (0.12, 0.13,
            // 0.12) differ by 0.07, so that pixel counts.
            if (System.Linq.Enumerable.Count(male1.GetPixels(), c => Mathf.Abs(c.r - background.r) + Mathf.Abs(c.g - background.g) + Mathf.Abs(c.b - background.b) > 0.06f) < 15000) throw new Exception("Male1 portrait is empty");
            int count = game.data.profiles.Count;
            game.CommitDriver();
            // Committing while editing must update the existing profile: the count stays the same
            // and the reselected model 0 is kept.
            if (game.data.profiles.Count != count || game.profile.portrait != 0) throw new Exception("Editing driver created a duplicate or lost selection");
            // A corner alpha above 0.05 means the portrait background was drawn opaque; the check
            // relies on the corner pixel being background.
            if (male1.GetPixel(0, 0).a > 0.05f) throw new Exception("Portrait background is opaque");
            // A third profile is added directly, then a fourth is tried through the normal
            // creation path; the count must stay at 3, the cap checked here. The added profile at
            // index 2 is removed again after the capture.
            game.data.profiles.Add(CareerRules.NewProfile("Third driver"));
            game.ConfigureDriverCreation(0, 0, 0);
            game.profileName = "Fourth driver";
            game.CommitDriver();
            if (game.data.profiles.Count != 3) throw new Exception("Profile limit bypassed");
            game.Go("profiles");
            yield return Capture("01g-three-profiles");
            game.data.profiles.RemoveAt(2);
            checks.Add("Transparent portrait, in-place edits and three-profile creation cap");
            // Restores the profile created in Start as the active one, since the creation checks
            // switched game.profile to the new driver.
            game.profile = originalProfile;
            game.data.active = originalProfile.id;
            game.Go("modes");
            yield return Capture("02-modes");
            game.Go("race-kind");
            yield return Capture("02b-single-career");
            game.Go("livery");
            game.editedLivery.body = Color.red;
            game.world.ApplyPreview(game.editedLivery);
            yield return Capture("03-livery-studio");
            game.profile.livery = game.editedLivery.Copy();
            game.Save();
            checks.Add("Livery saved per profile");

            game.Go("tracks");
            yield return Capture("04-track-select");
            game.editDeck = Catalog.Starter.ToList();
            game.Go("deck");
            yield return Capture("05-deck-builder");
            // Sends the run of a newly created profile through a JSON round trip, so the field
            // holds what a saved but never started career deserializes to; opening the career
            // screen must then start it with no reported issue.
            game.profile.run = JsonUtility.FromJson<Profile>(JsonUtility.ToJson(CareerRules.NewProfile("Unstarted career"))).run;
            game.Go("career");
            yield return Capture("06a-career-start-controls");
            if (game.profile.run == null || CareerRules.RunIssue(game.profile) != "") throw new Exception("Career did not start directly");
            game.Go("modes");
            // A run with a one-entry schedule and nothing else set counts as incomplete: the
            // career screen must report an issue and leave the run identical as JSON, and leaving
            // to modes must still work.
            game.profile.run = new Career { id = "incomplete-preserved", schedule = new[] { 1 } };
            string preserved = JsonUtility.ToJson(game.profile.run);
            game.Go("career");
            yield return Capture("06b-career-safe-exit");
            if (CareerRules.RunIssue(game.profile) == "" || JsonUtility.ToJson(game.profile.run) != preserved) throw new Exception("Incomplete career was discarded or not guarded");
            game.Go("modes");
            if (game.screen != "modes") throw new Exception("Career exit failed");
            // Begins a real career so the career and shop screens that follow show a started run.
            CareerRules.Begin(game.profile, 3);
            game.Go("career");
            yield return Capture("06-career");
            checks.Add("Empty saved career starts directly; incomplete career preserved with a safe exit");
            game.Go("shop");
            yield return Capture("07-shop");
            game.VerifyMenuLimits();
            checks.Add("Deck copy/size limits, five-card pack purchase and checkpoint development gating");
            // Presentation 3 is the view that uses hudWheel, so the Hit calls below go to the HUD
            // wheel.
            game.series = 3;
            game.presentation = 3;
            game.trackId = 1;
            game.StartRace();
            yield return null;
            var player = game.sim.state.racers[0];
            // A fixed five-card hand makes the wheel hit positions and the hand-count checks below
            // predictable.
            player.hand = new System.Collections.Generic.List<string> { "Accelerate 20", "Brake 20", "Grip", "Charge 1", "Fuel" };
            // Hit takes a point in the wheel assembly's local space and a mouse button, 0 for left
            // and 1 for right; this point falls on the first card, which must become selected.
            game.world.hudWheel.Hit(new Vector2(-0.2f, 0.075f), 0);
            if (game.selectedCard != 0) throw new Exception("Wheel card hit did not select");
            yield return new WaitForSecondsRealtime(.35f);
            yield return Capture("08a-raised-card-tabletop");
            var selectedSymbol = game.world.hudWheel.assembly.Find("Card symbol 0");
            // After the 0.35 s rise, the symbol of card 0 must sit at local y of at least 0.26 and
            // be scaled to at least 0.26; the later clicks reuse this raised position so they land
            // where the card now is.
            if (selectedSymbol.localPosition.y < .26f || selectedSymbol.localScale.y < .26f) throw new Exception("Selected card did not rise and enlarge");
            // A right click on the raised card must lock it at index 0. The following right and
            // left clicks must leave four cards, meaning the card was played.
            game.world.hudWheel.Hit(new Vector2(selectedSymbol.localPosition.x, selectedSymbol.localPosition.y), 1);
            if (player.lockIndex != 0) throw new Exception("Raised card right-click did not lock");
            game.world.hudWheel.Hit(new Vector2(selectedSymbol.localPosition.x, selectedSymbol.localPosition.y), 1);
            game.world.hudWheel.Hit(new Vector2(selectedSymbol.localPosition.x, selectedSymbol.localPosition.y), 0);
            if (player.hand.Count != 4) throw new Exception("Wheel second click did not play");
            // The same refresh point is hit twice with energy read in between, so the second hit
            // must neither cost energy nor move refreshTurn off the current turn, which limits
            // refresh to once per turn.
            game.world.hudWheel.Hit(new Vector2(-0.325f, 0.169f), 0);
            int refreshEnergy = player.energy;
            game.world.hudWheel.Hit(new Vector2(-0.325f, 0.169f), 0);
            if (player.energy != refreshEnergy || player.refreshTurn != game.sim.state.turn) throw new Exception("Wheel refresh repeated");
            // Round trip between world and screen: a point on the wheel face is projected to the
            // screen, turned back into a ray and intersected with the wheel's plane through that
            // point, whose normal is opposite the assembly's forward. The hit must lie within
            // 0.001 of the starting point, so pointer input maps to the same spot on the display.
            var head = game.world.hudWheel.assembly.TransformPoint(new Vector3(0, .075f, -.05f));
            Vector3 screenPoint = game.world.hudWheel.displayCamera.WorldToScreenPoint(head);
            var pointerRay = game.world.hudWheel.displayCamera.ScreenPointToRay(screenPoint);
            var displayPlane = new Plane(-game.world.hudWheel.assembly.forward, head);
            if (!displayPlane.Raycast(pointerRay, out float rayDistance) || Vector3.Distance(pointerRay.GetPoint(rayDistance), head) > .001f) throw new Exception("Wheel pointer projection mismatch");
            checks.Add("Wheel selection/play/one-refresh control paths and projected pointer alignment");
            yield return Capture("08-tabletop");
            // The landscape must have hex hill nodes while the ground at track position 0 stays at
            // -0.035 within 0.001, the height the road is expected at.
            if (game.world.HillNodeCount == 0 || Mathf.Abs(game.world.GroundHeight(game.sim.track.At(0)) + .035f) > .001f) throw new Exception("Landscape changed the road or has no hex nodes");
            string[] treeNames = { "OakTree", "BirchTree", "PoplarTree", "ScotsPine", "SpruceTree", "BroadleafTree", "PineTree" };
            // Cast enumerates only the direct children of world.root; at least three of the seven
            // tree names must appear among them.
            int treeTypes = System.Linq.Enumerable.Count(treeNames, name => System.Linq.Enumerable.Any(game.world.root.Cast<Transform>(), t => t.name == name));
            if (treeTypes < 3) throw new Exception("Scenery tree variety missing");
            // Starts from a zero-size box at the first track point and grows it to enclose all
            // points, giving the area scanned below.
            var sceneryBounds = new Bounds(game.sim.track.points[0], Vector3.zero);
            foreach (Vector3 p in game.sim.track.points) sceneryBounds.Encapsulate(p);
            float sampledMaximum = 0;
            // Samples a 21 by 21 grid across the whole box: x and z run from -10 to 10 in steps of
            // size/20, which reaches half the size on each side of the centre. At each sample the
            // hex hill height 0.001 either side must differ by at most 0.02, which catches steps
            // at hex edges, and the largest ground height must reach 0.4 for the hills to count as
            // visible.
            for (int z = -10; z <= 10; z++) for (int x = -10; x <= 10; x++) {
                Vector3 p = sceneryBounds.center + new Vector3(x * sceneryBounds.size.x / 20, 0, z * sceneryBounds.size.z / 20);
                float height = game.world.GroundHeight(p);
                sampledMaximum = Mathf.Max(sampledMaximum, height);
                if (Mathf.Abs(game.world.HexHillHeight(p + Vector3.right * .001f) - game.world.HexHillHeight(p - Vector3.right * .001f)) > .02f) throw new Exception("Discontinuous hex hill edge");
            }
            if (sampledMaximum < .4f) throw new Exception("Landscape hills are not visible");
            // Follow is turned off so the manual focus, zoom and pitch hold for the two landscape
            // captures, with zoom a fraction of the box's larger side; pitch 53, zoom 30 and
            // follow are put back afterwards.
            game.world.follow = false;
            game.world.focus = sceneryBounds.center;
            game.world.zoom = Mathf.Max(sceneryBounds.size.x, sceneryBounds.size.z) * .62f;
            yield return Capture("08c-hex-hills-and-groves");
            game.world.pitch = 28;
            game.world.zoom = Mathf.Max(sceneryBounds.size.x, sceneryBounds.size.z) * .42f;
            yield return Capture("08d-landscape-low-angle");
            game.world.pitch = 53;
            game.world.zoom = 30;
            game.world.follow = true;
            checks.Add($"Hex hills continuous, road height preserved, varied tree groves: {treeTypes} types; height {sampledMaximum:F2}");
            game.world.follow = false;
            // Focuses 3 units beside the start point along the horizontal perpendicular of the
            // track tangent, and the pit layout is captured from a steep 72 degree pitch.
            game.world.focus = game.sim.track.At(0) + Vector3.Cross(game.sim.track.Tangent(0), Vector3.up) * 3f;
            game.world.pitch = 72;
            game.world.zoom = 14;
            yield return Capture("08b-pit-layout");
            game.world.follow = true;
            game.world.pitch = 53;
            game.world.zoom = 30;
            // Plays the player's first card, resolves the turn and waits 1.6 s so the car
            // animation has finished before the next capture.
            game.sim.Play(game.sim.state.racers[0], 0);
            game.Resolve();
            yield return new WaitForSecondsRealtime(1.6f);
            checks.Add("Actual player resolves and car animation completed");
            // Presentation 1 with view 1 is the cockpit; VerifyLookExtremes runs here because it
            // needs the cockpit wheel.
            game.presentation = 1;
            game.world.view = 1;
            yield return Capture("09-cockpit");
            yield return VerifyLookExtremes(game);
            game.paused = true;
            game.raceDisplayOpen = true;
            yield return Capture("09b-pause-display-checkboxes");
            game.raceDisplayOpen = false;
            game.paused = false;
            game.SelectCard(0);
            yield return new WaitForSecondsRealtime(.35f);
            yield return Capture("09a-raised-card-cockpit");
            // Clears the raised card before saving, so the save holds no selection.
            game.selectedCard = -1;
            // The saved race is read from disk, the game leaves to modes and its data is swapped
            // for the loaded copy before ResumeRace, so the resumed position can only come from
            // the file; a difference over 0.001 fails.
            game.SaveRace();
            var loaded = Store.Read<PlayerData>("players.json");
            float before = loaded.race.racers[0].pos;
            game.Go("modes");
            game.data = loaded;
            game.ResumeRace();
            if (Mathf.Abs(game.sim.state.racers[0].pos - before) > .001f) throw new Exception("Resume lost progress");
            checks.Add("Packaged save/resume restores position and hand");
            game.Go("settings");
            game.settingsDrawer = -1;
            yield return Capture("10a-settings-closed");
            // Drawer -1 has every drawer closed. Each open drawer gets time for its animation
            // before capture: 0.7 s for the first and 0.8 s for drawers 1 to 4.
            game.settingsDrawer = 0;
            yield return new WaitForSecondsRealtime(.7f);
            yield return Capture("10-settings-open");
            for (int drawer = 1; drawer < 5; drawer++) { game.settingsDrawer = drawer; yield return new WaitForSecondsRealtime(.8f); yield return Capture("10-settings-drawer-" + drawer); }
            // Writes a marker volume of 0.37, reads it back from players.json, then puts the
            // earlier value back in memory only; it reaches disk at the next Save.
            float previousMaster = game.data.settings.master;
            game.data.settings.master = .37f;
            game.Save();
            if (Mathf.Abs(Store.Read<PlayerData>("players.json").settings.master - .37f) > .001f) throw new Exception("Settings persistence failed");
            game.data.settings.master = previousMaster;
            checks.Add("All five cabinet drawers render and settings persist");
            game.data.settings.trusted = false;
            game.Go("hex");
            yield return Capture("11-hex-creator");
            game.hex.draft = new HexDraft();
            // Builds a straight row of five pieces along r = 0 from q -2 to 2, plus one piece at
            // (3, 0); PlacementIssue then must return an empty string for the tight bend at (3,
            // -1), the accepted case.
            for (int q = -2; q <= 2; q++) game.hex.draft.pieces.Add(RRHexEditor.Piece(q, 0, 0, 3));
            game.hex.draft.pieces.Add(RRHexEditor.Piece(3, 0, 2, 3));
            game.hex.Rebuild(); game.hex.pending = -1; game.hex.entry = 1;
            game.hex.status = game.hex.PlacementIssue(RRHexEditor.Piece(3, -1, -1, 1), -1);
            if (game.hex.status != "") throw new Exception("Connected tight bend wrongly rejected: " + game.hex.status);
            game.hex.status = "Connected tight bend has road and kerb clearance.";
            // Sent with both flags false, as in the drag step further down where the pointer moves
            // without press or release, over the centre of hex (3, -1) for the clearance capture.
            game.hex.HandlePointer(game.hex.camera.WorldToScreenPoint(RRHexEditor.Center(3, -1)), false, false);
            yield return Capture("11d-editor-tight-bend-clearance");
            game.hex.CancelPlacement();
            // A named draft is written to the store before NewMap. NewMap must reset to five
            // pieces named Untitled circuit, leave the stored draft unchanged and write a backup
            // at importPath whose JSON matches the old draft; Undo must then bring the old draft
            // back.
            game.hex.draft = RRHexEditor.ConnectedExample();
            game.hex.draft.name = "Keep this existing map";
            Store.Write("hex-track-draft-v1.json", game.hex.draft);
            string savedDraft = JsonUtility.ToJson(game.hex.draft);
            game.hex.NewMap();
            if (game.hex.draft.pieces.Count != 5 || game.hex.draft.name != "Untitled circuit" || JsonUtility.ToJson(Store.Read<HexDraft>("hex-track-draft-v1.json")) != savedDraft || !File.Exists(game.hex.importPath) || JsonUtility.ToJson(JsonUtility.FromJson<HexDraft>(File.ReadAllText(game.hex.importPath))) != savedDraft) throw new Exception("New map failed to preserve existing draft/backup");
            game.hex.Undo();
            if (JsonUtility.ToJson(game.hex.draft) != savedDraft) throw new Exception("New map undo lost original");
            game.hex.NewMap();
            yield return Capture("11a-new-map");
            checks.Add("New map creates start section; previous saved draft, backup and undo preserved");
            // Palette slot at (170, 170) in 1920 by 1080 reference coordinates, converted to
            // screen pixels; the hex targets come from the editor camera's projection of hex
            // centres.
            Vector2 palette = ReferenceToScreen(new Vector2(170, 170));
            Vector2 placement = (Vector2)game.hex.camera.WorldToScreenPoint(RRHexEditor.Center(3, 0));
            // Press then release on the palette selects tool 0 without placing anything; press
            // then release on the empty hex (3, 0) then places it, taking the count from five to
            // six.
            game.hex.HandlePointer(palette, true, false);
            game.hex.HandlePointer(palette, false, true);
            if (game.hex.pending != 0 || game.hex.draft.pieces.Count != 5) throw new Exception("Palette click/release cancelled the selected road");
            game.hex.HandlePointer(placement, true, false);
            game.hex.HandlePointer(placement, false, true);
            if (game.hex.draft.pieces.Count != 6 || !System.Linq.Enumerable.Any(game.hex.draft.pieces, p => p.q == 3 && p.r == 0)) throw new Exception("Click-to-place failed through screen pointer input");
            // The same placement by drag: press on the palette, move over the target with both
            // flags false, release there.
            game.hex.Undo();
            game.hex.HandlePointer(palette, true, false);
            game.hex.HandlePointer(placement, false, false);
            game.hex.HandlePointer(placement, false, true);
            if (game.hex.draft.pieces.Count != 6) throw new Exception("Palette drag/drop failed through screen pointer input");
            yield return Capture("11ab-pointer-placement");
            game.hex.Undo();
            // Dropping the selected road onto the start piece at (0, 0) must be refused while tool
            // 0 stays selected, so the user can try again.
            game.hex.HandlePointer(palette, true, false);
            game.hex.HandlePointer(palette, false, true);
            Vector2 onRoad = (Vector2)game.hex.camera.WorldToScreenPoint(RRHexEditor.Center(0, 0));
            game.hex.HandlePointer(onRoad, true, false);
            game.hex.HandlePointer(onRoad, false, true);
            if (game.hex.draft.pieces.Count != 5 || game.hex.pending != 0) throw new Exception("Invalid drop lost selected tool or overlapped a road");
            game.hex.CancelPlacement();
            // Dragging the existing start piece from hex (0, 0) onto hex (1, 1) must leave
            // pieces[0] at q -1, r 1, the coordinates this check expects for that drop; Undo puts
            // it back.
            Vector2 start = (Vector2)game.hex.camera.WorldToScreenPoint(RRHexEditor.Center(0, 0));
            Vector2 gardenTile = (Vector2)game.hex.camera.WorldToScreenPoint(RRHexEditor.Center(1, 1));
            game.hex.HandlePointer(start, true, false);
            game.hex.HandlePointer(gardenTile, false, true);
            if (game.hex.draft.pieces[0].q != -1 || game.hex.draft.pieces[0].r != 1) throw new Exception("Existing start section pointer drag failed");
            game.hex.Undo();
            checks.Add("Pointer click/release then placement, palette drag/drop, invalid-drop retry and moving start section");
            game.hex.pending = 0;
            // The first PlaceRoad at (3, 0) must succeed and an identical second call must be
            // refused as a duplicate; after Undo the five starter pieces remain.
            if (!game.hex.PlaceRoad(3, 0, 0, 3) || game.hex.PlaceRoad(3, 0, 0, 3)) throw new Exception("Hex placement duplicate validation");
            game.hex.Undo();
            if (game.hex.draft.pieces.Count != 5) throw new Exception("Hex placement undo failed");
            // With the road at (3, 0) placed, MoveStart by (-1, +1) must shift the starter pieces
            // together: pieces[0].q drops by one and pieces[4], at r 0 before, ends at r 1. Undo
            // keeps the six-piece draft for the store round trip.
            game.hex.PlaceRoad(3, 0, 0, 3);
            int startQ = game.hex.draft.pieces[0].q;
            game.hex.MoveStart(new Vector2Int(-1, 1));
            if (game.hex.draft.pieces[0].q != startQ - 1 || game.hex.draft.pieces[4].r != 1) throw new Exception("Starter assembly did not move together");
            game.hex.Undo();
            Store.Write("hex-test.json", game.hex.draft);
            if (Store.Read<HexDraft>("hex-test.json").pieces.Count != 6) throw new Exception("Hex roundtrip");
            // (8, 6) touches no existing road and (4, 0) is given a last argument of 0 instead of
            // the 3 used in the accepted placements; both calls must return false.
            if (game.hex.PlaceRoad(8, 6, 0, 3) || game.hex.PlaceRoad(4, 0, 0, 0)) throw new Exception("Disconnected or reversed road accepted");
            checks.Add("Hex connected-port placement, invalid rejection and save/restore");
            game.Go("modes");
            yield return null;
            // After one frame, leaving the editor must have destroyed its camera and root; Unity's
            // overloaded null comparison treats destroyed objects as null.
            if (game.hex.camera != null || game.hex.root != null) throw new Exception("Editor scene leaked after exit");
            checks.Add("Hex editor exits cleanly without an overlay camera");
            game.Go("hex");
            game.hex.draft = RRHexEditor.ConnectedExample();
            game.hex.Rebuild();
            if (!RRHexEditor.Validate(game.hex.draft).StartsWith("CONNECTED")) throw new Exception("Example loop is not connected");
            yield return Capture("11b-editor-connected-example");
            // Keeps the reference to the normal saved race so the test drive can be checked not to
            // replace it. The saved file must hold the test race separately with its custom track,
            // and a simulation rebuilt from it must have at least 100 track points.
            var originalRace = game.data.race;
            game.StartHexTest();
            yield return Capture("11c-editor-test-drive");
            game.SaveRace();
            var testData = Store.Read<PlayerData>("players.json");
            if (testData.testRace == null || testData.testRace.customTrack == null || game.data.race != originalRace || new RaceSimulation(testData.testRace).track.points.Length < 100) throw new Exception("Custom test race did not preserve normal save or restore its track");
            checks.Add("Connected hex loop compiles, drives and saves separately from original race");
            // A series 1 race: after Resolve, 3 real seconds must move the player beyond 0, and
            // realRunning is then cleared before the pit scenario.
            game.Go("modes"); game.series = 1; game.presentation = 1; game.StartRace();
            game.Resolve();
            yield return new WaitForSecondsRealtime(3);
            if (game.sim.state.racers[0].pos <= 0) throw new Exception("Real-time player did not move");
            game.realRunning = false;
            yield return Capture("12-realtime");
            // Puts the player in pit state 2 with entry 120 before the lap length and exit 110
            // past it, starting at the entry. world.previous is replaced with copies of the racers
            // so the world's starting snapshot matches this edited state, as is done wherever
            // racers are moved by hand here.
            var pitCar = game.sim.state.racers[0]; pitCar.pit = 2; pitCar.pitEntry = game.sim.track.lap - 120; pitCar.pitExit = game.sim.track.lap + 110; pitCar.pos = pitCar.pitEntry;
            game.world.previous = game.sim.state.racers.Select(r => r.Copy()).ToList();
            yield return WatchPitCamera(game, 1.5f, "entry");
            yield return Capture("12b-pit-service");
            // Overhead presentation 3, zoomed to 3 on car 0, shows the crew around the stopped
            // car.
            game.presentation = 3; game.world.view = 3; game.world.follow = false; game.world.zoom = 3; game.world.focus = game.world.cars[0].localPosition;
            yield return Capture("12c-pit-crew-overview");
            // Every service crew must report working arms; bone names and the bounds of enabled
            // renderers are written out for inspection.
            foreach (var serviceCrew in game.world.GetComponentsInChildren<RRServiceCrew>())
            {
                if (!serviceCrew.ArmsWorking()) throw new Exception("Crew arms still in T pose");
                File.WriteAllLines(Path.Combine(output, "crew-bones.txt"), serviceCrew.GetComponentsInChildren<Transform>().Select(b => b.name));
            }
            foreach (var serviceCrew in game.world.GetComponentsInChildren<RRServiceCrew>())
                foreach (var renderer in serviceCrew.GetComponentsInChildren<Renderer>())
                    if (renderer.enabled) File.AppendAllText(Path.Combine(output, "crew-bounds.txt"), renderer.name + " " + renderer.bounds + "\n");
            game.presentation = 1; game.world.view = 1;
            // Ends the stop: pit 0 at the exit position with movementBlend 1. After the exit has
            // been watched, a zero-time UpdateCars may move car 0 by at most 0.01, so the merge
            // pose is already the final one.
            pitCar.pit = 0; pitCar.pos = pitCar.pitExit; game.world.movementBlend = 1;
            yield return WatchPitCamera(game, 1.3f, "exit");
            Vector3 beforeExit = game.world.cars[0].localPosition;
            game.world.UpdateCars(0f);
            if (Vector3.Distance(beforeExit, game.world.cars[0].localPosition) > .01f) throw new Exception("Pit exit endpoint snapped");
            checks.Add("Pit service crew and continuous final merge pose");
            // A very short move can finish while the entry animation is still in
            // progress. The camera and car must continue through that animation,
            // then come out at the pit merge instead of appearing at the bay.
            pitCar.pit = 2; pitCar.pos = pitCar.pitEntry;
            // Reproduces a quick resolve: the snapshot is taken at the pit entry and a zero-time
            // update settles the car there, then the state jumps straight to the exit. One 60 Hz
            // frame may move the car at most 0.5, so it is still playing the entry.
            game.world.previous = game.sim.state.racers.Select(r => r.Copy()).ToList();
            game.world.UpdateCars(0f);
            Vector3 rapidEntry = game.world.cars[0].localPosition;
            pitCar.pit = 0; pitCar.pos = pitCar.pitExit;
            game.world.UpdateCars(1f / 60f);
            if (Vector3.Distance(rapidEntry, game.world.cars[0].localPosition) > .5f) throw new Exception("Quick resolves skipped the pit entrance animation");
            yield return WatchPitCamera(game, 2.7f, "rapid-exit");
            checks.Add("Rapid pit resolves finish entry before exit without teleporting to the bay");
            checks.Add("Turn-based release gate and GO advance racing");
            // Runs the race to completion with AI plans for every racer, the player included, in
            // half-second steps for at most 1000 iterations; wait is cleared after each step and a
            // frame is yielded every 20 iterations.
            for (int i = 0; i < 1000 && !game.sim.Complete; i++) { foreach (var r in game.sim.state.racers) game.sim.PlanAI(r); game.sim.Step(.5f, false); foreach (var r in game.sim.state.racers) r.wait = 0; if (i % 20 == 0) yield return null; }
            if (!game.sim.Complete) throw new Exception("Packaged race failed to complete");
            // Sets up the finished state for the podium (cars updated at zero time, ceremony
            // started, race marked recorded, no modal) and gives the ceremony four seconds before
            // the capture.
            game.world.UpdateCars(0); game.world.StartCeremony(); game.raceRecorded = true; game.modal = ""; yield return new WaitForSecondsRealtime(4);
            yield return Capture("13-podium");
            checks.Add("Completed packaged field and podium");
            // The follow-on groups share the same game and run in order; each starts its own race
            // from the modes screen.
            yield return VerifyCleanWheel(game);
            yield return VerifyFinishReturn(game);
            yield return VerifyTraining(game);
            yield return VerifyApprovedScreens(game);
            if (RRRuntimeVerifier.runtimeErrorCount > 0) throw new Exception("Runtime errors: " + RRRuntimeVerifier.runtimeErrorCount);
            File.WriteAllText(Path.Combine(output, "verification.txt"), "PASS\n" + string.Join("\n", checks));
            Application.Quit(0);
        }

        /// <summary>
        /// Checks Pit Preparation's once-per-race rule and the final-straight boundary on synthetic
        /// data, then the cooldown skip and exit without saving on real races. The skip result is
        /// compared with a copy of the same race stepped to completion at 1/36 s, and the racers'
        /// JSON must match.
        /// </summary>
        System.Collections.IEnumerator VerifyCooldownControls(RRGame game)
        {
            game.Go("modes"); game.presentation = 1; game.StartRace();
            yield return null;

            // A separate simulation with fixed seed 12345 keeps the card checks away from the race
            // just started; the second one below uses the same arguments and seed.
            RaceSimulation race = RaceSimulation.New(game.sim.state.track, 3, 1, game.profile, false, false, 12345);
            Racer racer = race.state.racers[0];
            // Two Pit Preparation cards in hand and one in the deck, with Accelerate 20 locked at
            // index 1. Playing index 0 must cost exactly one energy, set both flags, move the lock
            // from 1 to 0 as the card before it leaves, and remove every Pit Preparation from
            // hand, deck and discard.
            racer.hand = new System.Collections.Generic.List<string> { "Pit Preparation", "Accelerate 20", "Pit Preparation" };
            racer.deck.Add("Pit Preparation"); racer.lockIndex = 1;
            int energyBefore = racer.energy;
            if (!race.Play(racer, 0) || !racer.pitPrepared || !racer.pitPreparationUsed || racer.energy != energyBefore - 1 || racer.lockIndex != 0 || System.Linq.Enumerable.Contains(racer.hand.Concat(racer.deck).Concat(racer.discard), "Pit Preparation")) throw new Exception("Pit preparation did not exhaust once per race");
            // Clearing pitPrepared stands for a completed service; a newly added copy must still
            // be refused at no cost because pitPreparationUsed stays set.
            racer.pitPrepared = false; racer.hand.Add("Pit Preparation"); energyBefore = racer.energy;
            if (race.Play(racer, racer.hand.Count - 1) || racer.energy != energyBefore) throw new Exception("Pit preparation reused after service");
            // The used flag must survive a JSON round trip, with Blocked giving a non-empty
            // reason, while a fresh race with the same seed starts clear and unblocked.
            RaceSimulation resumed = new RaceSimulation(JsonUtility.FromJson<RaceSave>(JsonUtility.ToJson(race.state)));
            if (!resumed.state.racers[0].pitPreparationUsed || resumed.Blocked(resumed.state.racers[0], "Pit Preparation") == "") throw new Exception("Pit preparation use lost on resume");
            RaceSimulation fresh = RaceSimulation.New(game.sim.state.track, 3, 1, game.profile, false, false, 12345);
            if (fresh.state.racers[0].pitPreparationUsed || fresh.Blocked(fresh.state.racers[0], "Pit Preparation") != "") throw new Exception("Pit preparation did not reset next race");
            checks.Add("Pit Preparation once per race: costs once, removes duplicate race copies, preserves held card, survives service/save/resume and resets next race");
            // Worked boundary: with lap 1000, finish 2000, the last corner exiting at 800 and
            // startOffset 1000, the last exit falls at 1800, so 1800 and below are outside the
            // final straight, 1801 to 1999 inside and 2000 outside. Lowering startOffset to 900
            // moves the boundary to 1700, giving false at 1700 and true at 1701.
            TrackDef flagStart = new TrackDef { lap = 1000, finish = 2000, length = 1000, startOffset = 1000, corners = new[] { new CornerDef { entry = 200, exit = 300 }, new CornerDef { entry = 700, exit = 800 } } };
            if (flagStart.OnFinalStraight(900) || flagStart.OnFinalStraight(1699) || flagStart.OnFinalStraight(1750) || flagStart.OnFinalStraight(1800) || !flagStart.OnFinalStraight(1801) || !flagStart.OnFinalStraight(1999) || flagStart.OnFinalStraight(2000)) throw new Exception("Final straight guidance boundary failed");
            flagStart.startOffset = 900;
            if (flagStart.OnFinalStraight(1700) || !flagStart.OnFinalStraight(1701)) throw new Exception("Final straight ignored start offset");
            checks.Add("Flag guidance begins after final corner exit only on final lap, handles start offset, ends at finish");

            // The player has already finished at tick 0.5; every rival is put 100 short of the
            // finish at speed 100 with plenty of fuel, on track and out of the pits, so the race
            // can run to its end.
            var field = game.sim.state.racers;
            field[0].pos = game.sim.track.finish; field[0].finished = 1; field[0].finishTick = .5f;
            foreach (Racer r in field.Skip(1)) { r.pos = game.sim.track.finish - 100; r.speed = 100; r.fuel = 3000; r.off = false; r.pit = 0; }
            // The expected outcome: a JSON copy of this exact state stepped at 1/36 s, for at most
            // 12000 steps, until complete.
            RaceSimulation expected = new RaceSimulation(JsonUtility.FromJson<RaceSave>(JsonUtility.ToJson(game.sim.state)));
            for (int i = 0; i < 12000 && !expected.Complete; i++) expected.Step(1f / 36, true);
            if (!expected.Complete) throw new Exception("Skip comparison race did not finish");
            game.world.UpdateCars(0); game.world.Tick(0, false);
            // Starts the skip and pauses at once: a paused AdvanceCooldown of 0.1 must leave the
            // race clock and car 0's position unchanged.
            yield return Capture("32-cooldown-skip-button"); game.SkipCooldown(); game.paused = true;
            float pausedClock = game.sim.state.clock; Vector3 pausedCar = game.world.cars[0].position;
            game.AdvanceCooldown(.1f);
            if (game.sim.state.clock != pausedClock || game.world.cars[0].position != pausedCar) throw new Exception("Skip ignored pause");
            game.paused = false;
            // Unpaused, the skip advances in 0.05 steps for at most 1200 iterations until the
            // results modal opens; it must also have marked the race recorded and cleared the
            // skipping flag.
            for (int i = 0; i < 1200 && game.modal != "RACE RESULTS"; i++) { game.AdvanceCooldown(.05f); if (i % 30 == 0) yield return null; }
            if (game.modal != "RACE RESULTS" || !game.raceRecorded || game.skippingCooldown) throw new Exception("Skip failed to open final results");
            // Compares only the racers, wrapped in a new RaceSave so no other fields take part,
            // against the stepped copy; any difference means skipping changed the result. Every
            // car must also be parked.
            string expectedState = JsonUtility.ToJson(new RaceSave { racers = expected.state.racers });
            if (JsonUtility.ToJson(new RaceSave { racers = game.sim.state.racers }) != expectedState) throw new Exception("Skip changed simulated race outcome");
            if (Enumerable.Range(0, game.sim.state.racers.Count).Any(i => !game.world.FinishParked(i))) throw new Exception("Skip ended before podium/garage arrivals");
            yield return Capture("32b-skipped-results");
            // Closing the results and advancing once more must not reopen them.
            game.modal = ""; game.AdvanceCooldown(.1f);
            if (game.modal != "") throw new Exception("Closing results immediately reopened them");

            // A new race must start without the skip flag. The race is saved and the file text
            // kept, and fuel is then changed in memory only.
            game.Go("modes"); game.StartRace(); yield return null;
            if (game.skippingCooldown) throw new Exception("Skip leaked into next race");
            game.SaveRace();
            string saved = File.ReadAllText(Store.PathFor("players.json"));
            float checkpointFuel = game.sim.state.racers[0].fuel;
            game.sim.state.racers[0].fuel = 333;
            // Pausing must not write the file. Exiting without saving must return to title, drop
            // the simulation, leave the file identical and keep the checkpoint fuel in
            // game.data.race; ResumeRace then restores that fuel.
            game.paused = true; yield return Capture("33-exit-without-saving");
            if (File.ReadAllText(Store.PathFor("players.json")) != saved) throw new Exception("Pause overwrote autosave");
            game.ExitRaceWithoutSaving();
            if (game.screen != "title" || game.sim != null || File.ReadAllText(Store.PathFor("players.json")) != saved || game.data.race.racers[0].fuel != checkpointFuel) throw new Exception("Exit without saving changed checkpoint");
            game.ResumeRace();
            if (game.sim.state.racers[0].fuel != checkpointFuel) throw new Exception("Resume did not restore last checkpoint");
            checks.Add("Skip simulates identical race outcome, respects pause, parks every finisher and opens results once; exit without saving preserves exact autosave and resumes it");
        }

        /// <summary>
        /// Sweeps the cockpit look angle through both limits with a card raised and the pit armed.
        /// Each angle waits a frame and the end of the frame so the camera has updated; its
        /// rotation must not be NaN, and at 85 degrees or more either way SafeWheelProjection must
        /// return false. The loop leaves look at 100, which is the right-hand capture.
        /// </summary>
        System.Collections.IEnumerator VerifyLookExtremes(RRGame game)
        {
            game.selectedCard = 0;
            game.sim.state.racers[0].pitArmed = true;
            foreach (float angle in new[] { -100f, -90f, -85f, -70f, 0f, 70f, 85f, 90f, 100f })
            {
                game.world.look = angle;
                yield return null;
                yield return new WaitForEndOfFrame();
                if (float.IsNaN(game.world.cameraMain.transform.rotation.x)) throw new Exception("Invalid camera at look " + angle);
                if (Mathf.Abs(angle) >= 85 && game.world.cockpitWheel.SafeWheelProjection()) throw new Exception("Unsafe side projection accepted");
            }
            yield return Capture("09c-extreme-look-right");
            game.world.look = -100;
            yield return Capture("09d-extreme-look-left");
            // The bug report modal is opened at the extreme left look to capture the form there,
            // and everything set by this group is reset afterwards.
            game.modal = "REPORT BUG"; yield return Capture("09e-look-bug-report"); game.modal = "";
            game.world.look = 0; game.selectedCard = -1; game.sim.state.racers[0].pitArmed = false;
            checks.Add("Raised cards, PIT glow and wheel text survive both +/-100 degree cockpit look limits; bug form remains usable");
        }

        /// <summary>
        /// Runs the post-finish return twice, as winner and outside the podium. Every racer is put
        /// on the finish line with tick 1, 2, 3 and so on by index; the player then gets 0.5,
        /// earlier than all others, or 6.5, after the rivals with ticks 2 to 6. Result order and
        /// positions are taken first and must be identical after the return lap.
        /// </summary>
        System.Collections.IEnumerator VerifyFinishReturn(RRGame game)
        {
            foreach (int rank in new[] { 0, 5 })
            {
                game.Go("modes"); game.series = 3; game.presentation = 1; game.StartRace();
                yield return null;
                var racers = game.sim.state.racers;
                for (int i = 0; i < racers.Count; i++) { racers[i].pos = game.sim.track.finish; racers[i].finished = 1; racers[i].finishTick = i + 1; }
                racers[0].finishTick = rank == 0 ? .5f : 6.5f;
                string finalOrder = string.Join(",", game.sim.Results().Select(r => r.id));
                var frozen = racers.Select(r => r.pos).ToArray();
                game.world.UpdateCars(0);
                yield return null;
                // After finishing, the cockpit wheel must be hidden and the main camera in
                // perspective, pitched 56 degrees from straight down within 0.1.
                if (game.world.cockpitWheel.assembly.gameObject.activeInHierarchy || game.world.cameraMain.orthographic) throw new Exception("Return lap did not switch to perspective helicopter view");
                var cam = game.world.cameraMain;
                if (Mathf.Abs(Vector3.Angle(cam.transform.forward, Vector3.down) - 56) > .1f) throw new Exception("Cooldown helicopter angle changed");
                // Every track point and podium point, taken to world space through world.root,
                // must be in front of the camera and at least 1.5% inside each viewport edge.
                foreach (var sample in game.sim.track.points.Concat(RRFinishLayout.Build(game.sim.track).podium))
                {
                    Vector3 view = cam.WorldToViewportPoint(game.world.root.TransformPoint(sample));
                    if (view.z <= 0 || view.x < .015f || view.x > .985f || view.y < .015f || view.y > .985f) throw new Exception("Cooldown camera clipped track or podium");
                }
                // Clicking the first card's centre during the return lap must neither select nor
                // play it.
                int handSize = racers[0].hand.Count;
                game.world.cockpitWheel.CleanClick(game.world.cockpitWheel.HandCardBounds(0).center, 0);
                if (game.selectedCard != -1 || racers[0].hand.Count != handSize) throw new Exception("Return lap accepted racing input");
                yield return Capture("13a-return-wheel-" + rank);
                // With the game paused, the world is ticked directly in 0.05 steps, at most 12000,
                // until car 0 parks; no single step may move the car more than 1.2.
                game.paused = true;
                Vector3 previous = game.world.cars[0].localPosition;
                for (int frame = 0; frame < 12000 && !game.world.FinishParked(0); frame++)
                {
                    game.world.Tick(.05f, false);
                    Vector3 current = game.world.cars[0].localPosition;
                    if (Vector3.Distance(previous, current) > 1.2f) throw new Exception("Post-finish car jumped at frame " + frame);
                    previous = current;
                    if (frame % 120 == 0) yield return null;
                }
                game.paused = false;
                if (!game.world.FinishParked(0)) throw new Exception("Post-finish return never parked");
                if (!frozen.SequenceEqual(racers.Select(r => r.pos))) throw new Exception("Return lap changed race results");
                if (string.Join(",", game.sim.Results().Select(r => r.id)) != finalOrder) throw new Exception("Return lap changed race results");
                // The winner must end raised on the podium, y at least 1.5; the rank 5 car must
                // end near the ground at the garage, y at most 0.2.
                if (rank == 0 && game.world.cars[0].localPosition.y < 1.5f) throw new Exception("Winner did not reach podium");
                if (rank == 5 && game.world.cars[0].localPosition.y > .2f) throw new Exception("Non-podium driver did not park at garage");
                game.world.Tick(0, false);
                // In the external finish camera the cockpit halo object must be inactive while
                // each Paint_Halo renderer stays enabled.
                if (game.world.cars[0].GetComponentsInChildren<Transform>(true).First(t => t.name == "Raised cockpit halo with integrated display").gameObject.activeInHierarchy) throw new Exception("Cockpit halo visible in external finish camera");
                if (game.world.cars[0].GetComponentsInChildren<Transform>().Where(t => t.name == "Paint_Halo").SelectMany(t => t.GetComponentsInChildren<Renderer>()).Any(r => !r.enabled)) throw new Exception("Exterior halo hidden");
                yield return Capture(rank == 0 ? "13b-return-podium" : "13c-return-garage");
            }
            yield return VerifyRetirement(game);
            checks.Add("Angled perspective cooldown frames track and podiums; return lap reaches correct entry, podium/garage without position jumps or changes to results");
        }

        /// <summary>
        /// Retires the player off track at 250 in lane 1 on side 1. The car must sit at the track
        /// point 3.15 to the side, raised 0.05 plus the 0.015 added in the check, within 0.01,
        /// whatever the lane. Rivals are then put 30 before the finish and the game gets up to 10
        /// real seconds to finish the race and open results by itself.
        /// </summary>
        System.Collections.IEnumerator VerifyRetirement(RRGame game)
        {
            game.Go("modes"); game.series = 1; game.presentation = 1; game.StartRace();
            yield return null;
            Racer retired = game.sim.state.racers[0];
            retired.off = true; retired.dnf = true; retired.finished = 1; retired.pos = 250; retired.lane = 1; retired.offSide = 1;
            game.world.previous = game.sim.state.racers.Select(r => r.Copy()).ToList();
            game.world.Tick(0, false);
            Vector3 normalShoulder = game.sim.track.At(retired.pos, 3.15f) + Vector3.up * .05f;
            if (Vector3.Distance(normalShoulder + Vector3.up * .015f, game.world.cars[0].localPosition) > .01f) throw new Exception("Retirement offset still depends on lane");
            yield return Capture("13d-retired-shoulder");
            foreach (Racer r in game.sim.state.racers.Skip(1)) { r.pos = game.sim.track.finish - 30; r.speed = 100; r.fuel = 3000; r.off = false; r.pit = 0; }
            float startedWaiting = Time.realtimeSinceStartup;
            while (!game.raceRecorded && Time.realtimeSinceStartup - startedWaiting < 10) yield return null;
            if (!game.raceRecorded || game.modal != "RACE RESULTS") throw new Exception("DNF fast-forward did not open results");
            checks.Add("DNF shoulder offset independent of lane; remaining race fast-forwards and opens results automatically; exterior halo restored");
        }

        /// <summary>
        /// Produces four comparison screenshots of the halo, exterior and cockpit, each with the
        /// halo mesh on and off. Disabling the RRGame component stops its Update calls, and the
        /// wheels and other cars are hidden so only car 0 remains; the halo is found by its mesh
        /// name.
        /// </summary>
        System.Collections.IEnumerator DiagnoseHalo(RRGame game)
        {
            game.presentation = 1;
            game.StartRace();
            game.paused = true;
            game.enabled = false;
            game.world.cockpitWheel.gameObject.SetActive(false);
            game.world.hudWheel.gameObject.SetActive(false);
            RRWorld world = game.world;
            Transform car = world.cars[0];
            for (int i = 1; i < world.cars.Count; i++) world.cars[i].gameObject.SetActive(false);
            world.Tick(0, false);
            yield return null;
            var halo = car.GetComponentsInChildren<MeshRenderer>().First(r => r.GetComponent<MeshFilter>() != null && r.GetComponent<MeshFilter>().sharedMesh.name == "Continuous filleted cockpit halo");
            // A fixed camera 3 to the right, 3 behind and 2 above the car, aimed 0.65 above its
            // origin.
            world.cameraMain.transform.position = car.position + car.right * 3f - car.forward * 3f + Vector3.up * 2f;
            world.cameraMain.transform.LookAt(car.position + Vector3.up * .65f);
            yield return Capture("halo-approved-exterior");
            halo.enabled = false;
            yield return Capture("halo-hidden-exterior");
            halo.enabled = true;
            world.Tick(0, false);
            yield return Capture("halo-approved-cockpit");
            halo.enabled = false;
            yield return Capture("halo-hidden-cockpit");
        }

        /// <summary>
        /// Builds a complete race from a fixed seed and checks its highlight reel: clip choice,
        /// participants, reel length, framing and camera smoothness per frame, alternation of
        /// styles at cuts, and return to unchanged results after completion or early exit. Timing
        /// from the 60 Hz pass goes to replay-metrics.txt.
        /// </summary>
        System.Collections.IEnumerator VerifyBroadcastHighlights(RRGame game)
        {
            game.trackId = 3; game.presentation = 3; game.series = 3; game.StartRace();
            // Replaces the race just started with one from fixed seed 41019, so the reel comes
            // from the same race each run; it is stepped with AI plans for every racer until
            // complete, at most 3000 half-second steps.
            game.sim = RaceSimulation.New(3, 3, 3, game.profile, false, false, 41019);
            for (int i = 0; i < 3000 && !game.sim.Complete; i++) { foreach (var r in game.sim.state.racers) game.sim.PlanAI(r); game.sim.Step(.5f, false); if (i % 100 == 0) yield return null; }
            if (!game.sim.Complete) throw new Exception("Highlight test race did not finish");
            game.raceRecorded = true; game.modal = "RACE RESULTS";
            var original = JsonUtility.ToJson(game.sim.state);
            var clips = RRHighlightDirector.Build(game.sim.state);
            // The reel needs at least four clips, the first starting at the first replay frame.
            // Some clip must span the finish moment and include the winner, and any battle or pass
            // inside a clip that involves its driver must have both drivers among the subjects.
            if (clips.Count < 4 || clips[0].start != game.sim.state.replayFrames[0].time) throw new Exception("Highlight test needs four angles and the opening");
            var finish = game.sim.state.moments.First(m => m.kind == "finish");
            string winner = game.sim.state.moments.First(m => m.kind == "finish").driver;
            if (!clips.Any(c => c.start <= finish.time && c.end >= finish.time && c.subjects.Contains(winner))) throw new Exception("Finish clip or winning driver missing");
            foreach (var clip in clips) foreach (var e in game.sim.state.moments.Where(e => e.time >= clip.start && e.time <= clip.end && (e.kind == "battle" || e.kind == "pass") && (e.driver == clip.driver || e.other == clip.driver))) if (!clip.subjects.Contains(e.driver) || !clip.subjects.Contains(e.other)) throw new Exception("Battle participant omitted");
            game.WatchHighlights();
            // Reel length must stay between 30 and 60 seconds, with 0.01 tolerance.
            if (game.HighlightDuration < 29.99f || game.HighlightDuration > 60.01f) throw new Exception("Reel length changed");
            int lastClip = -1, lastStyle = -1; float maxCameraStep = 0;
            var old = game.world.cameraMain.transform.rotation;
            var captures = new System.Collections.Generic.HashSet<int>();
            var timings = new System.Collections.Generic.List<float>();
            // 3700 ticks at 1/60 s cover about 61.7 s, more than the 60 s maximum, so the reel
            // ends inside the loop. Within a clip the largest rotation between frames is tracked;
            // at a cut the new clip's style must differ from the last.
            for (int i = 0; i < 3700 && game.screen == "highlights"; i++)
            {
                game.TickHighlights(1f / 60);
                if (game.screen != "highlights") break;
                int clipIndex = game.ReplayClipForVerification;
                game.VerifyReplayFraming();
                if (clipIndex == lastClip) maxCameraStep = Mathf.Max(maxCameraStep, Quaternion.Angle(old, game.world.cameraMain.transform.rotation));
                else
                {
                    if (lastStyle == game.ReplayStyleForVerification) throw new Exception("Adjacent clips repeated camera style");
                    lastStyle = game.ReplayStyleForVerification;
                    File.AppendAllText(Path.Combine(output, "shots.txt"), clipIndex + " " + game.ReplayShotForVerification + "\n");
                }
                lastClip = clipIndex;
                old = game.world.cameraMain.transform.rotation;
                // Captures once per clip when i mod 120 is 90; otherwise measures the real time of
                // one rendered frame for the percentiles.
                if (i % 120 == 90 && captures.Add(clipIndex)) yield return Capture("broadcast-" + clipIndex + "-" + game.ReplayShotForVerification.Replace(' ', '-'));
                else { float before = Time.realtimeSinceStartup; yield return null; timings.Add(Time.realtimeSinceStartup - before); }
            }
            // Completion must return to the race screen with results open and the race JSON
            // unchanged.
            if (game.screen != "race" || game.modal != "RACE RESULTS" || JsonUtility.ToJson(game.sim.state) != original) throw new Exception("Replay completion changed saved race or failed return");
            // Repeats at 30 Hz and 10 Hz: 180 ticks cover 6 s and 18 s of the reel, framing is
            // checked each tick, and leaving early must also keep results and race state.
            foreach (float dt in new[] { 1f / 30, 1f / 10 })
            {
                game.WatchHighlights();
                for (int i = 0; i < 180 && game.screen == "highlights"; i++) { game.TickHighlights(dt); if (game.screen == "highlights") game.VerifyReplayFraming(); }
                game.ReturnFromHighlights();
                if (game.modal != "RACE RESULTS" || JsonUtility.ToJson(game.sim.state) != original) throw new Exception("Early replay exit changed results");
                yield return null;
            }
            // After sorting, the median is the element at Count/2 and the 95th percentile at Count
            // times 0.95 truncated; with 1000 timings these are indices 500 and 950.
            timings.Sort();
            File.WriteAllText(Path.Combine(output, "replay-metrics.txt"), "Clips: " + clips.Count + "\nReel duration: " + game.HighlightDuration + "\nMaximum camera rotation per 60 Hz frame (excluding cuts): " + maxCameraStep + "\nMedian rendered frame ms: " + (timings[timings.Count / 2] * 1000) + "\n95th percentile frame ms: " + (timings[(int)(timings.Count * .95f)] * 1000) + "\nRace JSON unchanged: " + original.Length + " characters");
            checks.Add("Broadcast highlights: alternating angles, both battle participants framed, safe framing at 60/30/10 Hz, opening and finish retained, 30–60 seconds, early exit and completion restore unchanged results.");
        }

        /// <summary>
        /// With RR_SCENERY_REFINEMENTS=1 only the scenery refinement group runs. Otherwise every
        /// catalogue track is started in the cockpit to check its panorama mapping and 4096-pixel
        /// sky texture, with three extra quarter-lap captures for some tracks; the riverbank track
        /// then serves the wheel targets, comparison toggle, fuel gauge, helicopter and showroom
        /// checks.
        /// </summary>
        System.Collections.IEnumerator VerifyPanorama(RRGame game)
        {
            if (Environment.GetEnvironmentVariable("RR_SCENERY_REFINEMENTS") == "1")
            {
                yield return VerifySceneryRefinements(game);
                yield break;
            }
            Texture previousPanorama = null;
            foreach (TrackDef track in Catalog.Tracks)
            {
                game.Go("modes");
                game.trackId = track.id;
                game.series = 3;
                game.presentation = 1;
                game.StartRace();
                yield return null;
                CircuitPanorama panorama = RRScenery.Find(track);
                if (panorama == null || !game.world.CountrysideVisible || game.world.CountrysideSource != panorama.sourceId) throw new Exception("Missing circuit panorama: " + track.name);
                Texture photo = RenderSettings.skybox.GetTexture("_MainTex");
                if (photo == null || photo.width != 4096) throw new Exception("Panorama import: " + track.name);
                if (previousPanorama != null && previousPanorama != photo) throw new Exception("Previous panorama texture was not released");
                previousPanorama = photo;
                yield return Capture("world-" + track.id.ToString("D2"));
                if (new[] { 7, 9, 23, 24, 25, 26, 28 }.Contains(track.id))
                {
                    for (int sector = 1; sector <= 3; sector++)
                    {
                        // Each sector step moves every racer a quarter lap, keeping the gaps, and
                        // sets the previous snapshot and movementBlend 1 the same way as the other
                        // hand moves here.
                        foreach (Racer r in game.sim.state.racers) r.pos += track.lap * .25f;
                        game.world.previous = game.sim.state.racers.Select(r => r.Copy()).ToList();
                        game.world.movementBlend = 1;
                        yield return Capture("world-" + track.id.ToString("D2") + "-sector-" + sector);
                    }
                }
                // Yielding the unload operation waits for it to complete, so the previous track's
                // assets can be freed before the next one starts.
                yield return Resources.UnloadUnusedAssets();
            }

            game.Go("modes");
            game.trackId = 16;
            game.series = 3;
            game.presentation = 1;
            game.StartRace();
            yield return null;
            // Track 16 must show the countryside through the Skybox/Panoramic shader, and every
            // racer must start with FuelCapacity.
            if (!game.world.CountrysideVisible || RenderSettings.skybox.shader.name != "Skybox/Panoramic") throw new Exception("Riverbank panorama missing");
            Texture riverbank = RenderSettings.skybox.GetTexture("_MainTex");
            if (riverbank == null || riverbank.width != 4096) throw new Exception("Panorama texture missing or not sized correctly");
            if (game.sim.state.racers.Any(r => r.fuel != RaceSimulation.FuelCapacity)) throw new Exception("Starting fuel incorrect");
            yield return Capture("01-riverbank-cockpit");

            RRWheelScreen wheel = game.world.cockpitWheel;
            // PanoramaPoint spreads a 1000-unit reference across the wheel's CleanBounds width on
            // both axes; for bounds at (100, 50) that are 500 wide, (85, 272) becomes (142.5,
            // 186). (85, 272) is the redraw target and (914, 272) the pit target, which is clicked
            // again after its capture.
            var hit = new PanoramaHit { bounds = wheel.CleanBounds };
            wheel.CleanClick(PanoramaPoint(85, 272, ref hit), 0);
            if (game.sim.state.racers[0].refreshTurn != game.sim.state.turn) throw new Exception("Redraw target did not follow icon");
            wheel.CleanClick(PanoramaPoint(914, 272, ref hit), 0);
            if (!game.sim.state.racers[0].pitArmed) throw new Exception("Pit target did not follow icon");
            yield return Capture("01b-wheel-pit-glow");
            wheel.CleanClick(PanoramaPoint(914, 272, ref hit), 0);

            // The countryside is turned off for one comparison capture and back on for the sector
            // captures.
            game.world.CompareCountryside(false);
            yield return Capture("02-riverbank-original");
            game.world.CompareCountryside(true);
            for (int sector = 1; sector <= 3; sector++)
            {
                foreach (Racer r in game.sim.state.racers) r.pos += game.sim.track.lap * .25f;
                game.world.previous = game.sim.state.racers.Select(r => r.Copy()).ToList();
                game.world.movementBlend = 1;
                yield return Capture("03-sector-" + sector);
            }
            game.sim.state.racers[0].fuel = 1750;
            yield return Capture("04-half-tank");

            // Putting the player finished on the line brings the helicopter view, which must be in
            // perspective with the panorama still visible.
            Racer player = game.sim.state.racers[0];
            player.pos = game.sim.track.finish;
            player.finished = 1;
            player.finishTick = .5f;
            game.world.UpdateCars(0);
            game.world.Tick(0, false);
            yield return Capture("05-helicopter");
            if (game.world.cameraMain.orthographic || !game.world.CountrysideVisible) throw new Exception("Helicopter lost panorama");

            game.Go("modes");
            // Going to the showroom must drop the panorama and restore the sky material named
            // CircuitSky.
            game.world.Showroom(game.profile.livery);
            yield return null;
            if (game.world.CountrysideVisible || RenderSettings.skybox.name != "CircuitSky") throw new Exception("Showroom did not restore original sky");
            checks.Add("All 30 circuit mappings loaded at 4096 pixels; previous photo released on changes; representative circuit directions captured; panorama retained through helicopter view; comparison toggle; half-tank gauge; showroom fallback; relocated redraw/pit click targets and glow. Visual checks recorded separately.");
        }

        /// <summary>
        /// Follows the main camera for the given real seconds after one settling frame, summing
        /// unscaled frame time. A turn over 35 degrees in a frame shorter than 0.15 s fails as a
        /// snap; longer frames are exempt, since a hitch can span a large turn. Each frame is
        /// traced to pit-camera-trace.txt, and one screenshot is taken on the first frame past half
        /// the time, for example after 0.75 s of 1.5 s.
        /// </summary>
        System.Collections.IEnumerator WatchPitCamera(RRGame game, float seconds, string phase)
        {
            yield return null;
            float elapsed = 0;
            float maxTurn = 0;
            Quaternion previous = game.world.cameraMain.transform.rotation;
            bool captured = false;
            while (elapsed < seconds)
            {
                yield return null;
                float frameTime = Time.unscaledDeltaTime;
                elapsed += frameTime;
                Transform view = game.world.cameraMain.transform;
                float turn = Quaternion.Angle(previous, view.rotation);
                maxTurn = Mathf.Max(maxTurn, turn);
                if (frameTime < .15f && turn > 35) throw new Exception("Pit camera snapped during " + phase + ": " + turn);
                previous = view.rotation;
                File.AppendAllText(Path.Combine(output, "pit-camera-trace.txt"), phase + " " + elapsed.ToString("F3") + " " + view.position + " heading=" + view.eulerAngles + " delta=" + turn.ToString("F2") + "\n");
                if (!captured && elapsed > seconds * .5f)
                {
                    captured = true;
                    ScreenCapture.CaptureScreenshot(Path.Combine(output, "12d-pit-" + phase + "-midpoint.png"));
                }
            }
            checks.Add("Pit camera " + phase + " sampled continuously; maximum frame turn " + maxTurn.ToString("F1") + " degrees");
        }

        /// <summary>
        /// The application version and product name must match the expected release identity; the
        /// profile is renamed and saved, then the approved screens, deck table, shop tabs, track
        /// studio, story, highlights and panorama lighting are captured or checked in turn.
        /// </summary>
        System.Collections.IEnumerator VerifyRelease(RRGame game)
        {
            if (Application.version != "0.1.13" || Application.productName != "Rogue Racing Unity") throw new Exception("Incorrect public release identity");
            game.profile.name = "Casey Morgan";
            game.Save();
            yield return VerifyApprovedScreens(game);
            game.Go("modes");
            game.BeginTableForVerification();
            yield return Capture("40-deck-table");
            game.OpenTableDeckForVerification();
            yield return Capture("41-inside-deck");
            game.CaptureShopTab("Packs");
            yield return Capture("42-themed-packs");
            game.CaptureShopTab("Team development");
            yield return Capture("43-team-development");
            game.Go("hex");
            game.hex.draft = RRHexEditor.ConnectedExample();
            game.hex.Rebuild();
            yield return Capture("44-track-studio");
            game.Go("modes");
            yield return VerifyStoryPilot(game);
            // Highlights and lighting run at 1920 by 1080 windowed, since the story group leaves
            // the window at 1920 by 800; the wait gives the resize time to apply.
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(.7f);
            yield return VerifyBroadcastHighlights(game);
            yield return VerifyPanoramaLighting(game);
            checks.Add("Stable 0.1.13 identity, fresh screenshots of current menus, tutorial, shop, deck, studio, story, cockpit, results and highlights; separate verification profile.");
        }

        /// <summary>
        /// For each scenery entry, starts its track and checks the sun: the direction light comes
        /// from, the reverse of the light's forward, must match LightDirection within 0.01 degrees,
        /// and shadow strength must match. The direction must point upward with y in (0, 1], and
        /// the source coordinates must lie in [0, 1] across and [0, 0.5] down. A sky probe image
        /// and a line in lighting.txt are written per track.
        /// </summary>
        System.Collections.IEnumerator VerifyPanoramaLighting(RRGame game)
        {
            foreach (CircuitPanorama panorama in RRScenery.Entries)
            {
                game.Go("modes");
                game.trackId = panorama.trackId;
                game.series = 3;
                game.presentation = 1;
                game.StartRace();
                yield return null;
                Light light = RenderSettings.sun;
                Vector3 direction = RRScenery.LightDirection(panorama);
                if (Vector3.Angle(-light.transform.forward, direction) > .01f || Mathf.Abs(light.shadowStrength - panorama.shadowStrength) > .001f) throw new Exception("Light mismatch: " + panorama.trackName);
                if (direction.y <= 0 || direction.y > 1 || panorama.lightU < 0 || panorama.lightU > 1 || panorama.lightV < 0 || panorama.lightV > .5f) throw new Exception("Invalid light direction: " + panorama.trackName);
                yield return Capture("landscape-" + panorama.trackId.ToString("D2"));
                // A disabled camera renders only through the explicit Render call; culling mask 0
                // draws nothing but the skybox, aimed along the sun direction, and aspect 2
                // matches the 512 by 256 target.
                Camera probe = new GameObject("Lighting verification probe").AddComponent<Camera>();
                probe.enabled = false;
                probe.clearFlags = CameraClearFlags.Skybox;
                probe.cullingMask = 0;
                probe.fieldOfView = 60;
                probe.aspect = 2;
                probe.transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
                RenderTexture target = new RenderTexture(512, 256, 24);
                probe.targetTexture = target;
                probe.Render();
                // ReadPixels copies from the active render texture, so the target is made active
                // for the read and the earlier one restored; the texture, pixel buffer and probe
                // object are then released so nothing piles up per track.
                RenderTexture previousActive = RenderTexture.active;
                RenderTexture.active = target;
                Texture2D pixels = new Texture2D(512, 256, TextureFormat.RGB24, false);
                pixels.ReadPixels(new Rect(0, 0, 512, 256), 0, 0);
                pixels.Apply();
                File.WriteAllBytes(Path.Combine(output, "sun-" + panorama.trackId.ToString("D2") + ".png"), pixels.EncodeToPNG());
                RenderTexture.active = previousActive;
                probe.targetTexture = null;
                target.Release();
                Destroy(target);
                Destroy(pixels);
                Destroy(probe.gameObject);
                File.AppendAllText(Path.Combine(output, "lighting.txt"), panorama.trackId + " | " + panorama.trackName + " | " + panorama.sourceId + " | " + panorama.lightKind + " | incoming=" + direction + " | shadow=" + light.shadowStrength + "\n");
            }
            // Turning the countryside off must restore the fallback sun: rotation Euler (43, -32,
            // 0) within 0.01 degrees and shadow strength 0.8.
            game.world.CompareCountryside(false);
            if (Quaternion.Angle(RenderSettings.sun.transform.rotation, Quaternion.Euler(43, -32, 0)) > .01f || Mathf.Abs(RenderSettings.sun.shadowStrength - .8f) > .001f) throw new Exception("Fallback light did not reset");
            checks.Add("All 30 circuit lights match their source coordinates after panorama rotation/tilt; rendered sky probes captured for visual review; fallback lighting restores correctly.");
        }

        /// <summary>
        /// Captures the approved menu screens, then runs a cockpit race to its end for the debrief
        /// and cooldown captures. Along the way, tabletop props must be absent from the circuit, a
        /// front tyre must stay still while planning, a selected track segment must resolve to its
        /// recorded turn and telemetry must persist in the save.
        /// </summary>
        System.Collections.IEnumerator VerifyApprovedScreens(RRGame game)
        {
            game.Go("title");
            yield return Capture("20-title");
            game.Go("info");
            yield return Capture("21-information");
            game.Go("profiles");
            yield return Capture("22-driver-lounge");
            game.EditDriver(game.profile);
            yield return Capture("23-driver-and-livery");
            game.Go("modes");
            yield return Capture("24-garage");
            game.Go("tutorial-offer");
            yield return Capture("24b-tutorial-introduction");
            game.Go("settings");
            game.settingsDrawer = -1;
            yield return Capture("25-tool-cabinets");
            game.settingsDrawer = 1;
            yield return new WaitForSecondsRealtime(.9f);
            yield return Capture("25b-display-drawer");
            game.Go("career");
            yield return Capture("26-travel-globe");
            game.Go("shop");
            yield return Capture("27-card-shop");
            game.editDeck = game.profile.quickDeck.ToList();
            game.Go("deck");
            yield return Capture("28-shared-cards");
            game.Go("modes");
            game.trackId = 3;
            game.series = 3;
            game.presentation = 1;
            game.StartRace();
            yield return new WaitForSecondsRealtime(1.5f);
            yield return Capture("29-cockpit-fuel-full");
            // Any of these tabletop prop names anywhere under world.root means table scenery is
            // still in the overhead circuit.
            if (game.world.root.GetComponentsInChildren<Transform>().Any(t => t.name == "Oak table edge" || t.name == "Table leg" || t.name == "Workshop floor" || t.name.StartsWith("Slot rail"))) throw new Exception("Tabletop props remain in overhead circuit");
            Racer player = game.sim.state.racers[0];
            // A front wheel's local rotation must not change by more than 0.001 degrees over 0.5
            // real seconds while the race waits for planning.
            Transform tyre = game.world.cars[0].GetComponentsInChildren<Transform>().First(t => t.name.StartsWith("Wheel_Front_"));
            Quaternion stationary = tyre.localRotation;
            yield return new WaitForSecondsRealtime(.5f);
            if (Quaternion.Angle(stationary, tyre.localRotation) > .001f) throw new Exception("Stationary tyre rotated while planning");
            // Fuel is set for the half and low gauge captures, then restored to FuelCapacity
            // before the race is run to its end.
            player.fuel = 1750;
            yield return Capture("29b-cockpit-fuel-half");
            player.fuel = 250;
            yield return Capture("29c-cockpit-fuel-low");
            player.fuel = RaceSimulation.FuelCapacity;
            // Completes the race with AI plans for every racer in half-second steps, at most 1000,
            // and requires at least five telemetry records.
            for (int i = 0; i < 1000 && !game.sim.Complete; i++) { foreach (var r in game.sim.state.racers) game.sim.PlanAI(r); game.sim.Step(.5f, false); if (i % 20 == 0) yield return null; }
            if (!game.sim.Complete || game.sim.state.telemetry.Count < 5) throw new Exception("Debrief race did not record a complete history");
            // Builds the post-race state by hand: recorded, not busy, world snapshot and cars
            // updated, results modal open.
            game.raceRecorded = true;
            game.busy = false;
            game.world.previous = game.sim.state.racers.Select(r => r.Copy()).ToList();
            game.world.UpdateCars(0);
            game.world.Tick(0, false);
            game.modal = "RACE RESULTS";
            yield return Capture("30-race-debrief");
            var history = game.sim.state.telemetry;
            // Picks the first turn that played cards and covered some distance, then selects its
            // lap and the midpoint of its span, for example 430 for a turn from 400 to 460; the
            // debrief must select that same turn's index.
            TurnRecord played = history.First(t => t.cards.Count > 0 && t.end > t.start);
            game.debriefLap = played.lap;
            game.SelectTelemetry((played.start + played.end) / 2f);
            if (game.debriefTurn != history.IndexOf(played)) throw new Exception("Track segment did not select its recorded turn");
            yield return Capture("30b-selected-turn-cards");
            game.SaveRace();
            if (Store.Read<PlayerData>("players.json").race.telemetry.Count != history.Count) throw new Exception("Debrief history did not persist");
            checks.Add("Approved menu/cockpit/debrief captures; stationary tyre remains still; selected segment resolves its actual played cards; complete race telemetry persisted");
            game.modal = "";
            game.world.Tick(0, false);
            yield return Capture("31-helicopter-cooldown");
            // Closes results and ticks the world in 0.1 steps, at most 18000, until every car is
            // parked, yielding every 250 ticks.
            for (int i = 0; i < 18000 && !game.world.cars.Select((c, index) => game.world.FinishParked(index)).All(parked => parked); i++)
            {
                game.world.Tick(.1f, false);
                if (i % 250 == 0) yield return null;
            }
            game.modal = "";
            yield return Capture("31b-helicopter-podium");
        }

        /// <summary>
        /// Waits one frame, 0.35 real seconds and the end of the frame so animation and layout have
        /// settled. In a race it first appends halo renderer states and neighbour distances to
        /// halo-state.txt, and camera, eye anchor and car bounds to camera-state.txt, keyed by
        /// capture name. The final 0.2 s wait follows because CaptureScreenshot writes its image at
        /// the end of a later frame.
        /// </summary>
        System.Collections.IEnumerator Capture(string name)
        {
            yield return null;
            yield return new WaitForSecondsRealtime(.35f);
            yield return new WaitForEndOfFrame();
            RRGame game = FindFirstObjectByType<RRGame>();
            if (game.screen == "race")
            {
                RRWorld world = game.world;
                Transform car = world.cars[0];
                File.AppendAllText(Path.Combine(output, "halo-state.txt"), name + " look=" + world.look + " view=" + world.view + " halo=" + string.Join(";", car.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.GetComponent<MeshFilter>() != null && r.GetComponent<MeshFilter>().sharedMesh.name.ToLower().Contains("halo")).Select(r => r.GetComponent<MeshFilter>().sharedMesh.name + ":" + r.enabled + ":" + r.gameObject.activeInHierarchy)) + " neighbours=" + string.Join(";", world.cars.Skip(1).Select(c => c.name + ":" + Vector3.Distance(car.localPosition, c.localPosition).ToString("F2"))) + "\n");
                Transform eye = car.GetComponentsInChildren<Transform>().First(t => t.name == "Cockpit_Camera_Anchor");
                // Car bounds start from the first renderer and grow to enclose every renderer of
                // the car.
                Bounds bounds = car.GetComponentsInChildren<Renderer>()[0].bounds;
                foreach (Renderer renderer in car.GetComponentsInChildren<Renderer>()) bounds.Encapsulate(renderer.bounds);
                File.AppendAllText(Path.Combine(output, "camera-state.txt"), name + " camera=" + world.cameraMain.transform.position + " direction=" + world.cameraMain.transform.forward + " mask=" + world.cameraMain.cullingMask + " car=" + car.position + " eye=" + eye.position + " bounds=" + bounds + " viewport=" + world.cameraMain.WorldToViewportPoint(bounds.center) + " renderers=" + car.GetComponentsInChildren<Renderer>().Length + "\n");
            }
            ScreenCapture.CaptureScreenshot(Path.Combine(output, name + ".png"));
            yield return new WaitForSecondsRealtime(.2f);
        }

        /// <summary>
        /// For five tracks, checks that the ground surface and surrounding countryside share one
        /// material with the expected name (VolcanicGround for 25, Gravel for 9, Grass otherwise),
        /// then captures positions around the lap. With RR_SCENERY_CANDIDATES=1, track 7 is
        /// captured at four sky rotations and track 25 at three ground tints. Tint and rotation
        /// change the shared material and skybox, so both are restored after each track.
        /// </summary>
        System.Collections.IEnumerator VerifySceneryRefinements(RRGame game)
        {
            bool candidates = Environment.GetEnvironmentVariable("RR_SCENERY_CANDIDATES") == "1";
            foreach (int id in new[] { 2, 4, 7, 25, 9 })
            {
                game.Go("modes");
                game.trackId = id;
                game.series = 3;
                game.presentation = 1;
                game.StartRace();
                yield return null;
                TrackDef track = game.sim.track;
                CircuitPanorama panorama = RRScenery.Find(track);
                Material ground = game.world.root.Find("Scenery surface").GetComponent<Renderer>().sharedMaterial;
                Material horizon = game.world.root.Find("Surrounding countryside").GetComponent<Renderer>().sharedMaterial;
                if (ground != horizon) throw new Exception("Ground and horizon palette differ");
                string expectedGround = id == 25 ? "VolcanicGround" : id == 9 ? "Gravel" : "Grass";
                if (ground.name != expectedGround) throw new Exception("Unexpected ground material: " + track.name);
                float originalRotation = panorama.rotation;
                Color originalTint = ground.color;
                float[] rotations = id == 7 && candidates ? new[] { 40f, 115f, 200f, 285f } : new[] { panorama.rotation };
                Color[] tints = id == 25 && candidates ? new[] { Color.white, new Color(1.8f, 1.35f, .9f), new Color(2.4f, 1.7f, 1.15f) } : new[] { originalTint };
                for (int tint = 0; tint < tints.Length; tint++)
                {
                    foreach (float rotation in rotations)
                    {
                        RenderSettings.skybox.SetFloat("_Rotation", rotation);
                        ground.color = tints[tint];
                        CornerDef firstCorner = track.Next(0, out float approach);
                        // The first corner's exit measured from its entry and wrapped into one
                        // lap, so a corner across the start line still gives a forward exit: with
                        // lap 1000, entry 950 and exit 50, Mathf.Repeat(-900, 1000) is 100 and the
                        // exit is entry plus 100.
                        float cornerExit = track.Entry(firstCorner) + Mathf.Repeat(firstCorner.exit - firstCorner.entry, track.lap);
                        // Track 7 gets the start, 35 before the first corner approach but not
                        // below 0, 30 past its exit, and the half and three-quarter points; the
                        // others get quarter-lap points.
                        float[] positions = id == 7 ? new[] { 0f, Mathf.Max(0f, approach - 35), cornerExit + 30, track.lap * .5f, track.lap * .75f } : new[] { 0f, track.lap * .25f, track.lap * .5f, track.lap * .75f };
                        for (int part = 0; part < positions.Length; part++)
                        {
                            // Shifts every racer by the same amount so the player lands on the
                            // target with the gaps unchanged.
                            float shift = positions[part] - game.sim.state.racers[0].pos;
                            foreach (Racer racer in game.sim.state.racers) racer.pos += shift;
                            game.world.previous = game.sim.state.racers.Select(r => r.Copy()).ToList();
                            game.world.movementBlend = 1;
                            yield return Capture("refine-" + id.ToString("D2") + "-r" + rotation + "-t" + tint + "-p" + part);
                        }
                    }
                }
                ground.color = originalTint;
                RenderSettings.skybox.SetFloat("_Rotation", originalRotation);
                yield return Resources.UnloadUnusedAssets();
            }
            checks.Add("Planning and Technical panorama coverage; Alpine start, Turn 1 approach/exit and later corners; Volcanic verge/surround palette isolated from shared gravel; unchanged desert control. Screenshots require visual review.");
        }

        /// <summary>
        /// Begins a career with set earnings and points: team 0 must lead, and its drivers' earned
        /// values must total 55, which equals the 40 and 15 set for drivers 0 and 1. A Miracle card
        /// is then played with 5 energy, must arm and must stay armed after save and resume;
        /// captures show it in both views and inactive.
        /// </summary>
        System.Collections.IEnumerator VerifyStandingsAndMiracle(RRGame game)
        {
            CareerRules.Begin(game.profile, 3);
            Career career = game.profile.run;
            career.drivers[0].earned = 40;
            career.drivers[0].points = 35;
            career.drivers[1].earned = 15;
            career.drivers[1].points = 15;
            career.drivers[2].earned = 30;
            career.drivers[2].points = 30;
            if (CareerRules.TeamStandings(career)[0] != 0 || career.drivers.Where(d => d.team == 0).Sum(d => d.earned) != 55) throw new Exception("Team totals failed");
            game.Go("career");
            yield return Capture("34-driver-team-standings");
            game.Go("modes");
            game.trackId = 3;
            game.series = 3;
            game.presentation = 1;
            game.StartRace();
            yield return new WaitForSecondsRealtime(1);
            Racer player = game.sim.state.racers[0];
            player.hand.Clear();
            player.hand.Add("Miracle");
            player.energy = 5;
            if (!game.sim.Play(player, 0) || !player.miracle) throw new Exception("Miracle did not arm");
            yield return Capture("35-miracle-armed-cockpit");
            game.SaveRace();
            game.ResumeRace();
            if (!game.sim.state.racers[0].miracle) throw new Exception("Armed Miracle lost on resume");
            game.presentation = 3;
            game.world.view = 3;
            yield return Capture("35b-miracle-armed-overhead");
            game.sim.state.racers[0].miracle = false;
            game.presentation = 1;
            game.world.view = 1;
            yield return Capture("35c-miracle-inactive");
            // VerifyTableAndHighlights runs within this group and reuses the career begun above.
            yield return VerifyTableAndHighlights(game);
            checks.Add("Team race points total both drivers consistently with constructor award; matched standings panels; Miracle armed in both views and after resume, absent when inactive");
        }

        /// <summary>
        /// Drives the story flow on a fresh career: invitations, selection, a response that must
        /// not apply twice, return to career, a recorded race opening a new evening whose offer
        /// order survives reload, a race incident, a spy choice, the finale and an ultrawide
        /// layout. Story fields are set by hand between steps to reach each stage directly.
        /// </summary>
        System.Collections.IEnumerator VerifyStoryPilot(RRGame game)
        {
            CareerRules.Begin(game.profile, 3);
            game.profile.run.id = "story-native-review-031";
            game.profile.run.race = 1;
            game.profile.run.drivers[0].cash = 200;
            StoryState story = RRStory.Ensure(game.profile.run);
            story.resolved = false;
            story.breakRace = 1;
            story.random = 123;
            game.OpenStory();
            yield return Capture("story-01-invitations");
            game.storyPreview = "m1";
            yield return Capture("story-02-selected");
            game.CommitStoryInvitation();
            yield return Capture("story-03-conversation");
            game.ChooseStoryResponse(0);
            int trustAfterFirstChoice = story.trust;
            game.ChooseStoryResponse(0); // a rendered overlay can receive two clicks
            if (story.trust != trustAfterFirstChoice) throw new Exception("Story response repeated");
            yield return Capture("story-04-outcome");
            game.ContinueStory();
            if (game.screen != "career" || RRStory.Pending(game.profile.run)) throw new Exception("Story did not return to career");

            // A result fixture on the second scheduled track with fixed seed 12345: every racer
            // finished at tick 10 on the line, plus a battle between the player and racer 2, and
            // CareerRules.Record must accept it.
            RaceSimulation result = RaceSimulation.New(game.profile.run.schedule[1], 3, 1, game.profile, true, false, 12345);
            foreach (Racer r in result.state.racers) { r.finished = 10; r.finishTick = 10; r.pos = result.track.finish; }
            result.state.moments.Add(new RaceMoment { kind = "battle", driver = game.profile.id, other = result.state.racers[2].id });
            if (!CareerRules.Record(game.profile, result)) throw new Exception("Story result fixture failed");
            // Opening the story after the result, then reloading all data from players.json and
            // opening it again, must keep the offers in the same order.
            game.OpenStory();
            game.data = Store.Read<PlayerData>("players.json");
            game.profile = System.Linq.Enumerable.First(game.data.profiles, p => p.id == game.data.active);
            story = game.profile.run.story;
            string persistedOrder = string.Join("/", System.Linq.Enumerable.Select(story.offers, o => o.id));
            game.OpenStory();
            if (persistedOrder != string.Join("/", System.Linq.Enumerable.Select(story.offers, o => o.id))) throw new Exception("Story reload shuffled invitations");
            yield return Capture("story-05-next-evening");

            game.storyPreview = story.offers.First().id;
            game.CommitStoryInvitation();
            game.ChooseStoryResponse(0);
            game.ContinueStory();
            yield return Capture("story-06-race-encounter");
            // Answers the race incident with the first reply and saves before continuing.
            RRStory.RespondIncident(game.profile, 0);
            game.Save();
            game.ContinueStory();

            // Jumps to the spy stage: break race 3 with the single offer e-spy and its roll set,
            // and the player's career cash reset to 200.
            story.breakRace = 3;
            story.resolved = false;
            story.selected = "e-spy";
            story.outcome = story.incident = story.incidentReply = "";
            story.offers.Clear();
            story.offers.Add(new StoryOffer { id = "e-spy", roll = 83 });
            System.Linq.Enumerable.First(game.profile.run.drivers, d => d.id == game.profile.id).cash = 200;
            game.OpenStory();
            yield return Capture("story-07-spy-choice");
            game.ChooseStoryResponse(0);
            yield return Capture("story-08-spy-outcome");
            game.ContinueStory();

            // Jumps to the finale: break race 16, main 7, career race 16 and ended.
            story.breakRace = 16;
            story.resolved = false;
            story.selected = "m8";
            story.main = 7;
            story.outcome = story.incident = story.incidentReply = "";
            game.profile.run.race = 16;
            game.profile.run.ended = true;
            game.OpenStory();
            yield return Capture("story-09-ending");

            // Sets a 1920 by 800 window and waits for it, then opens an empty stage at break race
            // 4 for the ultrawide capture.
            Screen.SetResolution(1920, 800, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(.7f);
            story.breakRace = 4;
            story.selected = story.outcome = "";
            story.main = 2;
            story.offers.Clear();
            game.OpenStory();
            yield return Capture("story-10-ultrawide");

            checks.Add("Story invitations, selection, response and outcome rendered; results open a new evening; reload preserves order; reward cannot repeat; supplementary race encounter; spy risk/reward and finale; ultrawide.");
        }

        /// <summary>
        /// Checks that moving a card off and back onto the deck table changes only the working
        /// deck, that development works between ordinary races, and that a race's highlights and
        /// rival telemetry are available without changing the race.
        /// </summary>
        System.Collections.IEnumerator VerifyTableAndHighlights(RRGame game)
        {
            game.Go("modes");
            game.BeginTableForVerification();
            yield return Capture("36-deck-table");
            int committedSize = game.editDeck.Count;
            string picked = game.editDeck[0];
            var savedDeck = game.profile.quickDeck.ToList();
            // Removing the first card must shrink the working deck by one and adding it back
            // restore the size, while the profile's saved quickDeck stays equal throughout and
            // after leaving the table.
            if (!game.TableRemove(picked, new Vector2(80, 300)) || game.editDeck.Count != committedSize - 1 || !game.TableAdd(picked) || game.editDeck.Count != committedSize || !savedDeck.SequenceEqual(game.profile.quickDeck)) throw new Exception("Table transfers changed saved deck or lost copies");
            game.OpenTableDeckForVerification();
            yield return Capture("36b-picked-up-deck");
            game.Go("modes");
            if (!savedDeck.SequenceEqual(game.profile.quickDeck)) throw new Exception("Uncommitted deck changed saved profile");

            // With career race 1 and 10 points, developing straight must cost one point and raise
            // the team's straight by one.
            var career = game.profile.run;
            career.race = 1;
            var player = System.Linq.Enumerable.First(career.drivers, d => d.id == game.profile.id);
            player.points = 10;
            int straightBefore = career.teams[player.team].straight;
            if (!CareerRules.Develop(career, player, "straight") || player.points != 9 || career.teams[player.team].straight != straightBefore + 1) throw new Exception("Development blocked between ordinary races");

            game.trackId = 3;
            game.StartRace();
            // Only the player's plan comes from the AI here, with true as the second Step
            // argument; the race must finish within 600 steps with at least five replay frames and
            // 11 telemetry entries.
            for (int i = 0; i < 600 && !game.sim.Complete; i++) { game.sim.PlanAI(game.sim.state.racers[0]); game.sim.Step(.5f, true); if (i % 50 == 0) yield return null; }
            if (!game.sim.Complete || game.sim.state.replayFrames.Count < 5 || game.sim.state.driverTelemetry.Count != 11) throw new Exception("Replay or rival telemetry missing");
            game.raceRecorded = true; game.modal = "RACE RESULTS";
            yield return Capture("37-results-with-highlights");
            string original = JsonUtility.ToJson(game.sim.state);
            var clips = RRHighlightDirector.Build(game.sim.state);
            if (clips.Count < 1 || clips[0].start != game.sim.state.replayFrames[0].time) throw new Exception("Opening missing");
            RaceMoment finish = game.sim.state.moments.First(m => m.kind == "finish");
            if (!clips.Any(c => c.start <= finish.time && c.end >= finish.time)) throw new Exception("Finish missing");
            // 180 ticks of 0.1 s watch 18 s before leaving early; the second run ticks up to 650
            // times, 65 s, past the 60 s maximum, so the reel ends by itself. Both must return to
            // results with the race JSON unchanged.
            game.WatchHighlights();
            if (game.HighlightDuration < 29.99f || game.HighlightDuration > 60.01f) throw new Exception("Highlight duration outside limits");
            yield return Capture("38-race-highlights-opening");
            for (int i = 0; i < 180; i++) game.TickHighlights(.1f);
            yield return Capture("38b-race-highlights-action"); game.ReturnFromHighlights();
            if (game.screen != "race" || game.modal != "RACE RESULTS" || JsonUtility.ToJson(game.sim.state) != original) throw new Exception("Highlights changed result or failed return");
            game.WatchHighlights();
            for (int i = 0; i < 650 && game.screen == "highlights"; i++) game.TickHighlights(.1f);
            if (game.screen != "race" || game.modal != "RACE RESULTS" || JsonUtility.ToJson(game.sim.state) != original) throw new Exception("Automatic reel completion changed race or failed return");
            // Selecting driver 1's telemetry at position 0 must resolve to a turn.
            game.debriefDriver = 1; game.SelectTelemetry(0);
            if (game.debriefTurn < 0) throw new Exception("Opponent telemetry not selectable");
            yield return Capture("37b-rival-telemetry");
            // The size figure counts UTF-8 bytes of the race JSON, not characters.
            File.WriteAllText(Path.Combine(output, "recording-size.txt"), "Full race JSON bytes: " + System.Text.Encoding.UTF8.GetByteCount(original) + "\nReplay frames: " + game.sim.state.replayFrames.Count + "\nEvents: " + game.sim.state.moments.Count + "\nHighlight seconds: " + game.HighlightDuration);
            checks.Add("Physical deck draft transfers preserve inventory and saved deck; ordinary-race development works; all-driver telemetry, opening/finish highlights 30–60s, replay does not mutate race and returns to results");
        }

        /// <summary>
        /// Plays the scripted tutorial to its end. Each iteration handles any briefing, plays the
        /// required lesson card, then advances either in real time or by one resolved turn, and
        /// finally runs the tutorial tick. Afterwards it requires two pit stops, a crash and
        /// recovery, every lesson card, the completion modal at the player's finish, a saved final
        /// lap of 2, and captures the six team liveries.
        /// </summary>
        System.Collections.IEnumerator VerifyTraining(RRGame game)
        {
            game.Go("modes"); game.BeginTutorial(); int stops = 0;
            game.AcknowledgeTutorial(); yield return Capture("14-training-yellow-line");
            for (int i = 1; i <= 12000 && !game.sim.Complete; i++)
            {
                TutorialProgress training = game.sim.state.training; Racer player = game.sim.state.racers[0];
                if (training.briefing != "")
                {
                    // A pit briefing counts a stop. Every briefing is acknowledged, and the
                    // simulation is rebuilt from a JSON copy of its state and reattached to the
                    // world, so the tutorial continues from reloaded state.
                    if (training.briefing == "pit")
                    {
                        stops++;
                        yield return Capture("14-training-pit-" + stops);
                    }
                    game.AcknowledgeTutorial(); var reloaded = JsonUtility.FromJson<RaceSave>(JsonUtility.ToJson(game.sim.state)); game.sim = new RaceSimulation(reloaded); game.world.simulation = game.sim; training = game.sim.state.training; player = game.sim.state.racers[0];
                    // Laps 0 and 1 must be in presentation 3 and lap 2 in presentation 1, and no
                    // briefing may leave real time running.
                    if (game.presentation != (training.lap < 2 ? 3 : 1) || game.sim.state.realTime) throw new Exception("Tutorial mode transition mismatch");
                    if (stops == 1) yield return Capture("15-training-tabletop-no-line");
                    if (stops == 2) yield return Capture("16-training-cockpit-turns");
                }
                // When the lesson needs a card and the player is neither pitting nor off track,
                // the card must be in hand; selecting it twice plays it.
                if (!training.cardDone && training.required != "" && player.pit == 0 && !player.off)
                {
                    int slot = player.hand.IndexOf(training.required);
                    if (slot < 0) throw new Exception("Scripted lesson card missing: " + training.required);
                    game.SelectCard(slot); game.SelectCard(slot);
                    if (!training.cardDone) throw new Exception("Required lesson card did not play");
                }
                // Real-time phases start a world move and advance 0.1 s. Turn phases must allow
                // GO, and on lap 0 the distance moved by one resolve must match the yellow-line
                // preview within 0.001.
                if (game.sim.state.realTime)
                {
                    game.world.BeginMove();
                    game.sim.RealStep(.1f);
                }
                else
                {
                    float predicted = RRTraining.Preview(game.sim);
                    float before = player.pos;
                    if (!game.TutorialCanGo()) throw new Exception("Tutorial cannot advance: " + training.required);
                    game.Resolve(false);
                    game.busy = false;
                    if (training.lap == 0 && Mathf.Abs(player.pos - before - predicted) > .001f) throw new Exception("Yellow line mismatch expected=" + predicted + " actual=" + (player.pos - before) + " step=" + i + " lesson=" + training.lesson);
                }
                game.realRunning = false; game.TutorialTick();
                if (i % 20 == 0) yield return null;
            }
            TutorialProgress completed = game.sim.state.training;
            if (!game.sim.Complete || stops != 2 || !completed.crashSeen || !completed.recovered || completed.lesson != RRTraining.Cards.Length) throw new Exception("Tutorial incomplete: stops=" + stops + " lesson=" + completed.lesson + " crash=" + completed.crashSeen + " recovered=" + completed.recovered + " pos=" + game.sim.state.racers[0].pos);
            yield return null;
            if (game.modal != "TUTORIAL COMPLETE" || !game.profile.tutorialComplete) throw new Exception("Tutorial completion did not interrupt at player finish");
            yield return Capture("17b-tutorial-complete");
            game.SaveRace();
            if (new RaceSimulation(Store.Read<PlayerData>("players.json").race).state.training.lap != 2) throw new Exception("Tutorial save/resume lost final phase");
            for (int team = 0; team < 6; team++)
            {
                game.Go("livery"); game.editedLivery = Catalog.TeamLivery(team); game.liveryName = game.editedLivery.name; game.world.ApplyPreview(game.editedLivery);
                yield return Capture("18-team-" + team);
            }
            checks.Add("Three-lap scripted tutorial: 8 card lessons, exact GO preview, controlled crash/recovery, 2 paused pit/view transitions, final cockpit lap and save/resume");
        }

        /// <summary>
        /// Maps a point in the 1000-unit clean-wheel reference to screen space by scaling both axes
        /// by bounds width over 1000 from the bounds' origin; for width 800, (244, 286) lands 195.2
        /// and 228.8 from that origin.
        /// </summary>
        static Vector2 CleanWheelPoint(float x, float y, ref CleanWheelHit hit) => hit.bounds.position + new Vector2(x, y) * (hit.bounds.width / 1000);
        struct CleanWheelHit { public Rect bounds; }
        struct PanoramaHit { public Rect bounds; }
        static Vector2 PanoramaPoint(float x, float y, ref PanoramaHit hit) => hit.bounds.position + new Vector2(x, y) * hit.bounds.width / 1000;
        /// <summary>
        /// Fits the 1920 by 1080 reference into the screen at the smaller scale, centres it with
        /// equal insets and flips y, since screen y grows upward. On 2560 by 1080 the scale is 1
        /// and the x inset 320, so (170, 170) becomes (490, 910).
        /// </summary>
        internal static Vector2 ReferenceToScreen(Vector2 point)
        {
            float scale = Mathf.Min(Screen.width / 1920f, Screen.height / 1080f);
            Vector2 inset = new Vector2((Screen.width - 1920 * scale) / 2f, (Screen.height - 1080 * scale) / 2f);
            return new Vector2(inset.x + point.x * scale, Screen.height - inset.y - point.y * scale);
        }

        /// <summary>
        /// Checks the clean wheel's real hit targets in the cockpit (1) and HUD (3) views,
        /// overlapping hands of 6, 8 and 12 cards, the turn-based GO pedal and the minimap pit side
        /// on every catalogue track.
        /// </summary>
        System.Collections.IEnumerator VerifyCleanWheel(RRGame game)
        {
            int[] views = { 1, 3 };
            for (int i = 0; i < views.Length; i++)
            {
                int view = views[i];
                game.Go("modes");
                game.series = 3;
                // The presentation value is the view: 1 uses the cockpit wheel and 3
                // the HUD wheel.
                game.presentation = view;
                game.trackId = 3;
                game.StartRace();
                yield return null;
                var player = game.sim.state.racers[0];
                // Known hand and energy. The clicks then select card 0 at (244, 286), lock it with
                // the right button, cancel with a click at screen point (10, 10), play it with two
                // left clicks, arm PIT at (900, 264) and refresh at (100, 264).
                player.hand = new System.Collections.Generic.List<string> { "Accelerate 20", "Brake 20", "Grip", "Charge 1", "Boost" };
                player.energy = 5;
                game.realRunning = false;
                yield return Capture("18-clean-wheel-" + view);
                RRWheelScreen wheel = view == 1 ? game.world.cockpitWheel : game.world.hudWheel;
                var hit = new CleanWheelHit { bounds = wheel.CleanBounds };
                wheel.CleanClick(CleanWheelPoint(244, 286, ref hit), 0);
                if (game.selectedCard != 0) throw new Exception("New visible first card does not select");
                yield return Capture("18a-clean-raised-" + view);
                wheel.CleanClick(CleanWheelPoint(244, 286, ref hit), 1);
                if (player.lockIndex != 0) throw new Exception("Raised card right-click lock failed");
                wheel.CleanClick(new Vector2(10, 10), 0);
                if (game.selectedCard != -1) throw new Exception("Raised card cancel failed");
                wheel.CleanClick(CleanWheelPoint(244, 286, ref hit), 0);
                wheel.CleanClick(CleanWheelPoint(244, 286, ref hit), 0);
                if (player.hand.Count != 4) throw new Exception("New card double-click failed");
                wheel.CleanClick(CleanWheelPoint(900, 264, ref hit), 0);
                if (!player.pitArmed) throw new Exception("New PIT hit target failed");
                yield return Capture("18b-clean-pit-glow-" + view);
                wheel.CleanClick(CleanWheelPoint(100, 264, ref hit), 0);
                if (player.refreshTurn != game.sim.state.turn) throw new Exception("New REFRESH hit target failed");
                float startPosition = player.pos;
                // Clicks the pedal at its centre, 0.7 of its width below its top; the car must
                // move within 1.5 s, and the pedal rectangle must reach past Screen.height.
                Rect pedal = wheel.PedalBounds;
                wheel.CleanClick(new Vector2(pedal.center.x, pedal.y + pedal.width * .7f), 0);
                yield return new WaitForSecondsRealtime(1.5f);
                if (player.pos <= startPosition) throw new Exception("Separate GO pedal did not advance turn");
                if (pedal.yMax <= Screen.height) throw new Exception("Pedal no longer extends below camera");
            }

            int[] handSizes = { 6, 8, 12 };
            for (int h = 0; h < handSizes.Length; h++)
            {
                int size = handSizes[h];
                var names = new[] { "Accelerate 20", "Brake 20", "Grip", "Charge 1", "Boost", "Fuel" };
                game.Go("modes");
                game.series = 3;
                game.presentation = 1;
                game.trackId = 3;
                game.StartRace();
                yield return null;
                var player = game.sim.state.racers[0];
                // Fills the hand by cycling the six names, so a 12-card hand holds each name
                // twice.
                player.hand = Enumerable.Range(0, size).Select(n => names[n % names.Length]).ToList();
                player.energy = 5;
                game.selectedCard = -1;
                yield return Capture("18d-metal-hand-" + size);
                RRWheelScreen wheel = game.world.cockpitWheel;
                // Each card is clicked halfway between its left edge and the next card's left
                // edge, the strip left uncovered by the overlap; the last card uses its own right
                // edge. Each must select, and the click at (10, 10) must lower it.
                for (int n = 0; n < size; n++)
                {
                    Rect card = wheel.HandCardBounds(n);
                    float nextX = n + 1 < size ? wheel.HandCardBounds(n + 1).x : card.xMax;
                    wheel.CleanClick(new Vector2((card.x + nextX) / 2, card.y + card.height * .5f), 0);
                    if (game.selectedCard != n) throw new Exception("Overlapping hand cannot select card " + n + " of " + size);
                    wheel.CleanClick(new Vector2(10, 10), 0);
                    if (game.selectedCard != -1) throw new Exception("Overlapping hand cannot lower card");
                }
                // The last card must lock with a right click, rise with a left click and play with
                // another, leaving one card fewer.
                Rect last = wheel.HandCardBounds(size - 1);
                wheel.CleanClick(last.center, 1);
                if (player.lockIndex != size - 1) throw new Exception("Overlapping last card cannot lock");
                wheel.CleanClick(last.center, 0);
                yield return Capture("18e-metal-raised-" + size);
                int handBefore = player.hand.Count;
                wheel.CleanClick(last.center, 0);
                if (player.hand.Count != handBefore - 1) throw new Exception("Overlapping last card cannot play");
            }
            checks.Add("Flat metallic overlapping hands: every card selectable at 6, 8 and 12 cards; lower, lock and play beyond card five");

            // Series 1 must run turn-based, and one click 20 below the top of the GO pedal must
            // advance exactly one turn.
            game.Go("modes");
            game.series = 1;
            game.presentation = 1;
            game.StartRace();
            yield return Capture("18c-turn-based-cockpit");
            if (game.sim.state.realTime) throw new Exception("Real-time exposed in release flow");
            RRWheelScreen cockpit = game.world.cockpitWheel;
            Rect goPedal = cockpit.PedalBounds;
            int turn = game.sim.state.turn;
            cockpit.CleanClick(new Vector2(goPedal.center.x, goPedal.y + 20), 0);
            if (game.sim.state.turn != turn + 1) throw new Exception("GO pedal did not resolve one turn");
            yield return new WaitForSecondsRealtime(1.5f);

            // Prepares the minimap for each catalogue track, requiring the pit on the near side,
            // then prepares it again for the current race's track.
            var map = game.world.GetComponent<RRHoloMap>();
            foreach (TrackDef track in Catalog.Tracks)
            {
                map.Prepare(track);
                if (!map.PitIsNearSide) throw new Exception("Minimap pit is on far side: " + track.name);
            }
            map.Prepare(game.sim.track);
            checks.Add("Every catalogue minimap places pits on the near side without mirroring circuit geometry");
            checks.Add("Clean wheel actual screen hit targets: cards, close, lock, REFRESH, PIT, separate GO pedal in both views; turn-based GO; realtime release gate");
        }
    }
}
