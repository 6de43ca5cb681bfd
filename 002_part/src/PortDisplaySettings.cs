using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// In place of the retired language picker: orientation (swap width and height), window/fullscreen
/// mode, resolution presets matching the orientation, and a monitor-rate cap for the frame rate.
/// Takes effect when the apply button is pressed.
/// </summary>
public class PortDisplaySettings : MonoBehaviour
{
	TextMeshPro titleText;
	TextMeshPro orientText;
	TextMeshPro modeText;
	TextMeshPro resText;
	TextMeshPro fpsText;
	TextMeshPro applyText;
	TextMeshPro backText;
	bool portrait;
	bool fullScreen;
	int resIndex;
	readonly List<Resolution> resolutions = new List<Resolution>();
	readonly List<int> fpsOptions = new List<int>();
	int fpsIndex;
	public Action onBack;
	const string FpsKey = "PortFps";

	[System.Runtime.InteropServices.DllImport("user32.dll")]
	static extern bool ClipCursor(IntPtr rect);

	/// <summary>Reuses the retired picker's rows and buttons under the given root.</summary>
	public static PortDisplaySettings Build(GameObject root, bool withBackButton)
	{
		var grp = root.transform.Find("MoreSettingsObjectGroup");

		// the mute and game-link buttons go
		foreach (var name in new[] { "MuteMusic", "MuteSFXBtn", "MuteVOBtn", "GameLinkBtn" })
		{
			var t = grp.Find(name);
			if (t != null) Destroy(t.gameObject);
		}

		var s = root.AddComponent<PortDisplaySettings>();
		s.titleText = Text(grp.Find("TitleText"));
		foreach (var src in new[] { "ChangeLanguageLeft", "CurrentLanguage", "ChangeLanguageRight" })
		{
			var master = grp.Find(src);
			// Rows are shrunk to 85% so four of them fit where the single language row was.
			Vector3 pos = master.localPosition, scale = master.localScale * 0.85f;
			// Row 0 keeps the original object and name (empty suffix); the others are clones named
			// with a suffix, e.g. "CurrentLanguageMode", which the Find calls below depend on.
			string[] keys = { string.Empty, "Mode", "Res", "Fps" };
			for (int i = 0; i < keys.Length; i++)
			{
				var row = i == 0 ? master : Instantiate(master.gameObject, grp).transform;
				row.name = master.name + keys[i];
				// The rows sit 58 apart from 98 above the original position: offsets 98, 40, -18
				// and -76.
				row.localPosition = pos + new Vector3(0, 98 - 58 * i, 0);
				row.localScale = scale;
			}
		}
		s.orientText = Text(grp.Find("CurrentLanguage"));
		s.modeText = Text(grp.Find("CurrentLanguageMode"));
		s.resText = Text(grp.Find("CurrentLanguageRes"));
		s.fpsText = Text(grp.Find("CurrentLanguageFps"));
		// The preset list depends on orientation, and in portrait on the window mode too, so a flip
		// must refill it before the values are shown.
		Action toggleOri = () => { s.portrait = !s.portrait; s.FillResolutions(); s.ShowValues(); };
		Action toggleMode = () => { s.fullScreen = !s.fullScreen; if (s.portrait) s.FillResolutions(); s.ShowValues(); };
		Click(grp.Find("ChangeLanguageLeft"), toggleOri);
		Click(grp.Find("ChangeLanguageRight"), toggleOri);
		Click(grp.Find("ChangeLanguageLeftMode"), toggleMode);
		Click(grp.Find("ChangeLanguageRightMode"), toggleMode);
		Click(grp.Find("ChangeLanguageLeftRes"), () => s.StepRes(-1));
		Click(grp.Find("ChangeLanguageRightRes"), () => s.StepRes(1));
		Click(grp.Find("ChangeLanguageLeftFps"), () => s.StepFps(-1));
		Click(grp.Find("ChangeLanguageRightFps"), () => s.StepFps(1));

		// the reset button becomes the apply button, optionally with a back button next to it
		var apply = grp.Find("ResetDataBtn");
		// Moved down so it clears the lowest added row at -76.
		apply.localPosition += new Vector3(0, -85, 0); // below the added rows
		s.applyText = Text(apply);
		Click(apply, () => s.Apply());
		if (withBackButton)
		{
			var back = Instantiate(apply.gameObject, grp).transform;
			// Apply moves 85 left and back sits 85 right of the old spot, so the pair stays
			// centred on it.
			apply.localPosition += new Vector3(-85, 0, 0);
			back.localPosition = apply.localPosition + new Vector3(170, 0, 0);
			s.backText = Text(back);
			Click(back, () => { if (s.onBack != null) s.onBack(); });
			if (Screen.width < Screen.height) // portrait: shrink both buttons towards their middle
			{
				// Midpoint between the two buttons. At 0.75 a button 85 from it ends up 63.75 from
				// it.
				float cx = apply.localPosition.x + 85;
				foreach (var t in new[] { apply, back })
				{
					t.localScale *= 0.75f;
					t.localPosition = new Vector3(cx + (t.localPosition.x - cx) * 0.75f, t.localPosition.y, t.localPosition.z);
				}
			}
		}
		return s;
	}

	static TextMeshPro Text(Transform t)
	{
		var m = t.GetComponentInChildren<TextMeshPro>(true);
		var loc = m.GetComponent<LocalizedText>();
		if (loc != null) loc.ignoreKey = true; // keep the localizer from overwriting our labels
		return m;
	}

	/// <summary>Replaces the button's send-message target with the given action.</summary>
	static void Click(Transform t, Action a)
	{
		var item = t.GetComponent<tk2dUIItem>();
		// Clearing the message target keeps the button's old reset or language handler from firing
		// along with the new action.
		item.sendMessageTarget = null;
		item.SendMessageOnClickMethodName = string.Empty;
		item.OnClick += a;
	}

	/// <summary>
	/// Must run before the panel is shown, because ShowValues indexes the lists filled here.
	/// </summary>
	public void Refresh()
	{
		portrait = Screen.width < Screen.height;
		fullScreen = Screen.fullScreen;
		FillResolutions();
		FillFps();
		titleText.text = Language.Get("PORT_DISPLAY");
		applyText.text = Language.Get("PORT_APPLY");
		if (backText != null) backText.text = Language.Get("PORT_BACK");
		ShowValues();
	}

	/// <summary>Portrait: 9:16 presets that fit the monitor; landscape: the monitor's own resolutions.</summary>
	void FillResolutions()
	{
		resolutions.Clear();
		if (portrait)
		{
			// Example: a 1080 monitor in a window gives a limit of 980, so the presets are
			// 360x640, 450x800 and 540x960.
			int limit = Screen.currentResolution.height - (fullScreen ? 0 : 100); // windowed loses the title bar
			foreach (var h in new[] { 640, 800, 960, 1080, 1280, 1440, 1600, 1920, 2160 })
			{
				// 640 is always kept so the list is never empty. The width is rounded down: 1080
				// gives 607.
				if (h <= limit || h == 640) Add(h * 9 / 16, h);
			}
		}
		else
		{
			foreach (var r in Screen.resolutions) Add(r.width, r.height);
		}
		// An exact match with the current window size wins over any snapping.
		resIndex = resolutions.FindIndex(x => x.width == Screen.width && x.height == Screen.height);
		if (resIndex < 0)
		{
			if (portrait == (Screen.width < Screen.height)) // same orientation: snap to the closest preset
			{
				int best = int.MaxValue;
				for (int i = 0; i < resolutions.Count; i++)
				{
					int d = Mathf.Abs(resolutions[i].width - Screen.width) + Mathf.Abs(resolutions[i].height - Screen.height);
					if (d < best) { best = d; resIndex = i; }
				}
			}
			if (resIndex < 0) resIndex = resolutions.Count - 1; // just came from the other orientation: highest
		}
	}

	void Add(int w, int h)
	{
		// The monitor lists the same size once per refresh rate, so duplicate sizes are dropped.
		if (!resolutions.Exists(x => x.width == w && x.height == h)) resolutions.Add(new Resolution { width = w, height = h });
	}

	void ShowValues()
	{
		orientText.text = Language.Get(portrait ? "PORT_PORTRAIT" : "PORT_LANDSCAPE");
		modeText.text = Language.Get(fullScreen ? "PORT_FULLSCREEN" : "PORT_WINDOWED");
		resText.text = $"{resolutions[resIndex].width} x {resolutions[resIndex].height}";
		// 0 stands for following the monitor.
		fpsText.text = fpsOptions[fpsIndex] == 0 ? Language.Get("PORT_FPS_MONITOR") : $"{fpsOptions[fpsIndex]} FPS";
	}

	/// <summary>0 (monitor) plus the standard frame rates up to the refresh rate.</summary>
	void FillFps()
	{
		fpsOptions.Clear();
		fpsOptions.Add(0);
		int hz = Screen.currentResolution.refreshRate;
		foreach (int fps in new[] { 30, 60, 120, 144 })
		{
			// The one-hertz slack keeps 60 on a monitor reporting 59 Hz.
			if (fps <= hz + 1 || hz <= 0) fpsOptions.Add(fps); // all of them when the rate is unknown
		}
		// A saved cap the monitor no longer offers, e.g. 144 on a 60 Hz screen, falls back to the
		// monitor option.
		fpsIndex = Mathf.Max(0, fpsOptions.IndexOf(PlayerPrefs.GetInt(FpsKey, 0)));
	}

	void StepFps(int d)
	{
		// Adding Count keeps a step of -1 from index 0 non-negative, so it wraps to the last
		// entry.
		fpsIndex = (fpsIndex + d + fpsOptions.Count) % fpsOptions.Count;
		ShowValues();
	}

	/// <summary>
	/// Caps that divide the refresh rate use vsync; any other cap turns vsync off and sets a target
	/// frame rate. The PORT_FPS environment variable overrides the saved setting.
	/// </summary>
	public static void ApplyFps()
	{
		int fps = PlayerPrefs.GetInt(FpsKey, 0);
		var env = Environment.GetEnvironmentVariable("PORT_FPS");
		if (env != null) fps = int.Parse(env);
		int hz = Screen.currentResolution.refreshRate;
		// Default is vsync at the monitor rate with no target, which is what a cap of 0 keeps.
		QualitySettings.vSyncCount = 1;
		Application.targetFrameRate = -1;
		if (fps == 0) return;
		for (int v = 1; v <= 4; v++)
		{
			// A cap that divides the rate within one hertz uses vsync: 30 on 60 Hz gives
			// vSyncCount 2. 60 on 144 Hz matches nothing and uses a target.
			if (Mathf.Abs(hz - fps * v) <= 1) { QualitySettings.vSyncCount = v; return; }
		}
		QualitySettings.vSyncCount = 0;
		Application.targetFrameRate = fps;
	}

	void StepRes(int d)
	{
		resIndex = (resIndex + d + resolutions.Count) % resolutions.Count;
		ShowValues();
	}

	void Apply()
	{
		Screen.SetResolution(resolutions[resIndex].width, resolutions[resIndex].height, fullScreen);
		// Saved before ApplyFps because ApplyFps reads the cap back from PlayerPrefs.
		PlayerPrefs.SetInt(FpsKey, fpsOptions[fpsIndex]);
		PlayerPrefs.Save();
		ApplyFps();
	}

	/// <summary>
	/// Starts the screen watcher once the first scene has loaded, applies the saved frame rate and
	/// records each loaded scene's orientation.
	/// </summary>
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
	static void StartWatcher()
	{
		var go = new GameObject("@PortOrientationWatcher");
		DontDestroyOnLoad(go);
		go.AddComponent<OrientationWatcher>();
		ApplyFps();
		if (Environment.GetEnvironmentVariable("PORT_FPSLOG") != null) go.AddComponent<FpsLog>(); // logs the delivered fps
		// Baseline for the first scene, so the watcher does not reload it at once.
		sceneLoadedPortrait = Screen.width < Screen.height;
		SceneManager.sceneLoaded += (scene, mode) => sceneLoadedPortrait = Screen.width < Screen.height;
	}

	static bool sceneLoadedPortrait;

	class FpsLog : MonoBehaviour
	{
		int frames;
		float start = -1;
		void Update()
		{
			// The first frame only starts the clock, so startup time is left out of the average.
			if (start < 0) { start = Time.realtimeSinceStartup; frames = 0; return; }
			frames++;
			float dt = Time.realtimeSinceStartup - start;
			if (dt >= 5)
			{
				Debug.Log($"[PortFps] {(frames / dt):0.0} fps (setting {PlayerPrefs.GetInt(FpsKey, 0)}, vSync {QualitySettings.vSyncCount}, target {Application.targetFrameRate}, monitor {Screen.currentResolution.refreshRate} Hz, scene {SceneManager.GetActiveScene().name})");
				start = Time.realtimeSinceStartup; frames = 0;
			}
		}
	}

	class OrientationWatcher : MonoBehaviour
	{
		System.Collections.IEnumerator Reanchor()
		{
			// Waits a frame so the new screen size is in place before cameras and anchors
			// recompute.
			yield return null;
			foreach (var cam in FindObjectsOfType<tk2dCamera>()) cam.UpdateCameraMatrix();
			foreach (var ui in Resources.FindObjectsOfTypeAll<tk2dCameraAnchor>())
			{
				// FindObjectsOfTypeAll also returns inactive objects and assets. Only scene
				// objects are updated.
				if (ui.gameObject.scene.IsValid()) ui.ForceUpdateTransform();
			}
		}

		System.Collections.IEnumerator Start()
		{
			int lastW = Screen.width, lastH = Screen.height;
			bool lastFull = Screen.fullScreen;
			while (true)
			{
				// Real time keeps the polling going while the game is paused with timeScale 0.
				yield return new WaitForSecondsRealtime(0.5f);
				if (Screen.width != lastW || Screen.height != lastH || Screen.fullScreen != lastFull)
				{
					lastW = Screen.width; lastH = Screen.height; lastFull = Screen.fullScreen;
					if (!Screen.fullScreen && Application.platform == RuntimePlatform.WindowsPlayer)
						ClipCursor(IntPtr.Zero); // release any cursor clip left from the old window size
					StartCoroutine(Reanchor());
				}
				// an orientation flip reloads the active scene, except in the boot and transition scenes
				string scene = SceneManager.GetActiveScene().name;
				// Compared with the orientation at scene load, not at the last poll, so only a
				// real flip reloads.
				if (Screen.width < Screen.height != sceneLoadedPortrait
					&& scene != "Init" && scene != "InitTwo" && scene != "Transition")
				{
					// Updated before the reload so the next poll does not trigger again.
					sceneLoadedPortrait = Screen.width < Screen.height;
					// the title screen comes back after the reload only when it was showing
					TitleScreenController.shouldShowTitleScreen =
						TitleScreenController.instance != null && TitleScreenController.instance.titleScreenActive;
					if (PauseManager.instance != null && PauseManager.instance.isPaused)
					{
						// Resume runs with isEnabled forced on, then the earlier value is put
						// back.
						bool enabled = PauseManager.instance.isEnabled; // keep the pause manager's enabled state
						PauseManager.instance.isEnabled = true;
						PauseManager.instance.Resume();
						PauseManager.instance.isEnabled = enabled;
					}
					Time.timeScale = 1f; // reloads start fresh even if the pause never resumed
					// challenge mode without a mode definition is marked dirty before reloading PreBattle
					if (scene == "PreBattle" && ChallengeModeManager.isChallengeModeActive
						&& ChallengeModeManager.modeDefinition == null)
						ChallengeModeManager.challengeModeDirty = true;
					// Assigned on every flip reload, so the flag is cleared when the reloaded
					// scene is not Tournament.
					TournamentController.portReloadedByFlip = scene == "Tournament";
					if (GFAudioManager.instance != null)
					{
						GFAudioManager.instance.UnPauseGroup(GFAudioManager.SFX_GROUP);
						GFAudioManager.instance.UnPauseGroup(GFAudioManager.VOICEOVER_GROUP);
					}
					LoadingScreenCover.ReloadActiveScene(true);
				}
			}
		}
	}
}
