/*
 * Serializable data for one exam session: mode, preview quiz result, basic operation flags,
 * per-node readings, calculation results and start and end times.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Its fields match, in order, the values DataRecordingExamBridge passes to AddReadingNode and
/// reads back when restoring a row.
/// </summary>
[System.Serializable]
public class ReadingNodeRecord
{
    public int targetN;          // 目标节点，如 20
    public int realN;            // 板上真实实验圈数
    public float trueReading;    // 后台真实读数
    public string userReadingText; // 学生填写的值（可留空）
    public bool stageStable;     // 这一段是否稳定
}

[System.Serializable]
public class ExamSessionData
{
    [Header("模式")]
    public WorkMode mode;

    [Header("预习测验")]
    public bool previewQuizSubmitted;
    public float previewQuizRawScore; // 0~100
    /// <summary>
    /// Starts true, unlike the other basic operation flags, which start false.
    /// </summary>
    public bool noReverseBacklash = true;

    [Header("基础操作")]
    public bool lightOpened;
    public bool lightAligned;
    public float coarseReading;
    public bool collimationDone;
    public bool fringeFineTuned;
    public bool backlashRemoved;
    public int reverseBacklashCount;
    public bool recordNodesCorrectOrder;

    [Header("过程读数")]
    public bool d0Recorded;
    /// <summary>
    /// One node per targetN, as AddReadingNode overwrites a repeated target; consumers match by
    /// targetN.
    /// </summary>
    public List<ReadingNodeRecord> readingNodes = new List<ReadingNodeRecord>();
    /// <summary>
    /// Defaults to true, like noReverseBacklash, unless something clears it.
    /// </summary>
    public bool overallStableReading = true;

    [Header("计算结果")]
    public bool calculationSubmitted;
    public bool allFormulaFieldsFilled;
    public bool useDirectCalculationScore;
    public float directCalculationScore; // 0~25
    public string calculationDetail;
    public float trueResult;
    public float userResult;

    [Header("预留字段（当前版本不计分）")]
    public bool lightClosedAtEnd;

    [Header("计时")]
    public float startTime;
    public float endTime;
}
