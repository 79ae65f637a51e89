/*
 * Ends an exam once from a UI button. It finds the score manager if none is assigned, has each
 * data-recording bridge tied to that manager submit, and closes the manager's session. It then
 * switches the listed objects off and on.
 */
using UnityEngine;

public class EndExamUIController : MonoBehaviour
{
    [Header("评分管理器")]
    public ExamScoreManager examScoreManager;

    [Header("结束后要隐藏的物体（可添加多个）")]
    public GameObject[] objectsToHideAfterEnd;

    [Header("结束后要显示的物体（可添加多个）")]
    public GameObject[] objectsToShowAfterEnd;

    private bool hasEnded;

    /// <summary>
    /// UI按钮绑定：点击“结束实验”
    /// </summary>
    public void OnClickEndExam()
    {
        // Later clicks do nothing, so bridges submit and the session ends only once.
        if (hasEnded)
            return;

        hasEnded = true;

        if (examScoreManager == null)
            examScoreManager = FindObjectOfType<ExamScoreManager>(true);

        // Bridges submit before EndSession so their data reaches the manager while the session is
        // still open.
        SyncDataRecordingBeforeEnd();

        if (examScoreManager != null)
            examScoreManager.EndSession();

        SetObjectsActive(objectsToHideAfterEnd, false);
        SetObjectsActive(objectsToShowAfterEnd, true);
    }

    private void SyncDataRecordingBeforeEnd()
    {
        if (examScoreManager == null)
            return;

        DataRecordingExamBridge[] bridges = FindObjectsOfType<DataRecordingExamBridge>(true);
        foreach (DataRecordingExamBridge bridge in bridges)
        {
            // Bridges wired to a different manager are skipped.
            if (bridge != null && bridge.examScoreManager == examScoreManager)
                bridge.SubmitToExamSystem();
        }
    }

    private void SetObjectsActive(GameObject[] targets, bool active)
    {
        if (targets == null)
            return;

        for (int i = 0; i < targets.Length; i++)
        {
            if (targets[i] != null)
                targets[i].SetActive(active);
        }
    }}
