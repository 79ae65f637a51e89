/*
 * Styles a TextMeshPro input cell and checks what is typed into it. On every enable or style
 * change, text, placeholder, caret and selection are recoloured with a forced colour on a fresh
 * material copy. Pressing Enter accepts only numeric text, then locks the cell and moves focus to
 * the next field. Bad input flashes the background red.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class TableInputHandler : MonoBehaviour
{
    private TMP_InputField inputField;
    private Image bgImage;
    private Color originalColor;
    private Color forcedTextColor = Color.white;
    /// <summary>
    /// A value of zero or less leaves the font size unchanged; -1 is the default.
    /// </summary>
    private float forcedFontSize = -1f;

    [Header("Input Navigation")]
    public TMP_InputField nextField;

    void Awake()
    {
        inputField = GetComponent<TMP_InputField>();
        bgImage = GetComponent<Image>();
        if (bgImage != null)
            originalColor = bgImage.color;

        ApplyForcedTextStyle();
    }

    void OnEnable()
    {
        if (inputField == null)
            inputField = GetComponent<TMP_InputField>();

        ApplyForcedTextStyle();
    }

    public void SetForcedTextStyle(Color color)
    {
        SetForcedTextStyle(color, -1f);
    }

    public void SetForcedTextStyle(Color color, float fontSize)
    {
        forcedTextColor = color;
        forcedFontSize = fontSize;

        if (inputField == null)
            inputField = GetComponent<TMP_InputField>();

        ApplyForcedTextStyle();
    }

    /// <summary>
    /// The passed string is ignored; the field's own text is read and trimmed.
    /// </summary>
    public void OnEntrySubmitted(string dummy)
    {
        if (inputField == null) return;

        string text = inputField.text.Trim();

        // Acts only when Enter or keypad Enter went down this frame; a call at any other time
        // changes nothing.
        if (Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Return))
        {
            if (string.IsNullOrEmpty(text))
            {
                Debug.Log("输入为空");
                FlashWarning();
                // Focus is returned to the empty cell, while the non-numeric case below does not
                // get it back.
                inputField.ActivateInputField();
                return;
            }

            // float.TryParse reads the number with the current culture's format.
            if (!float.TryParse(text, out _))
            {
                Debug.Log("输入不是有效数字");
                FlashWarning();
                return;
            }

            // An accepted value makes the cell read-only and hides its background image.
            LockInput();

            if (nextField != null)
                nextField.ActivateInputField();
        }
    }

    public void LockInput()
    {
        if (inputField == null) return;

        inputField.interactable = false;

        if (bgImage != null)
            bgImage.enabled = false;

        ApplyForcedTextStyle();
    }

    private void ApplyForcedTextStyle()
    {
        if (inputField == null) return;

        ForceTextMeshProStyle(inputField.textComponent, forcedTextColor, forcedFontSize);

        TMP_Text placeholder = inputField.placeholder as TMP_Text;
        if (placeholder != null)
            ForceTextMeshProStyle(placeholder, forcedTextColor, forcedFontSize);

        inputField.customCaretColor = true;
        inputField.caretColor = forcedTextColor;
        // The selection highlight uses the forced colour at 35% alpha.
        inputField.selectionColor = new Color(forcedTextColor.r, forcedTextColor.g, forcedTextColor.b, 0.35f);
    }

    private void ForceTextMeshProStyle(TMP_Text text, Color color, float fontSize)
    {
        if (text == null) return;

        text.color = color;
        text.faceColor = color;

        if (fontSize > 0f)
            text.fontSize = fontSize;

        // The chosen material is copied below before any edit, so the material it came from is
        // left unchanged.
        Material baseMaterial = text.fontMaterial != null ? text.fontMaterial : text.fontSharedMaterial;
        if (baseMaterial == null) return;

        Material material = new Material(baseMaterial);
        // Each property is set only if the shader has it, so shaders without outline or underlay
        // are left as they are.
        SetMaterialColor(material, "_FaceColor", color);
        SetMaterialColor(material, "_OutlineColor", Color.clear);
        SetMaterialColor(material, "_UnderlayColor", Color.clear);
        SetMaterialFloat(material, "_OutlineWidth", 0f);
        SetMaterialFloat(material, "_UnderlayOffsetX", 0f);
        SetMaterialFloat(material, "_UnderlayOffsetY", 0f);
        SetMaterialFloat(material, "_UnderlayDilate", 0f);
        SetMaterialFloat(material, "_UnderlaySoftness", 0f);
        text.fontMaterial = material;
        text.SetMaterialDirty();
        text.SetVerticesDirty();
    }

    private void SetMaterialColor(Material material, string propertyName, Color color)
    {
        if (material != null && material.HasProperty(propertyName))
            material.SetColor(propertyName, color);
    }

    private void SetMaterialFloat(Material material, string propertyName, float value)
    {
        if (material != null && material.HasProperty(propertyName))
            material.SetFloat(propertyName, value);
    }

    private void FlashWarning()
    {
        if (bgImage != null)
        {
            bgImage.color = Color.red;
            // The original colour comes back 0.2 s later via Invoke.
            Invoke(nameof(ResetColor), 0.2f);
        }
    }

    private void ResetColor()
    {
        if (bgImage != null)
            bgImage.color = originalColor;
    }
}
