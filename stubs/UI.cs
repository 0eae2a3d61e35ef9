// Stand-in for Unity's UI (UnityEngine.UI), its event system (UnityEngine.EventSystems) and
// TextMeshPro (TMPro): the components that the menu is built of, holding what is set on them.
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    public class Graphic : Component
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public sealed class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite;
        public Type type;
    }

    public sealed class Outline : Component
    {
        public Color effectColor;
        public Vector2 effectDistance;
    }

    public sealed class CanvasScaler : Component
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800, 600);
        public float matchWidthOrHeight;
    }

    public sealed class GraphicRaycaster : Component { }

    public sealed class InputField : Component { }
}

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : Component
    {
        public static EventSystem current { get; set; }

        public bool sendNavigationEvents = true;
        public GameObject currentSelectedGameObject { get; private set; }

        /// <summary>
        /// Only stores the object; Unity's also sends deselect and select events to the old and new
        /// objects.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace TMPro
{
    public sealed class TMP_FontAsset : Object { }

    public enum TextAlignmentOptions { Left, Center, Right }

    public sealed class TextMeshProUGUI : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36, fontSizeMin, fontSizeMax;
        public bool enableAutoSizing;
        public TextAlignmentOptions alignment;
    }

    public sealed class TMP_InputField : Component { }
}
