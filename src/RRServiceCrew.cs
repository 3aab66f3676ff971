using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing {
/// <summary>Four mechanics in team colours at the corners of a pit bay, facing the car along the lane.</summary>
public class RRServiceCrew : MonoBehaviour {
	readonly List<Transform> arms = new List<Transform>();
	/// <summary>Each figure is a torso, helmet, legs and two upper-arm bones that start in the rig's T pose (along the shoulders).</summary>
	public void Build(Color team) {
		var dark = new Color(.08f, .09f, .1f);
		for(int i = 0; i < 4; i++) {
			var body = new GameObject("Mechanic " + (i + 1)).transform; body.SetParent(transform, false);
			// Left/right of the car, front and rear wheels, each turned towards the car.
			float x = i % 2 == 0 ? -.55f : .55f; body.localPosition = new Vector3(x, 0, i < 2 ? .6f : -.6f); body.localRotation = Quaternion.LookRotation(new Vector3(-x, 0, 0));
			RRCrowd.Part("Torso", body, new Vector3(0, .36f, 0), new Vector3(.2f, .28f, .12f), team);
			RRCrowd.Part("Helmet", body, new Vector3(0, .58f, 0), new Vector3(.11f, .12f, .11f), dark);
			foreach(float s in new[] { -1f, 1f }) {
				RRCrowd.Part(s < 0 ? "Leg_L" : "Leg_R", body, new Vector3(s * .055f, .11f, 0), new Vector3(.07f, .22f, .08f), dark);
				var arm = new GameObject(s < 0 ? "UpperArm_L" : "UpperArm_R").transform; arm.SetParent(body, false); arm.localPosition = new Vector3(s * .11f, .47f, 0);
				RRCrowd.Part("Sleeve", arm, new Vector3(s * .13f, 0, 0), new Vector3(.26f, .05f, .05f), team); arms.Add(arm);
			}
		}
	}
	/// <summary>Arms hang while the car arrives, reach forward and down with a working rhythm during service, and swing up to wave the car out on exit.</summary>
	public void Pose(float clock, bool working, bool exiting) {
		for(int i = 0; i < arms.Count; i++) {
			float s = i % 2 == 0 ? -1 : 1;
			arms[i].localRotation = working ? Quaternion.Euler(0, -s * 75, -s * (40 + 12 * Mathf.Sin(clock * 9 + i))) : Quaternion.Euler(0, 0, s * (exiting ? 50 : -80));
		}
	}
	/// <summary>True once every arm has left the T pose by more than 20°.</summary>
	public bool ArmsWorking() => arms.Count > 0 && arms.All(a => Quaternion.Angle(a.localRotation, Quaternion.identity) > 20);
}
}
