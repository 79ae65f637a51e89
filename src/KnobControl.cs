/*
 * Drives a lamp from a clickable knob. Each click toggles the lamp on or off and also toggles the
 * knob's highlight. While the knob is selected and the lamp is on, the mouse wheel raises or
 * lowers the lamp within limits and carries follower objects by the same height change. After any
 * lamp change it reports to an ExamScoreManager whether the lamp is on and whether its height
 * matches a target, which is either a fixed local height or a reference object's height.
 */
using UnityEngine;

public class KnobControl : MonoBehaviour
{
    [Header("联动配置")]
    public Transform lampMain;
    public Transform[] followers;
    public Light lampLight;

    [Header("计分判定")]
    public ExamScoreManager examScoreManager;
    public Transform heightReference;
    public float targetLocalY = 0f;
    public float alignmentTolerance = 0.05f;

    [Header("关灯时要隐藏的物体（光束）")]
    public GameObject beamObject;
    public bool hideBeamWhenOff = true;

    [Header("移动参数")]
    public float moveSpeed = 0.5f;
    public float minY = 0f;
    public float maxY = 5f;

    [Header("灯光参数")]
    public bool startLampOn = false;
    public float onIntensity = 1.2f;
    public float offIntensity = 0.0f;

    private bool isSelected = false;
    private bool isLampOn = false;
    private Renderer knobRenderer;
    private Color knobOriginalColor;

    void Start()
    {
        knobRenderer = GetComponent<Renderer>();
        if (knobRenderer != null) knobOriginalColor = knobRenderer.material.color;

        ResolveScoreManager();
        SetLampState(startLampOn);
    }

    void OnMouseDown()
    {
        // A click always toggles both the highlight and the lamp, while Escape clears only the
        // selection and leaves the lamp as it is.
        isSelected = !isSelected;

        if (knobRenderer != null)
            knobRenderer.material.color = isSelected ? Color.yellow : knobOriginalColor;

        // 左键只控制开灯/关灯
        SetLampState(!isLampOn);
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (isSelected) DeselectKnob();
            return;
        }

        if (!isSelected || !isLampOn) return;

        float scroll = Input.GetAxis("Mouse ScrollWheel");
        if (Mathf.Abs(scroll) > 0.0001f)
        {
            MoveLamp(scroll * moveSpeed);
        }
    }

    void DeselectKnob()
    {
        isSelected = false;
        if (knobRenderer != null) knobRenderer.material.color = knobOriginalColor;
        Debug.Log("已退出该旋钮调节（ESC）");
    }

    void SetLampState(bool on)
    {
        isLampOn = on;

        if (lampLight != null)
        {
            // The light stays enabled in both states; off is expressed only through offIntensity.
            lampLight.enabled = true;
            lampLight.intensity = on ? onIntensity : offIntensity;
        }

        if (hideBeamWhenOff && beamObject != null)
            beamObject.SetActive(on);

        UpdateLightScoreState();
    }

    void MoveLamp(float delta)
    {
        if (lampMain == null) return;

        Vector3 targetPos = lampMain.localPosition;
        // Clamping keeps the lamp within minY..maxY, and deltaY is the movement actually applied,
        // so followers stop at the limit too. Example: at y 4.9 with maxY 5, a delta of 0.3 gives
        // deltaY 0.1.
        targetPos.y = Mathf.Clamp(targetPos.y + delta, minY, maxY);
        float deltaY = targetPos.y - lampMain.localPosition.y;

        lampMain.localPosition = targetPos;

        if (followers != null)
        {
            foreach (Transform f in followers)
            {
                // Each follower is shifted by the same local Y change, measured relative to its
                // own parent.
                if (f != null) f.localPosition += new Vector3(0, deltaY, 0);
            }
        }

        UpdateLightScoreState();
    }

    void ResolveScoreManager()
    {
        if (examScoreManager == null)
        {
            examScoreManager = FindObjectOfType<ExamScoreManager>();
        }
    }

    void UpdateLightScoreState()
    {
        ResolveScoreManager();
        if (examScoreManager == null) return;

        if (isLampOn)
        {
            // Called on every update while the lamp is on, not only when it is switched on.
            examScoreManager.RecordLightOpened();
        }

        bool aligned = isLampOn && IsLampAligned();
        examScoreManager.RecordLightAligned(aligned);
    }

    bool IsLampAligned()
    {
        if (lampMain == null) return false;

        float targetY = targetLocalY;
        if (heightReference != null)
        {
            if (lampMain.parent != null)
            {
                // The reference height is converted into the lamp parent's local space so it can
                // be compared with lampMain.localPosition.y; with no parent, local and world space
                // coincide.
                targetY = lampMain.parent.InverseTransformPoint(heightReference.position).y;
            }
            else
            {
                targetY = heightReference.position.y;
            }
        }

        return Mathf.Abs(lampMain.localPosition.y - targetY) <= alignmentTolerance;
    }
}
