// Stand-ins for the engine plug-ins the port scripts use: TextMesh Pro (TMPro), 2D Toolkit (tk2d*)
// and TouchScript. Plain classes with only the members the scripts call; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : MonoBehaviour
    {
        RectTransform rect;
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36, fontSizeMax = 72;
        public Color color = Color.white;
        public Mesh mesh;
        public RectTransform rectTransform => rect ?? (rect = new RectTransform());
    }

    public class TextMeshPro : TMP_Text { }
}

namespace UnityEngine
{
    /// <summary>The text box's size; its position stays on the object's transform.</summary>
    public class RectTransform
    {
        public Vector2 sizeDelta;
    }
}

public class tk2dSpriteCollectionData : UnityEngine.Object { }

public class tk2dBaseSprite : MonoBehaviour
{
    public tk2dSpriteCollectionData Collection;
    public int spriteId;
    public Color color = Color.white;
    public Vector3 scale = Vector3.one;
}

public class tk2dCamera : MonoBehaviour
{
    /// <summary>The screen size the camera last laid out for.</summary>
    public Vector2 screenSize;
    public void UpdateCameraMatrix() { screenSize = new Vector2(Screen.width, Screen.height); }
}

/// <summary>Keeps its object at the top left of the screen, moved by the offset in pixels.</summary>
public class tk2dCameraAnchor : MonoBehaviour
{
    public Vector2 AnchorOffsetPixels;
    public void ForceUpdateTransform()
    {
        transform.localPosition = new Vector3(AnchorOffsetPixels.x, Screen.height + AnchorOffsetPixels.y, transform.localPosition.z);
    }
}

/// <summary>A UI button: a click raises OnClick and sends its message to the target's behaviours.</summary>
public class tk2dUIItem : MonoBehaviour
{
    public GameObject sendMessageTarget;
    public string SendMessageOnClickMethodName = "";
    public event Action OnClick;

    public void Click()
    {
        OnClick?.Invoke();
        if (sendMessageTarget == null || SendMessageOnClickMethodName == "") return;
        foreach (MonoBehaviour b in sendMessageTarget.components.ToArray().OfType<MonoBehaviour>())
            b.GetType().GetMethod(SendMessageOnClickMethodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(b, null);
    }
}

namespace TouchScript
{
    public class TouchHit
    {
        public Transform Transform;
    }

    public class TouchPoint
    {
        public int Id;
        public Vector2 Position;
        public TouchHit Hit;
    }

    public class TouchEventArgs : EventArgs
    {
        public IList<TouchPoint> Touches { get; internal set; }
    }

    /// <summary>Takes touches from input sources and raises TouchesBegan and TouchesEnded with them.</summary>
    public class TouchManager : MonoBehaviour
    {
        static TouchManager instance;
        int nextId;
        public static TouchManager Instance => instance ? instance : null;
        public List<Component> Layers = new List<Component>();
        public event EventHandler<TouchEventArgs> TouchesBegan, TouchesEnded;

        void Awake() { instance = this; }

        internal TouchPoint Begin(Vector2 position)
        {
            var t = new TouchPoint { Id = nextId++, Position = position };
            TouchesBegan?.Invoke(this, new TouchEventArgs { Touches = new[] { t } });
            return t;
        }

        internal void End(TouchPoint t) { TouchesEnded?.Invoke(this, new TouchEventArgs { Touches = new[] { t } }); }
    }
}

namespace TouchScript.InputSources
{
    /// <summary>A source of touches: what it begins and ends reaches the TouchManager.</summary>
    public class InputSource : MonoBehaviour
    {
        protected TouchPoint BeginTouch(Vector2 position) => TouchManager.Instance?.Begin(position);
        protected void EndTouch(TouchPoint touch) { if (touch != null) TouchManager.Instance?.End(touch); }
    }
}
