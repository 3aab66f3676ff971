/*
 * Supplies AI starting decks, drives menu music and a synthesized engine hum from the live race
 * state, frames replay highlight shots, builds the 3D card body, and paints card faces with IMGUI.
 * RRAudio reads settings and race state each frame from the RRGame on its own GameObject.
 * RRBroadcastCamera needs Begin once per clip before its per-frame Draw calls: Begin fixes the
 * subjects, orientation and tripod, and Draw moves the camera, snapping on its first call and
 * smoothing afterwards. RRCardBody and RRCardPainter.Shared build or load their mesh and textures
 * lazily on first use and reuse them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public static class RRAIDecks
    {
        public static readonly string[] Names = { "Balanced", "Power", "Braking", "Grip", "Endurance" };
        /// <summary>
        /// Variants 1 to 4 each give a fixed 27-card deck (variant 1: 2+3+2+1+3+2+2+5+4+3). Any
        /// other value, including 0 or a negative number, returns a new list copied from
        /// Catalog.Starter.
        /// </summary>
        public static List<string> Create(int variant)
        {
            var deck = new List<string>();
            // Card frequency is expressed by duplicate entries, so Add appends the name count
            // times.
            void Add(string name, int count) { for (int i = 0; i < count; i++) deck.Add(name); }
            switch (variant)
            {
                case 1:
                    Add("Accelerate 20", 2); Add("Accelerate 40", 3); Add("Accelerate 60", 2);
                    Add("Boost", 1); Add("Brake 20", 3); Add("Brake 40", 2); Add("Brake 60", 2);
                    Add("Grip", 5); Add("Charge", 4); Add("Charge 1", 3);
                    break;
                case 2:
                    Add("Accelerate 20", 3); Add("Accelerate 40", 3); Add("Accelerate 60", 1);
                    Add("Brake 20", 3); Add("Brake 40", 2); Add("Brake 60", 2);
                    Add("Brake Harvest", 1); Add("Settle the Car", 1); Add("Grip", 5);
                    Add("Charge", 3); Add("Charge 1", 3);
                    break;
                case 3:
                    Add("Accelerate 20", 3); Add("Accelerate 40", 2); Add("Accelerate 60", 1); Add("Boost", 1);
                    Add("Brake 20", 3); Add("Brake 40", 2); Add("Brake 60", 1); Add("Grip", 5);
                    Add("Fresh Rubber", 1); Add("Corner Rhythm", 1); Add("Warm-up Lap", 1);
                    Add("Charge", 3); Add("Charge 1", 3);
                    break;
                case 4:
                    Add("Accelerate 20", 3); Add("Accelerate 40", 2); Add("Accelerate 60", 1); Add("Boost", 1);
                    Add("Brake 20", 3); Add("Brake 40", 2); Add("Brake 60", 1); Add("Grip", 5);
                    Add("Fuel", 1); Add("Fuel Margin", 1); Add("Lift and Coast", 1);
                    Add("Charge", 3); Add("Charge 1", 3);
                    break;
                default:
                    return new List<string>(Catalog.Starter);
            }
            return deck;
        }
    }
    public class RRAudio : MonoBehaviour
    {
        /// <summary>
        /// The three sources are added in Start: looping music, one-shot effects and a looping
        /// engine tone.
        /// </summary>
        RRGame game; AudioSource music, effects, engine; AudioClip click;
        void Start()
        {
            // When RR_UNITY_VERIFY is "1", the component disables itself before creating any
            // sources, so Click becomes a no-op and Update never runs.
            if (System.Environment.GetEnvironmentVariable("RR_UNITY_VERIFY") == "1") { enabled = false; return; }
            game = GetComponent<RRGame>();
            music = gameObject.AddComponent<AudioSource>(); effects = gameObject.AddComponent<AudioSource>();
            engine = gameObject.AddComponent<AudioSource>();
            music.clip = Resources.Load<AudioClip>("Audio/Cipher"); music.loop = true;
            if (music.clip != null) music.Play();
            click = Resources.Load<AudioClip>("Audio/click_001");
            // One second of mono at 22050 Hz: an 80 Hz tone plus 160 and 320 Hz harmonics, peaking
            // near 0.65×0.13≈0.085. Each frequency completes whole cycles in one second, so the
            // loop has no seam.
            var samples = new float[22050];
            for (int i = 0; i < samples.Length; i++)
            {
                float t = i / 22050f;
                samples[i] = (0.42f * Mathf.Sin(t * 2f * Mathf.PI * 80f) +
                    0.15f * Mathf.Sin(t * 2f * Mathf.PI * 160f) +
                    0.08f * Mathf.Sin(t * 2f * Mathf.PI * 320f)) * 0.13f;
            }
            var clip = AudioClip.Create("Original synthesized engine", samples.Length, 1, 22050, false);
            clip.SetData(samples, 0); engine.clip = clip; engine.loop = true; engine.Play();
        }
        public void Click() { if (effects != null && click != null) effects.PlayOneShot(click, game.data.settings.sfx * .55f); }
        void Update()
        {
            if (game == null || music == null) return;
            // During a race, the music drops to 35% of the player's music setting.
            music.volume = game.data.settings.music * (game.screen == "race" ? .35f : 1f);
            // The hum plays only for the racer at index 0, and only while it is unfinished,
            // fuelled and running, with no pause or modal open.
            bool driving = game.screen == "race" && game.sim != null && !game.paused && game.modal == "" &&
                (game.realRunning || game.busy) && game.sim.state.racers[0].finished == 0 && game.sim.state.racers[0].fuel > 0;
            // With unscaled time, volume moves at most 1 per second, so fading in to 0.3 takes 0.3
            // s even while the game is paused.
            engine.volume = Mathf.MoveTowards(engine.volume, driving ? game.data.settings.sfx * .30f : 0f, Time.unscaledDeltaTime);
            if (game.sim != null)
            {
                float speed = game.sim.Effective(game.sim.state.racers[0]);
                // Gear is the 32-unit speed band, clamped to 1–8, and pitch climbs within each
                // band. Speed 40 gives gear 1 and remainder 8, so pitch is 0.70+0.12+0.167≈0.99.
                // Speed 100 gives gear 3 and remainder 4, so pitch is ≈1.14.
                float gear = Mathf.Clamp(Mathf.Floor(speed / 32f), 1, 8);
                engine.pitch = 0.70f + gear * 0.12f + Mathf.Repeat(speed, 32f) / 48f;
            }
        }
    }
    public sealed class RRBroadcastCamera
    {
        /// <summary>
        /// orientation is fixed per shot, target is the smoothed look point, and tripod is the
        /// fixed trackside position used by Style 1. first makes the next Draw snap instead of
        /// easing.
        /// </summary>
        Quaternion orientation;
        Vector3 target, tripod;
        float distance;
        bool first;
        public int Style { get; private set; }
        public int[] Subjects { get; private set; } = new int[0];
        public string ShotName => new[] { "CRANE", "TRACKSIDE", "FRONT THREE-QUARTER", "HELICOPTER" }[Style];

        public void Begin(RaceSave source, RaceSave replay, TrackDef track, HighlightClip clip, int index)
        {
            // Clip index cycles the styles: 0 crane, 1 trackside, 2 front three-quarter, 3
            // helicopter, matching ShotName.
            Style = index % 4; first = true;
            // If the clip's driver is not found in the source racers, racer 0 becomes the focus.
            int focus = source.racers.FindIndex(r => r.id == clip.driver); if (focus < 0) focus = 0;
            // Subject ids missing from the source racers are dropped, and the focus is put first,
            // so Subjects is never empty while racers exist.
            var subjects = clip.subjects.Select(id => source.racers.FindIndex(r => r.id == id))
                .Where(i => i >= 0).ToList();
            if (!subjects.Contains(focus)) subjects.Insert(0, focus);
            // The first clip frames the whole field.
            if (index == 0) subjects = Enumerable.Range(0, replay.racers.Count).ToList();
            else if (subjects.Count == 1)
            {
                // A lone subject gains the nearest racer by pos that is not pitting or retired,
                // but only within 80 units. With focus at 500 and candidates at 430 and 560, 560
                // is added; a gap of 90 adds no one.
                int rival = Enumerable.Range(0, replay.racers.Count).Where(i => i != focus && replay.racers[i].pit == 0 && !replay.racers[i].dnf)
                    .OrderBy(i => Mathf.Abs(replay.racers[i].pos - replay.racers[focus].pos)).DefaultIfEmpty(-1).First();
                if (rival >= 0 && Mathf.Abs(replay.racers[rival].pos - replay.racers[focus].pos) < 80f) subjects.Add(rival);
            }
            Subjects = subjects.Distinct().ToArray();
            RRReplayMotion.Pose(track, replay.racers[focus].pos, 0, out _, out var tangent);
            float heading = Quaternion.LookRotation(tangent).eulerAngles.y;
            // Style 0 pitches 46° and turns +35° from the track heading, and Style 2 pitches 32°
            // and turns +155° to look back at the car. Styles 1 and 3 use 58° and −65°, though
            // Draw replaces Style 1's rotation.
            orientation = Quaternion.Euler(Style == 0 ? 46 : Style == 2 ? 32 : 58,
                heading + (Style == 0 ? 35f : Style == 2 ? 155f : -65f), 0);
            // Takes the replay frame nearest the clip's midpoint: for a clip from 10 to 14, the
            // frame nearest 12. replayFrames must be non-empty because First is used.
            var frame = source.replayFrames.OrderBy(f => Mathf.Abs(f.time - (clip.start + clip.end) * .5f)).First();
            RRReplayMotion.Pose(track, frame.cars[focus].pos, 0, out var center, out tangent);
            // The tripod stands 19 units beside the track, along tangent×up, and 13 units up from
            // the focus car at that frame.
            tripod = center + Vector3.Cross(tangent, Vector3.up) * 19f + Vector3.up * 13f;
        }
        public void Draw(Camera camera, Transform[] cars, float dt)
        {
            var bounds = new Bounds();
            bool any = false;
            foreach (int i in Subjects)
            {
                // Inactive cars are skipped. If none are active, the box falls back to the first
                // subject's position.
                if (!cars[i].gameObject.activeSelf) continue;
                var candidate = new Bounds(cars[i].position, Vector3.one * 2.6f);
                if (!any) { bounds = candidate; any = true; }
                else bounds.Encapsulate(candidate);
            }
            if (!any) bounds = new Bounds(cars[Subjects[0]].position, Vector3.one * 2.6f);
            // Exponential easing with factor 1−e^(−8dt) closes about 12.5% of the gap per frame at
            // 60 fps and behaves the same at any frame rate.
            target = first ? bounds.center : Vector3.Lerp(target, bounds.center, 1 - Mathf.Exp(-dt * 8));
            var rotation = Style == 1 ? Quaternion.LookRotation(target - tripod, Vector3.up) : orientation;
            // Minimum distances per style: 24 for the helicopter, 22 for the crane, 18 for the
            // others.
            float required = Style == 3 ? 24f : Style == 0 ? 22f : 18f;
            camera.orthographic = false; camera.fieldOfView = 52f; camera.nearClipPlane = .05f;
            // Only 60% of the vertical and 80% of the horizontal half-view is used, which keeps
            // subjects inside an inner margin. At 52° the tangent is ≈0.488, so vertical is
            // ≈0.293.
            float vertical = Mathf.Tan(camera.fieldOfView * .5f * Mathf.Deg2Rad) * .6f;
            float horizontal = Mathf.Tan(camera.fieldOfView * .5f * Mathf.Deg2Rad) * camera.aspect * .8f;
            for (int c = 0; c < 8; c++)
            {
                // The camera sits at target−forward×distance, so a corner at camera-space (x, y,
                // z) lies distance+z deep. Fitting it needs distance ≥ |y|/vertical−z, and
                // likewise for x. A corner 3 units up at z=0 needs about 10.2.
                var p = bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                var local = Quaternion.Inverse(rotation) * (p - target);
                required = Mathf.Max(required, Mathf.Abs(local.y) / vertical - local.z,
                    Mathf.Abs(local.x) / horizontal - local.z);
            }
            // For trackside shots, distance equal to the tripod's range places the camera exactly
            // on the tripod; a larger value pulls it back along the same line.
            if (Style == 1) required = Mathf.Max(required, Vector3.Distance(target, tripod));
            // Zooming in eases at rate 2, but the Max means the distance jumps out at once
            // whenever subjects would leave the frame.
            distance = first ? required : Mathf.Max(required, Mathf.Lerp(distance, required, 1 - Mathf.Exp(-dt * 2f)));
            camera.transform.SetPositionAndRotation(target - rotation * Vector3.forward * distance, rotation);
            first = false;
        }
    }
    public static class RRCardBody
    {
        /// <summary>
        /// One mesh, built on the first Fit, is shared by every card.
        /// </summary>
        static Mesh mesh;
        /// <summary>
        /// Chamfered octagon outline, 0.92 wide and 0.84 tall.
        /// </summary>
        static readonly Vector2[] Rounded =
        {
            new Vector2(-.4f, -.42f), new Vector2(.4f, -.42f), new Vector2(.46f, -.36f),
            new Vector2(.46f, .36f), new Vector2(.4f, .42f), new Vector2(-.4f, .42f),
            new Vector2(-.46f, .36f), new Vector2(-.46f, -.36f)
        };

        public static void Fit(Renderer renderer)
        {
            if (mesh == null)
            {
                var vertices = new List<Vector3>();
                var triangles = new List<int>();
                // Three rings of eight vertices: ring 0 at z −0.5 and ring 2 at z 0.5 are scaled
                // to 96%, and ring 1 at z 0 is full size, which bevels the edge. Vertex ring·8+i
                // is ring r's point i.
                for (int ring = 0; ring < 3; ring++)
                    foreach (var point in Rounded)
                        vertices.Add(new Vector3(point.x * (ring == 1 ? 1f : .96f),
                            point.y * (ring == 1 ? 1f : .96f), ring == 0 ? -.5f : ring == 1 ? 0f : .5f));
                // Each adjacent pair of rings is joined by eight quads of two triangles each, 32
                // side triangles in all.
                for (int ring = 0; ring < 2; ring++)
                    for (int i = 0; i < 8; i++)
                    {
                        int a = ring * 8 + i, b = ring * 8 + (i + 1) % 8;
                        triangles.AddRange(new[] { a, b, a + 8,  b, b + 8, a + 8 });
                    }
                for (int i = 1; i < 7; i++)
                    triangles.AddRange(new[] { 0, i + 1, i,  16, 16 + i, 17 + i });
                mesh = new Mesh { name = "Chamfered hybrid card body" };
                mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0);
                mesh.RecalculateNormals(); mesh.RecalculateBounds();
            }
            // The renderer's object must carry a MeshFilter.
            renderer.GetComponent<MeshFilter>().sharedMesh = mesh;
            var back = GameObject.CreatePrimitive(PrimitiveType.Quad);
            back.name = "Carbon card back";
            UnityEngine.Object.Destroy(back.GetComponent<Collider>());
            back.transform.SetParent(renderer.transform, false);
            // The back quad sits just past the 0.5 cap, flipped 180° and scaled to the outline's
            // 0.92×0.84, with its collider removed.
            back.transform.localPosition = new Vector3(0f, 0f, .51f);
            back.transform.localRotation = Quaternion.Euler(0, 180, 0);
            back.transform.localScale = new Vector3(.92f, .84f, 1f);
            back.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Sprites/Default")) {
                mainTexture = Resources.Load<Texture2D>("UI/card-carbon-back") };
        }
    }
    public sealed class RRCardPainter
    {
        /// <summary>
        /// One shared painter lets the rounded-box texture and the icon sheet load only once.
        /// </summary>
        public static readonly RRCardPainter Shared = new RRCardPainter();
        Texture2D roundBox;
        Texture2D illustratedIcons;
        readonly Color cyan = new Color(.2f, .83f, 1f), lime = new Color(.7f, 1f, .08f);
        /// <summary>
        /// Draws the white texture tinted by GUI.color, then restores the previous tint.
        /// </summary>
        void Solid(Rect r, Color c) { var old = GUI.color; GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = old; }
        void Round(Rect r, Color c)
        {
            if (roundBox == null)
            {
                // The alpha is 10 minus the distance past a centred inner square of ±22 px, giving
                // corners of about 10 px radius. At (63,31) the alpha is 0.5; at (63,63) it is 0.
                // The texture stretches to each rect.
                roundBox = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
                {
                    float horizontal = Mathf.Max(0, Mathf.Abs(x - 31.5f) - 22f);
                    float vertical = Mathf.Max(0, Mathf.Abs(y - 31.5f) - 22f);
                    roundBox.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(10f - Mathf.Sqrt(horizontal * horizontal + vertical * vertical))));
                }
                roundBox.Apply();
            }
            var old = GUI.color; GUI.color = c; GUI.DrawTexture(r, roundBox); GUI.color = old;
        }
        void Txt(Rect r, string value, int size, Color color)
        {
            // Requested sizes of 9 or less are used as given.
            var style = new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter, wordWrap = false, padding = new RectOffset(0, 0, 0, 0),
                normal = { textColor = color } };
            // Text must fit inside the rect; the point size shrinks until it does.
            while (style.fontSize > 9 && (style.CalcSize(new GUIContent(value)).x > r.width ||
                style.CalcSize(new GUIContent(value)).y > r.height)) style.fontSize--;
            GUI.Label(r, value, style);
        }
        void Stroke(Vector2 a, Vector2 b, Color color, float width = 3)
        {
            // Rotates the GUI matrix about a toward b, draws a bar of length |b−a| centred on the
            // line, then restores the matrix.
            var matrix = GUI.matrix; var delta = b - a;
            GUI.matrix = matrix * Matrix4x4.TRS(new Vector3(a.x, a.y, 0), Quaternion.Euler(0,0,Mathf.Atan2(delta.y,delta.x)*Mathf.Rad2Deg), Vector3.one);
            Solid(new Rect(0, -width * .5f, delta.magnitude, width), color);
            GUI.matrix = matrix;
        }
        void Battery(Rect r, Color color)
        {
            // The outline is 14% of the height thick (at least 2 px) around a dark inner fill,
            // with a terminal nub on the right and an 18%-wide charge bar on the left.
            float stroke = Mathf.Max(2, r.height * .14f);
            Round(r, color); Round(new Rect(r.x + stroke, r.y + stroke, r.width - stroke * 2, r.height - stroke * 2), new Color(.015f,.025f,.03f));
            Solid(new Rect(r.xMax, r.y + r.height * .30f, stroke, r.height*.4f), color); Solid(new Rect(r.x+stroke*2,r.y+stroke*2,r.width*.18f,r.height-stroke*4),color);
        }
        void ArtIcon(int index, Rect r)
        {
            if (illustratedIcons == null)
                illustratedIcons = Resources.Load<Texture2D>("UI/illustrated-racing-icons");
            if (illustratedIcons == null) return;
            // Source boxes of each icon on the contact sheet.
            float[] left = { 2, 250, 483, 704, 924, 1140, 1364, 1630, 1823 };
            float[] right = { 249, 482, 703, 923, 1139, 1363, 1629, 1822, 2047 };
            // All nine icons share one vertical band of the 2048-px-wide sheet; only the
            // horizontal box changes. Index must be 0–8.
            var uv = new Rect(left[index] / 2048f, 0.3162518f,
                (right[index] - left[index]) / 2048f, 0.3762811f);
            // Preserve the artwork's drawn aspect.
            float aspect = uv.width * illustratedIcons.width / (uv.height * illustratedIcons.height);
            // Fits the icon inside r: a 94×61 rect with aspect 0.8 draws at 48.8×61, centred.
            float w = Mathf.Min(r.width, r.height * aspect), h = w / aspect;
            var target = new Rect(r.center.x - w * .5f, r.center.y - h * .5f, w, h);
            // The colour is reset to white so the artwork is drawn untinted.
            var old = GUI.color; GUI.color = Color.white;
            GUI.DrawTextureWithTexCoords(target, illustratedIcons, uv, true);
            GUI.color = old;
        }
        void Glyph(CardDef c, Rect r, Color color)
        {
            // The art tag is checked before speed, so a battery card with negative speed still
            // gets icon 4. Boost is checked before positive speed.
            int index = c.art == "battery" ? 4 : c.art == "grip" ? 3 : c.art == "fuel" ? 5 :
                c.speed < 0 ? 1 : c.name == "Boost" ? 2 : c.speed > 0 ? 0 : 6;
            ArtIcon(index, r);
        }
        /// <summary>
        /// Every Accelerate, Brake or Charge variant collapses to one word, so "Brake Harvest"
        /// reads BRAKE. Other names put one word per line, so "Settle the Car" becomes
        /// SETTLE/THE/CAR.
        /// </summary>
        string Title(CardDef c) => c.name.StartsWith("Accelerate") ? "ACCEL" : c.name.StartsWith("Brake") ? "BRAKE" :
            c.name.StartsWith("Charge") ? "CHARGE" : c.name.ToUpperInvariant().Replace(" ", "\n");
        string Effect(CardDef c)
        {
            if (c.name == "Charge") return "+3 BAT"; if (c.name == "Charge 1") return "+1 BAT"; if (c.name == "Grip") return "+1 GRIP"; if (c.name == "Fuel") return "+750 FUEL";
            // After the fixed names, a draw bonus wins over speed. Accelerate and Brake cards then
            // show their signed speed: −40 prints "-40 km/h" because the number carries its own
            // minus.
            if (c.draw > 0) return "NEXT +" + c.draw; if (c.speed != 0 && (c.name.StartsWith("Accelerate") || c.name.StartsWith("Brake"))) return (c.speed > 0 ? "+" : "") + c.speed + " km/h";
            return string.Join("\n", c.lines ?? new[] { c.description });
        }
        public void DrawSummary(Rect r, CardDef c, int order)
        {
            // Compact row: order number at top left, the icon, and a one-line title and effect
            // with their line breaks flattened.
            Round(r,new Color(.3f,.45f,.49f)); Round(new Rect(r.x+1,r.y+1,r.width-2,r.height-2),new Color(.015f,.035f,.045f));
            Glyph(c,new Rect(r.x+15,r.y+12,48,45),Color.white); Txt(new Rect(r.x+3,r.y+1,22,22),order.ToString(),14,cyan);
            Txt(new Rect(r.x+70,r.y+8,r.width-78,23),Title(c).Replace("\n"," "),16,Color.white); Txt(new Rect(r.x+70,r.y+34,r.width-78,28),Effect(c).Replace("\n"," · "),16,c.speed<0?new Color(1,.24f,.25f):c.art=="battery"?lime:cyan);
        }

        public void Draw(Rect rect, CardDef c, bool raised, bool locked)
        {
            // Layout uses 118×190 design units scaled by sx and sy. At 236×380 both are 2, and
            // TextAt doubles font sizes with a floor of 8.
            float sx = rect.width / 118f, sy = rect.height / 190f;
            Rect R(float x, float y, float w, float height) => new Rect(rect.x + x * sx, rect.y + y * sy, w * sx, height * sy);
            void TextAt(float x, float y, float w, float height, string text, int size, Color ink) =>
                Txt(R(x, y, w, height), text, Mathf.Max(8,Mathf.RoundToInt(size * Mathf.Min(sx,sy))), ink);
            void Edge(float x, float y, float w, float height, Color ink) => Solid(R(x, y, w, height), ink);
            Round(R(0, 0, 118, 190), new Color(.12f, .17f, .19f)); Round(R(1, 1, 116, 188), new Color(.68f, .73f, .74f));
            // One-unit stripes every three units, shaded by a sine, form the brushed rim.
            for (int y = 3; y < 188; y += 3) { float shade = .64f + .025f * Mathf.Sin(y * .43f); Edge(3, y, 112, 1, new Color(shade, shade + .035f, shade + .045f)); }
            Round(R(3, 3, 112, 184), new Color(.025f, .055f, .065f)); Round(R(5, 5, 108, 180), new Color(.012f, .026f, .035f));
            Edge(11, 34, 1, 122, new Color(.08f, .45f, .55f)); Edge(106, 34, 1, 122, new Color(.08f, .45f, .55f));
            // Rivets sit at the four corners: (5,5), (113,5), (5,185) and (113,185).
            foreach (float x in new[] { 5f, 113f }) foreach (float y in new[] { 5f, 185f })
            { Round(R(x - 3, y - 3, 6, 6), new Color(.12f, .17f, .19f)); Edge(x - 1, y - .5f, 2, 1, new Color(.85f, .9f, .91f)); }
            Edge(14, 14, 12, 1, cyan); Edge(92, 177, 12, 1, cyan);
            // Red for negative speed, lime for battery art, otherwise cyan, the same rule
            // DrawSummary uses.
            var tone = c.speed < 0 ? new Color(1f, .24f, .25f) : c.art == "battery" ? lime : cyan;
            TextAt(12, 13, 94, 32, Title(c), 20, Color.white); Glyph(c, R(12, 47, 94, 61), tone);
            TextAt(12, 112, 94, 36, Effect(c), 20, tone);
            if (c.cost == 0) TextAt(10, 150, 98, 24, "FREE", 17, Color.white);
            else { ArtIcon(4, R(32, 151, 23, 25)); TextAt(62, 150, 30, 26, c.cost.ToString(), 18, lime); }
            if (raised)
            {
                // Raised cards show a play condition for three named cards; other cards show
                // nothing here.
                string restriction = c.name == "Calculated Risk" ? "NEEDS 2 GRIP" : c.name == "Regenerative Braking" ? "NEEDS 60 km/h" : c.name == "Charge" ? "AFTER COST" : "";
                if (restriction != "") TextAt(6, 143, 106, 12, restriction, 10, Color.white);
            }
            // Locked cards are marked KEEP along the bottom edge.
            if (locked) TextAt(15, 175, 88, 12, "KEEP", 10, Color.yellow);
        }
    }
}
