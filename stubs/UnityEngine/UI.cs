// Stand-in for Unity's UI (UnityEngine.UI), TextMesh Pro (TMPro) and the video player
// (UnityEngine.Video). Widgets keep their state and send their events; layout, fonts and drawing
// are plain values.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual Material material { get; set; }

        /// <summary>
        /// Both are empty, as nothing is drawn; in Unity they mark the graphic to be rebuilt before
        /// the next render.
        /// </summary>
        public virtual void SetMaterialDirty() { }
        public virtual void SetVerticesDirty() { }
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
    }

    /// <summary>
    /// Holds none of Unity's state colours such as normalColor, so colors carries no tint values
    /// here.
    /// </summary>
    public struct ColorBlock { }

    public class Selectable : UIBehaviour
    {
        public enum Transition
        {
            None,
            ColorTint
        }

        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; }

        protected bool IsInteractable() => interactable && isActiveAndEnabled;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public class Slider : Selectable, IPointerDownHandler, IDragHandler
    {
        public class SliderEvent : UnityEvent<float> { }

        private float sliderValue;

        /// <summary>
        /// Changing minValue or maxValue leaves value as it is here; Unity's setters clamp value
        /// into the new range again.
        /// </summary>
        public float minValue = 0f;
        public float maxValue = 1f;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        /// <summary>
        /// Clamped to the range; a change sends onValueChanged.
        /// </summary>
        public float value
        {
            get => sliderValue;
            set
            {
                float clamped = Mathf.Clamp(value, minValue, maxValue);
                if (clamped == sliderValue) return;
                sliderValue = clamped;
                onValueChanged.Invoke(clamped);
            }
        }

        public void OnPointerDown(PointerEventData eventData) => SetFromPointer(eventData);
        public void OnDrag(PointerEventData eventData) => SetFromPointer(eventData);

        /// <summary>
        /// A horizontal slider: the pointer's place across the rect sets the value.
        /// </summary>
        private void SetFromPointer(PointerEventData eventData)
        {
            // Any mouse button drives the slider here, whereas Unity's slider reacts only to the
            // left one.
            if (!IsInteractable() || !(transform is RectTransform rect)) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, eventData.position, eventData.pressEventCamera, out Vector2 local);
            value = Mathf.Lerp(minValue, maxValue, Mathf.InverseLerp(rect.rect.x, rect.rect.x + rect.rect.width, local.x));
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped
        }

        public RectTransform content;
        public bool horizontal = true;
        public bool vertical = true;
        public MovementType movementType = MovementType.Elastic;
        /// <summary>
        /// Setting this only stores the number; in Unity it moves content to that scroll place.
        /// </summary>
        public float verticalNormalizedPosition { get; set; } = 1f;
    }

    public class HorizontalOrVerticalLayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public TextAnchor childAlignment { get; set; }
        public float spacing { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class LayoutElement : UIBehaviour
    {
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize
        }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode
        {
            None,
            WidthControlsHeight,
            HeightControlsWidth,
            FitInParent,
            EnvelopeParent
        }

        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Empty, so layout groups, fitters and layout elements never move or size anything in this
        /// stub; Unity rebuilds the layout under the root at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public enum TextAlignmentOptions
    {
        TopLeft,
        Center
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis
    }

    public class TMP_FontAsset : Object { }

    public class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Color32 faceColor { get; set; }
        public float fontSize { get; set; } = 36f;
        public TMP_FontAsset font { get; set; }
        public Material fontMaterial { get; set; }
        public Material fontSharedMaterial { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public TextAlignmentOptions alignment { get; set; }

        /// <summary>
        /// An estimate without a font: each character half the font size wide, wrapped at width.
        /// </summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float lineWidth = 0f;
            float widest = 0f;
            int lines = 1;
            foreach (char c in text ?? "")
            {
                float advance = c < 128 ? fontSize * 0.5f : fontSize;
                if (c == '\n' || (width > 0f && lineWidth + advance > width))
                {
                    lines++;
                    lineWidth = c == '\n' ? 0f : advance;
                    continue;
                }
                lineWidth += advance;
                widest = Math.Max(widest, lineWidth);
            }
            return new Vector2(widest, lines * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }

        private string fieldText = "";

        /// <summary>
        /// Nothing in this stub sends onSubmit or onEndEdit; in TMP_InputField they fire when the
        /// user submits or leaves the field.
        /// </summary>
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public bool readOnly { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; }
        public Color selectionColor { get; set; }

        /// <summary>
        /// A change sends onValueChanged.
        /// </summary>
        public string text
        {
            get => fieldText;
            set
            {
                string newText = value ?? "";
                if (newText == fieldText) return;
                SetTextWithoutNotify(newText);
                onValueChanged.Invoke(newText);
            }
        }

        public void SetTextWithoutNotify(string input)
        {
            fieldText = input ?? "";
            if (textComponent != null) textComponent.text = fieldText;
        }

        public void ActivateInputField()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData(string text) { this.text = text; }

            public string text { get; set; }
        }

        private int dropdownValue;

        public List<OptionData> options { get; set; } = new List<OptionData>();
        public Graphic placeholder { get; set; }

        /// <summary>
        /// Clamped to the options, down to -1 (nothing chosen) only with a placeholder; ignored
        /// while there are no options, as in the player.
        /// </summary>
        public int value
        {
            get => dropdownValue;
            set
            {
                if (options.Count == 0) return;
                dropdownValue = Mathf.Clamp(value, placeholder != null ? -1 : 0, options.Count - 1);
            }
        }
    }
}

namespace UnityEngine.Video
{
    public class VideoPlayer : Behaviour
    {
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = true;
        public void Pause() => isPlaying = false;
    }
}
