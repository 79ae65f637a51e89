/*
 * Switches the lab between practice and exam mode. A mode chosen earlier through the static
 * SelectedMode is applied in Start, and later button calls go through the same routine. That
 * routine starts a scoring session when needed, starts or stops the exam clock, relabels the UI
 * and toggles the mode-specific objects. Each frame, practice mode shows the live score from the
 * score manager and exam mode shows an mm:ss countdown.
 */
using UnityEngine;
using TMPro;

public class ModePanelUI : MonoBehaviour
{
    // 教学页面按钮会先写入这里
    public static WorkMode SelectedMode = WorkMode.Practice;
    [Header("UI")]
    public TMP_Text modeText;   // 显示当前模式：练习 / 考试
    public TMP_Text infoText;   // 显示得分或考试状态
    public TMP_Text countdownText; // 考试模式倒计时
    [Header("考试时长（秒）")]
    public bool useScoreManagerTimeLimit = true;
    /// <summary>
    /// Used as the exam length unless useScoreManagerTimeLimit copies the manager's limit over it
    /// each time a mode is applied.
    /// </summary>
    public float examDurationSeconds = 600f;

    [Header("评分管理器")]
    public ExamScoreManager scoreManager;

    [Header("当前模式")]
    public WorkMode currentMode = WorkMode.Practice;

    [Header("显示文本")]
    public string practiceModeLabel = "练习模式";
    public string examModeLabel = "考试模式";

    [Header("练习模式显示，考试模式关闭")]
    public GameObject[] practiceOnlyObjects;

    [Header("考试模式显示，练习模式关闭")]
    public GameObject[] examOnlyObjects;

    [Header("考试模式需要强制关闭的对象")]
    public GameObject[] hideInExamObjects;

    [Header("练习模式需要强制关闭的对象")]
    public GameObject[] hideInPracticeObjects;

    /// <summary>
    /// -1 while no exam timer is started; running out keeps the start time.
    /// </summary>
    private float examStartTime = -1f;
    private bool examTimerRunning = false;
    private bool scoreSessionStarted = false;

    void Start()
    {
        if (countdownText == null)
        {
            // Fallback lookup of a scene object by the exact name "倒计时".
            GameObject countdownObj = GameObject.Find("倒计时");
            if (countdownObj != null)
                countdownText = countdownObj.GetComponent<TMP_Text>();
        }

        ApplySelectedModeToSystem(SelectedMode);
    }

    void Update()
    {
        if (currentMode == WorkMode.Practice)
        {
            UpdatePracticeInfo();
        }
        else
        {
            UpdateExamInfo();
        }
    }

    public void SetPracticeMode()
    {
        ApplySelectedModeToSystem(WorkMode.Practice);
    }

    public void SetExamMode()
    {
        ApplySelectedModeToSystem(WorkMode.Exam);
    }
    public void SetMode(WorkMode mode)
    {
        ApplySelectedModeToSystem(mode);
    }

    private void ApplySelectedModeToSystem(WorkMode mode)
    {
        currentMode = mode;
        SelectedMode = mode;

        if (scoreManager != null)
        {
            // A new session starts only on first use, when the manager has no data, or when the
            // mode differs, so re-selecting the same mode keeps the current session and its
            // scores.
            if (!scoreSessionStarted || scoreManager.data == null || scoreManager.data.mode != mode)
            {
                scoreManager.StartSession(mode);
                scoreSessionStarted = true;
            }

            if (useScoreManagerTimeLimit)
                examDurationSeconds = scoreManager.examTimeLimitSeconds;
        }

        if (mode == WorkMode.Exam)
        {
            // The clock restarts on every switch into exam mode, even when the session above was
            // kept.
            StartExamTimer();
        }
        else
        {
            StopExamTimer();
        }

        RefreshUI();
        ApplyModeObjectState();

        Debug.Log("当前实验模式已切换为：" + mode);
    }

    private void StartExamTimer()
    {
        examStartTime = Time.time;
        examTimerRunning = true;
    }

    private void StopExamTimer()
    {
        examStartTime = -1f;
        examTimerRunning = false;
    }

    public void RefreshUI()
    {
        if (modeText != null)
        {
            modeText.text = currentMode == WorkMode.Practice ? practiceModeLabel : examModeLabel;
        }

        if (currentMode == WorkMode.Practice)
        {
            UpdatePracticeInfo();
        }
        else
        {
            UpdateExamInfo();
        }
    }

    private void UpdatePracticeInfo()
    {
        if (countdownText != null)
            countdownText.text = string.Empty;

        if (infoText == null)
        {
            return;
        }

        float score = 0f;

        if (scoreManager != null)
        {
            // Evaluate runs every frame in practice mode, so the shown score follows the current
            // data without any event.
            ScoreReport result = scoreManager.Evaluate();
            score = result.totalScore;
        }

        infoText.text = $"当前得分：{score:F1}";
    }

    private void UpdateExamInfo()
    {
        if (infoText != null)
            infoText.text = string.Empty;

        // Before the timer starts, the full duration is shown; once it has run out, zero.
        if (!examTimerRunning)
        {
            SetCountdownText(examStartTime < 0f ? examDurationSeconds : 0f);
            return;
        }

        float elapsed = Time.time - examStartTime;
        // Example: with a 600 s limit and 599.4 s elapsed, 0.6 remains and shows as 00:01;
        // anything past 600 clamps to 0.
        float remaining = Mathf.Max(0f, examDurationSeconds - elapsed);

        SetCountdownText(remaining);

        // At zero the running flag drops while examStartTime stays set, so later frames take the
        // early branch and keep showing 00:00.
        if (remaining <= 0f)
        {
            examTimerRunning = false;
            SetCountdownText(0f);
        }
    }

    private void SetCountdownText(float seconds)
    {
        if (countdownText == null)
            return;

        countdownText.text = FormatRemainingTime(seconds);
    }

    private string FormatRemainingTime(float seconds)
    {
        // Rounds up so a partial second still counts: 61.2 s becomes 62 and shows "01:02", and 0.4
        // s shows "00:01".
        int totalSeconds = Mathf.CeilToInt(seconds);
        int minutes = totalSeconds / 60;
        int remainSeconds = totalSeconds % 60;
        return $"{minutes:00}:{remainSeconds:00}";
    }

    private void ApplyModeObjectState()
    {
        bool isPractice = currentMode == WorkMode.Practice;
        bool isExam = currentMode == WorkMode.Exam;

        SetObjectsActive(practiceOnlyObjects, isPractice);
        SetObjectsActive(examOnlyObjects, isExam);

        if (isExam)
        {
            // Applied after examOnlyObjects, so an object in both lists ends hidden in exam mode.
            SetObjectsActive(hideInExamObjects, false);
        }

        if (isPractice)
        {
            // These lists are only switched off; nothing here switches them back on when the mode
            // changes.
            SetObjectsActive(hideInPracticeObjects, false);
        }
    }

    private void SetObjectsActive(GameObject[] objects, bool active)
    {
        if (objects == null)
            return;

        foreach (GameObject obj in objects)
        {
            if (obj != null)
            {
                obj.SetActive(active);
            }
        }
    }

    public bool IsPracticeMode()
    {
        return currentMode == WorkMode.Practice;
    }

    public bool IsExamMode()
    {
        return currentMode == WorkMode.Exam;
    }
}
