/*
 * Pressing Space exports the hierarchy under startJoint as a text robot description plus one model
 * file per mesh. Transforms whose names contain "joint" become entries in clusters keyed by name,
 * and startJoint is the only entry of a cluster called "Robot". A table from transform to cluster
 * name then lets each mesh renderer be attached to its nearest joint ancestor. The write pass
 * walks every cluster and entry in turn and calls ExportCW3Model for each attached mesh, so the
 * mesh files sit beside the description that names them.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;

using SYVEVO;

public class ExportJoints : MonoBehaviour {
	public Transform startJoint;
	public SYVEVOController mxCtrl;

	/// <summary>
	/// One joint entry in a cluster: its transform, the parent written to the file, the meshes
	/// attached during export, and optional joint settings that add InitialRotation, Roll, Limit
	/// and Controller lines when present.
	/// </summary>
	public class cClusterJointData {
		public Transform tr;
		public Transform parent;
		public List<MeshRenderer> models;

		public SYVEVOController.cRobotJointData jointInfoData;
	}

	private string RotationToString(float[] rot) {
		return rot [0].ToString ("F6") + " " + rot [1].ToString ("F6") + " " + rot[2].ToString("F6") + " " + rot[3].ToString("F6");
	}

	private string PositionToString(float[] pos) {
		return pos [0].ToString ("F6") + " " + pos [1].ToString ("F6") + " " + pos[2].ToString("F6");
	}

	/// <summary>
	/// Writes one mesh as a model file with a header, one diffuse colour from the renderer's
	/// material, its vertices and its triangles. Returns without writing anything when the renderer
	/// has no mesh filter, mesh, vertices or triangles.
	/// </summary>
	private void ExportCW3Model (Transform joint, MeshRenderer mr, string sFileName, string sModelName) {
		string kSpaceIndent = "   ";

		MeshFilter mf = mr.gameObject.GetComponent<MeshFilter> ();
		if (mf == null) {
			return;
		}

		Mesh mesh = mf.mesh;
		if (mesh == null) {
			return;
		}

		Vector3[] vertices = mesh.vertices;
		if (vertices == null || vertices.Length < 1) {
			return;
		}

		int[] indices = mesh.triangles;
		if (indices == null || indices.Length < 1) {
			return;
		}

		// The transforms below work on this separate array, so the vertices array read from the
		// mesh is left as read.
		Vector3[] exportVertices = new Vector3 [vertices.Length];
		System.Array.Copy (vertices, exportVertices, vertices.Length);

		float [] syvevoPos = new float [3];
		FileStream file = null;
		StreamWriter sw = null;
		try {
			file = new FileStream (sFileName, FileMode.Create);
			sw = new StreamWriter (file);

			sw.WriteLine ("# Fly2 Model Description File");
			sw.WriteLine ("# " + System.DateTime.Today.ToString ("yyyy-MM-dd"));
			sw.WriteLine ("#");
			sw.WriteLine ("");
			sw.WriteLine ("Model v 1");
			sw.WriteLine ("Name " + sModelName);
			sw.WriteLine ("");

			Debug.Log ("mr.materials.Length --- " + mr.materials.Length.ToString());
			if (mr.materials.Length > 1) {
				Debug.Log ("=====================multiple materials =========================");
			}

			if (mr.materials.Length == 0) {
				Debug.Log ("=====================no material =========================");
			}

			Color diffuseColor = mr.material.color;

			String sLine = "";

			sw.WriteLine ("VertexType Position Normal");
			sw.WriteLine ("");

			sw.WriteLine ("Material 1");
			sLine = kSpaceIndent + "Diffuse " + diffuseColor.r.ToString("F2") + " " + diffuseColor.g.ToString("F2") + " " + diffuseColor.b.ToString("F2");
			sw.WriteLine (sLine);

			sw.WriteLine ("");

			sw.WriteLine ("Smooth");

			sw.WriteLine ("");

			// Moves vertices from mesh space into world space and then into the joint's local
			// space, so each model is stored relative to the joint it hangs from.
			mr.gameObject.transform.TransformPoints (exportVertices);
			joint.InverseTransformPoints (exportVertices);

			int kVertexCount = exportVertices.Length;
			sLine = "Vertex 1 " + kVertexCount.ToString ();
			sw.WriteLine (sLine);
			for (int index = 0; index < kVertexCount; ++index) {
				SYVEVOUtilities.UnityPositionToSYVEVO(exportVertices[index], syvevoPos);
				sLine = kSpaceIndent + syvevoPos[0].ToString("F6") + " " + syvevoPos[1].ToString("F6") + " " + syvevoPos[2].ToString("F6");
				sw.WriteLine (sLine);
			}

			sw.WriteLine ("");

			int kFaceIndexCount = indices.Length;
			// Triangle indices come in threes, so for example 36 indices give 12 polygons.
			int kFaceCount = kFaceIndexCount / 3;
			sLine = "Polygon " + kFaceCount.ToString ();
			sw.WriteLine (sLine);

			// Each triangle is written with its second and third indices swapped, which reverses
			// the winding order Unity used.
			for (int faceIndex = 0; faceIndex < kFaceIndexCount; faceIndex += 3) {
				sLine = kSpaceIndent + "3 0 " + indices[faceIndex].ToString () + " " + indices[faceIndex + 2].ToString () + " " + indices[faceIndex + 1].ToString ();
				sw.WriteLine (sLine);
			}

			sw.Close ();
			file.Close ();
		} catch (System.Exception ex) {
			Debug.LogError ("failed to export model " + sFileName + " : " + ex.Message);
		} finally {
			// The finally block also closes the writer and the stream when an exception skipped
			// the closes inside the try.
			if (sw != null) {
				sw.Close ();
			}

			if (file != null) {
				file.Close ();
			}
		}
	}

	private void ExportJointCluster(string sFileName) {
		// The export name names both the output folder under a fixed base directory and the
		// description file inside it, so "tm_gen1_00" gives a folder tm_gen1_00 holding
		// tm_gen1_00.cwr.
		string kStrRootDir = "D:/Test/" + sFileName;
		Debug.Log ("ExportJointCluster " + kStrRootDir);

		if (!System.IO.Directory.Exists (kStrRootDir)) {
			try {
				System.IO.Directory.CreateDirectory (kStrRootDir);
			} catch (System.Exception ex) {
				Debug.Log ("failed to create directory : " + ex.Message);
				return;
			}
		}

		// FileMode.Create overwrites an existing description file. Both are closed when the export
		// ends, also by an exception.
		using FileStream file = new FileStream (kStrRootDir + "/" + sFileName + ".cwr", FileMode.Create);
		using StreamWriter sw = new StreamWriter (file);

		float [] syvevoUpDefined = new float [4];
		float [] syvevoPos = new float[3];
		                   
		string kSpaceIndent = "   ";

		// The returned array also holds startJoint itself, which the loop below skips because it
		// is added separately.
		Transform[] clusterRoot = (Transform[])startJoint.GetComponentsInChildren<Transform>();
		Dictionary<Transform, string> jointClusterTable = new Dictionary<Transform, string>();
		Dictionary<string, List<cClusterJointData>> jointClusterContain = new Dictionary<string, List<cClusterJointData>>();
		string sLine = "";


		sw.WriteLine ("# Humanoid Robot Description File by zalrenia");
		sw.WriteLine ("# " + System.DateTime.Today.ToString ("yyyy-MM-dd"));
		sw.WriteLine ("#");
		sw.WriteLine ("");
		sw.WriteLine ("Robot v 1.0"); // version
		sw.WriteLine ("Name IxtetroR00"); // name
		sw.WriteLine ("Lizard"); // type
		sw.WriteLine ("# OpenUSD xxx"); // import
		sw.WriteLine ("");


		// for root robot (one root means one cluster)
		jointClusterContain.Add ("Robot", new List<cClusterJointData>());
		// startJoint gets no parent, so no Parent line is written for it. It is mapped to the
		// "Robot" cluster so that meshes below it can still find an owner.
		cClusterJointData jointData = new cClusterJointData();
		jointData.tr = startJoint;
		jointData.parent = null; // approximately non-hyrarchy joints inside a joint cluster
		jointClusterContain["Robot"].Add(jointData); // when joint and root joint in same cluster
		jointClusterTable.Add (startJoint, "Robot");


		// for other root joint
		foreach (Transform tr in clusterRoot) {
			if (tr == startJoint) {
				Debug.LogWarning ("tr == startJoint");
				continue;
			}

			// A space in a name only logs a warning; the transform is still exported.
			if (tr.gameObject.name.Contains (" ")) {
				Debug.LogWarning ("name error!!!!!!!!!!!!!!!!!!!!");
			}

			// The match is case-sensitive and can sit anywhere in the name, so "elbow_joint_L"
			// qualifies but "Joint1" does not.
			if (tr.gameObject.name.Contains ("joint")) {
				string jointClusterName = "";

				jointClusterName = tr.gameObject.name;

				// Transforms that share a name are appended to the same cluster list rather than
				// starting a second one.
				if (!jointClusterContain.ContainsKey (jointClusterName)) {
					jointClusterContain.Add (jointClusterName, new List<cClusterJointData>());
				}

				jointData = new cClusterJointData();
				jointData.tr = tr;
				jointData.parent = tr.parent;
				jointData.jointInfoData = null;

				jointClusterContain [jointClusterName].Add (jointData);
				// The mesh pass uses this table to recognise joint ancestors.
				jointClusterTable.Add (tr, jointClusterName); // record relationship of tr and root
			}
		}
			
		// set models into the correct joint clusters
		MeshRenderer[] modelForExport = (MeshRenderer[])startJoint.GetComponentsInChildren<MeshRenderer>();
		// The search starts at the renderer's parent, so a mesh on a joint's own object is
		// attached to the next joint above it, not to that joint.
		foreach (MeshRenderer mr in modelForExport) {
			Transform tr = mr.gameObject.transform;
			Transform parent = tr.parent;

			while (parent != null) {
				// The first ancestor found in the table wins, and the outer break stops the climb
				// even if no entry in that cluster matches the transform.
				if (jointClusterTable.ContainsKey (parent)) {
					string clusterName = jointClusterTable [parent];

					if (!jointClusterContain.ContainsKey (clusterName)) {
						break;
					}

					List<cClusterJointData> kJointCluster = jointClusterContain [clusterName];

					for (int i = 0, kCount = kJointCluster.Count; i < kCount; ++i) {
						if (kJointCluster [i].tr == parent) {
							if (kJointCluster [i].models == null) {
							    kJointCluster [i].models = new List<MeshRenderer>(); // create a list of child mesh
							}

							kJointCluster [i].models.Add (mr);
							break;
						}
					}

					break;
				}

				parent = parent.parent;
			}
		}

		// write to file
		int kClusterCount = jointClusterContain.Count;

		// The count includes the "Robot" cluster, so three uniquely named joint transforms give
		// JointClusters 4.
		sw.WriteLine ("");
		sw.WriteLine ("JointClusters " + kClusterCount.ToString());
		sw.WriteLine ("");

		List<MeshRenderer> exportMeshs = null;
		// Counts clusters in the dictionary's enumeration order; the count goes into every mesh
		// file name written for that cluster.
		int clusterIndex = 0;

		foreach (KeyValuePair<string, List<cClusterJointData>> cluster in jointClusterContain) {
			foreach (cClusterJointData jData in cluster.Value) {
				sLine = "Joint " + jData.tr.name;
				sw.WriteLine (sLine);
				sw.WriteLine ("{");

				exportMeshs = jData.models;

				if (exportMeshs != null && exportMeshs.Count > 0) {
					int iModelCount = exportMeshs.Count;
					sLine = kSpaceIndent + "Model ";

					for (int modelIndex = 0; modelIndex < iModelCount; ++modelIndex) {
						string joinName = jData.tr.name;
						
						// Cuts the name at its last underscore, so "arm_joint_left" becomes
						// "arm_joint". A name with no underscore is kept whole.
						int kCut = joinName.LastIndexOf('_');
						string kFilteredJointName = kCut < 0 ? joinName : joinName.Substring(0, kCut); // filter joint_[left/right]_mesh

						// Appends the cluster index, and the mesh index as well when the entry has
						// more than one mesh. Entry "knee_joint_left" in cluster 2 with two meshes
						// gives knee_joint_mesh2_0 and knee_joint_mesh2_1; with one mesh it gives
						// knee_joint_mesh2.
						if (iModelCount > 1) {
							kFilteredJointName = kFilteredJointName + "_mesh" + clusterIndex.ToString() + "_" + modelIndex.ToString();
						} else {
							kFilteredJointName = kFilteredJointName + "_mesh" + clusterIndex.ToString();
						}

						ExportCW3Model (jData.tr, exportMeshs [modelIndex], kStrRootDir + "/" + kFilteredJointName + ".cw3", kFilteredJointName);
						sLine += kFilteredJointName;

						// The Model line lists every written name separated by single spaces, with
						// no trailing space.
						if (modelIndex < iModelCount - 1) {
							sLine += " ";
						}
					}

					sw.WriteLine (sLine);
				}

				// The parent is the transform's direct parent, written by name even when it is not
				// a joint entry itself.
				if (jData.parent != null) {
					sLine = kSpaceIndent + "Parent " + jData.parent.name;
					sw.WriteLine (sLine);
				}

				// SYVEVOUtilities converts the local rotation into four floats and the local
				// position into three, both relative to the parent transform.
				SYVEVOUtilities.UnityRotationToSYVEVO (jData.tr.localRotation, syvevoUpDefined);
				SYVEVOUtilities.UnityPositionToSYVEVO (jData.tr.localPosition, syvevoPos);

				sLine = kSpaceIndent + "Rotation " + this.RotationToString (syvevoUpDefined);
				sw.WriteLine (sLine);
				sLine = kSpaceIndent + "Offset " + this.PositionToString (syvevoPos);
				sw.WriteLine (sLine);

				if (jData.jointInfoData != null) {
					// InitialRotation is written only when its magnitude exceeds float epsilon,
					// and with its sign flipped: 30 is written as -30.000000.
					if (Mathf.Abs (jData.jointInfoData.initialRotation) > Mathf.Epsilon) {
						float kValue = -jData.jointInfoData.initialRotation;
						sLine = kSpaceIndent + "InitialRotation " + kValue.ToString ("F6");
						sw.WriteLine (sLine);
					}

					int kSYVEVORotationAxis = SYVEVOUtilities.UnityRotationAxisToSYVEVO (jData.jointInfoData.rotationAxis);
					// The converted axis index 0 to 5 stands for X, Y, Z and their negations; a
					// negative index skips the Roll, Limit and Controller lines.
					if (kSYVEVORotationAxis > -1) {
						if (kSYVEVORotationAxis == 0) {
							sLine = kSpaceIndent + "Roll X";
						} else if (kSYVEVORotationAxis == 1) {
							sLine = kSpaceIndent + "Roll Y";
						} else if (kSYVEVORotationAxis == 2) {
							sLine = kSpaceIndent + "Roll Z";
						} else if (kSYVEVORotationAxis == 3) {
							sLine = kSpaceIndent + "Roll NX";
						} else if (kSYVEVORotationAxis == 4) {
							sLine = kSpaceIndent + "Roll NY";
						} else if (kSYVEVORotationAxis == 5) {
							sLine = kSpaceIndent + "Roll NZ";
						}

						sw.WriteLine (sLine);

						Vector3 rotationLimit = jData.jointInfoData.rotationLimit;
						sLine = kSpaceIndent + "Limit " + rotationLimit.x.ToString ("F6") + " " + rotationLimit.y.ToString ("F6") + " " + rotationLimit.z.ToString ("F6");
						sw.WriteLine (sLine);

						// Looks up the avatar bone whose transform is this joint; a Controller
						// line follows only when that bone has an id of zero or more.
						cAvatarBone kAvataBone = this.mxCtrl.GetAvatarBones ().Find (delegate (cAvatarBone item) { return item.trBone == jData.tr; });
						if (kAvataBone != null) {
							if (kAvataBone.iControllerId > -1) {
								sLine = kSpaceIndent + "Controller " + kAvataBone.iControllerId.ToString ();
								sw.WriteLine (sLine);
							}
						}
					}
				}
				sw.WriteLine ("}");
				sw.WriteLine ("");
			}

			sw.WriteLine ("");
			clusterIndex++;
		}

		sw.Close ();
		file.Close ();

		Debug.Log ("export clusters : " + kClusterCount.ToString());
	}

	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
		// Each press reuses the same fixed export name, so every press overwrites the earlier
		// files.
		if (Input.GetKeyDown (KeyCode.Space)) {
			ExportJointCluster ("tm_gen1_00");
		}
	}
}
