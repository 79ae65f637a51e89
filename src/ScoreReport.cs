/*
 * One scoring result: raw 0 to 100 scores for four sections, each section's full score, the
 * weighted scores and total, and lists of deduction and note messages, formatted as text for
 * display.
 */
using System.Collections.Generic;

[System.Serializable]
public class ScoreReport
{
    public float previewQuizRawScore;       // 0~100
    public float basicRawScore;             // 0~100
    public float readingRawScore;           // 0~100
    public float calculationRawScore;       // 0~100

    /// <summary>
    /// The four section full scores add up to totalFullScore: 10 + 35 + 30 + 25 = 100.
    /// </summary>
    public float previewQuizFullScore = 10f;
    public float basicFullScore = 35f;
    public float readingFullScore = 30f;
    public float calculationFullScore = 25f;
    public float totalFullScore = 100f;

    public float previewQuizWeightedScore;
    public float basicWeightedScore;
    public float readingWeightedScore;
    public float calculationWeightedScore;
    public float totalScore;

    public List<string> errors = new List<string>();
    public List<string> notes = new List<string>();

    /// <summary>
    /// Five lines with no trailing newline and no messages; scores show one decimal, full scores
    /// none, so 35 shows as "35".
    /// </summary>
    public string ToRealtimeString()
    {
        return
            $"预习测验：{previewQuizRawScore:F1}/100（折算 {previewQuizWeightedScore:F1}/{previewQuizFullScore:F0}）\n" +
            $"基础操作：{basicRawScore:F1}/100（折算 {basicWeightedScore:F1}/{basicFullScore:F0}）\n" +
            $"过程读数：{readingRawScore:F1}/100（折算 {readingWeightedScore:F1}/{readingFullScore:F0}）\n" +
            $"计算结果：{calculationRawScore:F1}/100（折算 {calculationWeightedScore:F1}/{calculationFullScore:F0}）\n" +
            $"总分：{totalScore:F1}/{totalFullScore:F0}";
    }

    /// <summary>
    /// The same five lines plus a trailing newline, then a deduction section and a notes section,
    /// each added only when its list has entries.
    /// </summary>
    public string ToMultilineString()
    {
        string text =
            $"预习测验：{previewQuizRawScore:F1}/100（折算 {previewQuizWeightedScore:F1}/{previewQuizFullScore:F0}）\n" +
            $"基础操作：{basicRawScore:F1}/100（折算 {basicWeightedScore:F1}/{basicFullScore:F0}）\n" +
            $"过程读数：{readingRawScore:F1}/100（折算 {readingWeightedScore:F1}/{readingFullScore:F0}）\n" +
            $"计算结果：{calculationRawScore:F1}/100（折算 {calculationWeightedScore:F1}/{calculationFullScore:F0}）\n" +
            $"总分：{totalScore:F1}/{totalFullScore:F0}\n";

        if (errors.Count > 0)
        {
            text += "\n扣分点：\n";
            foreach (var e in errors)
                text += "- " + e + "\n";
        }

        if (notes.Count > 0)
        {
            text += "\n备注：\n";
            foreach (var n in notes)
                text += "- " + n + "\n";
        }

        return text;
    }
}
