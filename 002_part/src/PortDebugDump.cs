/*
 * Creates a hidden debug object before the first scene loads, but only when the -portdebug flag is
 * present, and keeps it across scene changes. Each scene load can copy a -lang argument into a
 * saved preference and then starts a coroutine. The coroutine waits four seconds and writes
 * one-line log entries about cameras, camera-layout fields, battle characters, renderers per
 * layer, the largest on-screen renderers, tk2d sprites, tutorial hands, localization and
 * TextMeshPro labels. It ends by saving a screenshot named after the scene. DumpNow runs the same
 * coroutine on the active scene when called from elsewhere.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

/// Conditional debug dump; registers only when -portdebug is passed.
/// Logs scene facts + writes a screenshot, a few seconds after each scene load.
public class PortDebugDump : MonoBehaviour
{
    /// <summary>
    /// Runs once at startup, before the first scene loads, so the sceneLoaded handler added in
    /// Awake is already in place when that first scene's load event fires.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot()
    {
        // Without the flag no object is created, so DumpNow finds no instance and does nothing.
        if (!PortFlags.Has("-portdebug"))
            return;
        GameObject go = new GameObject("@PortDebugDump");
        // Keeps the object and its sceneLoaded handler alive across single-mode scene loads;
        // running coroutines would otherwise stop when the object is destroyed.
        Object.DontDestroyOnLoad(go);
        go.AddComponent<PortDebugDump>();
    }

    void Awake()
    {
        // This handler stays subscribed for the object's lifetime and also fires for additively
        // loaded scenes, so each of those gets its own dump.
        SceneManager.sceneLoaded += (s, m) =>
        {
            string[] argv = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(argv, "-lang");
            // The language is stored only when the InitTwo scene loads, and only if a value
            // follows the flag: for "-lang de", "de" is stored, while a trailing "-lang" with
            // nothing after it is ignored.
            if (s.name == "InitTwo" && i >= 0 && i + 1 < argv.Length)
                PlayerPrefs.SetString("M2H_lastLanguage", argv[i + 1]);
            StartCoroutine(Dump(s.name));
        };
    }

    /// <summary>Dump the CURRENT scene now.</summary>
    public static void DumpNow()
    {
        // The "(manual)" suffix also ends up in the screenshot file name, so a manual dump does
        // not overwrite the automatic one for the same scene.
        PortDebugDump d = Object.FindObjectOfType<PortDebugDump>();
        if (d != null)
            d.StartCoroutine(d.Dump(SceneManager.GetActiveScene().name + "(manual)"));
    }

    IEnumerator Dump(string sceneName)
    {
        // Uses scaled time, so with Time.timeScale at 0 the dump does not continue.
        yield return new WaitForSeconds(4f);
        Debug.Log("[PortDebug] scene " + sceneName + " screen " + Screen.width + "x" + Screen.height);

        // Camera.allCameras lists only enabled cameras; sorting by depth makes the log follow draw
        // order.
        foreach (Camera c in Camera.allCameras.OrderBy(c => c.depth))
        {
            Debug.Log("[PortDebug] camera " + Path(c.transform) + " depth=" + c.depth
                + " clear=" + c.clearFlags + " mask=" + c.cullingMask
                + " ortho=" + c.orthographic + " size=" + c.orthographicSize + " fov=" + c.fieldOfView
                + " rect=" + c.rect + " pos=" + c.transform.position + " near=" + c.nearClipPlane + " far=" + c.farClipPlane);
            // Matrix4x4.ToString spans several lines, so the newlines are replaced to keep each
            // camera on a single log line.
            Debug.Log("[PortDebug]   proj " + c.projectionMatrix.ToString().Replace("\n", " | ")
                + " tk2d=" + (c.GetComponent<tk2dCamera>() != null) + " target=" + (c.targetTexture != null) + " pixelRect=" + c.pixelRect
                + " enabled=" + c.enabled + " fwd=" + c.transform.forward.ToString("F2") + " lossy=" + c.transform.lossyScale);
        }

        // SplitCameras / BattleCamera: layout state that decides where the battle gets
        // drawn, printed GENERICALLY by reflection over all instance fields.
        foreach (MonoBehaviour cam in FindObjectsOfType<SplitCameras>()
                     .Cast<MonoBehaviour>().Concat(FindObjectsOfType<BattleCamera>().Cast<MonoBehaviour>()))
        {
            string line = "[PortDebug] " + cam.GetType().Name + " " + Path(cam.transform)
                + " goActive=" + cam.gameObject.activeInHierarchy + " pos=" + cam.transform.position;
            // Lists public and private instance fields of the runtime type; private fields
            // declared on base classes are not included.
            foreach (System.Reflection.FieldInfo f in cam.GetType().GetFields(
                         System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance
                         | System.Reflection.BindingFlags.NonPublic))
            {
                object v = f.GetValue(cam);
                // Component fields are shown as name, enabled state for Behaviours, and world
                // position; all other values use ToString or "null".
                Component vc = v as Component;
                line += " " + f.Name + "=" + (vc != null
                    ? vc.name + (vc is Behaviour b ? "(en=" + b.enabled + ")" : string.Empty) + "@" + vc.transform.position
                    : (v != null ? v.ToString() : "null"));
            }
            Debug.Log(line);
        }

        foreach (BattleCharacter bc in FindObjectsOfType<BattleCharacter>())
        {
            Debug.Log("[PortDebug] battlechar " + Path(bc.transform) + " active=" + bc.gameObject.activeInHierarchy
                + " pos=" + bc.transform.position + " scale=" + bc.transform.lossyScale
                + " hasChar=" + (bc.character != null));
            // Passing true also includes renderers on inactive children, which is why
            // activeInHierarchy is logged for each one.
            foreach (Renderer r in bc.GetComponentsInChildren<Renderer>(true))
                Debug.Log("[PortDebug]   r " + r.name + " active=" + r.gameObject.activeInHierarchy + " enabled=" + r.enabled
                    + " layer=" + LayerMask.LayerToName(r.gameObject.layer) + " bounds=" + r.bounds + " visible=" + r.isVisible
                    + " shader=" + (r.sharedMaterial ? r.sharedMaterial.shader.name : "-")
                    + " scale=" + r.transform.lossyScale);
        }

        // Game-wide render audit, then INSPECT what actually covers the screen.
        Renderer[] renderers = FindObjectsOfType<Renderer>();
        // FindObjectsOfType returns only active objects, so the first count is of active
        // renderers, followed by how many of them are enabled and visible.
        Debug.Log("[PortDebug] renderers active=" + renderers.Length
            + " enabled=" + renderers.Count(r => r.enabled) + " visible=" + renderers.Count(r => r.isVisible));
        // Only enabled renderers are grouped; a layer without a name produces an empty key.
        foreach (var g in renderers.Where(r => r.enabled).GroupBy(r => LayerMask.LayerToName(r.gameObject.layer)))
            Debug.Log("[PortDebug]   layer " + g.Key + ": " + g.Count() + " enabled, " + g.Count(r => r.isVisible) + " visible");

        foreach (Camera cam in Camera.allCameras)
        {
            Plane[] fr = GeometryUtility.CalculateFrustumPlanes(cam);
            // A renderer qualifies if it is enabled, its layer bit is in the culling mask (layer 5
            // tests 1<<5 = 32), and its bounds touch the frustum. At most the 8 largest are
            // logged, and only those covering more than a quarter of the viewport.
            foreach (var x in renderers.Where(r => r.enabled && (cam.cullingMask & (1 << r.gameObject.layer)) != 0
                    && GeometryUtility.TestPlanesAABB(fr, r.bounds))
                .Select(r => new { r, area = ScreenArea(cam, r.bounds) }).Where(x => x.area > 0.25f)
                .OrderByDescending(x => x.area).Take(8))
            {
                tk2dBaseSprite s = x.r.GetComponent<tk2dBaseSprite>();
                Material m = x.r.sharedMaterial;
                Debug.Log("[PortDebug]   cover cam=" + cam.name + " area=" + x.area.ToString("F2")
                    + " " + Path(x.r.transform) + " type=" + x.r.GetType().Name
                    + " shader=" + (m ? m.shader.name : "-") + " color=" + (s ? s.color.ToString() : "-")
                    + " matColor=" + (m && m.HasProperty("_Color") ? m.color.ToString() : "-")
                    + " tex=" + (m && m.HasProperty("_MainTex") && m.mainTexture ? m.mainTexture.name : "null")
                    + " queue=" + (m ? m.renderQueue : -1));
            }
        }

        // tk2d misses: sprites that will render nothing at all.
        tk2dBaseSprite[] sprites = FindObjectsOfType<tk2dBaseSprite>();
        // These three counts flag sprites that cannot draw: no collection, an empty or missing
        // mesh, or no material.
        int noCollection = sprites.Count(s => s.Collection == null);
        int noMesh = sprites.Count(s => { MeshFilter m = s.GetComponent<MeshFilter>(); return m == null || m.sharedMesh == null || m.sharedMesh.vertexCount == 0; });
        int noMaterial = sprites.Count(s => { Renderer r = s.GetComponent<Renderer>(); return r == null || r.sharedMaterial == null; });
        Debug.Log("[PortDebug] tk2d sprites=" + sprites.Length + " noCollection=" + noCollection
            + " noMesh=" + noMesh + " noMaterial=" + noMaterial);
        // Only the first five sprites are logged in detail, in whatever order FindObjectsOfType
        // returns them.
        foreach (tk2dBaseSprite s in sprites.Take(5))
        {
            Renderer r = s.GetComponent<Renderer>();
            MeshFilter mf = s.GetComponent<MeshFilter>();
            Debug.Log("[PortDebug]   sprite " + Path(s.transform) + " id=" + s.spriteId + " pos=" + s.transform.position
                + " layer=" + LayerMask.LayerToName(s.gameObject.layer)
                + " verts=" + (mf && mf.sharedMesh ? mf.sharedMesh.vertexCount : -1)
                + " bounds=" + (r ? r.bounds.ToString() : "-")
                + " shader=" + (r && r.sharedMaterial ? r.sharedMaterial.shader.name : "-"));
            if (mf && mf.sharedMesh && mf.sharedMesh.vertexCount > 0)
            {
                Mesh m = mf.sharedMesh;
                Material mat = r ? r.sharedMaterial : null;
                // The v2 index is clamped, so a mesh with a single vertex reads index 0 twice; the
                // enclosing check ensures at least one vertex exists.
                Debug.Log("[PortDebug]     v0=" + m.vertices[0].ToString("F4") + " v2=" + m.vertices[Mathf.Min(2, m.vertexCount - 1)].ToString("F4")
                    + " uv0=" + (m.uv.Length > 0 ? m.uv[0].ToString("F4") : "none")
                    + " uv2=" + (m.uv.Length > 2 ? m.uv[2].ToString("F4") : "none")
                    + " col0=" + (m.colors32.Length > 0 ? m.colors32[0].ToString() : "none")
                    + " tris=" + m.triangles.Length
                    + " tex=" + (mat && mat.mainTexture ? mat.mainTexture.name + " " + mat.mainTexture.width + "x" + mat.mainTexture.height : "null")
                    + " queue=" + (mat ? mat.renderQueue : -1)
                    + " supported=" + (mat ? mat.shader.isSupported : false)
                    + " spriteColor=" + s.color + " scale=" + s.scale + " lossyScale=" + s.transform.lossyScale);
            }
        }

        // Tutorial hands.
        foreach (Renderer r in renderers.Where(r => r != null && Path(r.transform).Contains("Tutorial_Hands")))
        {
            // Renderers are matched by a "Tutorial_Hands" substring anywhere in their hierarchy
            // path, so any descendant of such an object matches as well.
            Material mat = r.sharedMaterial;
            tk2dBaseSprite s = r.GetComponent<tk2dBaseSprite>();
            Debug.Log("[PortDebug] hand " + Path(r.transform) + " enabled=" + r.enabled + " type=" + r.GetType().Name
                + " shader=" + (mat ? mat.shader.name + " supported=" + mat.shader.isSupported : "-")
                + " tex=" + (mat && mat.mainTexture ? mat.mainTexture.name : "null")
                + " sprite=" + (s ? (s.Collection ? s.Collection.name : "-") + "#" + s.spriteId + " color=" + s.color : "-"));
        }

        // Localization: did Language pick up the selected language, and do keys resolve?
        Debug.Log("[PortDebug] language=" + Language.CurrentLanguage());
        int shownL = 0;
        foreach (LocalizedText lt in FindObjectsOfType<LocalizedText>())
        {
            // Because of the post-increment, ten labels are logged and the loop breaks on the
            // eleventh.
            if (shownL++ >= 10) break;
            Debug.Log("[PortDebug]   loc " + lt.name + " key=" + lt.key + " sheet=" + lt.sheet + " ignoreKey=" + lt.ignoreKey
                + " get='" + Language.Get(lt.key, lt.sheet) + "'");
        }

        // TextMeshPro: font, material scaling, color and geometry per label.
        int shown = 0;
        foreach (TMPro.TMP_Text t in FindObjectsOfType<TMPro.TMP_Text>())
        {
            // Empty labels are skipped without counting, because shown++ is not evaluated for
            // them. After twelve logged labels the loop keeps iterating but logs nothing more.
            if (string.IsNullOrEmpty(t.text) || shown++ >= 12)
                continue;
            Mesh mesh = t.mesh;
            Renderer r = t.GetComponent<Renderer>();
            Debug.Log("[PortDebug]   tmp " + t.name + " text='" + t.text + "' font=" + (t.font ? t.font.name : "null")
                + " size=" + t.fontSize + " color=" + t.color + " verts=" + (mesh ? mesh.vertexCount : -1)
                + " v0=" + (mesh && mesh.vertexCount > 0 ? mesh.vertices[0].ToString("F3") : "-")
                + " uv1=" + (mesh && mesh.uv2.Length > 0 ? mesh.uv2[0].ToString("F3") : "-")
                + " col0=" + (mesh && mesh.colors32.Length > 0 ? mesh.colors32[0].ToString() : "-")
                + " bounds=" + (mesh ? mesh.bounds.ToString() : "-")
                + " enabled=" + (r ? r.enabled : false)
                + " mat=" + (r && r.sharedMaterial ? r.sharedMaterial.name
                    + " ratioA=" + r.sharedMaterial.GetFloat("_ScaleRatioA")
                    + " grad=" + r.sharedMaterial.GetFloat("_GradientScale") : "null"));
        }

        // Runs after all the logging, so the image shows the same frame period that the log lines
        // describe.
        ScreenCapture.CaptureScreenshot("portdebug-" + sceneName + ".png");
    }

    /// <summary>
    /// Returns the fraction of the viewport, from 0 to 1, covered by the screen-space rectangle
    /// around the bounds box.
    /// </summary>
    static float ScreenArea(Camera c, Bounds b)
    {
        Vector3 mn = b.min, mx = b.max;
        // These starting values also act as clamps: if every corner has x > 1, minX stays 1 and
        // the width becomes 1 - 1 = 0.
        float minX = 1f, minY = 1f, maxX = 0f, maxY = 0f;
        for (int i = 0; i < 8; i++)
        {
            // Bit 0 of i picks the x extreme, bit 1 picks y and bit 2 picks z, so i = 0..7 visits
            // all eight box corners.
            Vector3 p = c.WorldToViewportPoint(new Vector3((i & 1) == 0 ? mn.x : mx.x, (i & 2) == 0 ? mn.y : mx.y, (i & 4) == 0 ? mn.z : mx.z));
            // A corner behind the camera makes the projection unreliable, so such boxes count as
            // covering nothing.
            if (p.z < 0f)
                return 0f;
            minX = Mathf.Min(minX, p.x); minY = Mathf.Min(minY, p.y);
            maxX = Mathf.Max(maxX, p.x); maxY = Mathf.Max(maxY, p.y);
        }
        // Clips the rectangle to the viewport: for x from -0.2 to 0.6 and y from 0.1 to 0.9, the
        // result is (0.6 - 0) * (0.9 - 0.1) = 0.48.
        return Mathf.Max(0f, Mathf.Min(1f, maxX) - Mathf.Max(0f, minX))
             * Mathf.Max(0f, Mathf.Min(1f, maxY) - Mathf.Max(0f, minY));
    }

    /// <summary>
    /// Builds a slash-separated path from the root object, such as Root/Child/Leaf, by recursing up
    /// through the parents.
    /// </summary>
    static string Path(Transform t) { return t.parent == null ? t.name : Path(t.parent) + "/" + t.name; }
}
