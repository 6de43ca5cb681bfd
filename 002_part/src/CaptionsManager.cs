/*
 * Shows timed, localized caption lines on one TextMeshPro object and lays that text out for
 * portrait or landscape screens. StartVideoCaption clears the text and restarts two coroutines:
 * one steps through the caption lines by elapsed time, and the other polls the screen orientation
 * every frame. When the caption coroutine runs past its last line, it stops the orientation
 * coroutine.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Manager class for handling captions such that they properly display in portrait and landscape
/// modes.
/// </summary>
public class CaptionsManager : MonoBehaviour
{
	public TMPro.TextMeshPro textMesh;
    /// <summary>
    /// Orientation whose layout was last applied. It is kept across restarts, so the layout is
    /// rewritten only when the orientation actually changes.
    /// </summary>
    private ScreenOrientation previousOrientation;
    private Coroutine captionRoutine;
    private Coroutine orientationRoutine;

    public float portraitTextMeshWidth = 8.5f;
    public float portraitTextMeshSize = 7f;
    public float portraitYPosition = -6.5f;

    public float landscapeTextMeshWidth = 20f;
    public float landscapeTextMeshSize = 8f;
    public float landscapeYPosition = -8f;

    /// <summary>
    /// Start the video caption with the associated file name.
    /// </summary>
    public void StartVideoCaption(string fileName)
    {
        // If no asset exists at this path, or the asset is not a VideoCaption, the cast gives null
        // and the overload below only clears the text.
        StartVideoCaption(Resources.Load("Captions/" + fileName) as VideoCaption);
    }

    /// <summary>
    /// Start the video caption with the associated video caption.
    /// </summary>
    public void StartVideoCaption(VideoCaption videoCaption)
    {
        // The text is cleared before the null check, so a missing caption still blanks any earlier
        // text.
        textMesh.text = string.Empty;

        if (videoCaption == null)
        {
            return;
        }

        // Stopping the earlier routines first keeps at most one caption coroutine and one
        // orientation coroutine running.
        if (captionRoutine != null)
        {
            StopCoroutine(captionRoutine);
        }

        captionRoutine = StartCoroutine(StartVideoCaptionRoutine(videoCaption));

        if (orientationRoutine != null)
        {
            StopCoroutine(orientationRoutine);
        }

        orientationRoutine = StartCoroutine(UpdateTextOrientation());
    }

    /// <summary>
    /// Routine: Coroutine responsible for displaying the video caption with the associated
    /// video.
    /// </summary>
    private IEnumerator StartVideoCaptionRoutine(VideoCaption videoCaption)
    {
        yield return new WaitForEndOfFrame();

        // Caption times count in seconds from the end of the first frame.
        float startTime = Time.time;

        int len = videoCaption.captionLines.Count;
        int index = 0;

        // Lines are taken in list order. Example: for a line from 1 to 3 s, the text is unchanged
        // at 0.5 s, shows the line at 2 s, and clears at 3.1 s as the index moves on. At most one
        // line is passed per frame.
        while (index < len)
        {
            float currentTime = Time.time - startTime;

            VideoCaptionItem captionItem = videoCaption.captionLines[index];

            if (currentTime >= captionItem.captionStartTime && currentTime <= captionItem.captionEndTime)
            {
				textMesh.text = Language.Get(videoCaption.captionLines[index].captionKey, "INTRO CAPTIONS");
            }
            else if (currentTime > captionItem.captionEndTime)
            {
                index++;
                textMesh.text = string.Empty;
            }

            yield return new WaitForEndOfFrame();
        }

        StopCoroutine(orientationRoutine);
    }

    /// <summary>
    /// Update Text Orientation: This function adjusts the caption text based on the current screen
    /// orientation (landscape or portrait mode).
    /// </summary>
    private IEnumerator UpdateTextOrientation()
    {
        while (true)
        {
            yield return null;

            if (previousOrientation == Screen.orientation)
            {
                continue;
            }
            
            // If the orientation matches neither branch, previousOrientation stays unchanged and
            // the check runs again next frame.
            if (Screen.orientation == ScreenOrientation.Portrait || Screen.orientation == ScreenOrientation.PortraitUpsideDown)
            {
                previousOrientation = Screen.orientation;

                textMesh.rectTransform.sizeDelta = new Vector2(portraitTextMeshWidth, textMesh.rectTransform.sizeDelta.y);
                textMesh.fontSize = portraitTextMeshSize;
                // Setting the maximum as well keeps auto-sizing from growing the text past this
                // size.
                textMesh.fontSizeMax = portraitTextMeshSize;

                textMesh.transform.localPosition = new Vector3(textMesh.transform.localPosition.x, portraitYPosition, textMesh.transform.localPosition.z);
            }

            if (Screen.orientation == ScreenOrientation.LandscapeLeft || Screen.orientation == ScreenOrientation.LandscapeRight)
            {
                previousOrientation = Screen.orientation;

                textMesh.rectTransform.sizeDelta = new Vector2(landscapeTextMeshWidth, textMesh.rectTransform.sizeDelta.y);
                textMesh.fontSize = landscapeTextMeshSize;
                textMesh.fontSizeMax = landscapeTextMeshSize;

                textMesh.transform.localPosition = new Vector3(textMesh.transform.localPosition.x, landscapeYPosition, textMesh.transform.localPosition.z);
            }
        }
    }
}
