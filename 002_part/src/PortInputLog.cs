using TouchScript.InputSources;
using UnityEngine;

/// <summary>
/// -portdebug aid: logs mouse presses and TouchScript touches with their input sources, layers and hits.
/// Every 0.5s it also takes a screenshot when a request file appears in the data folder, and feeds the
/// lines of an input request file to the pointer queue.
/// </summary>
public class PortInputLog : MonoBehaviour
{
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
	static void Boot()
	{
		if (!PortFlags.Has("-portdebug")) return;
		var go = new GameObject("@PortInputLog");
		DontDestroyOnLoad(go);
		go.AddComponent<PortInputLog>();
	}

	bool hooked;
	float nextShotCheck;

	void Update()
	{
		// Checked on unscaled time every 0.5 s, so requests work while paused and the disk is not
		// polled every frame.
		if (Time.unscaledTime > nextShotCheck)
		{
			nextShotCheck = Time.unscaledTime + 0.5f;
			string shot = Application.dataPath + "/portdebug-shot.req";
			if (System.IO.File.Exists(shot))
			{
				// Deleted first so each request file yields one screenshot.
				System.IO.File.Delete(shot);
				ScreenCapture.CaptureScreenshot(Application.dataPath + "/portdebug-shot.png");
			}
			string inject = Application.dataPath + "/portdebug-input.req";
			if (System.IO.File.Exists(inject))
			{
				// The tap input is added only when the first input request arrives.
				if (GetComponent<PortTapInput>() == null) gameObject.AddComponent<PortTapInput>();
				foreach (var line in System.IO.File.ReadAllLines(inject)) PortPointer.Enqueue(line);
				// Deleted after reading so each line is queued only once.
				System.IO.File.Delete(inject);
			}
		}
		if (Input.GetMouseButtonDown(0)) Debug.Log($"[PortInput] mouse down {Input.mousePosition}");
		// The TouchManager may appear after boot. The flag keeps the handler from being added
		// twice.
		if (!hooked && TouchScript.TouchManager.Instance != null)
		{
			hooked = true;
			TouchScript.TouchManager.Instance.TouchesBegan += (s, e) =>
				Debug.Log($"[PortInput] TouchScript began inputs={FindObjectsOfType<InputSource>().Length} {e.Touches.Count} at {e.Touches[0].Position}"
					+ $" hit={(e.Touches[0].Hit != null && e.Touches[0].Hit.Transform != null ? e.Touches[0].Hit.Transform.name : "none")}");
			Debug.Log($"[PortInput] TouchManager hooked, layers={TouchScript.TouchManager.Instance.Layers.Count}"
				+ $" inputs={string.Join(",", System.Array.ConvertAll(FindObjectsOfType<InputSource>(), i => i.GetType().Name + "@" + i.name + (i.enabled ? "" : "(off)")))}");
		}
	}
}
