// Stand-in for the engine (no part of the real engine is available here): renderers, materials,
// cameras and UI hold their state; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
        Material shared;
        bool ownCopy;

        public Material sharedMaterial { get => shared; set { shared = value; ownCopy = false; } }

        /// <summary>The first read gives the renderer its own copy; setting it replaces it.</summary>
        public Material material
        {
            get
            {
                if (!ownCopy && shared != null) { shared = new Material(shared); ownCopy = true; }
                return shared;
            }
            set => sharedMaterial = value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    /// <summary>Colour properties by name; a URP-style material has "_BaseColor", others "_Color".</summary>
    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public Material(Shader shader)
        {
            name = shader.name;
            colors[shader.name.StartsWith("Universal Render Pipeline") ? "_BaseColor" : "_Color"] = Color.white;
        }

        public Material(Material source)
        {
            name = source.name + " (Instance)";
            colors = new Dictionary<string, Color>(source.colors);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string name) => colors.ContainsKey(name);
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : default;
        public void SetColor(string name, Color value) => colors[name] = value;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public Rect rect = new Rect(0f, 0f, 1f, 1f);
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }
}

namespace UnityEngine.UI
{
    public class Text : Behaviour
    {
        public string text { get; set; } = "";
    }

    public class Image : Behaviour { }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        /// <summary>Done at the end of the frame.</summary>
        public static void LoadScene(int sceneBuildIndex) => EngineHost.pendingScene = sceneBuildIndex;

        public static Scene GetActiveScene() => new Scene { buildIndex = EngineHost.activeScene };
    }
}
