/*
 * Sets a pixel offset on a tk2dCameraAnchor at Start, or whenever ForceOffsetUpdate is called. The
 * offset is zeroed unless the screen height or device model matches a listed value, or the safe
 * area is shorter than the screen.
 */
using System;
using UnityEngine;

public class tk2dCameraAnchorOffsetDeviceOverride : MonoBehaviour {
	public tk2dCameraAnchor cameraAnchor;
	public Vector2 offset;

	private string deviceModel;

	public Vector2 Offset {
		get {
			if (Screen.height != 2436 && Screen.height != 609 && Screen.height != 1792 && deviceModel != "iPhone11,8") {
				if (Screen.safeArea.height >= Screen.height) {
					return Vector2.zero;
				}
			}
			return offset;
		}
	}

	void Awake () {
		if (cameraAnchor == null) {
			cameraAnchor = GetComponent<tk2dCameraAnchor>();
		}
		// Cached here because Awake runs before Start, so Offset can compare it.
		this.deviceModel = SystemInfo.deviceModel;
	}

	// Use this for initialization
	void Start () {
		this.ForceOffsetUpdate();
	}

	public void ForceOffsetUpdate()
	{
		this.cameraAnchor.AnchorOffsetPixels = Offset;
		// Refreshes the anchor's transform right away with the new offset.
		this.cameraAnchor.ForceUpdateTransform();
	}

	[Serializable]
	public class OffsetOverride
	{
		public MatchBy matchBy;
		public Vector2 matchValue;

		public Vector2 offset;
	}

	public enum MatchBy
	{
		Resolution,
		AspectRatio
	}
}
