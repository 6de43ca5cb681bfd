// Stand-ins for the game's own classes that the port scripts use: plain classes with the members
// they call.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>The lobby character: a key move walks it for half a second at one unit a second.</summary>
public class CityCharacter : MonoBehaviour
{
    Vector2 moveDir;
    float moveEnd;
    public bool IsMoving => Time.time < moveEnd;

    public bool PortKeyMove(Vector2 dir)
    {
        moveDir = dir;
        moveEnd = Time.time + 0.5f;
        return true;
    }

    void Update()
    {
        if (IsMoving) transform.localPosition += new Vector3(moveDir.x, moveDir.y, 0) * Time.deltaTime;
    }
}

/// <summary>The game's localizer: every key reads as itself.</summary>
public static class Language
{
    public static string Get(string key) => key;
    public static string Get(string key, string sheet) => key;
    public static string CurrentLanguage() => PlayerPrefs.GetString("M2H_lastLanguage", "English");
}

public class LocalizedText : MonoBehaviour
{
    public string key, sheet;
    public bool ignoreKey;
}

public class VideoCaption : ScriptableObject
{
    public List<VideoCaptionItem> captionLines = new List<VideoCaptionItem>();
}

[System.Serializable]
public class VideoCaptionItem
{
    public string captionKey;
    public float captionStartTime, captionEndTime;
}

public class SplitCameras : MonoBehaviour { }
public class BattleCamera : MonoBehaviour { }

public class BattleCharacter : MonoBehaviour
{
    public Object character;
}

public class TitleScreenController : MonoBehaviour
{
    public static bool shouldShowTitleScreen;
    public static TitleScreenController instance;
    public bool titleScreenActive;
    void Awake() { instance = this; }
}

public class PauseManager : MonoBehaviour
{
    public static PauseManager instance;
    public bool isPaused, isEnabled = true;
    void Awake() { instance = this; }

    public void Resume()
    {
        if (!isEnabled) return;
        isPaused = false;
        Time.timeScale = 1;
    }
}

public static class ChallengeModeManager
{
    public static bool isChallengeModeActive, challengeModeDirty;
    public static object modeDefinition;
}

public static class TournamentController
{
    public static bool portReloadedByFlip;
}

public class GFAudioManager : MonoBehaviour
{
    public const string SFX_GROUP = "SFX", VOICEOVER_GROUP = "VO";
    public static GFAudioManager instance;
    public readonly HashSet<string> pausedGroups = new HashSet<string>();
    void Awake() { instance = this; }
    public void UnPauseGroup(string group) { pausedGroups.Remove(group); }
}

public static class LoadingScreenCover
{
    /// <summary>Loads the active scene again.</summary>
    public static void ReloadActiveScene(bool cover) { SceneManager.LoadScene(SceneManager.GetActiveScene().name); }
}
