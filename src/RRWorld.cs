/*
 * Builds and animates the 3D presentation of a race. Setup wipes the previous objects, builds the
 * circuit under a root transform, spawns one car per racer with its team livery, and then creates
 * the main camera, mirror cameras, cockpit halo and card wheels. Building follows a fixed order:
 * lighting and sky, road and pit samples, finish layout, hill nodes, ground, road strips, then
 * scenery. That order matters because GroundHeight and SceneryClear read roadSamples, pitSamples,
 * hills and finishLayout. Each Tick blends cars from the snapshot in previous toward the live
 * simulation state, lets pit and finish animations override those poses, moves the camera and
 * recolours the lights. A finish overview or podium ceremony then overrides the camera, TickReplay
 * drives cars during replays, and Showroom reuses the same root for a single-car livery preview.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;

namespace ZenneVik.RogueRacing {
public class RRWorld : MonoBehaviour {
	/// <summary>
	/// Lens renderers taken from the timing gantry; UpdateTimingLights recolours them every frame.
	/// </summary>
	readonly List<Renderer> startLights = new List<Renderer>();
	/// <summary>
	/// Parallel to sceneryRadii: entry i is the ground-snapped centre and entry i there is the
	/// footprint radius of one prop placed through PlaceScenery.
	/// </summary>
	readonly List<Vector3> sceneryPositions = new List<Vector3>();
	readonly List<float> sceneryRadii = new List<float>();
	/// <summary>
	/// Keyed by racer id; once a finish motion exists for a car, FinishPose keeps driving it even
	/// if its displayed arc drops back below the finish.
	/// </summary>
	readonly Dictionary<string, FinishMotion> finishMotions = new Dictionary<string, FinishMotion>();
	/// <summary>
	/// Hill anchors laid out by PrepareHexLandscape and blended by HexHillHeight; the list is
	/// rebuilt for each track.
	/// </summary>
	readonly List<HillNode> hills = new List<HillNode>();
	/// <summary>
	/// Keyed by racer id; an entry lives from the first frame a car has pit &gt; 0 until its exit
	/// move completes.
	/// </summary>
	readonly Dictionary<string, PitMotion> pitMotions = new Dictionary<string, PitMotion>();
	/// <summary>
	/// One indicator per pit bay in build order, so index i lines up with team % 6 in
	/// ServiceIndicators.
	/// </summary>
	readonly List<Renderer> serviceLights = new List<Renderer>();
	/// <summary>
	/// Indexed by podium rank; each name stays hidden until Ceremony has that car fully on its
	/// step.
	/// </summary>
	readonly List<GameObject> podiumNames = new List<GameObject>();
	/// <summary>
	/// roadSamples holds centreline points spaced by about 0.24 track-length units, and pitSamples
	/// holds the pit route. Both drive strip geometry, scenery clearance and ground flattening.
	/// </summary>
	readonly List<Vector3> roadSamples = new List<Vector3>(), pitSamples = new List<Vector3>();
	Transform cockpitHalo;
	/// <summary>
	/// Renderers of the car's own halo, switched off whenever the raised display halo is shown.
	/// </summary>
	Renderer[] originalHalo;
	/// <summary>
	/// Created on first use by UpdateNextCorner and reused afterwards.
	/// </summary>
	LineRenderer nextCornerLine;
	/// <summary>
	/// Cache for the sky: ApplyCountryside reloads the texture only when panoramaPath changes and
	/// keeps one material whose shader it swaps.
	/// </summary>
	Material panoramaMaterial;
	Texture2D panoramaTexture;
	string panoramaPath;
	/// <summary>
	/// Multiplier on dt in FinishPose, so finish moves run at twice real time.
	/// </summary>
	public const float CooldownSpeed = 2f;
	/// <summary>
	/// Null while no finish facility exists, and then every point counts as clear of the finish
	/// area.
	/// </summary>
	RRFinishLayout finishLayout;
	/// <summary>
	/// Circuit bounds widened by 23 in x and z; hill height fades to zero at its edges.
	/// </summary>
	Bounds landscapeBounds;
	/// <summary>
	/// Toggled by SurfacePresentation and emptied in BuildRoadScene.
	/// </summary>
	readonly List<Transform> slotSurfaces = new List<Transform>();
	/// <summary>
	/// Per-car arrays cached in PrepareReplay, indexed like cars, so TickReplay does no hierarchy
	/// search.
	/// </summary>
	Transform[][] replayWheels;
	Transform[] replaySteering;
	public bool replayPresentation;
	public RRWheelScreen cockpitWheel, hudWheel;
	public RaceSimulation simulation;
	public Transform root;
	public Camera cameraMain, leftMirror, rightMirror;
	public RenderTexture mirrorLeft, mirrorRight;
	/// <summary>
	/// Cockpit view yaw offset in degrees, kept within -100..100 by CameraInput.
	/// </summary>
	public float look;
	/// <summary>
	/// Orbit camera pivot in root-local space; UpdateCamera converts it to world space through
	/// root.
	/// </summary>
	public Vector3 focus;
	/// <summary>
	/// Copies of the racers at the start of the current move; UpdateCars blends from these toward
	/// the live state.
	/// </summary>
	public List<Racer> previous;
	public List<Livery> liveries;
	public bool ceremony;
	/// <summary>
	/// Seconds since StartCeremony; drives the staggered drive-up of each podium car.
	/// </summary>
	float ceremonyClock;
	Transform podiumRoot;
	/// <summary>
	/// Maps a halo display coordinate to a world point on the player car: across runs from -1 to 1
	/// along the halo and down from 0 at the upper edge to 1 at the lower. For example across 0,
	/// down 0 gives local (0, Height(0)+0.065, 0.908), and across 1 pulls z back to 0.708 as the
	/// halo curves.
	/// </summary>
	public Vector3 HaloPoint(float across, float down) {
		return cars[0].TransformPoint(new Vector3(across * 1.05f, RRHaloShape.Height(across) + 0.065f - 0.13f * down, 0.908f - 0.2f * across * across * across * across));
	}
	/// <summary>
	/// Needs cars[0] to exist and mirrorLeft and mirrorRight to have been created by SetupMirrors,
	/// which Setup calls first.
	/// </summary>
	void SetupCockpitPresentation() {
		var car = cars[0];
		// Both halo parts are gathered so UpdateCockpitPresentation can hide them while the raised
		// halo is visible.
		originalHalo = car.GetComponentsInChildren<Transform>().Where(t => t.name == "Paint_Halo" || t.name == "Halo_Center_Pillar").SelectMany(t => t.GetComponentsInChildren<Renderer>()).ToArray();
		cockpitHalo = new GameObject("Raised cockpit halo with integrated display").transform;
		cockpitHalo.SetParent(car, false);
		// Layer 8 is the same layer as the player car's parts, which the mirror cameras leave out
		// of their culling mask.
		cockpitHalo.gameObject.layer = 8;
		var haloMesh = Resources.Load<Mesh>("Car/CockpitHalo");
		cockpitHalo.gameObject.AddComponent<MeshFilter>().sharedMesh = haloMesh;
		var haloMaterial = Material("Woven carbon halo", new Color(0.94f, 0.97f, 1f), 0.45f, 0.48f);
		var haloTexture = Resources.Load<Texture2D>("UI/halo-carbon");
		haloTexture.wrapMode = TextureWrapMode.Repeat;
		haloMaterial.mainTexture = haloTexture;
		haloMaterial.SetTexture("_EmissionMap", haloTexture);
		haloMaterial.SetColor("_EmissionColor", new Color(0.22f, 0.24f, 0.27f));
		haloMaterial.EnableKeyword("_EMISSION");
		cockpitHalo.gameObject.AddComponent<MeshRenderer>().sharedMaterial = haloMaterial;
		// Thin glowing lines trace the upper and lower edges of the halo display.
		for(int side = 0; side < 2; side++) {
			var edge = new GameObject("Halo display edge"); edge.transform.SetParent(cockpitHalo, false); edge.layer = 8;
			var line = edge.AddComponent<LineRenderer>(); line.useWorldSpace = false; line.positionCount = 65; line.widthMultiplier = 0.0018f;
			// Each line gets its own copy of the material so setting its colour does not change
			// the loaded asset.
			line.sharedMaterial = new Material(Resources.Load<Material>("UnlitEditor")); line.sharedMaterial.color = new Color(0.1f, 0.6f, 0.69f);
			// 65 points sweep s from -1 to 1 in steps of 1/32, e.g. i 0 gives s -1, i 32 gives s 0
			// and i 64 gives s 1.
			for(int i = 0; i <= 64; i++) { float s = i / 32f - 1f; line.SetPosition(i, new Vector3(s * 1.05f, RRHaloShape.Height(s) + (side == 0 ? 0.061f : -0.061f), 0.936f - 0.2f * s*s*s*s)); }
		}
		// Two vertical dividers at across ±0.4 split the display into three sections.
		foreach(var separator in new[] { -0.4f, 0.4f }) {
			var divider = new GameObject("Halo inset divider"); divider.transform.SetParent(cockpitHalo, false); divider.layer = 8;
			var line = divider.AddComponent<LineRenderer>(); line.useWorldSpace = false; line.positionCount = 2; line.widthMultiplier = 0.0018f;
			line.sharedMaterial = new Material(Resources.Load<Material>("UnlitEditor")); line.sharedMaterial.color = new Color(0.12f, 0.55f, 0.6f);
			// The ends sit 0.018 and 0.112 below the top offset, which in HaloPoint terms is down
			// ≈0.14 and ≈0.86, just inside the edge lines.
			line.SetPositions(new[] { new Vector3(separator * 1.05f, RRHaloShape.Height(separator) + 0.065f - 0.018f, 0.908f - 0.2f * separator*separator*separator*separator), new Vector3(separator * 1.05f, RRHaloShape.Height(separator) + 0.065f - 0.112f, 0.908f - 0.2f * separator*separator*separator*separator) });
		}
		// Each mirror glass becomes a screen showing its mirror camera, set into a graphite bezel.
		foreach(var glass in car.GetComponentsInChildren<Transform>().Where(t => t.name.StartsWith("Mirror_glass_")).ToArray()) {
			var renderers = glass.GetComponentsInChildren<Renderer>();
			if(renderers.Length == 0) continue;
			foreach(var renderer in renderers) renderer.enabled = false;
			// Car-space bounding box of all renderers of this glass, used both to size the bezel
			// and to project screen UVs.
			var low = Vector3.one * float.MaxValue;
			var high = Vector3.one * float.MinValue;
			foreach(var renderer in renderers) {
				foreach(var vertex in renderer.GetComponent<MeshFilter>().sharedMesh.vertices) {
					var point = car.InverseTransformPoint(renderer.transform.TransformPoint(vertex));
					low = Vector3.Min(low, point); high = Vector3.Max(high, point);
				}
			}
			// The bezel is built from the same box before the glass meshes are replaced below.
			BuildMirrorInset(car, glass, low, high);
			foreach(var renderer in renderers) {
				var filter = renderer.GetComponent<MeshFilter>();
				// The mesh is copied so new UVs apply only to this glass, not to the shared prefab
				// mesh.
				var mesh = UnityEngine.Object.Instantiate(filter.sharedMesh);
				// Planar projection onto car x and y: the box's lower left becomes UV (0,0) and
				// its upper right (1,1), so the camera image spans the whole glass whatever its
				// original UVs were.
				mesh.uv = mesh.vertices.Select(vertex => {
					var point = car.InverseTransformPoint(renderer.transform.TransformPoint(vertex));
					return new Vector2(Mathf.InverseLerp(low.x, high.x, point.x), Mathf.InverseLerp(low.y, high.y, point.y));
				}).ToArray();
				filter.sharedMesh = mesh;
				var screen = new Material(Resources.Load<Shader>("Shaders/MirrorScreen"));
				screen.color = Color.white;
				// A box centred at negative car x is the left glass and gets the left mirror
				// camera's texture.
				screen.mainTexture = low.x + high.x < 0 ? mirrorLeft : mirrorRight;
				// Scale -1 with offset 1 flips the image horizontally, turning the camera view
				// into a mirror image.
				screen.mainTextureScale = new Vector2(-1f, 1f); screen.mainTextureOffset = new Vector2(1f, 0f);
				renderer.sharedMaterial = screen; renderer.enabled = true; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			}
		}
		// The glass and housing of each side are regrouped under a pivot that enlarges and angles the mirror assembly.
		foreach(var side in new[] { -1f, 1f }) {
			// Picks glass and painted housings whose renderer centre lies on this side; Mathf.Sign
			// returns 1 for 0, so a part exactly on the centreline joins the right-hand group.
			var parts = car.GetComponentsInChildren<Transform>().Where(t => t.name.StartsWith("Mirror_glass_") || t.name.StartsWith("Paint_Mirror_")).Where(t => Mathf.Sign(car.InverseTransformPoint(t.GetComponentInChildren<Renderer>().bounds.center).x) == side).ToArray();
			if(parts.Length == 0) continue;
			var glass = parts.First(t => t.name.StartsWith("Mirror_glass_"));
			// The pivot sits at the glass centre pushed 0.044 forward, so scaling and rotating the
			// rig happens around that point.
			var center = car.InverseTransformPoint(glass.GetComponentInChildren<Renderer>().bounds.center) + Vector3.forward * 0.044f;
			var rig = new GameObject("Enlarged physical mirror assembly").transform;
			rig.SetParent(car, false);
			rig.localPosition = center;
			// SetParent with worldPositionStays true keeps each part where it was; only the later
			// scale and rotation of the rig move them.
			foreach(var part in parts) part.SetParent(rig, true);
			rig.localScale = new Vector3(1.5f, 2.35f, 0.75f);
			// Pitch 8° for both mirrors; yaw is mirrored by side, -12° on the left and +12° on the
			// right.
			rig.localRotation = Quaternion.Euler(8f, side * 12f, 0f);
		}
	}
	/// <summary>
	/// Called every frame and after view changes; it does nothing before SetupCockpitPresentation
	/// has run.
	/// </summary>
	void UpdateCockpitPresentation() {
		if(cockpitHalo == null) return;
		// The halo shows only in cockpit view (view 1), outside the ceremony, and while the player
		// has not finished; in a tutorial or with no simulation the finish test is skipped.
		var visible = view == 1 && !ceremony && (simulation == null || simulation.state.tutorial || simulation.state.racers[0].finished <= 0);
		cockpitHalo.gameObject.SetActive(visible);
		// The original halo renderers take the opposite state, so exactly one halo is drawn.
		foreach(var renderer in originalHalo) if(renderer != null) renderer.enabled = !visible;
	}
	/// <summary>
	/// Draws an orange arc over the next corner in the non-cockpit views.
	/// </summary>
	void UpdateNextCorner() {
		if(root == null || simulation == null) return;
		if(nextCornerLine == null) {
			// Parented to root so the line follows the root's scale when the cockpit view enlarges
			// the world.
			var line = new GameObject("Next corner highlight"); line.transform.SetParent(root, false);
			nextCornerLine = line.AddComponent<LineRenderer>();
			nextCornerLine.sharedMaterial = new Material(Resources.Load<Material>("UnlitEditor"));
			nextCornerLine.sharedMaterial.color = new Color(1f, 0.65f, 0.12f);
			nextCornerLine.startColor = nextCornerLine.endColor = new Color(1f, 0.65f, 0.12f);
			nextCornerLine.widthMultiplier = 0.1f; nextCornerLine.useWorldSpace = false; nextCornerLine.positionCount = 31;
		}
		var player = simulation.state.racers[0];
		// The highlight is recomputed while hidden, so it is correct as soon as it becomes visible
		// again.
		nextCornerLine.enabled = view != 1 && !ceremony && !simulation.track.OnFinalStraight(player.pos);
		// The small nudge past the player's position is passed to Next; the out distance is
		// ignored here.
		var corner = simulation.track.Next(player.pos + 0.001f, out _);
		// The highlight runs just above the asphalt from corner entry to corner exit.
		float start = simulation.track.Entry(corner), arc = Mathf.Repeat(corner.exit - corner.entry, simulation.track.lap);
		// 31 points at 30 equal steps, laid at lane offset 2.2 with height forced to 0.13 so the
		// line clears the road slab.
		for(int i = 0; i < 31; i++) { var p = simulation.track.At(start + arc * i / 30f, 2.2f); p.y = 0.13f; nextCornerLine.SetPosition(i, p); }
	}
	/// <summary>
	/// True while a panorama texture is applied; CountrysideSource then holds that scene's
	/// sourceId.
	/// </summary>
	public bool CountrysideVisible { get; private set; }
	public string CountrysideSource { get; private set; }
	/// <summary>
	/// True when RRScenery.Find returns a scene for the track.
	/// </summary>
	public static bool HasCountryside(TrackDef track) { return RRScenery.Find(track) != null; }
	/// <summary>
	/// A null track, or one without a scene, restores the default sky and sun; the sun is retinted
	/// only when RenderSettings.sun is set, which Lighting does.
	/// </summary>
	void ApplyCountryside(TrackDef track) {
		var scene = RRScenery.Find(track);
		var path = scene != null ? scene.texture : null;
		// When the path matches the cached one the loaded texture is reused; a null path yields no
		// texture.
		var texture = path == panoramaPath ? panoramaTexture : path == null ? null : Resources.Load<Texture2D>(path);
		var oldTexture = panoramaTexture;
		panoramaTexture = texture; panoramaPath = texture == null ? null : path;
		CountrysideVisible = texture != null;
		CountrysideSource = texture == null ? null : scene.sourceId;
		if(texture != null) {
			// A tilted horizon needs the custom panorama shader; otherwise the built-in panoramic skybox is used.
			var shader = scene.horizonTilt == 0f ? Shader.Find("Skybox/Panoramic") : Resources.Load<Shader>("Environment/HorizonPanorama");
			// One material is kept across calls and only its shader is swapped.
			if(panoramaMaterial == null) panoramaMaterial = new Material(shader) { name = "Circuit panorama" }; else panoramaMaterial.shader = shader;
			panoramaMaterial.SetTexture("_MainTex", texture); panoramaMaterial.SetColor("_Tint", Color.gray);
			panoramaMaterial.SetFloat("_Exposure", scene.exposure); panoramaMaterial.SetFloat("_Rotation", scene.rotation);
			if(scene.horizonTilt != 0f) panoramaMaterial.SetFloat("_HorizonTilt", scene.horizonTilt);
			panoramaMaterial.SetFloat("_Mapping", 1); panoramaMaterial.SetFloat("_ImageType", 0); panoramaMaterial.SetFloat("_Layout", 0);
			RenderSettings.skybox = panoramaMaterial;
			if(RenderSettings.sun != null) {
				var light = RenderSettings.sun;
				light.intensity = scene.sunIntensity; light.color = scene.lightColour;
				// The light is aimed opposite to RRScenery.LightDirection, so that vector points
				// from the scene toward the sun.
				light.transform.rotation = Quaternion.LookRotation(-RRScenery.LightDirection(scene), Vector3.up);
				light.shadowStrength = scene.shadowStrength;
			}
		} else {
			// The shared material drops its texture reference before the default sky takes over.
			if(panoramaMaterial != null) panoramaMaterial.SetTexture("_MainTex", null);
			RenderSettings.skybox = Resources.Load<Material>("Surfaces/CircuitSky");
			if(RenderSettings.sun != null) {
				var light = RenderSettings.sun;
				light.transform.rotation = Quaternion.Euler(43f, -32f, 0f); light.intensity = 1.15f;
				light.color = new Color(1f, 0.96f, 0.87f); light.shadowStrength = 0.8f;
			}
		}
		// The previous texture is unloaded only after it has been replaced, so reapplying the same
		// scene keeps it loaded.
		if(oldTexture != null && oldTexture != texture) Resources.UnloadAsset(oldTexture);
	}
	/// <summary>
	/// Switches between the track's panorama and the default sky; tracks without a panorama are
	/// left unchanged. DynamicGI.UpdateEnvironment recomputes ambient lighting from the new skybox.
	/// </summary>
	public void CompareCountryside(bool enabled) {
		if(!HasCountryside(simulation?.track)) return; ApplyCountryside(enabled ? simulation.track : null); DynamicGI.UpdateEnvironment();
	}
	void OnDestroy() {
		// The skybox reference is cleared first so no destroyed material remains in render
		// settings.
		if(RenderSettings.skybox == panoramaMaterial) RenderSettings.skybox = null;
		if(panoramaMaterial != null) { panoramaMaterial.SetTexture("_MainTex", null); Destroy(panoramaMaterial); }
		if(panoramaTexture != null) Resources.UnloadAsset(panoramaTexture);
	}
	/// <summary>
	/// The prefab is placed under a named empty parent, so position, yaw and scale act on that
	/// wrapper. A missing prefab throws instead of silently leaving a gap.
	/// </summary>
	public Transform EnvironmentProp(string name, Vector3 position, float angle = 0, float scale = .335f) {
		var prefab = Resources.Load<GameObject>("Environment/"+name);
		if(prefab == null) throw new Exception("Missing environment asset: "+name);
		var prop = new GameObject(name).transform;
		prop.SetParent(root, false);
		UnityEngine.Object.Instantiate(prefab, prop);
		prop.localPosition = position;
		prop.localRotation = Quaternion.Euler(0, angle, 0);
		prop.localScale = Vector3.one * scale;
		// Grandstands get a crowd via RRCrowd.Populate.
		if(name == "Grandstand") RRCrowd.Populate(prop);
		return prop;
	}
	/// <summary>
	/// A prop of the given radius is clear when it keeps out of the finish reserve, stays 3.3 +
	/// radius from every road sample and 1.8 + radius from every pit sample, and leaves 0.4 between
	/// its footprint and each placed prop. For example a radius 1 marshal post is rejected within
	/// 4.3 of the road centreline.
	/// </summary>
	bool SceneryClear(Vector3 p, float radius) {
		if(!FinishAreaClear(p, radius)) return false;
		// Squared distances avoid a square root per sample; these tests are full 3D, unlike the
		// horizontal checks elsewhere.
		if(roadSamples.Any(q => (q - p).sqrMagnitude < (3.3f+radius) * (3.3f+radius))) return false;
		if(pitSamples.Any(q => (q - p).sqrMagnitude < (1.8f+radius) * (1.8f+radius))) return false;
		for(int i = 0; i < sceneryPositions.Count; i++) if(Vector3.Distance(p, sceneryPositions[i]) < radius + sceneryRadii[i] + .4f) return false;
		return true;
	}
	/// <summary>
	/// Snaps the prop to ground height and records its footprint without checking clearance;
	/// callers that need the check call SceneryClear first.
	/// </summary>
	Transform PlaceScenery(string name, Vector3 p, float angle, float radius) {
		p.y = GroundHeight(p);
		var instance = EnvironmentProp(name, p, angle);
		sceneryPositions.Add(p); sceneryRadii.Add(radius);
		return instance;
	}
	/// <summary>
	/// pit holds four points: road at pit entry, start and end of the pit lane beside it, and road
	/// at pit exit. Only pit[1] and pit[2] place the garages.
	/// </summary>
	public void BuildPitFacilities(List<Vector3> pit, Vector3 side, float heading, bool flat = false) {
		// Yaw that makes a building face along -side, back toward the pit lane and road.
		var sidewaysHeading = Quaternion.LookRotation(-side).eulerAngles.y;
		var direction = (pit[2] - pit[1]).normalized;
		// Strip offsets along (-t.z, 0, t.x); orderSign is +1 when that direction matches side, so
		// the asphalt always lands on the garage side.
		var orderSign = Mathf.Sign(Vector3.Dot(side, new Vector3(-direction.z, 0, direction.x)));
		// The apron runs from 1.85 before the first bay (fraction 0.25) to 1.85 past the last bay
		// (fraction 0.75).
		var inLane = new[] { Vector3.Lerp(pit[1], pit[2], .25f) - direction * 1.85f, Vector3.Lerp(pit[1], pit[2], .75f) + direction * 1.85f };
		// Profile points are sorted by x, as for every Strip call, so the strip's triangles keep
		// one winding.
		Strip("Continuous garage-to-pit asphalt", inLane, new[] { new Vector2(orderSign*5.15f, .075f), new Vector2(orderSign*1.1f, .075f) }.OrderBy(p => p.x).ToArray(), new[] { Surface("Asphalt") });
		for(int i = 0; i < 6; i++) {
			// Bay i sits at fraction 0.25 + 0.1i between the lane ends, e.g. i 5 at 0.75, 3.5
			// units toward the garages; PitPose uses the same fractions along the pit route.
			var bay = Vector3.Lerp(pit[1], pit[2], .25f + i * .1f) + side * 3.5f;
			// flat skips ground snapping and footprint recording; otherwise each garage blocks
			// later scenery within its 2.1 radius.
			var facility = flat ? EnvironmentProp("PitGarage", bay, sidewaysHeading) : PlaceScenery("PitGarage", bay, sidewaysHeading, 2.1f);
			// Every material whose name contains Concrete is replaced by asphalt on the garage.
			foreach(var renderer in facility.GetComponentsInChildren<Renderer>()) renderer.sharedMaterials = renderer.sharedMaterials.Select(m => m.name.Contains("Concrete") ? Surface("Asphalt") : m).ToArray();
			// The indicator sits 1.5 back toward the lane and 1.6 up; its list position ties it to
			// bay i.
			serviceLights.Add(Box("Pit service indicator", bay - side*1.5f + Vector3.up * 1.6f, new Vector3(.25f,.1f,.1f), Material("Pit status", Color.green, 0f, .35f)).GetComponent<Renderer>());
			EnvironmentProp("PitServiceTrolley", bay + direction * 1.4f + side * .2f, sidewaysHeading);
			Box("Pit working apron", bay - side*1.5f+Vector3.up*.045f, new Vector3(3.2f,.055f,2.2f), Surface("Asphalt")).localRotation=Quaternion.LookRotation(-side);
			EnvironmentProp("KerbDrain", bay-side*2.6f, heading);
		}
	}
	/// <summary>
	/// Lists are cleared first so a rebuild does not keep renderers or footprints from an earlier
	/// track; the pit garages are then recorded before any other prop.
	/// </summary>
	void BuildEnvironment(TrackDef track, Bounds bounds, List<Vector3> pit, Vector3 side) {
		startLights.Clear(); sceneryPositions.Clear(); sceneryRadii.Clear();
		float roadHeading = Quaternion.LookRotation(track.Tangent(0)).eulerAngles.y;
		BuildPitFacilities(pit, side, roadHeading);
		// The timing gantry spans the start/finish line and carries the start lights.
		var finishGantry = EnvironmentProp("TimingGantry", track.At(0, 0), roadHeading + 180, .5f);
		startLights.AddRange(finishGantry.GetComponentsInChildren<Renderer>(true).Where(r => r.name.Contains("StartLight_lens")));
		// Three timing gates split the lap, each with a marshal post beside it where there is room.
		for(int i = 0; i < 3; i++) {
			// Gates sit at 0, lap/3 and 2·lap/3, with one pole on each side 2.7 from the centre.
			float gate = i * track.lap / 3f;
			var gateTangent = track.Tangent(gate);
			var gateNormal = Vector3.Cross(gateTangent, Vector3.up);
			foreach(float hand in new[] { -1f, 1f }) Box("Timing gate "+i, track.At(gate, 0) + gateNormal * hand * 2.7f + Vector3.up * .5f, new Vector3(.055f, 1f, .055f), Surface("PaintTeal")).localRotation = Quaternion.LookRotation(gateTangent);
			var post = track.At(gate, 0) + gateNormal * 5.3f;
			// The marshal post stands 5.3 out on the cross(tangent, up) side and faces back toward
			// the track.
			if(SceneryClear(post, 1f)) PlaceScenery("MarshalPost", post, Quaternion.LookRotation(-gateNormal).eulerAngles.y, 1f);
		}
		// Barriers and fences line both sides of the lap wherever track, pit lane and finish area leave room.
		{
			// One slot per 1.6 of track length, with arcs at slot midpoints; e.g. a length of 800
			// gives 500 slots.
			int boards = Mathf.CeilToInt(track.length / 1.6f);
			for(int i = 0; i < boards; i++) {
				float arc = (i + .5f) * track.lap / boards;
				float h = Quaternion.LookRotation(track.Tangent(arc)).eulerAngles.y;
				foreach(float edge in new[] { -1f, 1f }) {
					var position = track.At(arc, edge * 4.05f);
					// The thresholds 12.25 and 9 are squared distances, so a barrier needs 3.5
					// from road samples and 3 from pit samples; these barriers are not recorded as
					// scenery footprints.
					if(!FinishAreaClear(position, .5f) || roadSamples.Any(q => (q - position).sqrMagnitude < 12.25f) || pitSamples.Any(q => (q - position).sqrMagnitude < 9f)) continue;
					// Every 13th slot gets a tyre barrier instead of armco, raised to ground
					// height.
					EnvironmentProp(i % 13 == 0 ? "TyreBarrier" : "ArmcoBarrier", position + Vector3.up * GroundHeight(position), h + 90);
					// A fence stands on every second slot, 0.25 further out, at the barrier's
					// ground height.
					if(i % 2 == 0) EnvironmentProp("SafetyFence", track.At(arc, edge * 4.3f) + Vector3.up * GroundHeight(position), h + 90);
				}
				// Every 15th slot tries a light mast on the -5.2 side, which does go through
				// SceneryClear and is recorded.
				if(i % 15 == 0) { var p = track.At(arc, -5.2f); if(SceneryClear(p, .3f)) PlaceScenery("LightMast", p, h + 180, .3f); }
			}
		}
		// Each corner gets a brake marker before entry, a grandstand beside the entry and a bollard at the apex.
		for(int index = 0; index < track.corners.Length; index++) {
			var corner = track.corners[index]; float entry = track.Entry(corner); var normal = Vector3.Cross(track.Tangent(entry), Vector3.up);
			// turnSide is +1 when the signed angle from the entry tangent to the tangent 35
			// further on is positive, otherwise -1.
			float turnSide = Vector3.SignedAngle(track.Tangent(entry), track.Tangent(entry+35), Vector3.up) > 0 ? 1 : -1;
			// The brake marker stands 100 before entry, 3.8 out on the turnSide side, facing back
			// up the road.
			var mark = track.At(entry-100, 0)+Vector3.Cross(track.Tangent(entry-100),Vector3.up)*turnSide*3.8f;
			if(SceneryClear(mark,.3f)) { PlaceScenery("BrakeMarker", mark, Quaternion.LookRotation(-track.Tangent(entry-100)).eulerAngles.y, .3f); }
			// The grandstand is 8.5 out on the same side at corner entry and faces the track.
			var seat = track.At(entry,0)+normal*turnSide*8.5f;
			if(SceneryClear(seat,3)) { PlaceScenery("Grandstand", seat, Quaternion.LookRotation(-normal*turnSide).eulerAngles.y, 3f); }
			// The bollard goes halfway through the corner, 2.68 to the side opposite the marker
			// and stand. It is placed without a clearance check and without recording a footprint.
			var apex = track.At(entry+Mathf.Repeat(corner.exit-corner.entry,track.lap)*.5f,-turnSide*2.68f);
			EnvironmentProp("ApexBollard",apex);
		}
		// Decides which of the two tree species lists is used below.
		bool europe = new[]{"Finland","Iceland","Sweden","Switzerland"}.Contains(track.region);
		bool dry = RRScenery.IsDry(track);
		// Seeded from the track id, so a track gets the same scenery on every build. RandomSite
		// feeds rng.Range the bounds size plus 16, starting 8 before bounds.min, and Max(1, …)
		// keeps that range from going to zero for a flat axis.
		var rng = new RandomStream((uint)(track.id*1927+17));
		// Random sites cover the circuit bounds plus a margin; every site is still checked against track and barriers.
		Vector3 RandomSite() { return new Vector3(bounds.min.x-8+rng.Range(Mathf.Max(1,(int)bounds.size.x+16)),0,bounds.min.z-8+rng.Range(Mathf.Max(1,(int)bounds.size.z+16))); }
		// Dry tracks return early, so they get no trees.
		if(dry) {
			// Dry circuits get only sparse grass tufts and rock clusters.
			for(int attempts=0, placed=0; attempts<220 && placed<45; attempts++) { var p = RandomSite(); var kind = attempts%4==0?"GrassTuft":"RockCluster"; var r=kind=="GrassTuft"?.2f:1; if(SceneryClear(p,r)) { PlaceScenery(kind,p,rng.Range(360),r);placed++; } }
			// The dry loop places at most 45 props in 220 attempts; every fourth attempt tries a
			// 0.2-radius tuft and the rest a 1-radius rock cluster.
			return;
		}
		string[] kinds = europe ? new[]{"ScotsPine","SpruceTree","PineTree","BirchTree","OakTree"} : new[]{"OakTree","BirchTree","PoplarTree","BroadleafTree","ScotsPine","SpruceTree"};
		// Trees are mostly grouped into woodland clusters, with a few scattered singles.
		void Tree(Vector3 p) { var kind=kinds[rng.Range(kinds.Length)]; var r=kind=="OakTree"?1.25f:kind=="PoplarTree"?.7f:.9f; if(!SceneryClear(p,r)) return; var inst=PlaceScenery(kind,p,rng.Range(360),r); inst.localScale*=.82f+rng.Range(39)/100f; }
		// Cluster sizes; a size of 7 or more uses a 7.5 radius, so the 14 and 20 groups are large
		// woods and the rest small copses of radius 3.5. Each tree in Tree gets a footprint by
		// species (oak 1.25, poplar 0.7, others 0.9) and a scale of 0.82 plus rng.Range(39)/100.
		int[] groups = { 3,4,6,14,20 };
		for(int g=0; g<groups.Length; g++) {
			float radius = groups[g] >= 7 ? 7.5f : 3.5f;
			Vector3 center = RandomSite();
			// Up to 60 more sites are tried for a centre clear at 0.65 of the radius; if none is
			// found the last site is used and each tree is still checked on its own.
			for(int attempt=0; attempt<60 && !SceneryClear(center,radius*.65f); attempt++) center = RandomSite();
			for(int i=0; i<groups[g]*5; i++) {
				// Successive candidates step by about 137.5° (2.399963 rad), spreading them evenly
				// around the centre.
				float angle = i*2.399963f;
				// Radii cycle every n candidates: with n 4 they are about 0.35, 0.61, 0.79 and
				// 0.94 of the radius. The square root keeps area density even.
				float dist = radius*Mathf.Sqrt((i%groups[g]+.5f)/groups[g]);
				var p = center+new Vector3(Mathf.Cos(angle)*dist,0,Mathf.Sin(angle)*dist);
				// Candidates more than 9 outside the circuit bounds are dropped before the
				// clearance test.
				if(p.x>=bounds.min.x-9 && p.x<=bounds.max.x+9 && p.z>=bounds.min.z-9 && p.z<=bounds.max.z+9) Tree(p);
			}
		}
		// 35 single trees and 12 tufts fill the rest at random sites; rejected sites are not
		// retried.
		for(int i=0; i<35; i++) Tree(RandomSite());
		for(int i=0; i<12; i++) { var p=RandomSite(); if(SceneryClear(p,.2f)) PlaceScenery("GrassTuft",p,rng.Range(360),.2f); }
	}
	/// <summary>
	/// Also refreshes the pit bay indicators, so a single call per frame updates both kinds of
	/// light.
	/// </summary>
	public void UpdateTimingLights() {
		ServiceIndicators();
		foreach(var light in startLights) {
			if(light == null)
			{
				continue;
			}
			// Renderer.material gives each lens its own material instance, so recolouring does not
			// affect other renderers.
			var material = light.material;
			// Red while the race clock is at or below zero, green once it has started; emission is
			// 70% of the colour so the lens glows.
			material.color = simulation.state.clock <= 0 ? Color.red : new Color(.1f,1,.25f);
			material.EnableKeyword("_EMISSION");
			material.SetColor("_EmissionColor", material.color * .7f);
		}
	}
	/// <summary>
	/// True for a car that did not finish or whose finish motion has reached the end of its path;
	/// false with no simulation.
	/// </summary>
	public bool FinishParked(int index) {
		FinishMotion motion;
		return simulation != null && (simulation.state.racers[index].dnf || finishMotions.TryGetValue(simulation.state.racers[index].id, out motion) && motion.parked);
	}
	Vector3 FinishPodium(int rank) {
		// Ranks outside 0..2 are clamped to the nearest podium.
		return finishLayout.podium[Mathf.Clamp(rank, 0, 2)];
	}
	/// <summary>
	/// Replaces a finished car's pose in three stages: it keeps driving the road to the pit entry
	/// on the next lap, then follows the pit route, and finally either climbs its podium (top
	/// three) or parks at its team bay. The motion is created once the displayed arc reaches the
	/// finish line within 0.001.
	/// </summary>
	void FinishPose(Racer racer, int index, float dt, ref Vector3 position, ref Vector3 tangent) {
		if(racer.finished == 0 || racer.dnf || simulation.state.tutorial || ceremony) return;
		// Finish moves play at double speed.
		dt *= CooldownSpeed;
		var track = simulation.track;
		if(!finishMotions.ContainsKey(racer.id) && displayed[index] < track.finish - .001f) return;
		FinishMotion motion;
		// Start speed is the car's speed clamped to 40..180.
		if(!finishMotions.TryGetValue(racer.id, out motion)) { motion = new FinishMotion { road = track.finish, speed = Mathf.Clamp(racer.speed, 40, 180) }; finishMotions[racer.id] = motion; }
		// join is the pit entry point one lap after the finish line.
		float join = track.finish + track.lap - track.PitEntryOffset;
		if(motion.road < join) {
			float distance; var next = track.Next(motion.road + .01f, out distance);
			// Converts the absolute road position into an arc within one lap measured from
			// startOffset: into length units, shifted by length - startOffset, wrapped into
			// 0..length, then back to lap units, so it can be compared with corner entry and exit.
			float lapArc = Mathf.Repeat(motion.road/track.lap*track.length + track.length - track.startOffset, track.length)/track.length*track.lap;
			var cornerAtRoad = System.Linq.Enumerable.FirstOrDefault(track.corners, c => lapArc>=c.entry && lapArc<=c.exit);
			// Target speed: the middle of the current corner's range, else the middle of the next
			// corner's range when it is within 120, else 180.
			float cornerSpeed = cornerAtRoad!=null ? (cornerAtRoad.min+cornerAtRoad.max)*.5f : distance<120 ? (next.min+next.max)*.5f : 180f;
			if(cornerAtRoad!=null) motion.speed=Mathf.Clamp(motion.speed,cornerAtRoad.min,cornerAtRoad.max);
			// Speed changes by at most 40 per second of sped-up time, and the road advances by
			// speed/3.6 per second, capped at join.
			motion.speed = Mathf.MoveTowards(motion.speed, cornerSpeed, 40 * dt);
			motion.road = Mathf.Min(join, motion.road + motion.speed / 3.6f * dt);
			// The lane offset eases to zero over the last 100 before join, so the car is centred
			// when it turns off.
			float lane = track.Lane(motion.road, racer.lane) * (1f - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(join - 100, join, motion.road)));
			position = track.At(motion.road, lane); tangent = track.Tangent(motion.road);
			// displayed is updated so the camera follow and the finish test track the slowed-down
			// car.
			displayed[index] = motion.road;
			return;
		}
		// The route after join is built once and then reused each frame.
		if(motion.path == null) {
			// The top three drive on to their podium; everyone else parks at their team's pit bay.
			var order = simulation.Results().Where(r => !r.dnf).ToList().IndexOf(racer);
			// The pit route runs from join over the full entry and exit offsets; it is cut at
			// stop, and stop+1 points are kept.
			var fullPath = RRPitRoute.Build(track, join, join+track.PitEntryOffset+track.PitExitOffset);
			// The top three stop at index 90; others stop at their team's bay, e.g. team 2 gives
			// (0.25 + 0.2)·120 = 54, the same index PitPose uses.
			int stop = order < 3 ? 90 : Mathf.RoundToInt((.25f+(racer.team % 6)*.1f)*120);
			motion.path = fullPath.Take(stop+1).ToList();
			var bay = motion.path.Last();
			// Direction of the last route segment, used to place teammates side by side along the
			// bay.
			var bayDirection = (bay - motion.path[motion.path.Count - 2]).normalized;
			var side = track.PitSideDirection;
			if(order < 3) {
				// Podium finishers follow their reserved approach and climb the ramp onto their step.
				var podium = FinishPodium(order);
				// The drive ends on the podium top at the height of this rank.
				float height = PodiumHeight(order);
				var approach = finishLayout.approaches[order];
				// The first approach point is skipped because the route already reaches it.
				motion.path.AddRange(approach.Skip(1));
				var start = approach.Last();
				var end = podium + side * 1.35f + Vector3.up * height;
				// 20 even steps climb from the approach end to the top of the ramp at 1.35 from
				// the podium centre.
				for(int i = 1; i <= 20; i++) motion.path.Add(Vector3.Lerp(start, end, i / 20f));
				motion.path.Add(podium + Vector3.up * height);
			} else {
				// The rest of the field curves into its team's pit bay, teammates side by side.
				var teammates = simulation.state.racers.Where(r => r.team==racer.team).ToList();
				// Only the team's first listed car takes -0.65; every other teammate takes +0.65.
				var rank=teammates.IndexOf(racer);
				// The parking spot lies 2.5 toward the garages from the bay point on the route.
				var target = fullPath[stop] + side * 2.5f + bayDirection * (rank==0?-.65f:.65f);
				// The control points leave the bay along its direction and arrive along side, so
				// the car turns in smoothly.
				AppendFinishCurve(motion.path, bay, bay + bayDirection * .8f, target - side * .8f, target);
			}
			motion.lengths = new float[motion.path.Count];
			// Cumulative arc length per path point, used by RRPitRoute.Sample to place the car at
			// a distance along the path.
			for(int i = 1; i < motion.path.Count; i++) motion.lengths[i] = motion.lengths[i-1] + Vector3.Distance(motion.path[i-1], motion.path[i]);
		}
		float total = motion.lengths.Last();
		float remaining = total - motion.distance;
		// Speed along the path is the remaining distance per second, between 0.3 and 1.6; e.g.
		// with 0.5 left the car moves 0.5 per unit of sped-up time and eases into its spot.
		motion.distance = Mathf.Min(total, motion.distance + Mathf.Min(1.6f, Mathf.Max(.3f, remaining)) * dt);
		position = RRPitRoute.Sample(motion.path, motion.lengths, motion.distance, out tangent);
		// Becomes true on the frame the end is reached, which FinishParked reports.
		motion.parked = motion.distance >= total;
	}
	/// <summary>
	/// Hides named props whose root-local position is within √20 (≈4.47) horizontally of any path
	/// point; path points are root-local too.
	/// </summary>
	void ClearFinishApproach(List<Vector3> path) {
		// Trees, grandstands, trolleys and lamps close to the approach path are hidden.
		foreach(Transform piece in root) {
			var name = piece.name;
			if((name.Contains("Tree") || name.Contains("Grandstand") || name.Contains("Trolley") || name.Contains("Lamp")) &&
				path.Any(p => new Vector2(p.x - piece.localPosition.x, p.z - piece.localPosition.z).sqrMagnitude < 20))
				piece.gameObject.SetActive(false);
		}
	}
	/// <summary>
	/// Appends a cubic Bezier from a to d in 40 steps; t starts at 1/40 so a is not added twice,
	/// and the last point equals d exactly.
	/// </summary>
	static void AppendFinishCurve(List<Vector3> path, Vector3 a, Vector3 b, Vector3 c, Vector3 d) {
		for(int i = 1; i <= 40; i++) {
			float t = i / 40f, u = 1 - t;
			path.Add(a*u*u*u + b*3*u*u*t + c*3*u*t*t + d*t*t*t);
		}
	}
	/// <summary>
	/// Once the player finishes outside a tutorial, frames the whole circuit and the podiums in a
	/// fixed perspective view; Tick calls it after UpdateCamera, so it overrides the orbit camera.
	/// </summary>
	void FinishCamera() {
		if(simulation==null || simulation.state.tutorial || simulation.state.racers[0].finished==0) return;
		leftMirror.enabled = rightMirror.enabled = false;
		var track = simulation.track;
		var points = track.points.Select(p => root.TransformPoint(p)).ToList();
		for(int i=0;i<3;i++) points.Add(root.TransformPoint(FinishPodium(i)));
		// World-space bounds of every track point and podium.
		var bounds = new Bounds(points[0],Vector3.zero); foreach(var p in points) bounds.Encapsulate(p);
		var winner = root.TransformPoint(FinishPodium(0));
		// FOV 43°, looking down at 34°; the camera backs off until every track point and podium fits with a margin.
		var target = Vector3.Lerp(bounds.center, winner, .22f);
		// The horizontal direction from the target toward a point 25 beyond the start line on the
		// side away from the pits and 7 down the road decides which side the camera views from.
		var back = root.TransformPoint(track.At(0,0) - track.PitSideDirection * 25 + track.Tangent(0) * 7) - target; back.y=0; back.Normalize();
		// Adding tan 34° of up to a unit horizontal vector gives a 34° elevation.
		var forward = (back + Vector3.up * Mathf.Tan(34f*Mathf.Deg2Rad)).normalized;
		cameraMain.orthographic=false; cameraMain.fieldOfView=43; cameraMain.transform.rotation=Quaternion.LookRotation(-forward,Vector3.up);
		var rotation = Quaternion.Inverse(cameraMain.transform.rotation);
		float vertical = Mathf.Tan(cameraMain.fieldOfView*.5f*Mathf.Deg2Rad);
		// Each point demands the distance at which its offset plus a 15 margin fits the half field
		// of view: depth to the point is distance + local.z, hence |y + 15|/tan - z. E.g. a point
		// 100 above the view axis at z 0 needs 115/tan 21.5° ≈ 292.
		float distance = 1f;
		foreach(var p in points) {
			var local=rotation*(p-target); distance=Mathf.Max(distance,(Mathf.Abs(local.y)+15)/vertical-local.z, (Mathf.Abs(local.x)+15)/(vertical*cameraMain.aspect)-local.z);
		}
		// 6% extra distance on top, and the far plane grows so the far side of large circuits is
		// not clipped.
		cameraMain.transform.position=target+forward*distance*1.06f; cameraMain.farClipPlane=Mathf.Max(1500f,distance*3f);
	}
	/// <summary>
	/// No layout is built for track id -2; otherwise the reserved points enlarge bounds, so ground,
	/// hills and scenery range also cover the finish area.
	/// </summary>
	void PrepareFinishFacility(TrackDef track, ref Bounds bounds) {
		if(track.id==-2) {
			finishLayout=null;
			return;
		}
		finishLayout=RRFinishLayout.Build(track);
		foreach(var o in finishLayout.reserved) bounds.Encapsulate(o);
	}
	bool FinishAreaClear(Vector3 p, float radius) {
		// Horizontal test against every reserved point with radius + 1.6.
		return finishLayout==null || !finishLayout.reserved.Any(q => new Vector2(q.x-p.x,q.z-p.z).sqrMagnitude<(radius+1.6f)*(radius+1.6f));
	}
	/// <summary>
	/// Builds three fixed podiums, each with its reserved approach road, a metal block, a ramp and
	/// a place number; it uses the layout from PrepareFinishFacility.
	/// </summary>
	void BuildFinishFacility() {
		if(finishLayout==null) return;
		var side=simulation.track.PitSideDirection;
		for(int i=0;i<3;i++) {
			var pos=finishLayout.podium[i]; float height=PodiumHeight(i);
			Road("Reserved podium approach", finishLayout.approaches[i], 3.1f, Surface("Asphalt"), .07f);
			Box("Permanent podium "+(i+1), pos+Vector3.up*height/2, new Vector3(3.1f,height,2.7f), Material("Podium brushed metal",i==0?new Color(.58f,.45f,.12f):new Color(.35f,.4f,.44f),.6f,.35f)).localRotation=Quaternion.LookRotation(-side);
			// The ramp runs from its foot 4.95 out on the pit side up to the block's edge at 1.35,
			// then across the top to the centre, matching the path FinishPose builds.
			var foot=pos+side*4.95f; Road("Permanent podium ramp", new[] { foot, pos+side*1.35f+Vector3.up*height, pos+Vector3.up*height }, 2.6f, Surface("Asphalt"), .075f);
			// The number faces the other way on the far side of the block, at 55% of its height.
			var place=new GameObject("Podium place").AddComponent<TextMesh>(); place.transform.SetParent(root,false); place.transform.localPosition=pos-side*1.37f+Vector3.up*height*.55f; place.transform.localRotation=Quaternion.LookRotation(side); place.text=(i+1).ToString(); place.anchor=TextAnchor.MiddleCenter; place.fontSize=64; place.characterSize=.09f;
		}
	}
	public int HillNodeCount { get { return hills.Count; } }
	/// <summary>
	/// Expand adds 23 to the size, i.e. 11.5 per side, the same margin GroundMesh adds.
	/// </summary>
	void PrepareHexLandscape(TrackDef track, Bounds bounds) {
		hills.Clear(); landscapeBounds=bounds; landscapeBounds.Expand(new Vector3(23,0,23));
		// Hill anchors sit on the hex grid around the circuit.
		for(int r=-32;r<=32;r++) for(int c=-40;c<=40;c++) {
			// Hex cell centres are scaled to 2/3 and kept only within 12 of the landscape bounds.
			var p = RRHexEditor.Center(c,r)*(2f/3f); if(p.x<landscapeBounds.min.x-12 || p.x>landscapeBounds.max.x+12 || p.z<landscapeBounds.min.z-12 || p.z>landscapeBounds.max.z+12) continue;
			// A hash of cell and track id gives each circuit its own stable hill pattern.
			int h = (c*73856093)^(r*19349663)^(track.id*83492791);
			// The hash is folded and reduced to one of 1000 steps, giving a value in 0..1 that
			// stays the same for a cell and track on every build.
			var value = (float)((uint)((h^(int)((uint)h>>13))*1274126177)%1000u)/999f;
			// Values of 0.48 or less give flat nodes; above that height rises from 0.55 to 5.95,
			// e.g. 0.74 gives 0.55 + 5.4·0.5^1.25 ≈ 2.82.
			hills.Add(new HillNode { center=p, height=value>.48f?.55f+5.4f*Mathf.Pow((value-.48f)/.52f,1.25f):0 });
		}
	}
	/// <summary>
	/// A weighted average of nodes within 11 horizontally, with weight (1 - d²/121)³; flat nodes
	/// pull the average down, so hills rise only where tall nodes dominate.
	/// </summary>
	public float HexHillHeight(Vector3 p) {
		float weighted=0, weight=0;
		foreach(var hill in hills) { var d=new Vector2(p.x-hill.center.x,p.z-hill.center.z).sqrMagnitude/121; if(d<1) { var k=Mathf.Pow(1-d,3); weighted+=k*hill.height; weight+=k; } }
		// Distance to the nearest side of the landscape bounds; it is negative outside them.
		var edge=Mathf.Min(new[]{p.x-landscapeBounds.min.x,landscapeBounds.max.x-p.x,p.z-landscapeBounds.min.z,landscapeBounds.max.z-p.z});
		// Height is zero with no node in range and fades to zero over the last 4 inside the bounds
		// edge, clamped to zero outside.
		return weight==0?0:weighted/weight*Mathf.SmoothStep(0,1,edge/4f);
	}
	/// <summary>
	/// Builds the bezel in car space from the glass box and converts each vertex into the glass's
	/// local space, since the bezel is parented to the glass.
	/// </summary>
	void BuildMirrorInset(Transform car, Transform glass, Vector3 low, Vector3 high) {
		// A rounded graphite bezel: the outer lip rises slightly while the inner rings step down towards the glass.
		var center=(low+high)*.5f; float halfX=(high.x-low.x)*.5f, halfY=(high.y-low.y)*.5f;
		// Four rings of 48 vertices each; ring r grows the half-sizes by depth[r].x and depth[r].y
		// and sits depth[r].z from the box's low z.
		var vertices=new List<Vector3>(); var triangles=new List<int>();
		var depth=new[] { new Vector3(halfX*.015f,halfY*.06f,-halfY*.03f), new Vector3(halfX*.01f,halfY*.045f,-halfY*.15f), new Vector3(-halfX*.015f,-halfY*.045f,-halfY*.15f), new Vector3(-halfX*.02f,-halfY*.06f,halfY*.01f) };
		// Each ring is a rounded rectangle: corner radius 24% of the smaller half-size, straight
		// sides from the sign of cos and sin, and a circular arc of that radius added at the
		// corners.
		for(int ring=0; ring<depth.Length; ring++) for(int i=0;i<48;i++) { float a=i*Mathf.PI*2/48, x=halfX+depth[ring].x, y=halfY+depth[ring].y, corner=Mathf.Min(x,y)*.24f, cx=Mathf.Cos(a), cy=Mathf.Sin(a); vertices.Add(glass.InverseTransformPoint(car.TransformPoint(new Vector3(center.x+Mathf.Sign(cx)*(x-corner)+cx*corner,center.y+Mathf.Sign(cy)*(y-corner)+cy*corner,low.z+depth[ring].z)))); }
		// Neighbouring rings are joined by two triangles per segment; the modulo closes each loop,
		// giving 3·48·2 = 288 triangles.
		for(int ring=0; ring<depth.Length-1; ring++) for(int i=0;i<48;i++) { int a=ring*48+i,b=ring*48+(i+1)%48,na=a+48,nb=b+48; triangles.AddRange(new[]{a,na,b,b,na,nb}); }
		var mesh=new Mesh{name="Raised mirror lip and recessed glass seat"};mesh.SetVertices(vertices);mesh.SetTriangles(triangles,0);mesh.RecalculateNormals();mesh.RecalculateBounds();
		var inset=new GameObject("Recessed mirror bezel", typeof(MeshFilter), typeof(MeshRenderer));
		inset.transform.SetParent(glass, false); inset.layer = glass.gameObject.layer; inset.GetComponent<MeshFilter>().sharedMesh = mesh;
		inset.GetComponent<MeshRenderer>().sharedMaterial = Material("Mirror graphite bezel", new Color(.065f,.085f,.09f), .55f, .65f);
	}
	/// <summary>
	/// Replaces a pitting car's pose with a drive along the pit route to its team bay and back out;
	/// dt is not sped up here, unlike FinishPose.
	/// </summary>
	void PitPose(Racer racer, float dt, ref Vector3 position, ref Vector3 tangent) {
		PitMotion motion;
		if(!pitMotions.TryGetValue(racer.id, out motion)) {
			// Cars that are not pitting and have no active motion keep their road pose.
			if(racer.pit==0) return;
			var path=RRPitRoute.Build(simulation.track,racer.pitEntry,racer.pitExit);
			var lengths=new float[path.Count]; for(int i=1;i<path.Count;i++) lengths[i]=lengths[i-1]+Vector3.Distance(path[i-1],path[i]);
			// Bay index by team slot: e.g. team 3 gives 0.55·120 = 66. The largest index is 90, so
			// lengths[bayIndex] needs a route with at least 91 points.
			int bayIndex=Mathf.RoundToInt((.25f+(racer.team % 6)*.1f)*120);
			// fromOffset records how far the road pose is from the route start, so the car does
			// not jump on the first frame.
			motion=new PitMotion{path=path,lengths=lengths,total=lengths[lengths.Length-1],bayDistance=lengths[bayIndex],bay=path[bayIndex],fromOffset=position-path[0]};
			pitMotions[racer.id]=motion;
			// The service crew stands at the bay, facing along the pit lane.
			var crew=new GameObject("Service crew "+racer.name);crew.transform.SetParent(root,false);
			crew.transform.localPosition=motion.bay;
			RRPitRoute.Sample(path,lengths,motion.bayDistance,out var bayTangent);
			crew.transform.localRotation=Quaternion.LookRotation(bayTangent,Vector3.up);
			motion.crew=crew.AddComponent<RRServiceCrew>();
			// The crew is coloured with the team's body colour, wrapped by the number of liveries.
			motion.crew.Build(liveries[racer.team % liveries.Count].body);
		}
		// The exit starts only once the racer has left the pit and the entry move has finished.
		if(racer.pit==0 && !motion.exiting && motion.clock>=1.25f) { motion.exiting=true; motion.clock=0; }
		// While entering, the clock runs toward 1.25 s; after the switch to exiting it restarts
		// from zero.
		motion.clock+=dt;
		// progress eases from 0 to 1 over 1.25 s, e.g. at 0.625 s it is 0.5.
		float progress=Mathf.SmoothStep(0,1,Mathf.Clamp01(motion.clock/1.25f));
		// The incoming pose is the ordinary racing pose from UpdateCars, kept as the exit's merge
		// target.
		var finish=position;var finishTangent=tangent;
		// Entry covers 0 to the bay; exit covers the bay to the route end.
		float distance=motion.exiting?Mathf.Lerp(motion.bayDistance,motion.total,progress):motion.bayDistance*progress;
		position=RRPitRoute.Sample(motion.path,motion.lengths,distance,out tangent);
		if(!motion.exiting) {
			// On entry the offset from the road position fades out over the first 30% of the move.
			position+=motion.fromOffset*(1-Mathf.SmoothStep(0,1,Mathf.Clamp01(progress/.3f)));
		} else {
			// The exit eases back onto the ordinary racing position at the end.
			float merge=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.75f,1,progress));
			// merge is 0 until 75% of the exit and 1 at the end, so the last quarter slides onto
			// the racing line.
			position=Vector3.Lerp(position,finish,merge);
			tangent=Vector3.Slerp(tangent,finishTangent,merge).normalized;
		}
		// The crew is told to service once entry is 90% done and to step back during the exit.
		if(motion.crew!=null) motion.crew.Pose(motion.clock,!motion.exiting && progress>=.9f,motion.exiting);
		// Removing the entry lets a later pit stop build a fresh motion.
		if(motion.exiting && progress>=1) { if(motion.crew!=null) Destroy(motion.crew.gameObject); pitMotions.Remove(racer.id); }
	}
	void ServiceIndicators() {
		// Orange means a car of this team is in the pit; green means the bay is free.
		for(int i=0;i<serviceLights.Count;i++) {
			if(serviceLights[i]==null) continue;
			// A bay is busy while any racer whose team % 6 matches its index has pit > 0; teams 0
			// and 6 share bay 0.
			bool busy=simulation.state.racers.Any(r=>r.team % 6==i && r.pit>0);
			// Renderer.material makes a per-light copy so each bay can show its own colour.
			var material=serviceLights[i].material;
			material.color=busy?new Color(1,.47f,.05f):new Color(.1f,.85f,.4f);
			material.EnableKeyword("_EMISSION");
			material.SetColor("_EmissionColor", material.color * .5f);
		}
	}
	/// <summary>
	/// Ceremony podium centre: 1.3 along cross(tangent, up) from the start line.
	/// </summary>
	Vector3 PodiumBase => simulation.track.At(0,0)+Vector3.Cross(simulation.track.Tangent(0),Vector3.up)*1.3f;
	/// <summary>
	/// Winner 1.6, second 1.2, third 0.8.
	/// </summary>
	float PodiumHeight(int rank) => rank==1?1.2f:rank==0?1.6f:.8f;
	/// <summary>
	/// Runs once per race; later calls return at once until Clear resets ceremony.
	/// </summary>
	public void StartCeremony() {
		if(ceremony) return; ceremony=true; ceremonyClock=0; podiumNames.Clear();
		var direction=simulation.track.Tangent(0);
		var normal=Vector3.Cross(direction,Vector3.up);
		// Scenery close to the podium is hidden; track surfaces, cars and the sun stay.
		var podiumCenter=PodiumBase;
		foreach(Transform child in root) {
			// Surfaces, cars, the sun and objects whose names mark tables, surfaces, slots, floors
			// or the pit lane are never hidden.
			if(child.GetComponent<RRTrackSurface>()!=null || cars.Contains(child) || child.name=="Sun" || child.name.Contains("Table") || child.name.Contains("surface") || child.name.Contains("Slot") || child.name.Contains("floor") || child.name.Contains("Pit lane")) continue;
			// Only children with renderers and within 8 of the podium centre, measured in root
			// space, are hidden.
			if(child.GetComponentsInChildren<Renderer>().Length==0 || Vector3.Distance(child.localPosition,podiumCenter)>=8) continue;
			child.gameObject.SetActive(false);
		}
		podiumRoot=new GameObject("Podium presentation").transform;podiumRoot.SetParent(root,false);
		// Up to three podium places, taken from results after removing cars that did not finish.
		var order=simulation.Results().Where(r=>!r.dnf).Take(3).ToList();
		for(int rank=0;rank<order.Count;rank++) {
			// Winner in the middle, second 3.2 back along the track direction, third 3.2 forward.
			float offset=rank==0?0:rank==1?-3.2f:3.2f;
			float height=PodiumHeight(rank);
			var basePosition=podiumCenter+direction*offset;
			Box("Podium "+(rank+1), basePosition+Vector3.up*height/2, new Vector3(2.8f,height,2.7f), Material("Podium metal",rank==0?new Color(.58f,.45f,.12f):rank==1?new Color(.48f,.53f,.56f):new Color(.38f,.22f,.12f),.6f,.35f),podiumRoot).localRotation=Quaternion.LookRotation(-normal);
			Ramp(basePosition,direction,normal,height);
			var name=new GameObject("Driver name").AddComponent<TextMesh>();
			name.transform.SetParent(podiumRoot,false);name.transform.localPosition=basePosition-normal*1.36f+Vector3.up*.4f;
			name.transform.localRotation=Quaternion.LookRotation(normal,Vector3.up);
			// Long names are split onto two lines; the label stays hidden until Ceremony shows it.
			name.text=WrapName(order[rank].name);name.anchor=TextAnchor.MiddleCenter;name.alignment=TextAlignment.Center;name.fontSize=64;name.characterSize=.035f;name.color=Color.white;name.gameObject.SetActive(false);
			podiumNames.Add(name.gameObject);
		}
	}
	/// <summary>
	/// Names of 16 characters or fewer stay as they are; longer ones break at the last space at or
	/// before index 16. If that space is before index 4, or there is none, the name is cut at index
	/// 16; e.g. a space at index 10 puts the first ten characters on line one.
	/// </summary>
	string WrapName(string name) {
		if(name.Length<=16) return name;
		int wrap=name.LastIndexOf(' ',Mathf.Min(16,name.Length-1));
		if(wrap<4) wrap=16;return name.Substring(0,wrap).Trim()+"\n"+name.Substring(wrap).Trim();
	}
	/// <summary>
	/// Builds a wedge 2.4 wide: for each end at forward ±1.2 there is a bottom point at 1.35, a top
	/// point at 1.35 raised by height, and a bottom point at 4.95.
	/// </summary>
	void Ramp(Vector3 position,Vector3 forward,Vector3 side,float height) {
		var verts=new List<Vector3>();
		foreach(float z in new[]{-1.2f,1.2f}) {
			verts.Add(position+forward*z+side*1.35f);
			verts.Add(position+forward*z+side*1.35f+Vector3.up*height);
			verts.Add(position+forward*z+side*4.95f);
		}
		// Eight triangles: two end caps, two for the slope, two for the vertical face at 1.35 and
		// two for the base.
		var mesh=new Mesh{vertices=verts.ToArray(),triangles=new[]{0,2,1,3,4,5,1,2,4,2,5,4,0,1,3,1,4,3,0,3,2,2,3,5}};
		mesh.RecalculateNormals();mesh.RecalculateBounds();
		var ramp=new GameObject("Podium approach ramp",typeof(MeshFilter),typeof(MeshRenderer));ramp.transform.SetParent(podiumRoot,false);
		ramp.GetComponent<MeshFilter>().sharedMesh=mesh;ramp.GetComponent<MeshRenderer>().sharedMaterial=Material("Ramp",new Color(.18f,.22f,.24f),.6f,.35f);
	}
	/// <summary>
	/// Repositions every car each frame during the ceremony and holds the camera on the podium.
	/// </summary>
	void Ceremony(float dt) {
		ceremonyClock+=dt;
		var order=simulation.Results().Where(r=>!r.dnf).Take(3).ToList();
		var track=simulation.track;
		var direction=track.Tangent(0);
		var normal=Vector3.Cross(direction,Vector3.up);
		var basePosition=PodiumBase;
		foreach(var r in simulation.state.racers.Where(rc=>!order.Contains(rc))) {
			int i=simulation.state.racers.IndexOf(r);
			// Every car off the podium, including cars that did not finish, lines up behind the
			// start line, 8 + 3i track-length units back, converted to lap units.
			float s=-(8+i*3)/track.length*track.lap;
			cars[i].localPosition=track.At(s,track.Lane(s,r.lane))+Vector3.up*.065f;
		}
		for(int rank=0;rank<order.Count;rank++) {
			int i=simulation.state.racers.IndexOf(order[rank]);
			float offset=rank==0?0:rank==1?-3.2f:3.2f;
			// Each place starts 0.65 s after the one above and takes 3 s, so third place arrives
			// at 4.3 s.
			float height=PodiumHeight(rank),elapsed=Mathf.Clamp01((ceremonyClock-rank*.65f)/3);
			// The car drives in from 7 out along normal to the podium centre.
			float distance=Mathf.Lerp(7,0,Mathf.SmoothStep(0,1,elapsed));
			// Height rises linearly from the ramp foot at 4.95 to full height at 1.35; e.g. at
			// distance 3.15 a 1.6 step gives 0.8.
			float up=height*Mathf.Clamp01((4.95f-distance)/3.6f);
			var ramp=basePosition+direction*offset;
			cars[i].localPosition=ramp+normal*distance+Vector3.up*(up+.065f);
			// On the ramp the car pitches by its slope, atan(height/3.6), e.g. ≈24° for the
			// winner's 1.6 step; off the ramp it sits level.
			cars[i].localRotation=Quaternion.LookRotation(-normal)*Quaternion.Euler(distance>1.35f&&distance<4.95f?-Mathf.Atan2(height,3.6f)*Mathf.Rad2Deg:0,0,0);
			// The name appears once the drive-up is complete.
			podiumNames[rank].SetActive(elapsed>=1);
		}
		leftMirror.enabled=rightMirror.enabled=false;
		cameraMain.orthographic=false;cameraMain.fieldOfView=45;
		// Fixed view 13 back on the -normal side and 7 up, aimed 0.8 above the podium centre.
		cameraMain.transform.position=root.TransformPoint(basePosition - normal*13 + Vector3.up*7);cameraMain.transform.LookAt(root.TransformPoint(basePosition + Vector3.up*.8f));
	}
	/// <summary>
	/// Forces the orbit view (view 3) and scale 1, so the halo hides and slot surfaces show; wheel
	/// and steering transforms are cached once per car for TickReplay.
	/// </summary>
	public void PrepareReplay() {
		replayPresentation=true; view=3;
		root.localScale = Vector3.one;
		replayWheels=cars.Select(c=>c.GetComponentsInChildren<Transform>().Where(t=>t.name.StartsWith("Wheel_")).ToArray()).ToArray();
		replaySteering=cars.Select(c=>c.GetComponentsInChildren<Transform>().FirstOrDefault(t=>t.name=="Steering_Wheel_Pivot")).ToArray();
		leftMirror.enabled=rightMirror.enabled=false;
		SurfacePresentation(); UpdateCockpitPresentation();
	}
	/// <summary>
	/// Poses cars from replay positions instead of blended simulation moves; with cut set the
	/// wheels do not spin across the jump.
	/// </summary>
	public void TickReplay(float dt, bool cut) {
		for(int i=0;i<cars.Count;i++) {
			var racer=simulation.state.racers[i];
			float arc=racer.pos,lane=racer.lane;
			Vector3 position,tangent; RRReplayMotion.Pose(simulation.track,arc,lane,out position,out tangent);
			position+=Vector3.up*.065f;
			float distance=Vector3.Distance(cars[i].localPosition,position);
			cars[i].localPosition=position;cars[i].localRotation=Quaternion.LookRotation(tangent,Vector3.up);
			displayed[i]=arc;orientations[i]=cars[i].localRotation;
			// Wheels turn by distance/0.33 radians, e.g. moving 1 unit turns them ≈174°; moves of
			// 3 or more are treated as jumps and skipped.
			if(!cut && dt>0 && distance<3f) foreach(var wheel in replayWheels[i]) wheel.Rotate(Vector3.right,distance/.33f*Mathf.Rad2Deg,Space.Self);
			if(replaySteering[i]!=null) {
				// Steering follows the heading change toward a point 18 further along, clamped to
				// ±25°.
				Vector3 ahead,unused; RRReplayMotion.Pose(simulation.track,arc+18f,lane,out unused,out ahead);
				replaySteering[i].localRotation=Quaternion.AngleAxis(Mathf.Clamp(Vector3.SignedAngle(tangent,ahead,Vector3.up),-25,25),Vector3.forward);
			}
			// Cars in the pit are hidden in replays, since no pit animation runs here.
			cars[i].gameObject.SetActive(racer.pit==0);
		}
		// Keeps start lights and bay indicators in step with the replayed state.
		UpdateTimingLights();
	}
	/// <summary>
	/// Throws when the surface material cannot be loaded, so every caller gets a material.
	/// </summary>
	public Material Surface(string name) {
		var material=Resources.Load<Material>("Surfaces/"+name);
		if(material==null) throw new Exception("Surface material missing: "+name);
		return material;
	}
	/// <summary>
	/// Height depends on roadSamples, pitSamples, hills and finishLayout, so it must run after
	/// BuildRoadScene has prepared them. Inside the finish reserve the ground stays at the flat
	/// base of -0.035.
	/// </summary>
	public float GroundHeight(Vector3 p) {
		if(!FinishAreaClear(p, 1f)) return -.035f;
		// Ground stays flat beside road and pit lane, gains gentle noise further out and hills only well away from both.
		var d = roadSamples.Count == 0 ? 10 : roadSamples.Min(q => new Vector2(p.x-q.x,p.z-q.z).sqrMagnitude);
		// d is the squared horizontal distance to the nearest road or pit sample; with no road
		// samples it starts at 10.
		if(pitSamples.Count > 0) d = Mathf.Min(d, pitSamples.Min(q => new Vector2(p.x-q.x,p.z-q.z).sqrMagnitude));
		// Noise fades in from 3.2 to 8.2 from the road or pit.
		float noiseBlend = Mathf.SmoothStep(0,1,(Mathf.Sqrt(d)-3.2f)/5f);
		float pitDistance=pitSamples.Count==0?100:Mathf.Sqrt(pitSamples.Min(q=>new Vector2(p.x-q.x,p.z-q.z).sqrMagnitude));
		// Hills need 6 to 12 from road or pit and also 6.5 to 11.5 from the pit alone. E.g. 10
		// from the road and 20 from the pit gives 0.74 × 1 of HexHillHeight on top of full noise.
		float hillBlend = Mathf.SmoothStep(0,1,(Mathf.Sqrt(d)-6f)/6f)*Mathf.SmoothStep(0,1,(pitDistance-6.5f)/5f);
		// The noise term adds between 0.06 and 0.18 above the base.
		return -.035f + noiseBlend*(.06f+.12f*Mathf.PerlinNoise(p.x*.075f+10,p.z*.075f+10)) + hillBlend*HexHillHeight(p);
	}
	/// <summary>
	/// Extrudes a cross-section along a path: each profile point is offset sideways by x and raised
	/// by y. UVs are (profile x, distance travelled), and one submesh is made per material.
	/// </summary>
	public Transform Strip(string name, IList<Vector3> path, Vector2[] profile, Material[] materials, float alternate=0, bool closed=false, Func<Vector3,bool> include=null) {
		var v=new List<Vector3>();var uvs=new List<Vector2>();var colors=new List<Color>();var tris=materials.Select(_=>new List<int>()).ToArray();float arc=0;
		for(int s=0;s<path.Count;s++) {
			if(s>0)arc+=Vector3.Distance(path[s],path[s-1]);
			// For a closed path of more than two points the first and last rings share one
			// tangent, so the joint has no kink; other points use central differences.
			var tangent=(closed && (s==0||s==path.Count-1) && path.Count>2) ? (path[1]-path[path.Count-2]).normalized : (path[Mathf.Min(s+1,path.Count-1)]-path[Mathf.Max(0,s-1)]).normalized;
			// Flat local right vector, so the strip never banks.
			var normal=new Vector3(-tangent.z,0,tangent.x);
			foreach(var point in profile) {
				v.Add(path[s]+normal*point.x+Vector3.up*point.y);
				uvs.Add(new Vector2(point.x,arc));colors.Add(Color.white);
			}
			// The first ring only adds vertices; quads join each ring to the one before.
			if(s==0)continue;
			// With alternate set, the material flips every alternate units of distance; kerbs use
			// 0.62, giving red then white blocks.
			var material=alternate>0?Mathf.FloorToInt(arc/alternate)%materials.Length:0;
			for(int i=0;i<profile.Length-1;i++) {
				// a is vertex i of the previous ring and b the same vertex of this ring.
				int a=(s-1)*profile.Length+i,b=s*profile.Length+i;
				// Quads can be left out, for example where the pit lane crosses the kerbs and lines.
				if(include==null||include((v[a]+v[a+1]+v[b]+v[b+1])*.25f))tris[material].AddRange(new[]{a,a+1,b,a+1,b+1,b});
			}
		}
		// 32-bit indices because full-lap strips can pass 65,535 vertices.
		var mesh=new Mesh{name=name};mesh.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;
		mesh.SetVertices(v);mesh.SetUVs(0,uvs);mesh.SetColors(colors);mesh.subMeshCount=materials.Length;
		for(int i=0;i<materials.Length;i++)mesh.SetTriangles(tris[i],i);
		mesh.RecalculateNormals();mesh.RecalculateTangents();mesh.RecalculateBounds();
		// RRTrackSurface marks the object so StartCeremony never hides it.
		var go=new GameObject(name,typeof(MeshFilter),typeof(MeshRenderer),typeof(RRTrackSurface));go.transform.SetParent(root,false);
		go.GetComponent<MeshFilter>().sharedMesh=mesh;go.GetComponent<MeshRenderer>().sharedMaterials=materials;
		return go.transform;
	}
	/// <summary>
	/// Grid of about 1.05 cells over the bounds plus 11.5 per side; e.g. a 200 wide circuit becomes
	/// 223 wide with 213 columns. Each vertex takes its height from GroundHeight.
	/// </summary>
	void GroundMesh(Bounds bounds, Material groundSurface) {
		float width=bounds.size.x+23,depth=bounds.size.z+23;int nx=Mathf.CeilToInt(width/1.05f),nz=Mathf.CeilToInt(depth/1.05f);
		var vertices=new List<Vector3>();var uvs=new List<Vector2>();var colors=new List<Color>();var triangles=new List<int>();
		for(int z=0;z<=nz;z++)for(int x=0;x<=nx;x++) {
			var p=bounds.center+new Vector3((x/(float)nx-.5f)*width,0,(z/(float)nz-.5f)*depth);p.y=GroundHeight(p);
			vertices.Add(p);uvs.Add(new Vector2(p.x,p.z));
			// Vertex colours vary from 0.89 to 1.0 by Perlin noise to break up tiling.
			float tint=.89f+.11f*Mathf.PerlinNoise(p.x*.11f+17,p.z*.11f+2);colors.Add(new Color(tint,tint,tint,1));
			// Rows are nx+1 vertices long, so i-nx-1 is the vertex one row back, i-1 one column
			// back and i-nx-2 the diagonal.
			if(x>0&&z>0){int i=z*(nx+1)+x;triangles.AddRange(new[]{i,i-nx-1,i-1,i-1,i-nx-1,i-nx-2});}
		}
		var mesh=new Mesh{name="Sculpted circuit verge"};mesh.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;mesh.SetVertices(vertices);mesh.SetUVs(0,uvs);mesh.SetColors(colors);mesh.SetTriangles(triangles,0);mesh.RecalculateNormals();mesh.RecalculateTangents();mesh.RecalculateBounds();
		var ground=new GameObject("Scenery surface",typeof(MeshFilter),typeof(MeshRenderer),typeof(RRTrackSurface));ground.transform.SetParent(root,false);
		ground.GetComponent<MeshFilter>().sharedMesh=mesh;ground.GetComponent<MeshRenderer>().sharedMaterial=groundSurface;
	}
	/// <summary>
	/// Builds in dependency order: sun and sky, samples, finish layout, hills, ground, then strips,
	/// markings, finish facility and scenery.
	/// </summary>
	void BuildRoadScene(TrackDef track) {
		Lighting(track);
		roadSamples.Clear();pitSamples.Clear();slotSurfaces.Clear();
		var bounds=new Bounds(track.points[0],Vector3.zero);foreach(var p in track.points)bounds.Encapsulate(p);
		// samples+1 points, the last at a full lap, so the loop closes where it started.
		int samples=Mathf.CeilToInt(track.length/.24f);for(int i=0;i<=samples;i++) roadSamples.Add(track.At(i/(float)samples*track.lap,0));
		var side=track.PitSideDirection;
		// The pit lane runs beside the road from pit entry, across the finish line, to pit exit.
		var serviceA=track.At(track.lap-track.PitEntryOffset,0);
		// serviceA is the road before the line at pit entry and serviceB the road after it at pit
		// exit; pitStart and pitEnd lie 6 out on the pit side.
		var serviceB=track.At(track.lap+track.PitExitOffset,0);
		var pitStart=serviceA+side*6;var pitEnd=serviceB+side*6;pitSamples.AddRange(RRPitRoute.Build(track,track.lap-track.PitEntryOffset,track.lap+track.PitExitOffset));
		// Must run before the hills and the ground mesh so they cover the enlarged bounds and
		// GroundHeight sees the reserve.
		PrepareFinishFacility(track,ref bounds);
		// Volcanic circuits use volcanic ground, other dry circuits gravel, everything else grass.
		bool dry=RRScenery.IsDry(track);bool ash=RRScenery.Find(track)?.trackId==25;var groundSurface=Surface(ash?"VolcanicGround":dry?"Gravel":"Grass");
		// Hill nodes must exist before GroundMesh samples GroundHeight.
		PrepareHexLandscape(track,bounds);
		GroundMesh(bounds,groundSurface);
		SurroundingGround(bounds,groundSurface);
		// The road is a raised asphalt slab with bevelled edges.
		Strip("Road slab edge",roadSamples,new[]{new Vector2(-2.16f,-.02f),new Vector2(-2.16f,.045f),new Vector2(-2.1f,.065f),new Vector2(2.1f,.065f),new Vector2(2.16f,.045f),new Vector2(2.16f,-.02f)},new[]{Surface("Asphalt")},0,true);
		// A flat 2.84 wide lane.
		Strip("Pit lane",pitSamples,new[]{new Vector2(-1.42f,.063f),new Vector2(1.42f,.063f)},new[]{Surface("Asphalt")});
		// Bay fronts 2 toward the garages, used only to leave openings in the pit boundary paint.
		var bays=Enumerable.Range(0,6).Select(i=>Vector3.Lerp(pitStart,pitEnd,.25f+i*.1f)+side*2).ToArray();
		// Road paint, kerbs and runoff skip quads whose centre is within 1.65 of the pit route, so
		// the pit lane can cut through them.
		Func<Vector3,bool> clearOfPit=p=>!pitSamples.Any(q=>new Vector2(p.x-q.x,p.z-q.z).sqrMagnitude<1.65f*1.65f);
		// Pit boundary paint is left out near the road and in a box in front of each bay: within
		// 1.82 along the start-line direction and -1.5 to 2 along side.
		Func<Vector3,bool> clearOfInfield=p=>!roadSamples.Any(q=>new Vector2(p.x-q.x,p.z-q.z).sqrMagnitude<2.25f*2.25f) && !bays.Any(q=>Mathf.Abs(Vector3.Dot(p-q,track.Tangent(0)))<1.82f && Vector3.Dot(p-q,side)>-1.5f && Vector3.Dot(p-q,side)<2);
		foreach(float hand in new[]{-1f,1f}) {
			// Each hand places its profile on one side: hand -1 gives x from -2.025 to -1.99.
			Strip("Road white edge",roadSamples,new[]{new Vector2(hand*1.99f,.068f),new Vector2(hand*2.025f,.068f)}.OrderBy(p=>p.x).ToArray(),new[]{Surface("PaintWhite")},0,true,clearOfPit);
			// Kerbs continue their levels directly onto the runoff, instead of rising as a separate wheel wall.
			Strip("Contoured red white kerb",roadSamples,new[]{new Vector2(hand*2.14f,.064f),new Vector2(hand*2.2f,.105f),new Vector2(hand*2.49f,.095f),new Vector2(hand*2.57f,.045f)}.OrderBy(p=>p.x).ToArray(),new[]{Surface("PaintRed"),Surface("PaintWhite")},.62f,true,clearOfPit);
			// Volcanic tracks use their own ground as runoff; every other track uses gravel.
			Strip("Runoff shoulder",roadSamples,new[]{new Vector2(hand*2.57f,.043f),new Vector2(hand*3.2f,-.025f)}.OrderBy(p=>p.x).ToArray(),new[]{ash?groundSurface:Surface("Gravel")},0,true,clearOfPit);
			Strip("Pit boundary paint",pitSamples,new[]{new Vector2(hand*1.31f,.067f),new Vector2(hand*1.35f,.067f)}.OrderBy(p=>p.x).ToArray(),new[]{Surface("PaintYellow")},0,false,clearOfInfield);
		}
		// Two rows of 14 tiles, 0.3 wide, centred on the line (offsets -1.95 to 1.95); the second
		// row is 0.12 length units ahead, converted to lap units, and the colours alternate like a
		// chessboard.
		for(int row=0;row<2;row++) for(int tile=0;tile<14;tile++) Box("Start finish chequer",track.At(row*.12f/track.length*track.lap,(tile-6.5f)*.3f)+Vector3.up*.083f,new Vector3(.3f,.003f,.12f),(row+tile)%2==0?Surface("PaintWhite"):Surface("Graphite")).localRotation=Quaternion.LookRotation(track.Tangent(0));
		for(int i=0;i<8;i++) {float s=-i*9f;Box("Grid box rear",track.At(s,track.Lane(s,(i%3-1)*1.15f))+Vector3.up*.071f,new Vector3(.66f,.003f,.025f),Surface("PaintWhite")).localRotation=Quaternion.LookRotation(track.Tangent(s));}
		// Runs after the ground and the finish layout, so props snap to the final terrain and
		// avoid the reserve.
		BuildFinishFacility();BuildEnvironment(track,bounds,new List<Vector3>{serviceA,pitStart,pitEnd,serviceB},side);
	}
	/// <summary>
	/// Called whenever the view may have changed, so the shader value and slot surfaces follow the
	/// root scale.
	/// </summary>
	void SurfacePresentation() {
		// Shaders get the cockpit world scale; slot surfaces are hidden in cockpit view.
		Shader.SetGlobalFloat("_RRWorldScale", view == 1 ? 3 : 1);
		foreach(var patch in slotSurfaces) if(patch != null) {
			patch.gameObject.SetActive(view != 1);
		}
	}
	/// <summary>
	/// The plane's half-size is at least 1200 and at least six times the circuit's size. At -0.055
	/// it sits below the sculpted grid's lowest base of -0.035, so the grid covers it where they
	/// overlap.
	/// </summary>
	void SurroundingGround(Bounds bounds, Material groundSurface) {
		// A large flat plane keeps the ground continuous out to the horizon.
		float size=Mathf.Max(1200,bounds.size.x*6f,bounds.size.z*6f);
		var center=new Vector3(bounds.center.x,-.055f,bounds.center.z);
		var corners=new[]{center+new Vector3(-size,0,-size),center+new Vector3(-size,0,size),center+new Vector3(size,0,size),center+new Vector3(size,0,-size)};
		var mesh=new Mesh{name="Continuous countryside"};mesh.vertices=corners;mesh.uv=corners.Select(p=>new Vector2(p.x,p.z)).ToArray();mesh.colors=Enumerable.Repeat(Color.white,4).ToArray();mesh.triangles=new[]{0,1,2,0,2,3};
		mesh.RecalculateNormals();mesh.RecalculateTangents();mesh.RecalculateBounds();
		var ground=new GameObject("Surrounding countryside",typeof(MeshFilter),typeof(MeshRenderer),typeof(RRTrackSurface));ground.transform.SetParent(root,false);
		ground.GetComponent<MeshFilter>().sharedMesh=mesh;ground.GetComponent<MeshRenderer>().sharedMaterial=groundSurface;
	}
	/// <summary>
	/// Every call creates a new Standard material, even with the same name.
	/// </summary>
	public Material Material(string name, Color color, float metallic=0, float smoothness=.35f) {
		var m=new Material(Shader.Find("Standard"));m.name=name;m.color=color;m.SetFloat("_Metallic",metallic);m.SetFloat("_Glossiness",smoothness);return m;
	}
	public Transform Box(string name, Vector3 pos, Vector3 size, Material mat, Transform parent = null) {
		var g=GameObject.CreatePrimitive(PrimitiveType.Cube);g.name=name;g.transform.SetParent(parent!=null?parent:root,false);g.transform.localPosition=pos;g.transform.localScale=size;
		// The cube's collider is removed, so these boxes are purely visual.
		g.GetComponent<Renderer>().sharedMaterial=mat;var c=g.GetComponent<Collider>();if(c!=null)Destroy(c);return g.transform;
	}
	/// <summary>
	/// Destroys every child of this object, including the root, cameras and overhead wheel; Destroy
	/// is deferred until the end of the frame. The render textures are released before destruction.
	/// </summary>
	public void Clear() {
		replayPresentation=false;
		foreach(Transform t in transform)Destroy(t.gameObject);
		foreach(var mirror in new[]{mirrorLeft,mirrorRight})if(mirror!=null){mirror.Release();Destroy(mirror);}
		cars.Clear();finishMotions.Clear();pitMotions.Clear();serviceLights.Clear();displayed.Clear();orientations.Clear();ceremony=false;
		// Nulling simulation and root makes Tick and UpdateCars return until the next Setup.
		simulation=null;root=null;PreviewCar=null;
	}
	public void Setup(RaceSimulation sim, Profile profile) {
		// The view is copied before building so the first UpdateCars applies the right scale.
		Clear(); simulation = sim; view = sim.state.view;
		root = new GameObject("Circuit world").transform; root.SetParent(transform,false);
		// Career races copy each run team's livery. Otherwise there are six slots: slot 0 is the
		// player's livery and slot i uses catalog livery (i + pattern) % 6, e.g. pattern 2 gives
		// slot 4 catalog livery 0.
		liveries = sim.state.career
			? profile.run.teams.Select(t=>t.livery.Copy()).ToList()
			: Enumerable.Range(0,6).Select(i=>i==0?profile.livery.Copy():Catalog.TeamLivery((i+Mathf.Clamp(profile.livery.pattern,0,5))%6)).ToList();
		BuildTrack(sim.track);
		for(int i=0;i<sim.state.racers.Count;i++) {
			var r=sim.state.racers[i];
			var prefab=Resources.Load<GameObject>("Car/RogueFormula");
			if(prefab==null) throw new Exception("Car prefab is missing");
			var pivot=new GameObject("Car_"+r.name);pivot.transform.SetParent(root,false);
			var instance=Instantiate(prefab,pivot.transform);
			// Cars use scale 0.335, the same default scale as environment props.
			pivot.transform.localScale=Vector3.one*.335f;
			var livery=instance.GetComponent<FormulaLivery>();
			// Team indices wrap by the number of liveries.
			var assigned=liveries[r.team % liveries.Count];
			livery.bodyColor=assigned.body; livery.wingColor=assigned.wings;
			livery.accentColor = assigned.accent;
			livery.pattern = assigned.pattern; livery.trimColor = assigned.trim;
			// The player's car is the team's first car, so teammate markings stay with the right car.
			livery.teammate = sim.state.racers.Where(x=>x.team==r.team).OrderBy(x=>x.id==profile.id?0:1).ToList().FindIndex(x=>x.id==r.id);
			livery.Apply();
			// Cameras in the car prefab are switched off so only the race and mirror cameras
			// render.
			foreach(var camera in pivot.GetComponentsInChildren<Camera>()) camera.enabled=false;
			// cars, displayed and orientations are kept parallel to the racer list by index.
			cars.Add(pivot.transform);displayed.Add(r.pos);orientations.Add(Quaternion.identity);
			// The player car is moved to layer 8, which the mirror cameras exclude.
			if(i==0) foreach(var item in pivot.GetComponentsInChildren<Transform>()) item.gameObject.layer=8;
		}
		// A dedicated race camera renders the world; it also carries the audio listener.
		cameraMain=new GameObject("RaceCamera").AddComponent<Camera>();
		// A near plane of 0.015 allows the cockpit eye to sit close to the halo.
		cameraMain.transform.SetParent(transform,false);cameraMain.tag="MainCamera";cameraMain.nearClipPlane=.015f;cameraMain.farClipPlane=1500;cameraMain.allowHDR=true;
		cameraMain.backgroundColor=new Color(.36f,.47f,.58f);cameraMain.clearFlags=CameraClearFlags.Skybox;cameraMain.gameObject.AddComponent<AudioListener>();
		// The orbit camera starts on the player's car at yaw 25, pitch 53 and zoom 30.
		focus=sim.track.At(sim.state.racers[0].pos,0);yaw=25;pitch=53;zoom=30;look=0;follow=true;
		previous=sim.state.racers.Select(c=>c.Copy()).ToList();movementBlend=1;
		// The mirror textures must exist before SetupCockpitPresentation assigns them to the
		// glass.
		SetupMirrors();
		SetupCockpitPresentation();
		// The main camera leaves out layers 9, 10 and 11.
		cameraMain.cullingMask = ~((1<<9)|(1<<10)|(1<<11));
		cockpitWheel = new GameObject("Cockpit card wheel").AddComponent<RRWheelScreen>();
		cockpitWheel.Build(GetComponent<RRGame>(), cars[0], false);
		hudWheel = new GameObject("Overhead card wheel").AddComponent<RRWheelScreen>();
		hudWheel.transform.SetParent(transform, false);
		hudWheel.Build(GetComponent<RRGame>(), cars[0], true);
		// An initial update places every car and the camera before the first Tick.
		UpdateCars(1);UpdateCamera(1f/60);
	}
	/// <summary>
	/// The sun is registered in RenderSettings.sun so ApplyCountryside can retint and aim it; a
	/// null track, as in Showroom, keeps the default sky.
	/// </summary>
	void Lighting(TrackDef track = null) {
		var sun=new GameObject("Sun").AddComponent<Light>();sun.transform.SetParent(root,false);sun.type=LightType.Directional;sun.intensity=1.15f;
		sun.color=new Color(1,.96f,.87f);sun.transform.rotation=Quaternion.Euler(43,-32,0);
		// Shadow type follows the quality setting: none, hard or soft.
		sun.shadows=QualitySettings.shadows==ShadowQuality.Disable?LightShadows.None:QualitySettings.shadows==ShadowQuality.HardOnly?LightShadows.Hard:LightShadows.Soft;
		sun.shadowStrength=.8f;sun.shadowBias=.025f;RenderSettings.sun=sun;
		RenderSettings.skybox = Resources.Load<Material>("Surfaces/CircuitSky");
		RenderSettings.ambientMode=UnityEngine.Rendering.AmbientMode.Trilight;
		RenderSettings.ambientSkyColor=new Color(.4f,.47f,.57f);RenderSettings.ambientEquatorColor=new Color(.27f,.3f,.32f);RenderSettings.ambientGroundColor=new Color(.16f,.17f,.14f);
		RenderSettings.ambientIntensity=.85f;RenderSettings.reflectionIntensity=.75f;
		// Fog stays off; the countryside panorama provides the distance instead.
		RenderSettings.fog=false;ApplyCountryside(track); DynamicGI.UpdateEnvironment();
	}
	/// <summary>
	/// A flat ribbon with two vertices per path point; V advances 0.1 per point regardless of
	/// spacing.
	/// </summary>
	public void Road(string name, IList<Vector3> path, float width, Material material, float y=.025f) {
		var v=new List<Vector3>();var uvs=new List<Vector2>();var tris=new List<int>();
		for(int i=0;i<path.Count;i++) {
			// Coinciding neighbours give a near-zero tangent, so a fixed direction is used instead
			// of an undefined normal.
			var tangent=(path[Mathf.Min(i+1,path.Count-1)]-path[Mathf.Max(0,i-1)]).normalized;if(tangent.sqrMagnitude<.01f)tangent=Vector3.right;
			var normal=new Vector3(-tangent.z,0,tangent.x)*width*.5f;
			v.Add(path[i]-normal+Vector3.up*y);v.Add(path[i]+normal+Vector3.up*y);uvs.Add(new Vector2(0,i*.1f));uvs.Add(new Vector2(1,i*.1f));
			if(i>0){int j=(i-1)*2;tris.AddRange(new[]{j,j+1,j+2,j+1,j+3,j+2});}
		}
		// 32-bit indices are used only when the vertex count needs them.
		var mesh=new Mesh{name=name};if(v.Count>65535)mesh.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;mesh.SetVertices(v);mesh.SetUVs(0,uvs);mesh.SetTriangles(tris,0);mesh.RecalculateNormals();mesh.RecalculateTangents();mesh.RecalculateBounds();
		var go=new GameObject(name,typeof(MeshFilter),typeof(MeshRenderer));go.transform.SetParent(root,false);go.GetComponent<MeshFilter>().sharedMesh=mesh;go.GetComponent<MeshRenderer>().sharedMaterial=material;
	}
	void BuildTrack(TrackDef track) {
		BuildRoadScene(track);
	}
	void SetupMirrors() {
		// 768×384 targets with 16-bit depth, one per side.
		mirrorLeft=new RenderTexture(768,384,16);mirrorRight=new RenderTexture(768,384,16);
		leftMirror=new GameObject("LeftMirrorCamera").AddComponent<Camera>();rightMirror=new GameObject("RightMirrorCamera").AddComponent<Camera>();
		foreach(var c in new[]{leftMirror,rightMirror}){c.transform.SetParent(transform,false);c.nearClipPlane=.03f;c.farClipPlane=300;c.fieldOfView=55;
			// Mirror cameras exclude layers 8 to 11, so the player's car and halo never appear in
			// its own mirrors.
			c.cullingMask=~((1<<8)|(1<<9)|(1<<10)|(1<<11));c.clearFlags=CameraClearFlags.Skybox;c.backgroundColor=new Color(.36f,.47f,.58f);
		}
		leftMirror.targetTexture=mirrorLeft;rightMirror.targetTexture=mirrorRight;
	}
	/// <summary>
	/// Takes the snapshot before a move; Tick then raises movementBlend from 0 to 1 over 1.25 s.
	/// </summary>
	public void BeginMove() {
		previous=simulation.state.racers.Select(c=>c.Copy()).ToList();movementBlend=0;
	}
	/// <summary>
	/// Runs the per-frame update; without a simulation it does nothing.
	/// </summary>
	public void Tick(float dt, bool animating) {
		if(simulation==null)return;
		// When not animating the blend jumps to 1 so cars show the live state at once.
		if(animating)movementBlend=Mathf.Min(1,movementBlend+dt/1.25f);else movementBlend=1;
		UpdateCars(dt);UpdateCamera(dt);UpdateTimingLights();
		// The ceremony or finish camera runs after UpdateCamera, so its pose wins for that frame.
		if(ceremony)Ceremony(dt);else FinishCamera();UpdateCockpitPresentation();
	}
	public List<Transform> cars=new List<Transform>();
	public float yaw=25, pitch=53, zoom=40;
	/// <summary>
	/// 1 is the cockpit view; every other value uses the orthographic orbit camera.
	/// </summary>
	public int view=3;
	public bool follow=true;
	public List<float> displayed = new List<float>();
	public List<Quaternion> orientations = new List<Quaternion>();
	/// <summary>
	/// Blend from previous to the live racer state: 0 at the start of a move, 1 when done.
	/// </summary>
	public float movementBlend=1;
	public string Error="";
	/// <summary>
	/// Places every car from the blended simulation state, then applies pit and finish poses
	/// outside replays.
	/// </summary>
	public void UpdateCars(float dt) {
		if(root==null)return;
		// The cockpit view scales the world by 3.
		root.localScale=Vector3.one*(view==1?3:1);SurfacePresentation();UpdateNextCorner();UpdateCockpitPresentation();
		// SmoothStep eases the blend, so cars start and stop gently.
		var t=Mathf.SmoothStep(0,1,movementBlend);
		for(int i=0;i<cars.Count;i++) {
			var r=simulation.state.racers[i];
			// Without a matching snapshot the car uses its live state and is not blended.
			var old=previous!=null&&previous.Count>i?previous[i]:r;
			// A car that just left the pit blends from its pit exit point, not from where it
			// entered.
			float arc=Mathf.Lerp(old.pit>0&&r.pit==0?r.pitExit:old.pos,r.pos,t);displayed[i]=arc;
			// The lane blends four times faster and is complete at a quarter of the move.
			float lane=simulation.track.Lane(arc,Mathf.Lerp(old.lane,r.lane,Mathf.Min(1f,t*4)));
			// Cars off track or out of the race sit at ±3.15, on the side given by offSide; zero
			// counts as positive.
			if(r.off||r.dnf)lane=(r.offSide<0?-1:1)*3.15f;
			var p=simulation.track.At(arc,lane);var tangent=simulation.track.Tangent(arc);
			if(!replayPresentation) { PitPose(r,dt,ref p,ref tangent); FinishPose(r,i,dt,ref p,ref tangent); }
			var q=Quaternion.LookRotation(tangent,Vector3.up);
			float distance=Vector3.Distance(cars[i].localPosition,p+Vector3.up*.065f);
			cars[i].localPosition=p+Vector3.up*.065f;cars[i].localRotation=q;orientations[i]=q;
			// Wheels roll by distance/0.33 radians; tiny moves and jumps of 3 or more leave them
			// still.
			foreach(var w in cars[i].GetComponentsInChildren<Transform>().Where(w=>w.name.StartsWith("Wheel_"))) if(distance>.00001f&&distance<3&&dt>0)w.Rotate(Vector3.right,distance/.33f*Mathf.Rad2Deg,Space.Self);
			var steering=cars[i].GetComponentsInChildren<Transform>().FirstOrDefault(w=>w.name=="Steering_Wheel_Pivot");
			// Steering angle is the heading change over the next 18 along the track, clamped to
			// ±25°.
			if(steering!=null){float angle=Vector3.SignedAngle(simulation.track.Tangent(arc),simulation.track.Tangent(arc+18),Vector3.up);steering.localRotation=Quaternion.AngleAxis(Mathf.Clamp(angle,-25,25),Vector3.forward);}
		}
	}
	/// <summary>
	/// Reads keyboard and mouse for the current view; blocked input leaves every camera value
	/// unchanged.
	/// </summary>
	public void CameraInput(float dt,bool blocked) {
		if(cameraMain==null||blocked)return;
		// In cockpit view E and Q turn the look at 65°/s within ±100°, and W recentres at 180°/s.
		if(view==1){look=Mathf.Clamp(look+(Input.GetKey(KeyCode.E)?1:Input.GetKey(KeyCode.Q)?-1:0)*dt*65,-100,100);if(Input.GetKey(KeyCode.W))look=Mathf.MoveTowards(look,0,dt*180);return;}
		var right=Quaternion.Euler(0,yaw,0)*Vector3.right;var forward=Quaternion.Euler(0,yaw,0)*Vector3.forward;
		float mv=(Input.GetKey(KeyCode.D)?1:0)-(Input.GetKey(KeyCode.A)?1:0), fb=(Input.GetKey(KeyCode.W)?1:0)-(Input.GetKey(KeyCode.S)?1:0);
		// Panning is relative to yaw and scales with zoom, so it feels the same at any zoom; any
		// manual move stops following.
		if(mv!=0||fb!=0){focus+=(right*mv+forward*fb)*dt*zoom*.7f;follow=false;}
		// Right drag orbits the camera; pitch stays within 5..88°.
		if(Input.GetMouseButton(1)){yaw+=Input.GetAxis("Mouse X")*3;pitch=Mathf.Clamp(pitch-Input.GetAxis("Mouse Y")*3,5,88);follow=false;}
		if(Input.GetKey(KeyCode.Q))yaw-=dt*45;if(Input.GetKey(KeyCode.E))yaw+=dt*45;
		if(Input.GetMouseButton(2)){focus-=right*Input.GetAxis("Mouse X")*zoom*.03f+forward*Input.GetAxis("Mouse Y")*zoom*.03f;follow=false;}
		// Each scroll step changes zoom by 8% of its value, kept within 8..160.
		zoom=Mathf.Clamp(zoom-Input.mouseScrollDelta.y*zoom*.08f,8,160);
		// Home puts the focus back on the player, resumes following and resets zoom to 30.
		if(Input.GetKeyDown(KeyCode.Home)){focus=simulation.track.At(simulation.state.racers[0].pos,0);follow=true;zoom=30;}
	}
	/// <summary>
	/// Cockpit view places a perspective camera at the car's eye and drives the mirrors; the other
	/// views use an orthographic orbit around focus.
	/// </summary>
	void UpdateCamera(float dt) {
		if(cameraMain==null||cars.Count==0)return;
		var car=cars[0];
		if(view==1){
			cameraMain.orthographic=false;cameraMain.fieldOfView=78;cameraMain.nearClipPlane=.015f;
			var cockpit=car.GetComponentsInChildren<Transform>().FirstOrDefault(t=>t.name=="Cockpit_Camera_Anchor");
			Vector3 eye=cockpit!=null?cockpit.position:car.position+Vector3.up;
			// The 0.14 lift goes through TransformVector, so it scales with the car and the 3×
			// root.
			cameraMain.transform.position=eye + car.TransformVector(new Vector3(0,.14f,0));Vector3 direction=Quaternion.AngleAxis(look,Vector3.up)*car.forward;
			// The view dips slightly below the look direction.
			cameraMain.transform.rotation=Quaternion.LookRotation((direction+Vector3.down*.18f).normalized,Vector3.up);
			leftMirror.enabled=rightMirror.enabled=true;
			for(int side=0;side<2;side++){
				var m=side==0?leftMirror:rightMirror;
				// Each mirror camera sits at its side of the car and looks backwards, slightly outwards and down.
				m.transform.position=car.TransformPoint(new Vector3(side==0?-.6f:.6f,.94f,.45f));
				// Cameras look back with 0.16 outward and 0.06 downward components.
				m.transform.rotation=Quaternion.LookRotation(-car.forward+(side==0?-car.right:car.right)*.16f+Vector3.down*.06f,Vector3.up);
			}
			return;
		}
		leftMirror.enabled=rightMirror.enabled=false;
		cameraMain.orthographic = true;
		cameraMain.orthographicSize = zoom;
		cameraMain.nearClipPlane = .03f;
		// Following closes 1 - e^(-4dt) of the gap each frame, about 6.4% at 60 fps, independent
		// of frame rate.
		if(follow) focus = Vector3.Lerp(focus,simulation.track.At(displayed[0],0),1-Mathf.Exp(-dt*4));
		var rotation = Quaternion.Euler(pitch,yaw,0);
		var pivot = root.TransformPoint(focus);
		// The camera sits at least 180 back along the view; in orthographic mode distance does not
		// change framing, so this only keeps scenery in front of the near plane.
		cameraMain.transform.position = pivot - rotation*Vector3.forward*Mathf.Max(180f,zoom*3);
		cameraMain.transform.rotation = rotation;
		// Moving the camera down by 0.18·zoom puts the focus above the screen centre by 9% of the
		// screen height.
		cameraMain.transform.position -= cameraMain.transform.up*zoom*.18f;
	}
	/// <summary>
	/// Builds a single-car studio in place of the circuit.
	/// </summary>
	public void Showroom(Livery livery) {
		Clear();root=new GameObject("Livery Studio").transform;root.SetParent(transform,false);
		// The paint preview uses a clean studio stage with a single car instead of the circuit.
		var background = new GameObject("Studio backdrop").AddComponent<Camera>();background.transform.SetParent(root,false);background.cullingMask=0;background.depth=-5;background.clearFlags=CameraClearFlags.SolidColor;background.backgroundColor=new Color(.025f,.04f,.05f);Lighting();
		// Needs at least one enabled renderer on the car for the bounds below.
		PreviewCar=Instantiate(Resources.Load<GameObject>("Car/RogueFormula"),root);
		ApplyPreview(livery);
		Box("Display floor",Vector3.down*.07f,new Vector3(20,.1f,20),Material("Display floor",new Color(.08f,.11f,.13f),.3f,.35f));
		PreviewCamera=new GameObject("Preview camera").AddComponent<Camera>();PreviewCamera.transform.SetParent(transform,false);
		// The preview covers the right-hand part of the screen.
		PreviewCamera.rect=new Rect(.285f,.24f,.705f,.74f);
		var renderers=PreviewCar.GetComponentsInChildren<Renderer>().Where(r=>r.enabled).ToArray();
		var bounds=renderers[0].bounds;foreach(var r in renderers)bounds.Encapsulate(r.bounds);
		// The view direction is fixed above and to one side of the car.
		Vector3 target=bounds.center,direction=new Vector3(-5.3f,2.9f,6.7f).normalized;Quaternion rotation=Quaternion.LookRotation(-direction,Vector3.up);
		// Fit the camera distance against the eight corners of the car's bounds.
		float vertical=Mathf.Tan(20*Mathf.Deg2Rad),aspect=PreviewCamera.rect.width*Screen.width/(PreviewCamera.rect.height*Screen.height),needed=0;
		// Same fit as FinishCamera with a 20° half field of view, using the aspect of the preview
		// rectangle in pixels; each bounds corner sets a minimum distance.
		for(int i=0;i<8;i++){var corner=bounds.center+Vector3.Scale(bounds.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1));var local=Quaternion.Inverse(rotation)*(corner-target);needed=Mathf.Max(needed,Mathf.Abs(local.y)/vertical-local.z,Mathf.Abs(local.x)/(vertical*aspect)-local.z);}

		// 12% margin beyond the tightest fit.
		PreviewCamera.transform.position=target+direction*needed*1.12f;PreviewCamera.transform.rotation=rotation;
		PreviewCamera.fieldOfView=40;PreviewCamera.clearFlags=CameraClearFlags.SolidColor;PreviewCamera.backgroundColor=new Color(.04f,.06f,.08f);
	}
	/// <summary>
	/// Copies the livery onto the preview car and reapplies it; without a preview car it does
	/// nothing.
	/// </summary>
	public void ApplyPreview(Livery livery) {
		if(PreviewCar==null)return;var fl=PreviewCar.GetComponent<FormulaLivery>();fl.bodyColor=livery.body;fl.wingColor=livery.wings;fl.accentColor=livery.accent;fl.pattern=livery.pattern;fl.trimColor=livery.trim;fl.Apply();
	}
	public GameObject PreviewCar;public Camera PreviewCamera;
	/// <summary>
	/// One hill anchor: its ground-plane centre and height, which is zero for flat nodes.
	/// </summary>
	struct HillNode { public Vector3 center; public float height; }
	// Progress of a finished car along the road and then along its route to the podium or pit bay.
	class FinishMotion { public float road, distance, speed; public bool parked; public List<Vector3> path; public float[] lengths; }
	// Route, timing and service crew of a car during a pit stop.
	class PitMotion { public float clock, bayDistance, total; public bool exiting; public Vector3 bay, fromOffset; public List<Vector3> path; public float[] lengths; public RRServiceCrew crew; }
}
}
