/*
 * Converts Unity quaternions to Euler angles in degrees for a few rotation orders, reading either
 * the quaternion directly or its rotation matrix. Each conversion takes the middle angle from an
 * arcsine. Near ±90 degrees the other two angles can no longer be told apart, so the rotation is
 * folded into one angle and the other is set to zero.
 */
using System.IO.Compression;

using UnityEngine;
using TriLibCore;
using TriLibCore.Extensions;
using TriLibCore.Interfaces;
using TriLibCore.Samples;
using TriLibCore.Samples.Tutorials;
using TriLibCore.Textures;
using TriLibCore.Utils;
using SYVEVO;
using UnityEngine.SceneManagement;

public static class QuaternionExtensions {
	public static Vector3 QuaternionToEulerXZY(Quaternion q) {
		// q is a copy, so normalizing it does not change the caller's value.
		q.Normalize();
		float sqw = q.w * q.w;
		float sqx = q.x * q.x;
		float sqy = q.y * q.y;
		float sqz = q.z * q.z;
		// Clamping keeps Asin defined when rounding pushes the value just past ±1.
		float sinX = Mathf.Clamp(-2f * (q.y * q.z - q.w * q.x), -1.0f, 1.0f);
		Vector3 v;

		v.x = Mathf.Asin(sinX);
		if (Mathf.Abs(sinX) < 0.9999f) {
			v.y = Mathf.Atan2(2f * (q.x * q.y + q.w * q.z), sqw - sqx + sqy - sqz);
			v.z = Mathf.Atan2(2f * (q.x * q.z + q.w * q.y), sqw - sqx - sqy + sqz);
		} else { // gimbal lock
			v.y = Mathf.Atan2(-2f * (q.x * q.y - q.w * q.z), 1f - 2f * (sqy + sqz));
			v.z = 0f;
		}
 
		v *= Mathf.Rad2Deg;
		return v;
	}

	public static Vector3 UnityToXZY(Quaternion q) {
		Matrix4x4 m = Matrix4x4.Rotate(q);
		float x, y, z;

		// Uses the same formulas as the XZY case of ToEulerAngles, with a tighter gimbal-lock
		// threshold.
		z = Mathf.Asin(-Mathf.Clamp(m.m01, -1.0f, 1.0f));
		if (Mathf.Abs(m.m01) < 0.9999999f) {
			x = Mathf.Atan2(m.m21, m.m11);
			y = Mathf.Atan2(m.m02, m.m00);
		} else {
			x = Mathf.Atan2(-m.m12, m.m22);
			y = 0.0f;
		}

		return new Vector3(x, y, z) * Mathf.Rad2Deg;
	}

	/// <summary>
	/// Only ZYX, ZXY and XZY are handled; any other order logs a warning and returns a zero vector.
	/// For a 90-degree turn about Y with ZYX, m20 is -1, so y is 90 and the lock branch gives x and
	/// z of 0.
	/// </summary>
	public static Vector3 ToEulerAngles(Quaternion q, RotationOrder order) {
		Matrix4x4 Mat = Matrix4x4.Rotate(q);
		Vector3 eulerAngles;

		float x = 0.0f, y = 0.0f, z = 0.0f;
		switch (order) {
		case RotationOrder.ZYX:
			y = Mathf.Asin (Mathf.Clamp (-Mat.m20, -1.0f, 1.0f));

			if (Mathf.Abs (Mat.m20) < 0.99999f) {
				x = Mathf.Atan2 (Mat.m21, Mat.m22);
				z = Mathf.Atan2 (Mat.m10, Mat.m00);
			} else {
				x = Mathf.Atan2 (-Mat.m12, Mat.m11);
				z = 0.0f;
			}

			break;
		
		case RotationOrder.ZXY:
			x = Mathf.Asin (Mathf.Clamp (Mat.m21, -1f, 1f));

			if (Mathf.Abs (Mat.m21) < 0.99999f) {
				z = Mathf.Atan2 (-Mat.m01, Mat.m11);
				y = Mathf.Atan2 (-Mat.m20, Mat.m22);
			} else {
				z = Mathf.Atan2 (Mat.m10, Mat.m00);
				y = 0.0f;
			}

			break;

		case RotationOrder.XZY:
			z = Mathf.Asin (Mathf.Clamp (-Mat.m01, -1.0f, 1.0f));

			if (Mathf.Abs (Mat.m01) < 0.99999f) {
				x = Mathf.Atan2 (Mat.m21, Mat.m11);
				y = Mathf.Atan2 (Mat.m02, Mat.m00);
			} else {
				x = Mathf.Atan2 (-Mat.m12, Mat.m22);
				y = 0.0f;
			}
			break;

		default:
			Debug.LogWarning ("Rotation order not implemented: " + order.ToString());
			break;
		}

		eulerAngles = new Vector3 (Mathf.Rad2Deg * x, Mathf.Rad2Deg * y, Mathf.Rad2Deg * z);
		return eulerAngles;
	}

	public enum RotationOrder {
		XYZ,
		XZY,
		YXZ,
		YZX,
		ZXY,
		ZYX
	}
}
