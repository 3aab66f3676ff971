using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing {
/// <summary>One circuit's countryside photo and the sunlight matched to it.</summary>
public class CircuitPanorama {
	public int trackId;
	public string trackName, sourceId, texture, lightKind;
	public float rotation, exposure, horizonTilt, sunIntensity, shadowStrength, lightU, lightV;
	public Color lightColour;
}
/// <summary>Panorama and light row of every catalogue circuit; hex and training tracks have none.</summary>
public static class RRScenery {
	// Photo: source id, horizon tilt (0 = level, plain panoramic sky), sun across (u) and down from the zenith (v), light colour, light kind.
	static readonly string[] Photos = {
		"farmland-hills .6 .62 .24 1 .95 .86 high sun", "pine-lakes -.8 .31 .3 1 .93 .82 clear", "coastal-cliffs 1.2 .55 .2 1 .97 .9 clear",
		"vineyard-slopes .4 .7 .33 1 .9 .76 low sun", "city-harbour -.5 .45 .28 .96 .95 .95 haze", "forest-ridge .9 .26 .27 1 .94 .84 clear",
		"alpine-valley 1.5 .58 .22 1 .98 .93 high sun", "riverbank-meadow 0 .4 .21 1 .95 .86 clear", "desert-basin -1.1 .66 .16 1 .9 .74 high sun",
		"lava-field .7 .35 .31 1 .88 .78 overcast", "tundra-fjord -1.4 .52 .36 .92 .95 1 low sun", "savanna-plain .5 .48 .25 1 .91 .78 haze" };
	// Photos whose ground is dry: gravel or ash, grass tufts and rocks, no trees.
	static readonly string[] Dry = { "desert-basin", "lava-field" };
	// Circuit: track id, photo, sky rotation (degrees), exposure, sun intensity, shadow strength.
	static readonly float[,] Circuits = {
		{1,0,35,1,1.15f,.8f}, {2,1,140,.95f,1.05f,.72f}, {3,2,210,1.05f,1.2f,.85f}, {4,1,75,1,1.1f,.78f}, {5,4,300,.9f,1,.6f},
		{6,3,20,.95f,1.05f,.75f}, {7,6,115,1.05f,1.25f,.88f}, {8,10,250,1,1.15f,.8f}, {9,8,160,1.1f,1.3f,.9f}, {10,7,60,.95f,1.05f,.72f},
		{11,5,330,1.05f,1.2f,.85f}, {12,0,95,1,1.15f,.7f}, {13,10,185,.9f,1,.6f}, {14,2,45,1.1f,1.3f,.9f}, {15,3,270,.95f,1.05f,.75f},
		{16,7,115,1.05f,1.2f,.78f}, {17,5,230,.9f,.95f,.65f}, {18,5,155,1,1.1f,.78f}, {19,4,10,1.05f,1.25f,.88f}, {20,8,290,1,1.15f,.7f},
		{21,1,205,1.1f,1.3f,.9f}, {22,11,320,.95f,1.05f,.72f}, {23,2,80,.9f,.95f,.65f}, {24,8,135,.95f,1.05f,.75f}, {25,9,240,.85f,1,.55f},
		{26,1,195,1.05f,1.25f,.88f}, {27,2,100,1.05f,1.2f,.85f}, {28,8,350,.9f,.95f,.65f}, {29,0,175,1,1.15f,.8f}, {30,11,25,1,1.1f,.78f} };
	static List<CircuitPanorama> entries;
	/// <summary>The rows of the circuits in the catalogue, named after them.</summary>
	public static IEnumerable<CircuitPanorama> Entries { get {
		if(entries != null) return entries;
		Catalog.Load(); entries = new List<CircuitPanorama>();
		for(int i = 0; i < Circuits.GetLength(0); i++) {
			var track = Catalog.Tracks.FirstOrDefault(t => t.id == (int)Circuits[i, 0]); if(track == null) continue;
			var f = Photos[(int)Circuits[i, 1]].Split(' '); float F(int k) => float.Parse(f[k], CultureInfo.InvariantCulture);
			entries.Add(new CircuitPanorama { trackId = track.id, trackName = track.name, sourceId = f[0], texture = "Environment/Panoramas/" + f[0],
				horizonTilt = F(1), lightU = F(2), lightV = F(3), lightColour = new Color(F(4), F(5), F(6)), lightKind = string.Join(" ", f.Skip(7)),
				rotation = Circuits[i, 2], exposure = Circuits[i, 3], sunIntensity = Circuits[i, 4], shadowStrength = Circuits[i, 5] });
		}
		return entries;
	} }
	/// <summary>The row of a catalogue circuit by id; null for no track, hex test tracks and training.</summary>
	public static CircuitPanorama Find(TrackDef track) => track == null ? null : Entries.FirstOrDefault(p => p.trackId == track.id);
	public static bool IsDry(TrackDef track) { var p = Find(track); return p != null && Dry.Contains(p.sourceId); }
	/// <summary>
	/// Unit vector towards the sun: the photo's sun at u across (.5 = straight ahead, +z) and v down from the
	/// zenith (.5 = horizon), rolled by the horizon tilt and turned with the sky's rotation about the vertical.
	/// </summary>
	public static Vector3 LightDirection(CircuitPanorama p) =>
		(Quaternion.Euler(0, p.rotation, 0) * Quaternion.Euler(0, 0, p.horizonTilt) * Quaternion.Euler(p.lightV * 180 - 90, p.lightU * 360 - 180, 0) * Vector3.forward).normalized;
}
}
