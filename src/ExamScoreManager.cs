/*
 * Collects what a student does during one experiment session into `data` through the `Record…` and
 * `AddReadingNode` calls, and turns that data into a weighted score report. Each recording call
 * refreshes the score text when `enableRealtimeScore` is on. `Evaluate` scores four modules on
 * 0–100 scales: preview quiz, basic operation, process readings and calculation. It scales each by
 * its configured full score and sums them, and every failed check adds a message to the report's
 * error list. `StartSession` replaces all recorded data, so it must come before recording.
 * `EndSession` stamps the end time and writes the final result text, whose layout depends on
 * practice or exam mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Linq;
using UnityEngine;
using TMPro;

public class ExamScoreManager : MonoBehaviour
{
    [Header("会话数据")]
    public ExamSessionData data = new ExamSessionData();

    [Header("考试设置")]
    public float examTimeLimitSeconds = 600f;
    /// <summary>
    /// When false, the detail text is only written at `EndSession`; realtime refreshes update the
    /// total alone.
    /// </summary>
    public bool showDetailInRealtime = false;

    [Header("实时显示设置")]
    public bool enableRealtimeScore = true;

    [Header("考试总评比例")]
    public float previewQuizFullScore = 10f;
    public float basicOperationFullScore = 35f;
    public float readingProcessFullScore = 30f;
    public float calculationResultFullScore = 25f;

    [Header("预习测验成绩同步")]
    public bool loadPreviewQuizFromPlayerPrefs = true;
    public string previewQuizScoreKey = "PreviewQuizScore";
    public string previewQuizSubmittedKey = "PreviewQuizSubmitted";

    [Header("基础操作阈值")]
    public float coarseTarget = 50.0f;
    public float coarseTolerance = 1.0f;
    /// <summary>
    /// Inclusive bounds for the coarse positioning check. A reading of exactly 49.5 or 50.5 still
    /// earns the 10 points.
    /// </summary>
    public float coarseMinReading = 49.5f;
    public float coarseMaxReading = 50.5f;

    [Header("回程差扣分规则")]
    public int reverseFreeCount = 5;
    public int reverseFullPenaltyCount = 15;

    [Header("过程读数：五格独立 100 分")]
    public int[] readingScoreTargets = { 20, 40, 60, 80, 100 };
    /// <summary>
    /// Allowed absolute difference between the recorded real turn count and the target. For
    /// example, target 40 accepts real counts 37 through 43.
    /// </summary>
    public int readingNCellTolerance = 3;
    public float readingValueCellTolerance = 0.01f;
    /// <summary>
    /// Checked by counting characters after the decimal point. The penalty applies only to a cell
    /// whose count and value are both correct.
    /// </summary>
    public int requiredDecimalPlaces = 5;
    public float decimalPenaltyPerCell = 5f;

    [Header("兼容旧字段（当前五格评分不使用，仅为避免旧辅助函数编译报错）")]
    public float readingZeroScoreError = 0.01f;
    public float nodeZeroScoreOffset = 10f;

    [Header("计算结果阈值")]
    public float resultFullScoreError = 0.001f;
    public float resultZeroScoreError = 0.05f;

    [Header("UI 显示")]
    public TMP_Text scoreText;
    public TMP_Text detailText;

    private void Start()
    {
        // Shows the total computed from the initial empty session data before any session starts.
        RefreshScoreUI();
    }

    /* ========================= 开始 / 结束 ========================= */

    public void StartSession(WorkMode mode)
    {
        // Fresh data clears every latched flag, the reading nodes and the reversal count.
        data = new ExamSessionData();
        data.mode = mode;
        // `Evaluate` and the exam texts treat `startTime` of 0 as "no timing". A session started
        // at time zero is therefore never flagged as overtime.
        data.startTime = Time.time;
        RefreshScoreUI();
    }

    public void EndSession()
    {
        data.endTime = Time.time;
        // `finalMode` switches the detail text to the full result window instead of the short
        // realtime string.
        RefreshScoreUI(true);
    }

    /* ========================= 实时刷新 ========================= */

    private void RefreshScoreUI(bool finalMode = false)
    {
        // Every refresh re-runs the full evaluation from `data`; no scores are cached between
        // calls.
        ScoreReport report = Evaluate();

        if (scoreText != null)
        {
            scoreText.text = $"总分：{report.totalScore:F1}";
        }

        if (detailText != null)
        {
            // Outside final mode with realtime detail off, the detail text keeps whatever it last
            // showed.
            if (finalMode)
            {
                detailText.text = BuildFinalWindowText(report);
            }
            else if (showDetailInRealtime)
            {
                detailText.text = report.ToRealtimeString();
            }
        }
    }

    /// <summary>
    /// 数据有更新时触发，根据开关决定是否实时刷新 UI
    /// </summary>
    private void RefreshRealtimeIfNeeded()
    {
        if (enableRealtimeScore)
        {
            RefreshScoreUI(false);
        }
    }

    /* ========================= 记录接口 ========================= */

    public void RecordLightOpened()
    {
        data.lightOpened = true;
        RefreshRealtimeIfNeeded();
    }

    public void RecordLightAligned(bool ok)
    {
        // Only a successful alignment is stored. A later false call cannot undo an earlier true.
        if (ok) data.lightAligned = true;
        RefreshRealtimeIfNeeded();
    }

    public void RecordCoarseReading(float reading)
    {
        data.coarseReading = reading;
        RefreshRealtimeIfNeeded();
    }

    public void RecordCollimationDone(bool ok)
    {
        data.collimationDone = ok;
        RefreshRealtimeIfNeeded();
    }

    public void RecordFringeFineTuneDone(bool ok)
    {
        data.fringeFineTuned = ok;
        RefreshRealtimeIfNeeded();
    }

    public void RecordBacklashRemoved(bool ok)
    {
        data.backlashRemoved = ok;
        RefreshRealtimeIfNeeded();
    }

    public void RecordReverseBacklash()
    {
        // Each call counts one reversal. `EvaluateBasicOperation` scores the count, not the flag.
        data.noReverseBacklash = false;
        data.reverseBacklashCount++;
        RefreshRealtimeIfNeeded();
    }

    public void RecordRecordNodesCorrectOrder(bool ok)
    {
        // Sticky OR: once any call reports correct order, it stays true until `StartSession`.
        data.recordNodesCorrectOrder = data.recordNodesCorrectOrder || ok;
        RefreshRealtimeIfNeeded();
    }

    public void RecordD0(bool recorded)
    {
        data.d0Recorded = data.d0Recorded || recorded;
        RefreshRealtimeIfNeeded();
    }

    public void AddReadingNode(int targetN, int realN, float trueReading, string userReadingText, bool stageStable)
    {
        // Nodes are keyed by target count. Recording the same target again overwrites that node's
        // values instead of adding a second one.
        ReadingNodeRecord node = data.readingNodes.FirstOrDefault(x => x.targetN == targetN);
        if (node == null)
        {
            node = new ReadingNodeRecord { targetN = targetN };
            data.readingNodes.Add(node);
        }

        node.realN = realN;
        node.trueReading = trueReading;
        node.userReadingText = userReadingText;
        node.stageStable = stageStable;

        // One unstable reading latches the session-wide stability flag to false; later stable
        // readings do not restore it.
        if (!stageStable) data.overallStableReading = false;

        RefreshRealtimeIfNeeded();
    }

    public void RecordCalculation(bool allFilled, float trueResult, float userResult)
    {
        data.calculationSubmitted = true;
        data.allFormulaFieldsFilled = allFilled;
        // Whichever of `RecordCalculation` and `RecordCalculationScore` runs last decides how
        // `EvaluateCalculation` scores the result.
        data.useDirectCalculationScore = false;

        data.trueResult = trueResult;
        data.userResult = userResult;
        RefreshRealtimeIfNeeded();
    }

    public void RecordCalculationScore(float rawScore, bool allFilled, string detail)
    {
        data.calculationSubmitted = true;
        data.allFormulaFieldsFilled = allFilled;
        data.useDirectCalculationScore = true;
        // Only a 0–100 score is stored, so a raw score of 120 is kept as 100.
        data.directCalculationScore = Mathf.Clamp(rawScore, 0f, 100f);
        data.calculationDetail = detail;
        RefreshRealtimeIfNeeded();
    }

    public void RecordPreviewQuizScore(float rawScore)
    {
        data.previewQuizSubmitted = true;
        data.previewQuizRawScore = Mathf.Clamp(rawScore, 0f, 100f);
        RefreshRealtimeIfNeeded();
    }

    public void RecordLightClosedAtEnd(bool ok)
    {
        data.lightClosedAtEnd = ok;
        RefreshRealtimeIfNeeded();
    }

    /* ========================= 评分主函数 ========================= */

    public ScoreReport Evaluate()
    {
        ScoreReport report = new ScoreReport();

        // The preview step runs first and may load and cache its score in `data` as a side effect.
        float previewQuiz = EvaluatePreviewQuiz(report);
        float basic = EvaluateBasicOperation(report);
        float reading = EvaluateReadingProcess(report);
        float calculation = EvaluateCalculation(report);

        report.previewQuizRawScore = previewQuiz;
        report.basicRawScore = basic;
        report.readingRawScore = reading;
        report.calculationRawScore = calculation;

        report.previewQuizFullScore = Mathf.Max(0f, previewQuizFullScore);
        report.basicFullScore = Mathf.Max(0f, basicOperationFullScore);
        report.readingFullScore = Mathf.Max(0f, readingProcessFullScore);
        report.calculationFullScore = Mathf.Max(0f, calculationResultFullScore);

        report.totalFullScore = report.previewQuizFullScore + report.basicFullScore + report.readingFullScore + report.calculationFullScore;

        // Raw score × full score / 100. For example, a basic raw score of 80 with full score 35
        // gives 28.
        report.previewQuizWeightedScore = previewQuiz * report.previewQuizFullScore / 100f;
        report.basicWeightedScore = basic * report.basicFullScore / 100f;
        report.readingWeightedScore = reading * report.readingFullScore / 100f;
        report.calculationWeightedScore = calculation * report.calculationFullScore / 100f;

        report.totalScore =
            report.previewQuizWeightedScore +
            report.basicWeightedScore +
            report.readingWeightedScore +
            report.calculationWeightedScore;

        // Overtime is only noted in exam mode with a real start time and an end time after it,
        // which means after `EndSession`.
        if (data.mode == WorkMode.Exam && data.startTime > 0f && data.endTime > data.startTime)
        {
            float duration = data.endTime - data.startTime;
            if (duration > examTimeLimitSeconds)
            {
                report.notes.Add($"考试超时：{duration:F1}s > {examTimeLimitSeconds:F1}s");
            }
        }

        return report;
    }

    private float EvaluatePreviewQuiz(ScoreReport report)
    {
        if (data.previewQuizSubmitted)
        {
            // A score recorded in this session takes priority over anything stored in PlayerPrefs.
            return Mathf.Clamp(data.previewQuizRawScore, 0f, 100f);
        }

        if (loadPreviewQuizFromPlayerPrefs && !string.IsNullOrWhiteSpace(previewQuizSubmittedKey) &&
            PlayerPrefs.GetInt(previewQuizSubmittedKey, 0) == 1)
        {
            float score = Mathf.Clamp(
                PlayerPrefs.GetFloat(
                    string.IsNullOrWhiteSpace(previewQuizScoreKey) ? "PreviewQuizScore" : previewQuizScoreKey,
                    0f),
                0f,
                100f);
            // Caching here makes later evaluations skip PlayerPrefs and keep this score until
            // `StartSession` resets it.
            data.previewQuizSubmitted = true;
            data.previewQuizRawScore = score;
            return score;
        }

        report.errors.Add("预习测验-未读取到预习测验成绩");
        return 0f;
    }

    private float EvaluateBasicOperation(ScoreReport report)
    {
        float score = 0f;

        // Both the light being on and its alignment are needed for these 10 points. Either one
        // alone earns nothing.
        if (data.lightOpened && data.lightAligned)
        {
            score += 10f;
        }
        else
        {
            report.errors.Add("基础操作-光源调节未完成（需开启光源且高度对中）");
        }

        float coarseScore =
            (data.coarseReading >= coarseMinReading && data.coarseReading <= coarseMaxReading)
                ? 10f
                : 0f;
        score += coarseScore;

        if (coarseScore < 10f)
        {
            report.errors.Add($"基础操作-粗调定位未落在 [{coarseMinReading:F1}, {coarseMaxReading:F1}]，当前 {data.coarseReading:F4}");
        }

        if (data.collimationDone)
            score += 15f;
        else
            report.errors.Add("基础操作-准直操作未完成");

        if (data.fringeFineTuned)
            score += 10f;
        else
            report.errors.Add("基础操作-模式切换后条纹细调未完成");

        if (data.backlashRemoved)
            score += 20f;
        else
            report.errors.Add("基础操作-空程差消除未达标");

        // With defaults 5 and 15, the span is 10 and each extra reversal costs 2.5. For example, 9
        // reversals → 4 penalized → 25 − 10 = 15, and 20 reversals clamp to 10 → 0. If the
        // full-penalty count is not above the free count, the span is 1, so any reversal past the
        // free ones zeroes the item.
        int maxPenaltySpan = Mathf.Max(1, reverseFullPenaltyCount - reverseFreeCount);
        int penalizedReverseCount = Mathf.Clamp(data.reverseBacklashCount - reverseFreeCount, 0, maxPenaltySpan);
        float reverseScore = Mathf.Max(0f, 25f - penalizedReverseCount * (25f / maxPenaltySpan));
        score += reverseScore;
        // The message is listed for any reversal at all, even when the free allowance leaves the
        // item at 25/25.
        if (data.reverseBacklashCount > 0)
        {
            report.errors.Add($"基础操作-记录过程中发生 {data.reverseBacklashCount} 次反向回拨，本项得分 {reverseScore:F1}/25（前 {reverseFreeCount} 次不扣分）");
        }

        if (data.recordNodesCorrectOrder)
            score += 10f;
        else
            report.errors.Add("基础操作-记录节点未按 0,20,40,...,100 顺序进行");

        // The item points 10 + 10 + 15 + 10 + 20 + 25 + 10 add up to 100.
        return Mathf.Clamp(score, 0f, 100f);
    }

    private float EvaluateReadingProcess(ScoreReport report)
    {
        float score = 0f;

        // With no nodes the module scores 0 and only this single error is listed, not one per
        // target.
        if (data.readingNodes == null || data.readingNodes.Count == 0)
        {
            report.errors.Add("过程读数-还没有任何有效记录进入考试系统");
            return 0f;
        }

        foreach (int target in readingScoreTargets)
        {
            // Only the configured targets are scored; nodes recorded for other targets do not
            // count.
            ReadingNodeRecord node = data.readingNodes.FirstOrDefault(x => x.targetN == target);
            if (node == null)
            {
                report.errors.Add($"过程读数-缺少目标 {target} 的记录");
                continue;
            }

            float cellScore = 0f;
            bool nOk = Mathf.Abs(node.realN - node.targetN) <= readingNCellTolerance;
            if (nOk)
            {
                cellScore += 10f;
            }
            else
            {
                report.errors.Add($"过程读数-目标 {target} 的圈数偏差过大（真实 {node.realN}）");
            }

            bool userOk = false;
            // Text that cannot be parsed loses the 10 value points, and therefore also escapes the
            // decimal-place penalty.
            if (TryParseFloat(node.userReadingText, out float userValue))
            {
                userOk = Mathf.Abs(userValue - node.trueReading) <= readingValueCellTolerance;
                if (userOk)
                {
                    cellScore += 10f;
                }
                else
                {
                    report.errors.Add($"过程读数-目标 {target} 的读数偏差过大（填 {userValue:F5} / 真 {node.trueReading:F5}）");
                }
            }
            else
            {
                report.errors.Add($"过程读数-目标 {target} 的输入无法识别为数字");
            }

            // Example: a cell correct in count and value but entered as "40.123" has 3 decimals
            // instead of 5, so it scores 20 − 5 = 15.
            if (nOk && userOk && !HasExactlyNDecimals(node.userReadingText, requiredDecimalPlaces))
            {
                cellScore -= decimalPenaltyPerCell;
                report.errors.Add($"过程读数-目标 {target} 的有效数字不符合要求（需保留 {requiredDecimalPlaces} 位小数，本格扣 {decimalPenaltyPerCell:F1} 分）");
            }

            // Keeps a cell from going negative when the penalty exceeds the points the cell
            // earned.
            cellScore = Mathf.Max(0f, cellScore);
            score += cellScore;
        }

        return Mathf.Clamp(score, 0f, 100f);
    }

    private float EvaluateCalculation(ScoreReport report)
    {
        // Nothing is reported for a calculation that was never submitted; the module simply scores
        // 0.
        if (!data.calculationSubmitted)
            return 0f;

        if (data.useDirectCalculationScore)
        {
            if (!data.allFormulaFieldsFilled)
                report.errors.Add("计算结果-最小二乘计算步骤中存在未填写项");

            if (data.directCalculationScore < 100f)
                report.errors.Add($"计算结果-最小二乘计算得分 {data.directCalculationScore:F1}/100");

            return Mathf.Clamp(data.directCalculationScore, 0f, 100f);
        }

        float score = 0f;

        // Half the module is for filling every formula field and half for how close the final
        // result is.
        if (data.allFormulaFieldsFilled)
            score += 50f;
        else
            report.errors.Add("计算结果-计算步骤中存在未填写项");

        float resultError = Mathf.Abs(data.userResult - data.trueResult);
        // Example with defaults: an error of 0.0255 lies halfway between 0.001 and 0.05, so t =
        // 0.5 and the result earns 25 of 50.
        float resultScore = MapErrorToScore(resultError, resultFullScoreError, resultZeroScoreError, 50f);
        score += resultScore;

        if (resultScore < 50f)
        {
            report.errors.Add($"计算结果-最终结果误差偏大：{resultError:F6}");
        }

        return Mathf.Clamp(score, 0f, 100f);
    }
    /* ========================= 各项细节评估 ========================= */

    private float AverageReadingAbsoluteError()
    {
        if (data.readingNodes == null || data.readingNodes.Count == 0)
            return readingZeroScoreError;

        float sum = 0f;
        int count = 0;

        foreach (var n in data.readingNodes)
        {
            if (TryParseFloat(n.userReadingText, out float userValue))
            {
                sum += Mathf.Abs(userValue - n.trueReading);
            }
            else
            {
                sum += readingZeroScoreError; // 数字解析失败，按最大误差计
            }
            count++;
        }

        return count > 0 ? sum / count : readingZeroScoreError;
    }

    private float AverageNodeOffset()
    {
        if (data.readingNodes == null || data.readingNodes.Count == 0)
            return nodeZeroScoreOffset;

        float sum = 0f;
        foreach (var n in data.readingNodes)
        {
            sum += Mathf.Abs(n.realN - n.targetN);
        }
        return sum / data.readingNodes.Count;
    }

    private float DecimalFormatComplianceRatio()
    {
        if (data.readingNodes == null || data.readingNodes.Count == 0) return 0f;

        int ok = 0;
        foreach (var n in data.readingNodes)
        {
            if (HasExactly4Decimals(n.userReadingText))
                ok++;
        }
        return (float)ok / data.readingNodes.Count;
    }

    private bool IsStrictlyIncreasing()
    {
        List<float> vals = new List<float>();
        foreach (var n in data.readingNodes)
        {
            if (!TryParseFloat(n.userReadingText, out float v))
                return false;
            vals.Add(v);
        }

        for (int i = 1; i < vals.Count; i++)
        {
            if (vals[i] <= vals[i - 1])
                return false;
        }

        return vals.Count > 0;
    }

    private bool HasExactly4Decimals(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        return Regex.IsMatch(text.Trim(), @"^[+-]?\d+[\.,]\d{4}$");
    }

    private bool TryParseFloat(string text, out float value)
    {
        value = 0f;
        if (string.IsNullOrWhiteSpace(text)) return false;

        string normalized = text.Trim().Replace(',', '.');
        return float.TryParse(
            normalized,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out value);
    }

    private bool HasExactlyNDecimals(string text, int n)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        string normalized = text.Trim().Replace(',', '.');
        // Only the first point counts, and every character after it, digit or not, counts toward
        // the total. For example, "12.34567" has length 8 and the point at 2, so 8 − 2 − 1 = 5.
        int pointIndex = normalized.IndexOf('.');
        if (pointIndex < 0)
            return false;

        return (normalized.Length - pointIndex - 1) == n;
    }

    private float MapErrorToScore(float err, float fullScoreErr, float zeroScoreErr, float maxScore)
    {
        // err <= fullScoreErr -> 满分
        if (err <= fullScoreErr) return maxScore;

        // err >= zeroScoreErr -> 0 分
        if (err >= zeroScoreErr) return 0f;

        // 介于两者之间按线性衰减
        float t = Mathf.Clamp01(1f - (err - fullScoreErr) / (zeroScoreErr - fullScoreErr));
        return t * maxScore;
    }

    /* ========================= 结果窗口 ========================= */

    private string BuildFinalWindowText(ScoreReport report)
    {
        float totalScore = report.totalScore;
        // The level uses the same 90 / 80 / 60 cut-offs as both suggestion builders.
        string levelText = GetLevelText(totalScore);

        System.Text.StringBuilder sb = new System.Text.StringBuilder();

        if (data.mode == WorkMode.Practice)
        {
            // The practice recommendation switches at 80, which is also the "良好" threshold.
            string recommend = totalScore >= 80f ? "可进入考试模式" : "建议继续练习";

            sb.AppendLine("练习结果反馈");
            sb.AppendLine("────────────────────");
            sb.AppendLine($"当前得分：{totalScore:F1}");
            sb.AppendLine($"练习评价：{levelText}");
            sb.AppendLine($"推荐操作：{recommend}");
            sb.AppendLine();

            sb.AppendLine("分项得分");
            sb.AppendLine($"预习测验：{report.previewQuizWeightedScore:F1} / {report.previewQuizFullScore:F0}");
            sb.AppendLine($"基础操作：{report.basicWeightedScore:F1} / {report.basicFullScore:F0}");
            sb.AppendLine($"过程读数：{report.readingWeightedScore:F1} / {report.readingFullScore:F0}");
            sb.AppendLine($"计算结果：{report.calculationWeightedScore:F1} / {report.calculationFullScore:F0}");
            sb.AppendLine();

            sb.AppendLine("本次主要问题");
            if (report.errors != null && report.errors.Count > 0)
            {
                for (int i = 0; i < report.errors.Count; i++)
                {
                    sb.AppendLine($"• {report.errors[i]}");
                }
            }
            else
            {
                sb.AppendLine("• 本次练习未发现明显问题。");
            }

            if (report.notes != null && report.notes.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("备注");
                for (int i = 0; i < report.notes.Count; i++)
                {
                    sb.AppendLine($"• {report.notes[i]}");
                }
            }

            sb.AppendLine();
            sb.AppendLine("练习建议");
            sb.AppendLine(BuildPracticeSuggestion(report));
        }
        else
        {
            // Clamped to 0 so an end time before the start time shows 00分00秒, not a negative
            // duration.
            float duration = Mathf.Max(0f, data.endTime - data.startTime);
            bool overtime = data.startTime > 0f && data.endTime > data.startTime &&
                            duration > examTimeLimitSeconds;

            sb.AppendLine("实验成绩详情");
            sb.AppendLine("────────────────────");
            sb.AppendLine($"最终总分：{totalScore:F1} / {report.totalFullScore:F0}");
            sb.AppendLine($"考试状态：{(overtime ? "超时完成" : "正常完成")}");
            sb.AppendLine($"完成时间：{FormatDuration(duration)}");
            sb.AppendLine($"成绩等级：{levelText}");
            sb.AppendLine();

            sb.AppendLine("分项得分");
            sb.AppendLine($"预习测验：{report.previewQuizWeightedScore:F1} / {report.previewQuizFullScore:F0}");
            sb.AppendLine($"基础操作：{report.basicWeightedScore:F1} / {report.basicFullScore:F0}");
            sb.AppendLine($"过程读数：{report.readingWeightedScore:F1} / {report.readingFullScore:F0}");
            sb.AppendLine($"计算结果：{report.calculationWeightedScore:F1} / {report.calculationFullScore:F0}");
            sb.AppendLine();

            sb.AppendLine("扣分点");
            if (report.errors != null && report.errors.Count > 0)
            {
                for (int i = 0; i < report.errors.Count; i++)
                {
                    sb.AppendLine($"• {report.errors[i]}");
                }
            }
            else
            {
                sb.AppendLine("• 本次考试未记录明显扣分项。");
            }

            if (report.notes != null && report.notes.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("备注");
                for (int i = 0; i < report.notes.Count; i++)
                {
                    sb.AppendLine($"• {report.notes[i]}");
                }
            }

            sb.AppendLine();
            sb.AppendLine("综合评语");
            // `BuildExamSuggestion` runs `Evaluate` again itself instead of receiving this report.
            sb.AppendLine(BuildExamSuggestion());
        }

        return sb.ToString();
    }

    private string BuildPracticeSuggestion(ScoreReport report)
    {
        float totalScore = report.totalScore;
        // Computed before the score branches even though the 90+ text does not use it.
        string weakestModule = GetWeakestModuleName(report);
        if (totalScore >= 90f)
        {
            return "你已较好掌握迈克尔逊干涉仪实验流程与数据处理方法。本次练习表现优秀，建议进入考试模式进行正式测试。";
        }

        if (totalScore >= 80f)
        {
            return "你已基本掌握实验流程，本次主要还可加强“" + weakestModule + "”。建议再完成 1 次针对性练习后进入考试模式。";
        }

        if (totalScore >= 60f)
        {
            return "你已完成主要实验步骤，但“" + weakestModule + "”仍有提升空间。建议继续练习，重点关注上方列出的主要问题。";
        }

        return "当前对实验流程或数据处理掌握还不够熟练，尤其需要加强“" + weakestModule + "”。建议先进行针对性练习，再尝试进入考试模式。";
    }

    private string BuildExamSuggestion()
    {
        ScoreReport report = Evaluate();
        float totalScore = report.totalScore;
        float duration = Mathf.Max(0f, data.endTime - data.startTime);

        string timeText;
        // Uses the same overtime condition as `Evaluate`. A duration within half the limit counts
        // as fast, and anything else as normal.
        if (data.startTime > 0f && data.endTime > data.startTime && duration > examTimeLimitSeconds)
        {
            timeText = "本次考试已超时完成，建议进一步提高实验熟练度与操作效率。";
        }
        else if (duration <= examTimeLimitSeconds * 0.5f)
        {
            timeText = "本次考试完成用时较短，整体操作较熟练。";
        }
        else
        {
            timeText = "本次考试完成用时正常。";
        }

        if (totalScore >= 90f)
        {
            return "本次考试完成情况优秀，实验流程规范，读数与计算结果准确性较高。\n" + timeText;
        }

        if (totalScore >= 80f)
        {
            return "本次考试完成情况良好，已较好掌握实验主要流程，个别细节仍可进一步优化。\n" + timeText;
        }

        if (totalScore >= 60f)
        {
            return "本次考试已完成主要实验内容，但部分操作规范性和数据准确性仍有提升空间。\n" + timeText;
        }

        return "本次考试中基础操作或数据处理存在较明显问题，建议返回练习模式进行针对性训练。\n" + timeText;
    }

    private string GetWeakestModuleName(ScoreReport report)
    {
        // Raw scores are all on 0–100, so they compare directly across modules. A module with full
        // score 0 is given 100 so it is not chosen as weakest unless every module ties.
        float previewQuizRatio = report.previewQuizFullScore > 0f ? report.previewQuizRawScore : 100f;
        float basicRatio = report.basicFullScore > 0f ? report.basicRawScore : 100f;
        float readingRatio = report.readingFullScore > 0f ? report.readingRawScore : 100f;
        float calculationRatio = report.calculationFullScore > 0f ? report.calculationRawScore : 100f;

        // Ties resolve in the order preview quiz, basic operation, process readings, then
        // calculation.
        if (previewQuizRatio <= basicRatio && previewQuizRatio <= readingRatio && previewQuizRatio <= calculationRatio) return "预习测验";
        if (basicRatio <= readingRatio && basicRatio <= calculationRatio) return "基础操作";
        if (readingRatio <= basicRatio && readingRatio <= calculationRatio) return "过程读数";
        return "计算结果";
    }

    private string GetLevelText(float totalScore)
    {
        if (totalScore >= 90f) return "优秀";
        if (totalScore >= 80f) return "良好";
        if (totalScore >= 60f) return "合格";
        return "需加强";
    }

    private string FormatDuration(float seconds)
    {
        // Rounds to whole seconds first. For example, 125.6 s → 126 → "02分06秒".
        int totalSeconds = Mathf.Max(0, Mathf.RoundToInt(seconds));
        int minutes = totalSeconds / 60;
        int remainSeconds = totalSeconds % 60;
        return $"{minutes:00}分{remainSeconds:00}秒";
    }
}
