/*
 * Turns six raw readings d0–d5 from input fields into a least-squares fit and its derived results,
 * writes each formatted result into a ResultSlot, and can then hand off to the exam scorer. Start
 * registers AutoCalculate on the button and pre-fills blank reading fields with defaultDValues. A
 * field that is still blank when read falls back to the same default. AutoCalculate parses the
 * readings and delegates the math to DataProcessingCalcCore.TryCalculate. On success it writes
 * every slot, locking it when lockResultInputs is set, and only then grades. Any parse or
 * calculation failure logs a warning and leaves all slots untouched.
 */
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DataProcessingAutoCalc : MonoBehaviour
{
    [System.Serializable]
    public class ResultSlot
    {
        public TMP_InputField inputField;
        public TMP_Text text;

        private static readonly Color LockedBoxColor = new Color(0.88f, 0.88f, 0.88f, 0.95f);
        private static readonly Color LockedTextColor = new Color(0.18f, 0.18f, 0.18f, 1f);

        /// <summary>
        /// SetTextWithoutNotify keeps the field's change listeners from firing. Passing lockInput
        /// false only skips the styling; it does not undo an earlier lock.
        /// </summary>
        public void SetValue(string value, bool lockInput)
        {
            if (inputField != null)
            {
                inputField.SetTextWithoutNotify(value);
                if (lockInput)
                {
                    ApplyLockedBoxStyle(inputField);
                }
            }

            if (text != null)
            {
                text.text = value;
            }
        }

        private static void ApplyLockedBoxStyle(TMP_InputField field)
        {
            // readOnly blocks typing while interactable stays true, so the Selectable keeps its
            // normal state instead of its disabled tint; the colours below are what mark the box
            // as locked.
            field.readOnly = true;
            field.interactable = true;

            // Both the field's own Image and its targetGraphic are recoloured, so the grey shows
            // whether or not they are the same component.
            Image fieldImage = field.GetComponent<Image>();
            if (fieldImage != null)
            {
                fieldImage.enabled = true;
                fieldImage.color = LockedBoxColor;
            }

            if (field.targetGraphic != null)
            {
                field.targetGraphic.color = LockedBoxColor;
            }

            if (field.textComponent != null)
            {
                field.textComponent.color = LockedTextColor;
            }
        }
    }

    [Header("原始读数 d0-d5")]
    public TMP_InputField[] dInputs = new TMP_InputField[6];
    /// <summary>
    /// Indexes line up with dInputs. Each default rises by about 0.00633 mm, which makes the core's
    /// slope about 0.00031637 mm per N and λ ≈ 632.74 nm.
    /// </summary>
    [Tooltip("当 d0-d5 输入框为空时使用这些默认读数, 单位 mm。")]
    public double[] defaultDValues = new double[] { 50.00000, 50.00633, 50.01266, 50.01898, 50.02531, 50.03164 };

    [Header("第一部分: 最小二乘拟合")]
    public ResultSlot nMean;
    public ResultSlot dMean;
    public ResultSlot slopeB;
    public ResultSlot interceptA;
    public ResultSlot equationA;
    public ResultSlot equationB;

    [Header("第二部分: 波长与相对误差")]
    public ResultSlot lambdaNm;
    public ResultSlot lambdaInErrorFormula;
    public ResultSlot relativeErrorPercent;
    public ResultSlot rSquared;

    [Header("第四部分: 合成标准不确定度")]
    public ResultSlot residualStdS;
    public ResultSlot uAB;
    public ResultSlot uBB;
    public ResultSlot uCB;
    public ResultSlot uCLambda;
    public ResultSlot relativeUncertaintyPercent;

    /// <summary>
    /// These defaults match the formats the scorer hard-codes for its expected texts, and they keep
    /// display rounding inside its tolerances. For example, F8 rounds the slope by at most 5e-9
    /// against a 1e-7 tolerance, while F6 could be off by 5e-7.
    /// </summary>
    [Header("显示格式")]
    public string dFormat = "F5";
    public string meanFormat = "F5";
    public string slopeFormat = "F8";
    public string lambdaFormat = "F2";
    public string r2Format = "F4";
    public string uncertaintyFormat = "F6";
    public string percentFormat = "F2";

    [Header("第三部分: 拟合值, 残差与拟合优度")]
    public ResultSlot[] dCopy = new ResultSlot[6];
    public ResultSlot[] fittedD = new ResultSlot[6];
    public ResultSlot[] residualV = new ResultSlot[6];
    public bool lockResultInputs = true;
    public bool gradeAfterAutoCalculate = true;

    [Header("按钮与行为")]
    public Button autoCalculateButton;
    public bool calculateOnStart;

    [Header("考试评分")]
    public DataProcessingExamScorer examScorer;

    /// <summary>
    /// Defaults are filled before the optional calculation, so the first run sees text in every
    /// reading field that has a default.
    /// </summary>
    void Start()
    {
        if (autoCalculateButton != null)
        {
            autoCalculateButton.onClick.AddListener(AutoCalculate);
        }

        FillEmptyDInputsWithDefaults();

        if (calculateOnStart)
        {
            AutoCalculate();
        }
    }

    public void AutoCalculate()
    {
        double[] d;
        if (!TryGetCurrentDValues(out d))
        {
            Debug.LogWarning("最小二乘自动计算失败: d0-d5 读数不完整或格式错误。");
            return;
        }

        DataProcessingCalcCore.CalcResult r;
        string err;
        if (!DataProcessingCalcCore.TryCalculate(d, out r, out err))
        {
            Debug.LogWarning("最小二乘自动计算失败: " + err);
            return;
        }

        // nMean always uses F1 rather than a configurable format. The equation slots repeat the
        // intercept and slope, and lambdaInErrorFormula repeats λ, mirroring the duplicated
        // positions in the scorer's answer list.
        Set(nMean, Format(r.nMean, "F1"));
        Set(dMean, Format(r.dMean, meanFormat));
        Set(slopeB, Format(r.slopeB, slopeFormat));
        Set(interceptA, Format(r.interceptA, meanFormat));
        Set(equationA, Format(r.interceptA, meanFormat));
        Set(equationB, Format(r.slopeB, slopeFormat));
        Set(lambdaNm, Format(r.lambdaNm, lambdaFormat));
        Set(lambdaInErrorFormula, Format(r.lambdaNm, lambdaFormat));
        Set(relativeErrorPercent, Format(r.relativeErrorPercent, percentFormat));

        // The bound 6 matches the core's fixed array length; SetArrayValue skips any index past
        // the end of a shorter slot array.
        for (int i = 0; i < 6; i++)
        {
            SetArrayValue(dCopy, i, Format(r.d[i], dFormat));
            SetArrayValue(fittedD, i, Format(r.fittedD[i], dFormat));
            SetArrayValue(residualV, i, Format(r.residual[i], uncertaintyFormat));
        }

        Set(rSquared, Format(r.rSquared, r2Format));
        Set(residualStdS, Format(r.residualStdS, uncertaintyFormat));
        Set(uAB, Format(r.uAB, uncertaintyFormat));
        Set(uBB, Format(r.uBB, uncertaintyFormat));
        Set(uCB, Format(r.uCB, uncertaintyFormat));
        // uc(λ) is in nm like λ, so it takes lambdaFormat rather than uncertaintyFormat.
        Set(uCLambda, Format(r.uCLambda, lambdaFormat));
        Set(relativeUncertaintyPercent, Format(r.relativeUncertaintyPercent, percentFormat));

        if (gradeAfterAutoCalculate)
        {
            SubmitScoreAfterAutoCalculate();
        }
    }

    public bool TryGetCurrentDValues(out double[] dValues)
    {
        return TryReadDValues(out dValues);
    }

    /// <summary>
    /// Looks for a scorer first in the assigned field, then on this GameObject, then anywhere in
    /// the scene, and caches the first one found.
    /// </summary>
    private void SubmitScoreAfterAutoCalculate()
    {
        if (examScorer == null)
        {
            examScorer = GetComponent<DataProcessingExamScorer>();
        }
        if (examScorer == null)
        {
            examScorer = FindObjectOfType<DataProcessingExamScorer>();
        }

        if (examScorer != null)
        {
            examScorer.OnClickGradeProcessing();
        }
        else
        {
            Debug.LogWarning("自动计算已完成, 但没有找到 DataProcessingExamScorer, 计算得分未提交。");
        }
    }

    /// <summary>
    /// Only empty or whitespace fields get a default, and only up to the shorter of the two arrays;
    /// the text is set without notification.
    /// </summary>
    private void FillEmptyDInputsWithDefaults()
    {
        if (dInputs == null || defaultDValues == null)
        {
            return;
        }

        int count = Math.Min(dInputs.Length, defaultDValues.Length);
        for (int i = 0; i < count; i++)
        {
            TMP_InputField field = dInputs[i];
            if (field != null && string.IsNullOrWhiteSpace(field.text))
            {
                field.SetTextWithoutNotify(Format(defaultDValues[i], dFormat));
            }
        }
    }

    /// <summary>
    /// Needs at least six fields. A null or blank field takes its default. A blank field with no
    /// default, or any text that fails to parse, fails the whole read. Fields past the sixth are
    /// ignored.
    /// </summary>
    private bool TryReadDValues(out double[] dValues)
    {
        dValues = new double[6];
        if (dInputs == null || dInputs.Length < 6)
        {
            return false;
        }

        for (int i = 0; i < 6; i++)
        {
            string raw = dInputs[i] != null ? dInputs[i].text : null;
            if (string.IsNullOrWhiteSpace(raw) && defaultDValues != null && defaultDValues.Length > i)
            {
                dValues[i] = defaultDValues[i];
                continue;
            }

            if (!TryParseDouble(raw, out dValues[i]))
            {
                return false;
            }
        }
        return true;
    }

    private bool TryParseDouble(string raw, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // The full-width comma and the ideographic full stop become '.', and unit suffixes, '%'
        // and ASCII spaces are dropped, so "50.00633 mm" parses as 50.00633.
        string s = raw.Trim().Replace("，", ".").Replace("。", ".")
            .Replace("mm", "").Replace("MM", "")
            .Replace("nm", "").Replace("NM", "")
            .Replace("%", "")
            .Replace(" ", "");
        // Invariant culture is tried first, so '.' works as the decimal separator whatever the
        // device culture; current culture is the fallback.
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    private void Set(ResultSlot slot, string value)
    {
        if (slot != null)
        {
            slot.SetValue(value, lockResultInputs);
        }
    }

    private void SetArrayValue(ResultSlot[] slots, int index, string value)
    {
        if (slots != null && index >= 0 && index < slots.Length)
        {
            Set(slots[index], value);
        }
    }

    /// <summary>
    /// Invariant culture keeps '.' as the separator in every displayed value.
    /// </summary>
    private string Format(double value, string format)
    {
        return value.ToString(format, CultureInfo.InvariantCulture);
    }
}
