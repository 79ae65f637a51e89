/*
 * Switches the scene between practice and exam layouts. It shows one object group and hides the
 * other, and moves chosen UI roots between two poses. The practice pose of each root is captured
 * from the scene in Awake, before any change. The exam pose comes from the Inspector. SetMode also
 * writes the mode to the static ModePanelUI.SelectedMode and to the instance. It calls
 * MirrorAlignmentController.ResetForNewSession, but only when going from practice to exam. Start
 * and RefreshUI read the mode back from ModePanelUI rather than from this component's own field.
 */
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// One UI root with two layouts: the practice pose is filled at runtime, and the exam pose is set
/// in the Inspector.
/// </summary>
[System.Serializable]
public class ModeLayoutItem
{
    // 需要换挡的 UI 根节点
    public RectTransform target;

    // 考试模式中该对象的局部坐标
    public Vector3 examAnchoredPosition;

    // 是否覆盖考试模式缩放
    public bool overrideExamScale;

    /// <summary>
    /// Not saved with the scene; CapturePracticeLayout fills these from the target at Awake.
    /// </summary>
    [System.NonSerialized]
    public Vector3 practiceAnchoredPosition;

    [System.NonSerialized]
    public Vector3 practiceScale;

    // 考试模式中该对象的缩放值
    public Vector3 examScale = Vector3.one;
}

[DisallowMultipleComponent]
[DefaultExecutionOrder(100)]
public class CameraModeSwitcher : MonoBehaviour
{
    [Header("模式管理器")]
    [Tooltip("用于同步当前练习/考试模式、计时和评分会话。")]
    public ModePanelUI modePanelUI;

    [Header("练习模式显示，考试模式关闭")]
    [FormerlySerializedAs("closeWhenEnterInnovation"), FormerlySerializedAs("openWhenBackBase")]
    public GameObject[] practiceOnlyUI;

    [Header("考试模式显示，练习模式关闭")]
    [FormerlySerializedAs("openWhenEnterInnovation"), FormerlySerializedAs("closeWhenBackBase")]
    public GameObject[] examOnlyUI;

    [Header("考试模式 UI 位置")]
    [Tooltip("启动时自动保存这些对象的练习模式位置；考试模式使用这里设置的位置。")]
    public ModeLayoutItem[] examLayoutItems;

    [Tooltip("场景启动时使用的初始模式。")]
    public WorkMode currentMode = WorkMode.Practice;

    [Header("初始化")]
    [Tooltip("启动时按照下方 Current Mode 初始化模式管理器和 UI。")]
    public bool applySelectedModeOnStart = true;

    void Awake()
    {
        if (modePanelUI == null)
        {
            // Fallback lookup; it may remain null, and every later use checks for that.
            modePanelUI = FindObjectOfType<ModePanelUI>();
        }

        // Must run before any layout is applied, because capturing after a switch to exam would
        // store the exam pose as the practice one.
        CapturePracticeLayout();
    }

    void Start()
    {
        // With this off, both object groups stay as authored until SetMode or RefreshUI runs.
        if (!applySelectedModeOnStart) return;
        SetMode(ModePanelUI.SelectedMode);
    }

    public void SetPracticeMode()
    {
        SetMode(WorkMode.Practice);
    }

    public void SetExamMode()
    {
        SetMode(WorkMode.Exam);
    }

    public void ToggleMode()
    {
        WorkMode nextMode = currentMode == WorkMode.Practice ? WorkMode.Exam : WorkMode.Practice;
        SetMode(nextMode);
    }

    public void SetMode(WorkMode mode)
    {
        // Uses the old value before it is overwritten. Only practice-to-exam resets the alignment
        // session; exam-to-exam and exam-to-practice do not.
        if (currentMode == WorkMode.Practice && mode == WorkMode.Exam)
        {
            MirrorAlignmentController.ResetForNewSession();
        }

        currentMode = mode;
        // The static is written even when modePanelUI is null, so Start and RefreshUI still have a
        // mode to fall back on.
        ModePanelUI.SelectedMode = mode;
        if (modePanelUI != null)
        {
            modePanelUI.SetMode(mode);
        }

        ApplyModeObjectState();
        Debug.Log($"练习/考试 UI 已切换为：{mode}");
    }

    public void RefreshUI()
    {
        // Pulls the mode from outside without calling modePanelUI.SetMode or the session reset, so
        // it only re-syncs visibility and layout.
        currentMode = modePanelUI != null
            ? modePanelUI.currentMode
            : ModePanelUI.SelectedMode;
        ApplyModeObjectState();
    }

    private void ApplyModeObjectState()
    {
        bool isPractice = currentMode == WorkMode.Practice;
        SetObjectsActive(practiceOnlyUI, isPractice);
        SetObjectsActive(examOnlyUI, !isPractice);
        ApplyLayout(isPractice);
    }

    private void CapturePracticeLayout()
    {
        if (examLayoutItems == null) return;

        foreach (ModeLayoutItem item in examLayoutItems)
        {
            if (item == null || item.target == null) continue;
            item.practiceAnchoredPosition = item.target.anchoredPosition3D;
            item.practiceScale = item.target.localScale;
        }
    }

    private void ApplyLayout(bool isPractice)
    {
        if (examLayoutItems == null) return;

        foreach (ModeLayoutItem item in examLayoutItems)
        {
            if (item == null || item.target == null) continue;
            item.target.anchoredPosition3D = isPractice ? item.practiceAnchoredPosition : item.examAnchoredPosition;
            // Exam scale is used only when overrideExamScale is set. For example, in exam mode
            // with the override off, the item keeps the scale captured in Awake.
            item.target.localScale = isPractice || !item.overrideExamScale
                ? item.practiceScale
                : item.examScale;
        }
    }

    private static void SetObjectsActive(GameObject[] objects, bool active)
    {
        // A null array or a null entry is skipped rather than treated as an error.
        if (objects == null) return;

        foreach (GameObject obj in objects)
        {
            if (obj != null)
            {
                obj.SetActive(active);
            }
        }
    }
}
