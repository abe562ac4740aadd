/*
 * Gathers the transforms and renderers under the chosen start objects each time it is enabled, or
 * under its own object when none are set. It then shows or hides all gathered renderers whenever
 * the show-geometry flag changes.
 */
using UnityEngine;
using System.Collections.Generic;
using SYVEVO;

public class EXMShowJointAxis : MonoBehaviour {
    public float lineLength = 0.1f;
	public float ballSize = 0.01f;
	public bool bShowGeo = true;
	public bool bShowFingers;

	/// <summary>
	/// Starts equal to the bShowGeo default, so renderers are only touched once the flag differs
	/// from the value last applied.
	/// </summary>
	private bool bLastShowGeo = true;

	private List<Transform[]> showJoints;
	private List<Renderer[]> geometries;

	public GameObject[] showStartGOs;

	void OnEnable() {
		showJoints = new List<Transform[]>();
		geometries = new List<Renderer[]>();

		if (showStartGOs != null && showStartGOs.Length > 0) {
			foreach (GameObject go in showStartGOs) {
				showJoints.Add (go.GetComponentsInChildren<Transform>());
				geometries.Add (go.GetComponentsInChildren<Renderer>());
			}
		} else {
			showJoints.Add(this.gameObject.GetComponentsInChildren<Transform>());
			geometries.Add(this.gameObject.GetComponentsInChildren<Renderer>());
		}
    }

	void Update () {
		if (bLastShowGeo != bShowGeo) {
			bLastShowGeo = bShowGeo;

			for (int i = 0, _cGeo = geometries.Count; i < _cGeo; i++) {
				Renderer[] rends = geometries [i];
				foreach (Renderer rend in rends) {
					rend.enabled = bShowGeo;
				}
			}
		}
	}

	void OnDrawGizmos() {
	}
}
