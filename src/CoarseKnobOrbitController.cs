/*
 * Coarse adjustment knob: a left click toggles it, and while it is active each mouse scroll
 * changes InterfereUIController.DCoarse within a clamp. The same scroll also spins the knob visual
 * and every orbit pivot in step. On activation it clears mirror selection and deactivates the fine
 * knob, so only one control takes the wheel. It also shows a hint through ExperimentModeManager.
 * RefreshVisual is the single place that ties the highlight, the windows and the zoom camera to
 * isActive; Start, clicks and Deactivate all go through it.
 */
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// A pivot that turns by scroll times anglePerScroll about localAxis, in the pivot's own space.
/// </summary>
[System.Serializable]
public class CoarseOrbitGroup
{
    [Header("圆弧旋转中心")]
    public Transform pivot;

    [Header("局部旋转轴")]
    public Vector3 localAxis = new Vector3(0f, 0f, 1f);

    [Header("每滚轮单位对应的旋转角度")]
    public float anglePerScroll = 200f;
}

public class CoarseKnobOrbitController : MonoBehaviour, IPointerClickHandler
{
    [Header("粗调功能")]
    public InterfereUIController interfereUI;

    [Tooltip("每滚轮单位对应的 DCoarse 改变量（默认按细调 2e-7 的 100 倍）")]
    public float coarsePerScroll = 0.00002f;

    [Tooltip("限制 DCoarse 范围")]
    public float minCoarse = -0.005f;
    public float maxCoarse = 0.005f;

    [Header("粗调按钮本体")]
    public Transform knobVisual;

    [Tooltip("粗调按钮本体每滚轮单位的视觉旋转角度")]
    public float knobRotatePerScroll = 180f;

    [Header("主圆弧运动")]
    public CoarseOrbitGroup mainOrbit;

    [Header("额外一起转动的物体组")]
    public CoarseOrbitGroup[] extraOrbits;

    [Header("可选：进入粗调时自动关闭细调")]
    public SimpleFineKnobController fineController;

    [Header("显示与高亮")]
    public Renderer knobRenderer;
    public Color activeColor = Color.yellow;

    [Header("附加窗口（可选）")]
    public GameObject coarseWindow1;
    public GameObject coarseWindow2;
    public GameObject coarseWindow3;
    public GameObject linkedZoomCamera;

    [Header("状态")]
    public bool isActive = false;

    private Color originalColor;
    /// <summary>
    /// A local copy of DCoarse, read from interfereUI only in Start; each scroll clamps it and
    /// pushes it back out.
    /// </summary>
    private float currentCoarse = 0f;

    void Start()
    {
        if (knobRenderer == null)
            knobRenderer = GetComponent<Renderer>();

        if (knobRenderer != null)
            originalColor = knobRenderer.material.color;

        if (interfereUI != null)
        {
            // 启动时读取当前粗调，避免和现有数据打架
            currentCoarse = interfereUI.DCoarse;
        }

        // Hides the windows and zoom camera whatever their state in the scene, since isActive
        // starts false.
        SetCoarseUIVisible(false);
        RefreshVisual();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left)
            return;

        isActive = !isActive;

        if (isActive)
        {
            // 点亮粗调前，先取消纸面选中状态
            MirrorAlignmentController.DeselectAll();

            // 粗调按钮被点亮时，自动关闭细调
            if (fineController != null)
            {
                fineController.Deactivate();
            }

            if (ExperimentModeManager.Instance != null)
            {
                ExperimentModeManager.Instance.ShowHint(true);
            }
        }
        else
        {
            if (ExperimentModeManager.Instance != null)
            {
                ExperimentModeManager.Instance.ShowHint(false);
            }
        }

        RefreshVisual();
    }

    void Update()
    {
        if (!isActive)
            return;

        float scroll = Input.GetAxis("Mouse ScrollWheel");

        if (Mathf.Abs(scroll) > 0.0001f)
        {
            // 1) 修改 DCoarse
            currentCoarse = Mathf.Clamp(currentCoarse + scroll * coarsePerScroll, minCoarse, maxCoarse);

            if (interfereUI != null)
            {
                interfereUI.DCoarse = currentCoarse;
            }

            // 2) 按钮本体转动
            if (knobVisual != null)
            {
                knobVisual.Rotate(Vector3.forward, scroll * knobRotatePerScroll, Space.Self);
            }

            // 3) 主圆弧运动
            RotateOrbit(mainOrbit, scroll);

            // 4) 额外一起运动的组
            if (extraOrbits != null)
            {
                for (int i = 0; i < extraOrbits.Length; i++)
                {
                    RotateOrbit(extraOrbits[i], scroll);
                }
            }
        }

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Deactivate();
        }
    }

    void RotateOrbit(CoarseOrbitGroup orbit, float scroll)
    {
        if (orbit == null || orbit.pivot == null)
            return;

        // A zero or near-zero axis set in the Inspector falls back to local forward instead of
        // giving an undefined rotation.
        Vector3 axis = orbit.localAxis.sqrMagnitude > 0.0001f ? orbit.localAxis.normalized : Vector3.forward;
        orbit.pivot.Rotate(axis, scroll * orbit.anglePerScroll, Space.Self);
    }

    /// <summary>
    /// Public so other controls can switch this knob off. It also hides the hint, and RefreshVisual
    /// removes the tint and the windows.
    /// </summary>
    public void Deactivate()
    {
        isActive = false;

        if (ExperimentModeManager.Instance != null)
        {
            ExperimentModeManager.Instance.ShowHint(false);
        }

        RefreshVisual();
    }

    void RefreshVisual()
    {
        if (knobRenderer != null)
        {
            knobRenderer.material.color = isActive ? activeColor : originalColor;
        }

        SetCoarseUIVisible(isActive);
    }

    void SetCoarseUIVisible(bool state)
    {
        if (coarseWindow1 != null) coarseWindow1.SetActive(state);
        if (coarseWindow2 != null) coarseWindow2.SetActive(state);
        if (coarseWindow3 != null) coarseWindow3.SetActive(state);
        if (linkedZoomCamera != null) linkedZoomCamera.SetActive(state);
    }
}
