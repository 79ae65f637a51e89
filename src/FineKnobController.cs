/*
 * Left-clicking the fine knob toggles fine-adjust mode. Turning it on first switches off an active
 * coarse knob and clears mirror selection. While the mode is active, the mouse wheel shifts a
 * cached `DFine` value within limits, writes it into the interference UI and reports fine-tuning
 * to the experiment mode manager. It can also slide the stage and spin the knob model.
 * `UpdateStatus` is the single place that applies the on/off state to the fringe canvas, knob
 * colour and hints. A click, Escape or `DeactivateKnob` turns the mode off.
 */
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// 细调旋钮
/// 点击细调旋钮打开 / 关闭细调模式
/// 细调模式下，鼠标滚轮调节 DFine
/// </summary>
public class FineKnobController : MonoBehaviour, IPointerClickHandler
{
    [Header("干涉条纹 UI（细调时显示）")]
    public GameObject interfereCanvas;
    public InterfereUIController interfereUI;

    [Header("相机（不再使用，可留空）")]
    public GameObject fineZoomCamera;   // 细调相机（放大相机）

    [Header("物理模型（可选）")]
    public Transform stage;    // 移动平面
    public Transform knob;     // 细调旋钮本体

    [Header("是否同时移动滑台（可选）")]
    public bool moveStage = false;

    [Header("当前状态")]
    public bool isActive = false;

    [Header("细调参数：滚轮 -> DFine")]
    [Tooltip("每滚轮单位，DFine 改变量（建议 1e-6 ~ 1e-5 之间）")]
    public float fineDPerScroll = 0.000002f;

    [Tooltip("限制 DFine 的范围，防止飞太远")]
    public float minDFine = -0.00005f;
    public float maxDFine = 0.00005f;

    public float fineMoveSpeed = 0.0001f;
    public Vector3 localMoveAxis = Vector3.forward;

    private Renderer knobRenderer;
    private Color originalColor;
    private float currentDFine;        // 当前细调 DFine

    void Start()
    {
        knobRenderer = GetComponent<Renderer>();
        if (knobRenderer != null)
        {
            // Remembered so the knob can return to its own colour after the cyan highlight.
            originalColor = knobRenderer.material.color;
        }

        // 初始状态：关闭细调相机 & 干涉条纹
        SetActiveVisual(false);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left)
            return;

        // 切换细调模式开关
        isActive = !isActive;

        if (isActive)
        {
            // 打开细调前关闭已开启的粗调
            CoarseKnobController coarse = FindAnyObjectByType<CoarseKnobController>();
            // The coarse knob's click handler is reused only when it reports itself active, so
            // that call switches it off.
            if (coarse != null && coarse.isActive)
            {
                coarse.OnPointerClick(eventData);
            }

            // 打开细调时，取消当前元素选中（避免同时出现红框和光线指向）
            MirrorAlignmentController.DeselectAll();
        }

        UpdateStatus();
    }

    /// <summary>供外部调用，强制关闭细调</summary>
    public void DeactivateKnob()
    {
        isActive = false;
        UpdateStatus();
    }

    /// <summary>更新旋钮颜色 & 干涉条纹显示</summary>
    private void UpdateStatus()
    {
        // 干涉条纹 / 细调模式开关
        SetActiveVisual(isActive);

        // 旋钮颜色提示
        if (knobRenderer != null)
        {
            knobRenderer.material.color = isActive ? Color.cyan : originalColor;
        }

        if (isActive && interfereUI != null)
        {
            // 打开细调模式：不再重置 DFine，保留当前条纹位置
            currentDFine = interfereUI.DFine;

            // 提示滚轮当前绑定的是细调
            if (ExperimentModeManager.Instance != null)
            {
                ExperimentModeManager.Instance.ShowHint(true);
            }
        }
        else
        {
            // 关闭细调模式：保留当前 DFine，不再重置
            if (ExperimentModeManager.Instance != null)
            {
                ExperimentModeManager.Instance.ShowHint(false);
                ExperimentModeManager.Instance.HidePointMode();
            }
        }
    }

    /// <summary>统一控制干涉条纹 UI 的显示与隐藏</summary>
    private void SetActiveVisual(bool state)
    {
        if (interfereCanvas != null)
            interfereCanvas.SetActive(state);

        if (fineZoomCamera != null)
            fineZoomCamera.SetActive(state);
    }

    void Update()
    {
        if (!isActive) return;

        // 只处理滚轮
        float wheel = Input.GetAxis("Mouse ScrollWheel");
        // Tiny axis noise below this threshold is ignored, so idle frames do not report
        // fine-tuning.
        if (Mathf.Abs(wheel) > 0.0001f)
        {
            // 只通过滚轮修改 DFine
            currentDFine += wheel * fineDPerScroll;
            // Example with defaults: a wheel value of 0.1 moves `DFine` by 2e-7. From 0, about 250
            // such steps reach the ±5e-5 limit.
            currentDFine = Mathf.Clamp(currentDFine, minDFine, maxDFine);

            // 写回 UI，用于刷新条纹
            if (interfereUI != null)
            {
                interfereUI.DFine = currentDFine;
            }

            // （可选）滑台移动、旋钮转动动画仍然保留
            if (moveStage && stage != null)
            {
                stage.Translate(localMoveAxis * wheel * fineMoveSpeed, Space.Self);
            }

            if (knob != null)
            {
                // The spin is 200 degrees per wheel unit, so a wheel value of 0.1 turns the knob
                // 20 degrees.
                knob.Rotate(Vector3.forward, wheel * 200f, Space.Self);
            }

            if (ExperimentModeManager.Instance != null)
            {
                // Sent on every frame with wheel input, so the manager is notified repeatedly
                // while the wheel turns.
                ExperimentModeManager.Instance.NotifyFringeFineTuned();
            }
        }

        // ESC 退出细调
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            // Escape has the same effect as clicking the knob off: the hints are hidden and the
            // cached `DFine` is kept.
            isActive = false;
            UpdateStatus();
        }
    }

    // 供外部调用：将细调参数归零
    public void ResetFine()
    {
        // Clears the cached value as well as the UI, so the next scroll starts from zero even if
        // the mode stays on.
        currentDFine = 0f;
        if (interfereUI != null)
        {
            interfereUI.DFine = 0f;
        }
    }
}
