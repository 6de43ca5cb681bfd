using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Command-line switches for testing the port. -skipintro skips the intro; -portdebug turns on the
/// debug aids.
/// </summary>
public static class PortFlags
{
	static readonly string[] args = Environment.GetCommandLineArgs();

	/// <summary>
	/// -portdebug goes through Debug so that debug.txt also counts as the flag.
	/// </summary>
	public static bool Has(string flag) { return flag == "-portdebug" ? Debug : args.Contains(flag); }

	public static bool SkipIntro { get { return Has("-skipintro"); } }

	static bool? debug;

	/// <summary>
	/// Debug mode: a -portdebug argument, or a debug.txt file in the data folder whose content is "true".
	/// </summary>
	public static bool Debug
	{
		get
		{
			// Worked out once and cached, so the file is read at most once per run.
			return (debug ?? (debug = args.Contains("-portdebug") || FileSaysTrue(Path.Combine(Application.dataPath, "debug.txt")))).Value;
		}
	}

	static bool FileSaysTrue(string path)
	{
		// Any read error counts as debug off.
		try { return File.Exists(path) && File.ReadAllText(path).Trim().Equals("true", StringComparison.OrdinalIgnoreCase); }
		catch (Exception) { return false; }
	}

	/// <summary>
	/// Hides the debug toggles in every loaded scene, unless debug mode is on and
	/// PORT_HIDE_DEBUG_UI is not set.
	/// </summary>
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
	static void HideDebugToggles()
	{
		// Registered before the first scene loads, so the first scene's toggles are hidden too.
		SceneManager.sceneLoaded += (scene, mode) =>
		{
			if (Debug && Environment.GetEnvironmentVariable("PORT_HIDE_DEBUG_UI") == null) return;
			foreach (var root in scene.GetRootGameObjects())
			{
				foreach (var t in root.GetComponentsInChildren<Transform>(true))
				{
					if (t.name == "DebugToggleBtn" || t.name == "DebugToggle") t.gameObject.SetActive(false);
				}
			}
		};
	}
}
