/*
 * Grades 34 student-entered result fields against answers recomputed from the six raw readings.
 * OnClickGradeProcessing checks the field counts, reads d0–d5 directly or through
 * DataProcessingAutoCalc when a direct read fails, and runs DataProcessingCalcCore.TryCalculate.
 * It then compares each parsed answer with its expected value within a per-field tolerance. Four
 * builders produce name, text, value and tolerance arrays that must stay index-aligned with
 * resultInputs and with each other. One score part rewards filled fields and the other correct
 * ones. The result goes to the score texts and to ExamScoreManager when one is found, and the
 * result fields can then be locked.
 */
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DataProcessingExamScorer : MonoBehaviour
{
    /// <summary>
    /// Both counts are fixed: 9 single results, three blocks of 6, then 7 uncertainty results make
    /// 34.
    /// </summary>
    private const int RawInputCount = 6;
    private const int ResultInputCount = 34;

    [Header("考试总分系统")]
    public ExamScoreManager examScoreManager;

    [Header("自动计算脚本兜底读取")]
    public DataProcessingAutoCalc autoCalc;

    [Header("原始读数输入框 d0-d5")]
    public TMP_InputField[] dInputs;

    [Header("学生填写的计算结果框: 34 个, 顺序必须与新模板一致")]
    public TMP_InputField[] resultInputs;

    /// <summary>
    /// Each part scales linearly with its count out of 34, so with the defaults a full score is
    /// 100.
    /// </summary>
    [Header("分值配置")]
    public float formatFullScore = 50f;
    public float correctFullScore = 50f;

    [Header("显示")]
    public TMP_Text totalScoreText;
    public TMP_Text detailText;

    [Header("是否提交后锁定")]
    public bool lockAfterSubmit = true;
    [Header("锁定后的结果框样式")]
    public Color lockedResultBoxColor = new Color(0.88f, 0.88f, 0.88f, 0.95f);
    public Color lockedResultTextColor = new Color(0.18f, 0.18f, 0.18f, 1f);

    /// <summary>
    /// Kept from the most recent successful grading; an early return leaves them as they were.
    /// </summary>
    public float lastFormatScore;
    public float lastCorrectScore;
    public float lastTotalScore;

    /// <summary>
    /// The manager is resolved in Awake, OnEnable and again before grading. FindObjectOfType with
    /// true also finds one on an inactive object.
    /// </summary>
    void Awake()
    {
        ResolveExamScoreManager();
    }

    void OnEnable()
    {
        ResolveExamScoreManager();
    }

    private void ResolveExamScoreManager()
    {
        if (examScoreManager == null)
        {
            examScoreManager = FindObjectOfType<ExamScoreManager>(true);
        }
    }

    /// <summary>
    /// Each early return logs and leaves the earlier scores and texts unchanged; any exception
    /// during grading is caught and logged.
    /// </summary>
    public void OnClickGradeProcessing()
    {
        try
        {
            ResolveExamScoreManager();

            if (dInputs == null || dInputs.Length != RawInputCount)
            {
                Debug.LogError("dInputs 必须配置 6 个。");
                return;
            }
            if (resultInputs == null || resultInputs.Length != ResultInputCount)
            {
                Debug.LogError("resultInputs 必须配置 34 个, 不要把 d0-d5 原始读数框放进 resultInputs。");
                return;
            }

            double[] d;
            if (!TryReadRawDValues(out d))
            {
                return;
            }

            DataProcessingCalcCore.CalcResult expected;
            string err;
            if (!DataProcessingCalcCore.TryCalculate(d, out expected, out err))
            {
                Debug.LogError("后台标准答案计算失败: " + err);
                return;
            }

            // All four arrays are indexed by the same position i as resultInputs, so inserting a
            // field means changing every builder and ResultInputCount together.
            string[] fieldNames = BuildFieldNames();
            string[] expectedTexts = BuildExpectedTexts(expected);
            double[] expectedValues = BuildExpectedValues(expected);
            double[] tolerances = BuildTolerances();

            int filledCount = 0;
            int correctCount = 0;
            System.Text.StringBuilder detail = new System.Text.StringBuilder();
            detail.AppendLine("【最小二乘计算结果评分详情】");

            for (int i = 0; i < ResultInputCount; i++)
            {
                TMP_InputField field = resultInputs[i];
                // A null field counts as blank. Non-blank text counts as filled even if it fails
                // to parse, which makes it filled but wrong.
                string raw = field != null ? field.text.Trim() : "";
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    filledCount++;
                }

                if (string.IsNullOrWhiteSpace(raw))
                {
                    detail.AppendLine(fieldNames[i] + ": 未填写");
                    continue;
                }

                double studentValue;
                bool parsed = TryParseStudentNumber(raw, out studentValue);
                // The tolerance comparison is inclusive, so an answer exactly at the limit is
                // correct.
                bool correct = parsed && Math.Abs(studentValue - expectedValues[i]) <= tolerances[i];
                if (correct)
                {
                    correctCount++;
                    detail.AppendLine(fieldNames[i] + ": 正确");
                }
                else
                {
                    detail.AppendLine(fieldNames[i] + ": 错误, 标准答案应为 " + expectedTexts[i]);
                }
            }

            // Example: 30 filled and 25 correct with the 50/50 defaults give 50·30/34 ≈ 44.1 plus
            // 50·25/34 ≈ 36.8, about 80.9 in total.
            lastFormatScore = formatFullScore * filledCount / ResultInputCount;
            lastCorrectScore = correctFullScore * correctCount / ResultInputCount;
            lastTotalScore = lastFormatScore + lastCorrectScore;

            // Passed to the manager separately from the score.
            bool allFilled = filledCount == ResultInputCount;
            string detailMessage = detail.ToString()
                + string.Format("\n规范分: {0:F1}", lastFormatScore)
                + string.Format("\n正确分: {0:F1}", lastCorrectScore)
                + string.Format("\n总分: {0:F1}", lastTotalScore);

            if (totalScoreText != null)
            {
                totalScoreText.text = string.Format("计算得分: {0:F1}", lastTotalScore);
            }
            if (detailText != null)
            {
                detailText.text = detailMessage;
            }
            if (examScoreManager != null)
            {
                examScoreManager.RecordCalculationScore(lastTotalScore, allFilled, detailMessage);
            }

            Debug.Log(string.Format("最小二乘计算评分完成: 规范分={0:F1}, 正确分={1:F1}, 总分={2:F1}",
                lastFormatScore, lastCorrectScore, lastTotalScore));

            // Locking runs after every completed grading, whatever the score, and skips null
            // fields.
            if (lockAfterSubmit)
            {
                foreach (TMP_InputField field in resultInputs)
                {
                    if (field == null)
                    {
                        continue;
                    }
                    LockResultInputWithVisibleBox(field);
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("评分失败: " + ex.Message);
        }
    }

    /// <summary>
    /// The same styling ResultSlot applies, but with the colours configured on this component.
    /// </summary>
    private void LockResultInputWithVisibleBox(TMP_InputField input)
    {
        input.readOnly = true;
        input.interactable = true;

        Image inputImage = input.GetComponent<Image>();
        if (inputImage != null)
        {
            inputImage.enabled = true;
            inputImage.color = lockedResultBoxColor;
        }

        if (input.targetGraphic != null)
        {
            input.targetGraphic.color = lockedResultBoxColor;
        }

        if (input.textComponent != null)
        {
            input.textComponent.color = lockedResultTextColor;
        }
    }

    private string[] BuildFieldNames()
    {
        string[] names = new string[ResultInputCount];
        int index = 0;
        names[index++] = "第1空 N平均值";
        names[index++] = "第2空 d平均值";
        names[index++] = "第3空 斜率 b";
        names[index++] = "第4空 截距 a";
        names[index++] = "第5空 拟合方程截距";
        names[index++] = "第6空 拟合方程斜率";
        names[index++] = "第7空 实验波长";
        names[index++] = "第8空 误差公式中的实验波长";
        names[index++] = "第9空 相对误差";
        // In names[index++] = …, index is incremented before the right side runs, so labels are
        // 1-based: d0 sits at position 9 and is labelled blank 10.
        for (int i = 0; i < RawInputCount; i++)
        {
            names[index++] = string.Format("第{0}空 原始读数 d{1}", index, i);
        }
        for (int i = 0; i < RawInputCount; i++)
        {
            names[index++] = string.Format("第{0}空 拟合值 dHat{1}", index, i);
        }
        for (int i = 0; i < RawInputCount; i++)
        {
            names[index++] = string.Format("第{0}空 残差 v{1}", index, i);
        }
        names[index++] = "第28空 R2";
        names[index++] = "第29空 残差标准差 s";
        names[index++] = "第30空 uA(b)";
        names[index++] = "第31空 uB(b)";
        names[index++] = "第32空 uc(b)";
        names[index++] = "第33空 uc(lambda)";
        names[index++] = "第34空 相对不确定度";
        return names;
    }

    /// <summary>
    /// All six fields are parsed first. The fallback reader substitutes its defaults for blank
    /// fields, so grading can continue on default readings when these fields are blank or unbound.
    /// </summary>
    private bool TryReadRawDValues(out double[] d)
    {
        d = new double[RawInputCount];
        bool directOk = true;
        for (int i = 0; i < RawInputCount; i++)
        {
            string raw = dInputs[i] != null ? dInputs[i].text : "";
            if (!TryParseStudentNumber(raw, out d[i]))
            {
                directOk = false;
                Debug.LogWarning(string.Format("原始读数 d{0} 直接读取失败, 当前输入框文本为: [{1}]", i, raw));
                // Stops at the first failure; the remaining entries of d are then replaced by the
                // fallback read.
                break;
            }
        }

        if (directOk)
        {
            return true;
        }

        if (autoCalc == null)
        {
            autoCalc = GetComponent<DataProcessingAutoCalc>();
        }
        if (autoCalc == null)
        {
            autoCalc = FindObjectOfType<DataProcessingAutoCalc>();
        }

        if (autoCalc != null && autoCalc.TryGetCurrentDValues(out d))
        {
            Debug.LogWarning("评分脚本已从 DataProcessingAutoCalc 兜底读取 d0-d5。请检查 DataProcessingExamScorer 的 D Inputs 是否拖到了真正的读数输入框。");
            return true;
        }

        Debug.LogError("原始读数 d0 不是有效数字。请检查 DataProcessingExamScorer 的 D Inputs 绑定, 或把 DataProcessingAutoCalc 拖到 Auto Calc。");
        return false;
    }

    /// <summary>
    /// The formats are hard-coded here, independent of the configurable formats in
    /// DataProcessingAutoCalc.
    /// </summary>
    private string[] BuildExpectedTexts(DataProcessingCalcCore.CalcResult result)
    {
        string[] values = new string[ResultInputCount];
        int index = 0;
        values[index++] = Format(result.nMean, "F1");
        values[index++] = Format(result.dMean, "F5");
        values[index++] = Format(result.slopeB, "F8");
        values[index++] = Format(result.interceptA, "F5");
        values[index++] = Format(result.interceptA, "F5");
        values[index++] = Format(result.slopeB, "F8");
        values[index++] = Format(result.lambdaNm, "F2");
        values[index++] = Format(result.lambdaNm, "F2");
        values[index++] = Format(result.relativeErrorPercent, "F2");
        for (int i = 0; i < RawInputCount; i++) values[index++] = Format(result.d[i], "F5");
        for (int i = 0; i < RawInputCount; i++) values[index++] = Format(result.fittedD[i], "F5");
        for (int i = 0; i < RawInputCount; i++) values[index++] = Format(result.residual[i], "F6");
        values[index++] = Format(result.rSquared, "F4");
        values[index++] = Format(result.residualStdS, "F6");
        values[index++] = Format(result.uAB, "F6");
        values[index++] = Format(result.uBB, "F6");
        values[index++] = Format(result.uCB, "F6");
        values[index++] = Format(result.uCLambda, "F2");
        values[index++] = Format(result.relativeUncertaintyPercent, "F2");
        return values;
    }

    private double[] BuildExpectedValues(DataProcessingCalcCore.CalcResult result)
    {
        double[] values = new double[ResultInputCount];
        int index = 0;
        values[index++] = result.nMean;
        values[index++] = result.dMean;
        values[index++] = result.slopeB;
        values[index++] = result.interceptA;
        values[index++] = result.interceptA;
        values[index++] = result.slopeB;
        values[index++] = result.lambdaNm;
        values[index++] = result.lambdaNm;
        values[index++] = result.relativeErrorPercent;
        for (int i = 0; i < RawInputCount; i++) values[index++] = result.d[i];
        for (int i = 0; i < RawInputCount; i++) values[index++] = result.fittedD[i];
        for (int i = 0; i < RawInputCount; i++) values[index++] = result.residual[i];
        values[index++] = result.rSquared;
        values[index++] = result.residualStdS;
        values[index++] = result.uAB;
        values[index++] = result.uBB;
        values[index++] = result.uCB;
        values[index++] = result.uCLambda;
        values[index++] = result.relativeUncertaintyPercent;
        return values;
    }

    /// <summary>
    /// Each tolerance is at least half a unit in the last digit of the matching expected text, so
    /// an answer copied from it passes. For example, R² shown to F4 can be off by 0.00005 against
    /// 0.0005.
    /// </summary>
    private double[] BuildTolerances()
    {
        double[] values = new double[ResultInputCount];
        int index = 0;
        values[index++] = 0.05;
        values[index++] = 0.00005;
        values[index++] = 0.0000001;
        values[index++] = 0.00005;
        values[index++] = 0.00005;
        values[index++] = 0.0000001;
        values[index++] = 0.02;
        values[index++] = 0.02;
        values[index++] = 0.02;
        for (int i = 0; i < RawInputCount; i++) values[index++] = 0.00005;
        for (int i = 0; i < RawInputCount; i++) values[index++] = 0.00005;
        for (int i = 0; i < RawInputCount; i++) values[index++] = 0.00001;
        values[index++] = 0.0005;
        values[index++] = 0.00001;
        values[index++] = 0.00001;
        values[index++] = 0.00001;
        values[index++] = 0.00001;
        values[index++] = 0.02;
        values[index++] = 0.02;
        return values;
    }

    /// <summary>
    /// Strips full-width punctuation, the Unicode minus, units, '%', and the symbols λ, = and ±,
    /// then tries invariant and current culture.
    /// </summary>
    private bool TryParseStudentNumber(string raw, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        string s = raw.Trim()
            .Replace("，", ".")
            .Replace("。", ".")
            .Replace("−", "-")
            .Replace("%", "")
            .Replace("nm", "").Replace("NM", "")
            .Replace("mm", "").Replace("MM", "")
            .Replace("条纹", "")
            .Replace("λ", "")
            .Replace("=", "")
            .Replace("±", "")
            .Replace(" ", "");

        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
        {
            return true;
        }

        // If the cleaned text still does not parse, the first number-like substring is taken, so
        // "x632.7" yields 632.7.
        var match = System.Text.RegularExpressions.Regex.Match(s, @"[-+]?\d+(?:\.\d+)?(?:[eE][-+]?\d+)?");
        if (match.Success && double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Invariant culture so expected texts always use '.'.
    /// </summary>
    private string Format(double value, string format)
    {
        return value.ToString(format, CultureInfo.InvariantCulture);
    }
}
