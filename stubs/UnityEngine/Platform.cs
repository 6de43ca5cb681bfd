// Stand-in for the Unity engine's platform classes: Screen, Input, Time, Application, Cursor,
// PlayerPrefs (kept in memory), QualitySettings, SystemInfo, ScreenCapture, Debug, Resources and
// LayerMask. Their state is what the host (EngineHost's caller) sets.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ScreenOrientation { Unknown, Portrait, PortraitUpsideDown, LandscapeLeft, LandscapeRight }

    public static class Screen
    {
        static Rect? safe;
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
        public static bool fullScreen { get; set; }
        /// <summary>Portrait when the window is taller than wide.</summary>
        public static ScreenOrientation orientation => width < height ? ScreenOrientation.Portrait : ScreenOrientation.LandscapeLeft;
        public static Resolution currentResolution { get; set; } = new Resolution { width = 1920, height = 1080, refreshRate = 60 };
        public static Resolution[] resolutions { get; set; } = new Resolution[0];
        /// <summary>The whole screen unless the host sets a smaller area.</summary>
        public static Rect safeArea { get { return safe ?? new Rect(0, 0, width, height); } set { safe = value; } }

        public static void SetResolution(int w, int h, bool full)
        {
            width = w; height = h; fullScreen = full;
        }
    }

    public enum KeyCode { A, D, S, W, UpArrow, DownArrow, RightArrow, LeftArrow }

    public static class Input
    {
        /// <summary>Keys held down, as the host sets them.</summary>
        public static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        /// <summary>Set by the host for the frame in which the left button goes down.</summary>
        public static bool mouseDown;
        public static Vector3 mousePosition { get; set; }
        public static bool GetKey(KeyCode k) => held.Contains(k);
        public static bool GetMouseButtonDown(int button) => button == 0 && mouseDown;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float timeScale { get; set; } = 1;
    }

    public enum RuntimePlatform { LinuxPlayer, WindowsPlayer }

    public static class Application
    {
        public static string dataPath { get; set; } = ".";
        public static bool isFocused { get; set; } = true;
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = -1;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> prefs = new Dictionary<string, object>();
        public static int GetInt(string key, int defaultValue) => prefs.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static void SetInt(string key, int value) { prefs[key] = value; }
        public static string GetString(string key, string defaultValue) => prefs.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static void SetString(string key, string value) { prefs[key] = value; }
        public static void Save() { }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class SystemInfo
    {
        public static string deviceModel { get; set; } = "PC";
    }

    public static class ScreenCapture
    {
        /// <summary>Writes a blank PNG of the screen's size: nothing is rendered here.</summary>
        public static void CaptureScreenshot(string path)
        {
            using (var bmp = new System.Drawing.Bitmap(Math.Max(1, Screen.width), Math.Max(1, Screen.height)))
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }
    }

    /// <summary>Logs to standard output.</summary>
    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogException(Exception e) { Console.WriteLine(e); }
    }

    public static class Resources
    {
        /// <summary>The assets under Resources/, by path, as the host provides them.</summary>
        public static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        public static Object Load(string path) => assets.TryGetValue(path, out Object o) ? o : null;
        /// <summary>Every live object of the type, inactive ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.all.OfType<T>().ToArray();
    }

    public static class LayerMask
    {
        public static string LayerToName(int layer) => layer == 0 ? "Default" : layer == 5 ? "UI" : "";
    }
}
