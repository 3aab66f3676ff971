using UnityEngine;

namespace ZenneVik.RogueRacing {
/// <summary>Spectators on a grandstand prop.</summary>
public static class RRCrowd {
	static readonly Color[] Shirts = { new Color(.85f, .15f, .12f), new Color(.1f, .35f, .8f), new Color(.95f, .8f, .15f), new Color(.9f, .9f, .9f), new Color(.15f, .6f, .3f), new Color(.1f, .1f, .12f), new Color(.95f, .45f, .1f) };
	/// <summary>
	/// Three tiers of twelve seats rise away from the track (the stand faces +z); about one seat in six
	/// stays empty. The seed is the stand's place among its siblings, so a circuit always fills the same way.
	/// </summary>
	public static void Populate(Transform grandstand) {
		var rng = new RandomStream((uint)(grandstand.GetSiblingIndex() * 7919 + 31));
		for(int row = 0; row < 3; row++) for(int seat = 0; seat < 12; seat++) {
			if(rng.Range(6) == 0) continue;
			var at = new Vector3(-5.5f + seat, .9f + row * .8f, -row);
			Part("Spectator", grandstand, at, new Vector3(.45f, .6f, .35f), Shirts[rng.Range(Shirts.Length)]);
			Part("Spectator head", grandstand, at + Vector3.up * .45f, Vector3.one * .26f, new Color(.55f + rng.Range(35) / 100f, .4f + rng.Range(25) / 100f, .3f + rng.Range(20) / 100f));
		}
	}
	/// <summary>A coloured box figure part (also the pit crew's).</summary>
	internal static void Part(string name, Transform parent, Vector3 position, Vector3 size, Color color) {
		var g = GameObject.CreatePrimitive(PrimitiveType.Cube); g.name = name; g.transform.SetParent(parent, false);
		g.transform.localPosition = position; g.transform.localScale = size;
		g.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Standard")) { color = color };
	}
}
}
