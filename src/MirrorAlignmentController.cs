/*
 * Lets the player select one of several mirror knobs by clicking and turn it with the mouse wheel.
 * All knobs share one static offset and one static selection. In screen mode the wheel adds to the
 * shared offset, which positions the adjustable UI group and sets the interference tilt. In
 * interference mode the wheel nudges the linked controller's tilt directly and reports fringe fine
 * tuning. ExperimentModeManager.Instance switches panels and shows the hint, and
 * ResetForNewSession draws a fresh random offset and pushes it to every knob.
 */
using UnityEngine;

public class MirrorAlignmentController : MonoBehaviour
{
    public float scrollSensitivity = 45.0f;

    [Header("UI 引用")]
    public RectTransform adjustableGroup;

    [Header("旋钮配置")]
    [Tooltip("如果是调节光程差的细调旋钮，请勾选此项")]
    public bool isFineTuneKnob = false;

    public Vector2 moveDirection;
    public Color highlightColor = new Color(0, 0.8f, 1);

    [Header("联动干涉参数")]
    public InterfereUIController interfereUI;
    public bool invertX = false;
    public bool invertY = false;

    public float tiltPerPixel = 0.000001f;

    /// <summary>
    /// Shared by all knobs and read by ExperimentModeManager, where a magnitude under 10 counts as
    /// aligned.
    /// </summary>
    public static Vector2 currentTotalOffset;
    private static MirrorAlignmentController selectedKnob;
    /// <summary>
    /// Static, so only the first knob to wake randomizes the offset; ResetForNewSession sets it
    /// too, so later Awakes keep the new value.
    /// </summary>
    private static bool isInitialized;
    private Renderer rend;
    private Color originalColor;

    public static bool IsAnyKnobSelected()
    {
        return selectedKnob != null;
    }

    public static void DeselectAll()
    {
        if (selectedKnob != null)
        {
            selectedKnob.DeselectThis();
        }

        selectedKnob = null;
    }

    public static void ResetForNewSession()
    {
        DeselectAll();
        RandomizeInitialOffset();
        isInitialized = true;

        // FindObjectsOfTypeAll also returns inactive objects and assets; the scene check keeps
        // only knobs that belong to a loaded scene.
        MirrorAlignmentController[] knobs = Resources.FindObjectsOfTypeAll<MirrorAlignmentController>();
        foreach (MirrorAlignmentController knob in knobs)
        {
            if (knob == null) continue;
            if (!knob.gameObject.scene.IsValid()) continue;

            knob.DeselectThis();
            knob.ApplyOffsetToUI();
            // force is true so the tilt is rewritten even while the interference view is open.
            knob.ApplyOffsetToInterference(true);
        }

        if (ExperimentModeManager.Instance != null)
        {
            ExperimentModeManager.Instance.ExitAdjustmentMode();
            ExperimentModeManager.Instance.SyncPositionImmediately();
        }

        Debug.Log("新实验会话已重置三点校准状态。");
    }

    static void RandomizeInitialOffset()
    {
        // Example: a draw of (3, -4) has magnitude 5, under 10, so it becomes (103, 96); the added
        // shift keeps a session from starting already aligned.
        currentTotalOffset = new Vector2(Random.Range(-100f, 150f), Random.Range(-100f, 100f));
        if (currentTotalOffset.magnitude < 10f) currentTotalOffset += new Vector2(100f, 100f);
    }

    void Awake()
    {
        if (!isInitialized)
        {
            RandomizeInitialOffset();
            isInitialized = true;
        }
    }

    void Start()
    {
        rend = GetComponent<Renderer>();

        if (rend != null)
        {
            originalColor = rend.material.color;
        }

        ApplyOffsetToUI();
        ApplyOffsetToInterference(false);
    }

    void OnMouseDown()
    {
        if (ExperimentModeManager.Instance == null) return;

        bool isInterferenceMode = ExperimentModeManager.Instance.interferenceUI.activeSelf;

        // Clicking the selected knob again deselects it and, in screen mode, hides the panel;
        // clicking a different knob moves the selection to it.
        if (selectedKnob == this)
        {
            selectedKnob = null;
            DeselectThis();

            if (!isInterferenceMode)
            {
                ExperimentModeManager.Instance.HidePointMode();
            }
        }
        else
        {
            // An active fine knob is switched off first so that it does not also respond while
            // this knob is selected.
            FineKnobController fineKnob = Object.FindAnyObjectByType<FineKnobController>();
            if (fineKnob != null && fineKnob.isActive)
            {
                fineKnob.DeactivateKnob();
            }

            if (selectedKnob != null) selectedKnob.DeselectThis();
            selectedKnob = this;

            if (rend != null)
            {
                rend.material.color = highlightColor;
            }

            if (!isInterferenceMode)
            {
                ExperimentModeManager.Instance.EnterPointMode();
            }
            ExperimentModeManager.Instance.ShowHint(true);
        }
    }

    public void DeselectThis()
    {
        if (rend != null)
        {
            rend.material.color = originalColor;
        }
    }

    void Update()
    {
        if (selectedKnob != this) return;

        // 检测 ESC 键退出调节
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            selectedKnob = null;
            DeselectThis();
            if (ExperimentModeManager.Instance != null)
            {
                ExperimentModeManager.Instance.ExitAdjustmentMode();
            }
            return;
        }

        float scroll = Input.GetAxis("Mouse ScrollWheel");
        if (Mathf.Abs(scroll) > 0.0001f)
        {
            // In screen mode the offset moves by moveDirection times scroll times
            // scrollSensitivity; for example, scroll 0.1 with sensitivity 45 and direction (1, 0)
            // moves the group 4.5 units right.
            if (!ExperimentModeManager.Instance.interferenceUI.activeSelf)
            {
                // 纯光路逻辑：平移 adjustableGroup
                currentTotalOffset += moveDirection * scroll * scrollSensitivity;
                ApplyOffsetToUI();
                ApplyOffsetToInterference();
            }
            else if (interfereUI != null)
            {
                // 滚轮灵敏度
                float wheelSensitivity = 0.08f;

                // Example: scroll 0.1, sensitivity 45, tiltPerPixel 0.000001 and factor 0.08 give
                // 3.6e-7 per step, finer than the 4.5e-6 that the same scroll produces through the
                // offset in screen mode.
                float value = scroll * scrollSensitivity * tiltPerPixel * wheelSensitivity;

                // 应用到对应的轴
                if (moveDirection.x != 0)
                {
                    interfereUI.tiltX += value * (invertX ? -1 : 1);
                }
                if (moveDirection.y != 0)
                {
                    interfereUI.tiltY += value * (invertY ? -1 : 1);
                }

                if (ExperimentModeManager.Instance != null)
                {
                    ExperimentModeManager.Instance.NotifyFringeFineTuned();
                }
            }
        }
    }

    void ApplyOffsetToUI()
    {
        if (adjustableGroup != null)
        {
            adjustableGroup.anchoredPosition = currentTotalOffset;
        }
    }

    void ApplyOffsetToInterference(bool force = false)
    {
        if (interfereUI == null) return;

        // Without force, tilt is only derived from the offset in screen mode, so fine adjustments
        // made in interference mode are not overwritten.
        if (!force && ExperimentModeManager.Instance != null &&
            ExperimentModeManager.Instance.interferenceUI.activeSelf)
        {
            return;
        }

        // Tilt is proportional to the offset; for example, an offset of (100, 0) with tiltPerPixel
        // 0.000001 gives tiltX 0.0001.
        interfereUI.tiltX = currentTotalOffset.x * tiltPerPixel * (invertX ? -1 : 1);
        interfereUI.tiltY = currentTotalOffset.y * tiltPerPixel * (invertY ? -1 : 1);
    }

}
