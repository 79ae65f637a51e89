/*
 * Connects the record panel to the exam scorer. On OK, RecordCurrentData takes the absolute turn
 * count from the fine knob controller and the reading from the precision dial, picks the row whose
 * targetN is nearest, stores both as that row's backend values and sends the row to
 * ExamScoreManager.AddReadingNode. On submit, rows with no local record are refilled from the
 * scorer's readingNodes, every recorded row is resent with the student's current typed text, and
 * the loose check over basicCheckTargets is reported. ResetRecordPanelData clears only the panel,
 * not the scorer.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

/// <summary>
/// 把 record 页面里的输入，转成考试系统识别的真实记录。
/// 挂到 record 场景里的一个空物体上。
/// </summary>
public class DataRecordingExamBridge : MonoBehaviour
{
    [Header("考试评分")]
    public ExamScoreManager examScoreManager;

    [Header("当前实验状态来源")]
    public SimpleFineKnobController fineController;
    public PrecisionDialByCubeZ precisionDial;

    [Header("d0 输入框（与 N=0 视为同一数据）")]
    public TMP_InputField d0Input;

    [Header("记录行（0,20,40,60,80,100）")]
    public List<ReadingRowBinding> rows = new List<ReadingRowBinding>();

    [Header("记录设置")]
    public int maxNearestDistance = 12;
    /// <summary>
    /// Written into a row's stageStable each time it is recorded or reset.
    /// </summary>
    public bool defaultStageStable = true;

    [Header("基础操作最后 10 分：宽松判定")]
    [Tooltip("基础操作最后 10 分只检查这 5 个目标节点")]
    public List<int> basicCheckTargets = new List<int> { 20, 40, 60, 80, 100 };

    [Tooltip("后台真实圈数和目标圈数偏差不超过这个值，就算这一格的 N 合格")]
    public int basicNDeviationTolerance = 3;

    [Tooltip("学生填写值与后台真实读数偏差不超过这个值，就算这一格读数合格")]
    public float basicReadingTolerance = 0.01f;

    [Header("调试显示（可选）")]
    public TMP_Text hintText;

    void Awake()
    {
        ResolveReferences();
    }

    void OnEnable()
    {
        ResolveReferences();
    }

    /// <summary>
    /// Only fills fields still empty, searching inactive objects too; called again at each public
    /// entry so objects that appear after Awake are still found.
    /// </summary>
    void ResolveReferences()
    {
        if (examScoreManager == null)
            examScoreManager = FindObjectOfType<ExamScoreManager>(true);

        if (fineController == null)
            fineController = FindObjectOfType<SimpleFineKnobController>(true);

        if (precisionDial == null)
            precisionDial = FindObjectOfType<PrecisionDialByCubeZ>(true);
    }

    /// <summary>
    /// OK 按钮调用。
    /// 把当前实验状态绑定到最近的目标行。
    /// </summary>
    public void RecordCurrentData()
    {
        ResolveReferences();

        if (examScoreManager == null || fineController == null || precisionDial == null)
        {
            SetHint("考试系统 / 细调控制 / 精细读数来源没有拖完整");
            return;
        }

        if (rows == null || rows.Count == 0)
        {
            SetHint("没有配置记录行");
            return;
        }

        // Abs makes turning in either direction land on the same rows.
        int currentN = Mathf.Abs(fineController.currentSignedN);
        float currentReading = precisionDial.currentReading;

        ReadingRowBinding nearestRow = null;
        int minDiff = int.MaxValue;

        foreach (var row in rows)
        {
            int diff = Mathf.Abs(currentN - row.targetN);
            // Strict less-than keeps the earlier row on a tie: N=30 is 10 from both 20 and 40 and
            // goes to whichever of those comes first in the list.
            if (diff < minDiff)
            {
                minDiff = diff;
                nearestRow = row;
            }
        }

        if (nearestRow == null)
        {
            SetHint("没有找到可记录的目标行");
            return;
        }

        if (minDiff > maxNearestDistance)
        {
            SetHint($"当前圈数 {currentN} 离标准节点太远，未记录（最近目标 {nearestRow.targetN}）");
            return;
        }

        // Only backend values are stored here; the typed text is read later in
        // CommitRowToExamSystem.
        nearestRow.hasBackendRecord = true;
        nearestRow.realN = currentN;
        nearestRow.trueReading = currentReading;
        nearestRow.stageStable = defaultStageStable;

        // Each OK press resubmits the row; the scorer keeps one node per targetN, so recording the
        // same target again replaces the earlier node.
        CommitRowToExamSystem(nearestRow);

        SetHint($"已记录：目标 {nearestRow.targetN}，真实圈数 {currentN}，真实读数 {currentReading:F5}");
    }

    /// <summary>
    /// 提交答卷按钮调用。
    /// 这里只同步数据，不单独写结果。
    /// d0 输入框只记录是否填写，不会伪造一个 N=0 记录。
    /// </summary>
    public void SubmitToExamSystem()
    {
        ResolveReferences();

        if (examScoreManager == null)
        {
            SetHint("ExamScoreManager 没有拖");
            return;
        }

        // Only whether something non-blank was typed counts; the text is never parsed.
        bool d0Written = d0Input != null && !string.IsNullOrWhiteSpace(d0Input.text);
        examScoreManager.RecordD0(d0Written);

        // Rows are sent in ascending targetN order whatever their order in the list.
        foreach (var row in rows.OrderBy(r => r.targetN))
        {
            if (row == null) continue;

            // A row cleared by ResetRecordPanelData, or one never recorded locally, picks up the
            // backend values from the scorer's node with the same targetN.
            if (!row.hasBackendRecord)
            {
                RestoreRowFromExamSystem(row);
            }

            if (row.hasBackendRecord)
            {
                // Resending makes the node carry the text typed after the row was first recorded.
                CommitRowToExamSystem(row);
            }
        }

        // 基础操作最后 10 分：只按目标节点 20/40/60/80/100 宽松判断。
        // 只要后台真实圈数接近目标圈数，并且填写的读数也接近后台真实读数，就可以拿分。
        bool basicCheckPassed = IsBasicOperationLast10Passed();

        examScoreManager.RecordRecordNodesCorrectOrder(basicCheckPassed);

        SetHint("已提交到考试系统。基础操作最后10分：" + (basicCheckPassed ? "已达标" : "未达标"));
    }

    /// <summary>
    /// The scorer's nodes stay untouched, so a later submit restores these rows from them.
    /// </summary>
    public void ResetRecordPanelData()
    {
        if (d0Input != null)
            d0Input.text = "";

        foreach (var row in rows)
        {
            row.hasBackendRecord = false;
            row.realN = 0;
            row.trueReading = 0f;
            row.stageStable = defaultStageStable;

            if (row.inputField != null)
                row.inputField.text = "";
        }

        SetHint("记录面板已重置");
    }

    /// <summary>
    /// Stops at the first failing target; each target needs a row, a backend record, a typed value
    /// that float.TryParse accepts under the current culture, N within basicNDeviationTolerance and
    /// a reading within basicReadingTolerance. An empty target list passes.
    /// </summary>
    bool IsBasicOperationLast10Passed()
    {
        foreach (int target in basicCheckTargets)
        {
            // If several rows share a targetN, only the first is checked.
            ReadingRowBinding row = rows.FirstOrDefault(r => r.targetN == target);
            if (row == null)
            {
                return false;
            }

            // 这一格必须真的有后台真实记录。
            if (!row.hasBackendRecord)
            {
                return false;
            }

            // 记录表里没有填写也不算。
            if (row.inputField == null || string.IsNullOrWhiteSpace(row.inputField.text))
            {
                return false;
            }

            if (!float.TryParse(row.inputField.text, out float userReading))
            {
                return false;
            }

            bool nNearlyCorrect =
                Mathf.Abs(row.realN - row.targetN) <= basicNDeviationTolerance;

            bool readingNearlyCorrect =
                Mathf.Abs(userReading - row.trueReading) <= basicReadingTolerance;

            if (!(nNearlyCorrect && readingNearlyCorrect))
            {
                return false;
            }
        }

        return true;
    }

    void SetHint(string msg)
    {
        if (hintText != null)
            hintText.text = msg;

        Debug.Log(msg);
    }

    void CommitRowToExamSystem(ReadingRowBinding row)
    {
        if (row == null || examScoreManager == null)
            return;

        // A row without an input field is sent as an empty answer.
        string userText = row.inputField != null ? row.inputField.text : "";

        examScoreManager.AddReadingNode(
            row.targetN,
            row.realN,
            row.trueReading,
            userText,
            row.stageStable
        );
    }

    /// <summary>
    /// Copies only backend values from the matching node; the stored userReadingText is not put
    /// back into the input field.
    /// </summary>
    void RestoreRowFromExamSystem(ReadingRowBinding row)
    {
        if (row == null || examScoreManager == null || examScoreManager.data == null)
            return;

        var existing = examScoreManager.data.readingNodes
            .FirstOrDefault(x => x != null && x.targetN == row.targetN);

        if (existing == null)
            return;

        row.hasBackendRecord = true;
        row.realN = existing.realN;
        row.trueReading = existing.trueReading;
        row.stageStable = existing.stageStable;
    }
}
