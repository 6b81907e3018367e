// Stand-in for the Jotunn GUI library: GUIManager builds the plug-in's window from plain stand-in
// GameObjects, and the host raises OnCustomGUIAvailable when the game's GUI is up.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    // A namespace the plug-in imports; a type must stand in it for the namespace to exist.
    internal static class NamespaceMarker
    {
    }
}

namespace Jotunn.Entities
{
    // A namespace the plug-in imports; a type must stand in it for the namespace to exist.
    internal static class NamespaceMarker
    {
    }
}

namespace Jotunn.Extensions
{
    // A namespace the plug-in imports; a type must stand in it for the namespace to exist.
    internal static class NamespaceMarker
    {
    }
}

namespace Jotunn.Utils
{
    // A namespace the plug-in imports; a type must stand in it for the namespace to exist.
    internal static class NamespaceMarker
    {
    }
}

namespace Jotunn.GUI
{
    /// <summary>
    /// Lets the player drag a window; the stand-in has no pointer to drag it with.
    /// </summary>
    public class DragWindowCntrl : MonoBehaviour
    {
    }
}

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        /// <summary>
        /// The canvas that custom windows are built on, made anew each time the GUI comes up.
        /// </summary>
        public static GameObject CustomGUIFront { get; private set; }

        public static event Action OnCustomGUIAvailable;

        public Font AveriaSerif { get; } = new Font { name = "AveriaSerif" };
        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifBold" };

        /// <summary>
        /// Host side: the game's GUI is up.
        /// </summary>
        public static void RaiseCustomGUIAvailable()
        {
            CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
            OnCustomGUIAvailable?.Invoke();
        }

        /// <summary>
        /// A blank placeholder; the game's art is not here.
        /// </summary>
        public Sprite GetSprite(string spriteName) => new Sprite(new Texture2D(64, 64)) { name = spriteName };

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            return Place(new GameObject("Woodpanel", typeof(RectTransform)), parent, position, width, height);
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject textObject = Place(new GameObject("Text", typeof(RectTransform), typeof(Text)), parent, position, width, height);
            Text label = textObject.GetComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            return textObject;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject button = Place(new GameObject("Button", typeof(RectTransform), typeof(Button)), parent, position, width, height);
            CreateText(text, button.transform, anchorMin, anchorMax, Vector2.zero, AveriaSerifBold, 16, Color.white, false, Color.black, width, height, false);
            return button;
        }

        public GameObject CreateDropDown(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, int fontSize, float width, float height)
        {
            return Place(new GameObject("Dropdown", typeof(RectTransform), typeof(Dropdown)), parent, position, width, height);
        }

        private static GameObject Place(GameObject gameObject, Transform parent, Vector2 position, float width, float height)
        {
            gameObject.transform.parent = parent;
            RectTransform rect = (RectTransform)gameObject.transform;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return gameObject;
        }
    }
}
