using UnityEngine;

/// <summary>
/// Keyboard movement for the lobby character: WASD or the arrow keys, added to the pointer's fake keys,
/// move the first CityCharacter found (looked up at most once a second). Also confines the cursor to the
/// window while it is focused.
/// </summary>
public class PortKeyMove : MonoBehaviour
{
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
	static void Boot()
	{
		var go = new GameObject("@PortKeyMove");
		DontDestroyOnLoad(go);
		go.AddComponent<PortKeyMove>();
	}

	CityCharacter robin;
	Vector2 lastDir;
	float nextFind;

	void Update()
	{
		// confine the cursor while focused
		var want = Application.isFocused ? CursorLockMode.Confined : CursorLockMode.None;
		// Assigned only on change.
		if (Cursor.lockState != want) Cursor.lockState = want;

		PortPointer.Sample();
		// Keys add to the fake keys, so opposite keys cancel out to zero.
		var dir = PortPointer.FakeKeys;
		if (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow)) dir.y += 1;
		if (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow)) dir.y -= 1;
		if (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow)) dir.x += 1;
		if (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow)) dir.x -= 1;
		// Clearing lastDir makes the next key press be sent again.
		if (dir == Vector2.zero) { lastDir = Vector2.zero; return; }
		if (robin == null)
		{
			// The lookup is limited to once a second while no character is found.
			if (Time.unscaledTime < nextFind) return;
			nextFind = Time.unscaledTime + 1f;
			robin = FindObjectOfType<CityCharacter>();
			if (robin == null) return;
		}
		// re-send when the keys change or the character has stopped
		if (dir != lastDir || !robin.IsMoving)
		{
			// Normalised, so a diagonal such as (1,1) is sent as about (0.707, 0.707).
			bool moved = robin.PortKeyMove(dir.normalized);
			if (dir != lastDir && PortFlags.Has("-portdebug")) Debug.Log($"[PortInput] key {dir} moved={moved}");
			lastDir = dir;
		}
	}
}
