/*
 * Switches the experiment display between a point-alignment screen panel and an interference view,
 * and drives a pulsing scroll hint and a switch button whose look follows the alignment state. It
 * exposes itself through a static Instance set in Awake, so the knob scripts can call
 * EnterPointMode, HidePointMode, ExitAdjustmentMode and ShowHint. It reads the static offset
 * shared by MirrorAlignmentController both to place the adjustable UI group and to decide whether
 * a switch counts as aligned. Score events go to an ExamScoreManager, which is found in the scene
 * on first need if none is assigned.
 */
using UnityEngine;
using UnityEngine.UI;

public class ExperimentModeManager : MonoBehaviour
{
    /// <summary>
    /// Set by the last instance to run Awake; callers check it for null before use.
    /// </summary>
    public static ExperimentModeManager Instance;

    [Header("UI 面板")]
    public GameObject screenPanel;
    public GameObject interferenceUI;
    public RectTransform adjustableGroup;

    [Header("交互组件")]
    public Button switchBtn;
    public GameObject scrollHint;

    [Header("考试评分")]
    public ExamScoreManager examScoreManager;

    private Image btnImage;
    private CanvasGroup hintCanvasGroup;

    void Awake() { Instance = this; }

    void Start()
    {
        if (screenPanel != null) screenPanel.SetActive(false);
        if (interferenceUI != null) interferenceUI.SetActive(false);

        if (scrollHint != null)
        {
            scrollHint.SetActive(false);
            hintCanvasGroup = scrollHint.GetComponent<CanvasGroup>();
        }

        if (switchBtn != null)
        {
            btnImage = switchBtn.GetComponent<Image>();
            switchBtn.gameObject.SetActive(false);
            // The button starts hidden and is only shown through EnterPointMode.
            switchBtn.onClick.AddListener(ToggleMode);
        }

        // 进场瞬间直接纠偏位置
        SyncPositionImmediately();
    }

    // 强制对齐位置：沿用数据走，但瞬间改掉当前位置
    public void SyncPositionImmediately()
    {
        if (adjustableGroup != null)
        {
            adjustableGroup.anchoredPosition = MirrorAlignmentController.currentTotalOffset;
            // Forces the layout to rebuild now, so the moved group appears at its new place in the
            // same frame.
            Canvas.ForceUpdateCanvases();
        }
    }

    public void EnterPointMode()
    {
        // While the interference view is open, selecting a knob must not bring the screen panel
        // back, so the call does nothing.
        if (interferenceUI != null && interferenceUI.activeSelf) return;

        SyncPositionImmediately();
        if (screenPanel != null) screenPanel.SetActive(true);
        if (interferenceUI != null) interferenceUI.SetActive(false);
        if (switchBtn != null) switchBtn.gameObject.SetActive(true);
    }

    public void HidePointMode()
    {
        if (screenPanel != null) screenPanel.SetActive(false);
        if (switchBtn != null) switchBtn.gameObject.SetActive(false);
        ShowHint(false);
    }

    public void ExitAdjustmentMode()
    {
        if (screenPanel != null) screenPanel.SetActive(false);
        if (interferenceUI != null) interferenceUI.SetActive(false);
        if (switchBtn != null) switchBtn.gameObject.SetActive(false);
        ShowHint(false);
    }

    public void NotifyFringeFineTuned()
    {
        ExamScoreManager scoreManager = GetScoreManager();
        if (scoreManager != null)
        {
            scoreManager.RecordFringeFineTuneDone(true);
        }
    }

    private ExamScoreManager GetScoreManager()
    {
        if (examScoreManager == null)
        {
            // Cached after the first successful search so later calls skip the scene lookup; if
            // none exists it stays null and is searched again next time.
            examScoreManager = FindAnyObjectByType<ExamScoreManager>();
        }

        return examScoreManager;
    }

    public void ShowHint(bool show)
    {
        if (scrollHint != null) scrollHint.SetActive(show);
    }

    public void ToggleMode()
    {
        if (screenPanel == null || interferenceUI == null) return;

        // The active panel decides the direction: from screen mode the toggle goes to
        // interference, otherwise back to screen mode. Both panel references must be set or
        // nothing happens.
        bool isScreenMode = screenPanel.activeSelf;

        if (isScreenMode)
        {
            // 只有“真的”调平时 (Offset接近0)，才记录准直完成
            if (MirrorAlignmentController.currentTotalOffset.magnitude < 10f)
            {
                ExamScoreManager scoreManager = GetScoreManager();
                if (scoreManager != null)
                {
                    scoreManager.RecordCollimationDone(true);
                }
            }

            // 加一点点噪声，让后续每一次实验的起始条纹都不一样
            InterfereUIController ctrl = interferenceUI.GetComponent<InterfereUIController>();
            if (ctrl != null)
            {
                // The offsets are added to the current values, so each switch into interference
                // shifts tilt by at most 0.0004 and DFine by at most 0.00005 on top of what is
                // there.
                ctrl.tiltX += Random.Range(-0.0004f, 0.0004f);
                ctrl.tiltY += Random.Range(-0.0004f, 0.0004f);
                ctrl.DFine += Random.Range(-0.00005f, 0.00005f);
            }
        }

        screenPanel.SetActive(!isScreenMode);
        interferenceUI.SetActive(isScreenMode);

        if (isScreenMode)
        {
            ShowHint(false);
        }
        else
        {
            // Returning to screen mode only shows the hint while some mirror knob is still
            // selected.
            if (MirrorAlignmentController.IsAnyKnobSelected()) ShowHint(true);
        }
    }

    void Update()
    {
        if (scrollHint != null && scrollHint.activeSelf)
        {
            // PingPong over 0..0.6 plus 0.4 makes the alpha sweep between 0.4 and 1.0, rising for
            // 0.3 seconds and falling for 0.3 because time is doubled.
            float alpha = 0.4f + Mathf.PingPong(Time.time * 2.0f, 0.6f);
            if (hintCanvasGroup != null) hintCanvasGroup.alpha = alpha;
        }

        if (screenPanel != null && screenPanel.activeSelf)
        {
            // Uses the same threshold of 10 as ToggleMode, so the button is enabled exactly when a
            // switch would record collimation.
            bool canSwitch = (MirrorAlignmentController.currentTotalOffset.magnitude < 10f);
            switchBtn.interactable = canSwitch;
            if (btnImage != null)
            {
                Color targetColor = canSwitch ? new Color(0, 0.6f, 1f, 1f) : new Color(0.3f, 0.3f, 0.3f, 0.6f);
                // Lerp with deltaTime times 5 eases the color and scale toward their targets over
                // several frames instead of snapping; when switching is allowed, the target scale
                // pulses by plus or minus 5 percent.
                btnImage.color = Color.Lerp(btnImage.color, targetColor, Time.deltaTime * 5f);
                float scale = canSwitch ? 1f + Mathf.Sin(Time.time * 4f) * 0.05f : 1f;
                switchBtn.transform.localScale = Vector3.Lerp(switchBtn.transform.localScale, new Vector3(scale, scale, 1f), Time.deltaTime * 5f);
            }
        }
        else if (interferenceUI != null && interferenceUI.activeSelf)
        {
            switchBtn.interactable = true;
            if (btnImage != null) btnImage.color = Color.Lerp(btnImage.color, new Color(0, 0.6f, 1f, 1f), Time.deltaTime * 5f);
        }
    }
}
