// Builders for what a scene file holds: plain nodes, blank cubes with box colliders for what is
// clicked or moved, cameras, and UI widgets under an overlay canvas (1920 × 1080, so a widget's
// world position is its place on screen). Art is a blank placeholder.
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Scene builders that build whole objects, so the scene builders stay declarative.
    /// </summary>
    internal static class SceneKit
    {
        public static GameObject Node(string name, Transform parent = null, Vector3 localPosition = default)
        {
            GameObject node = new GameObject(name);
            // SetParent with false keeps local values, so localPosition set next is relative to
            // the parent, or in world space when there is no parent.
            if (parent != null) node.transform.SetParent(parent, false);
            node.transform.localPosition = localPosition;
            return node;
        }

        public static GameObject Cube(string name, Transform parent, Vector3 localPosition, float size = 0.1f)
        {
            GameObject cube = Node(name, parent, localPosition);
            // size scales the cube evenly on all three axes.
            cube.transform.localScale = Vector3.one * size;
            cube.AddComponent<MeshRenderer>();
            // The BoxCollider is what a pointer ray can hit when the object is clicked.
            cube.AddComponent<BoxCollider>();
            return cube;
        }

        public static Camera Camera(string name, Vector3 position, Vector3 eulerAngles, bool main = false)
        {
            GameObject node = Node(name, null, position);
            node.transform.eulerAngles = eulerAngles;
            if (main) node.tag = "MainCamera";
            return node.AddComponent<Camera>();
        }

        public static EventSystem EventSystem() => Node("EventSystem").AddComponent<EventSystem>();

        /// <summary>
        /// Children use anchoredPosition as an offset from the canvas centre (960, 540). A child at
        /// (-820, 0) therefore lands 140 across from the left.
        /// </summary>
        public static RectTransform Canvas(string name)
        {
            RectTransform rect = new GameObject(name).AddComponent<RectTransform>();
            rect.anchoredPosition = new Vector2(960f, 540f);
            rect.sizeDelta = new Vector2(1920f, 1080f);
            rect.gameObject.AddComponent<Canvas>();
            return rect;
        }

        public static RectTransform Ui(string name, Transform parent, Vector2 position, Vector2 size)
        {
            RectTransform rect = new GameObject(name).AddComponent<RectTransform>();
            // The parent is set before the position, so anchoredPosition and sizeDelta apply
            // relative to that parent.
            rect.SetParent(parent, false);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        public static TextMeshProUGUI Label(string name, Transform parent, string text, Vector2 position)
        {
            // Every label is 400 × 40, whatever its text.
            TextMeshProUGUI label = Ui(name, parent, position, new Vector2(400f, 40f)).gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }

        public static Text LegacyLabel(string name, Transform parent, string text, Vector2 position)
        {
            Text label = Ui(name, parent, position, new Vector2(400f, 40f)).gameObject.AddComponent<Text>();
            label.text = text;
            return label;
        }

        public static Image Image(string name, Transform parent, Vector2 position, Vector2 size) =>
            Ui(name, parent, position, size).gameObject.AddComponent<Image>();

        public static RawImage RawImage(string name, Transform parent, Vector2 position, Vector2 size) =>
            Ui(name, parent, position, size).gameObject.AddComponent<RawImage>();

        /// <summary>
        /// A button with its label as a child named "&lt;name&gt;文字"; legacy labels are UI Text.
        /// </summary>
        public static Button Button(string name, Transform parent, string label, Vector2 position, bool legacyLabel = false)
        {
            // The button's image doubles as its target graphic. The label is a 400 × 40 child
            // centred on the 200 × 48 button.
            Image image = Image(name, parent, position, new Vector2(200f, 48f));
            Button button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            if (legacyLabel) LegacyLabel(name + "文字", image.transform, label, Vector2.zero);
            else Label(name + "文字", image.transform, label, Vector2.zero);
            return button;
        }

        /// <summary>
        /// The "返回主页" button: its BackToHomeButton loads the home scene "开始".
        /// </summary>
        public static Button HomeButton(Transform parent, Vector2 position)
        {
            Button home = Button("返回主页", parent, "返回主页", position);
            // The button is bound to BackToHome on a component that sits on the button itself.
            BackToHomeButton back = home.gameObject.AddComponent<BackToHomeButton>();
            back.homeSceneName = "开始";
            home.onClick.AddPersistentCall(back, nameof(BackToHomeButton.BackToHome));
            return home;
        }

        public static TMP_InputField Input(string name, Transform parent, Vector2 position)
        {
            Image image = Image(name, parent, position, new Vector2(180f, 40f));
            // The text component and the placeholder are both blank TMP labels centred in the
            // field, named with the suffixes 文字 and 提示.
            TMP_InputField field = image.gameObject.AddComponent<TMP_InputField>();
            field.targetGraphic = image;
            field.textComponent = Label(name + "文字", image.transform, "", Vector2.zero);
            field.placeholder = Label(name + "提示", image.transform, "", Vector2.zero);
            return field;
        }

        /// <summary>
        /// Sets a private [SerializeField] field, as loading the scene file does.
        /// </summary>
        public static void SetField(object target, string fieldName, object value) =>
            target.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);

        public static Slider Slider(string name, Transform parent, Vector2 position, float min, float max, float value)
        {
            Slider slider = Ui(name, parent, position, new Vector2(300f, 24f)).gameObject.AddComponent<Slider>();
            // min and max are set before value, because Slider clamps value to the range. With the
            // default 0 to 1 range, setting the gain slider's 500 first would clamp it to 1.
            slider.minValue = min;
            slider.maxValue = max;
            slider.value = value;
            return slider;
        }
    }
}
