/*
 * Turns the mouse wheel into a clamped, smoothed offset that slides a stage and optional extra
 * objects along a local axis while the knob is toggled active by left-click. Whenever the smoothed
 * offset changes, RefreshAllByOffset moves the objects, rotates the knob, maps the offset to a
 * millimetre reading, updates the slider and text, sets the interference coarse value and records
 * an exam reading. Every position is rebuilt from the poses captured in Start plus the offset,
 * never added to, so Start must run before anything moves. The exam reading comes from the
 * CoarseDialByCubeZ source when it is assigned and enabled, otherwise from the mapped millimetre
 * value.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class M1CoarseKnobController : MonoBehaviour, IPointerClickHandler
{
    [Header("考试评分")]
    public ExamScoreManager examScoreManager;

    [Header("真实读数导入（只用于评分，不改原操作数据）")]
    [Tooltip("拖入 CoarseDialByCubeZ，考试评分将优先使用它的 currentReading")]
    public CoarseDialByCubeZ realReadingSource;
    [Tooltip("是否只在评分时使用真实读数")]
    public bool useRealReadingForExam = true;

    /// <summary>
    /// The window is inclusive at both ends: readings of exactly 49.5 or 50.5 count as in window.
    /// </summary>
    [Tooltip("粗调合格窗口下限")]
    public float examMinReading = 49.5f;
    [Tooltip("粗调合格窗口上限")]
    public float examMaxReading = 50.5f;

    [Header("对象引用")]
    public Transform knob;
    public Transform stage;

    [Header("额外一起移动的物体（可选，可多个）")]
    public Transform[] extraObjects;
    /// <summary>
    /// World positions of extraObjects taken in Start, indexed like that array. A null entry leaves
    /// its slot at zero and is skipped when moving.
    /// </summary>
    private Vector3[] extraInitialPos;

    public GameObject scalePanel;
    public Slider scaleSlider;
    public Text scaleText;

    [Header("状态")]
    public bool isActive;

    [Header("运动参数")]
    // 滑台移动轴（本地坐标）
    public Vector3 localMoveAxis = new Vector3(0f, 1f, 0f);

    /// <summary>
    /// Multiplied by the raw wheel value to get the change in targetOffset, which is then clamped
    /// to [minOffset, maxOffset].
    /// </summary>
    public float movePerScroll = 0.01f;
    public float minOffset = -0.05f;
    public float maxOffset = 0.05f;

    [Header("平滑参数")]
    public float smoothTime = 0.08f;

    [Header("干涉条纹联动（拖 Interfere/Canvas/Image 上的 InterfereUIController）")]
    public InterfereUIController interfereUI;

    [Header("主尺读数 (mm，可选)")]
    public float minMm = 20f;
    public float maxMm = 60f;

    [Tooltip("当主尺读数 = targetMm 时，希望出现你的“完美图”")]
    public float targetMm = 38f;

    [Tooltip("完美图时的 DCoarse（你截图完美是 0.0002）")]
    public float dAtTarget = 0.0002f;

    [Tooltip("主尺每偏离 1mm，DCoarse 增加多少")]
    public float dPerMm = 0.00005f;

    [Header("评分调试只读")]
    public float examReading;
    public bool examReadingInWindow;

    // 内部状态
    private float currentOffset = 0f;
    private float targetOffset = 0f;
    private float offsetVelocity = 0f;
    private float currentMm = 0f;
    private Vector3 stageInitialPos;
    private Vector3 knobInitialEuler;
    private Renderer knobRenderer;
    private Color knobOriginalColor;

    void Start()
    {
        if (knob == null || stage == null)
        {
            Debug.LogError("M1CoarseKnobController：knob 或 stage 没拖！");
            // RefreshAllByOffset dereferences both transforms, so the component turns itself off
            // instead of failing every frame.
            enabled = false;
            return;
        }

        stageInitialPos = stage.position;
        knobInitialEuler = knob.localEulerAngles;

        knobRenderer = knob.GetComponent<Renderer>();
        if (knobRenderer != null)
        {
            // Kept so DeactivateControl can restore the colour after the yellow highlight.
            knobOriginalColor = knobRenderer.material.color;
        }

        if (extraObjects != null && extraObjects.Length > 0)
        {
            extraInitialPos = new Vector3[extraObjects.Length];
            for (int i = 0; i < extraObjects.Length; i++)
            {
                if (extraObjects[i] != null)
                {
                    extraInitialPos[i] = extraObjects[i].position;
                }
            }
        }

        currentOffset = 0f;
        targetOffset = currentOffset;
        // RefreshAllByOffset overwrites this at once. With the default symmetric offset range,
        // offset 0 maps to t = 0.5, which gives 40 mm either way.
        currentMm = (minMm + maxMm) * 0.5f;

        // This first refresh already records an exam reading at startup, before any input.
        RefreshAllByOffset();

        if (scalePanel != null)
        {
            scalePanel.SetActive(false);
        }
    }

    void Update()
    {
        // The wheel and Escape are read only under control; the smoothing runs on to the target
        // after control ends.
        float scroll = isActive ? Input.GetAxisRaw("Mouse ScrollWheel") : 0f;
        // Ignores near-zero wheel values, so targetOffset only changes on real scrolling.
        if (Mathf.Abs(scroll) > 0.0001f)
        {
            float delta = scroll * movePerScroll;
            targetOffset = Mathf.Clamp(targetOffset + delta, minOffset, maxOffset);
        }

        // offsetVelocity carries across frames and is owned by SmoothDamp. Resetting it would make
        // the motion jerk.
        float smoothed = Mathf.SmoothDamp(currentOffset, targetOffset, ref offsetVelocity, smoothTime);

        // Once the offset settles within 1e-6 of the target, no refresh runs, so nothing moves or
        // records on idle frames.
        if (Mathf.Abs(smoothed - currentOffset) > 1e-6f)
        {
            currentOffset = smoothed;
            RefreshAllByOffset();
        }

        if (isActive && Input.GetKeyDown(KeyCode.Escape))
        {
            DeactivateControl();
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left) return;

        if (!isActive)
        {
            ActivateControl();
        }
        else
        {
            DeactivateControl();
        }
    }

    void ActivateControl()
    {
        isActive = true;

        if (scalePanel != null) scalePanel.SetActive(true);
        if (knobRenderer != null) knobRenderer.material.color = Color.yellow;

        Debug.Log("粗调手轮控制激活：用鼠标滚轮沿本地绿箭头移动滑台 + 平滑连续运动");
    }

    void DeactivateControl()
    {
        isActive = false;

        if (scalePanel != null) scalePanel.SetActive(false);
        if (knobRenderer != null) knobRenderer.material.color = knobOriginalColor;

        Debug.Log("粗调手轮控制取消");
    }

    void RefreshAllByOffset()
    {
        UpdateStageAndExtras();

        // 1000 degrees per unit of offset. The default maximum offset of 0.05 turns the knob 50
        // degrees about local Z.
        float rotDeg = currentOffset * 1000f;
        knob.localEulerAngles = knobInitialEuler + new Vector3(0f, 0f, rotDeg);

        // InverseLerp clamps t to [0,1]. For example, offset 0.025 in [-0.05, 0.05] gives t =
        // 0.75, which maps to 20 + 0.75 × 40 = 50 mm.
        float t = Mathf.InverseLerp(minOffset, maxOffset, currentOffset);
        currentMm = Mathf.Lerp(minMm, maxMm, t);

        UpdateScaleUI();
        UpdateInterferenceCoarse();

        // ===== 记录考试粗调状态 =====
        float monitorReading = currentMm;

        // 评分读数优先使用真实 X 读数
        if (useRealReadingForExam && realReadingSource != null)
        {
            monitorReading = realReadingSource.currentReading;
        }

        examReading = monitorReading;
        // With the default window, the coarse step counts as good only while the reading is in
        // [49.5, 50.5].
        examReadingInWindow = examReading >= examMinReading && examReading <= examMaxReading;

        if (examScoreManager != null)
        {
            // Runs on every refresh, so the manager gets one reading for each frame in which the
            // smoothed offset changes.
            examScoreManager.RecordCoarseReading(examReading);
        }

        // ===== 记录考试粗调状态 =====
    }

    void UpdateStageAndExtras()
    {
        // 主体滑台：始终沿它自己的绿色箭头移动
        Vector3 stageOffset = stage.TransformDirection(localMoveAxis).normalized * currentOffset;
        // The axis is converted with the stage's current rotation and normalised, so currentOffset
        // is a world distance. The position is absolute from the start pose, so repeated refreshes
        // never drift.
        stage.position = stageInitialPos + stageOffset;

        // 左右镜：必须是主体滑台的子物体，这样会自动绑定
        // 这里不再单独移动它们，避免和父物体移动叠加

        // 额外物体按相同位移同步移动
        if (extraObjects != null && extraInitialPos != null)
        {
            // Bounded by both lengths in case extraObjects is resized after Start captured its
            // positions.
            for (int i = 0; i < extraObjects.Length && i < extraInitialPos.Length; i++)
            {
                if (extraObjects[i] != null)
                {
                    extraObjects[i].position = extraInitialPos[i] + stageOffset;
                }
            }
        }
    }

    void UpdateScaleUI()
    {
        if (scaleSlider != null)
        {
            scaleSlider.minValue = 0f;
            scaleSlider.maxValue = 1f;
            // The slider always runs from 0 to 1 and shows the reading's fraction of the
            // minMm–maxMm span.
            scaleSlider.value = Mathf.InverseLerp(minMm, maxMm, currentMm);
        }

        if (scaleText != null)
        {
            scaleText.text = $"主尺读数：{currentMm:F2} mm";
        }
    }

    void UpdateInterferenceCoarse()
    {
        if (interfereUI == null) return;

        // Linear in the reading. For example, currentMm 40 with the defaults gives 0.0002 + (40 −
        // 38) × 0.00005 = 0.0003, and exactly 38 mm gives dAtTarget.
        interfereUI.DCoarse = dAtTarget + (currentMm - targetMm) * dPerMm;
    }

    public float GetCurrentMm()
    {
        return currentMm;
    }

    // ===== 考试粗调状态读取 =====
    public float GetExamReading()
    {
        return examReading;
    }

    public bool IsExamReadingInWindow()
    {
        return examReadingInWindow;
    }
    // ===== 考试粗调状态读取 =====
}
