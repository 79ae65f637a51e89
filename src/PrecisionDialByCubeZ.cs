using UnityEngine;
using TMPro;

/// <summary>
/// 精细读数：粗调读数 + 细调手轮位移。
/// Until the fine wheel is first activated the reading follows the coarse dial. At that moment the
/// coarse reading and the wheel's logical Z are latched, and from then on the reading is
/// fineBaseReading + (fineBaseLogicalZ − currentLogicalZ) / slope, worked in double, the same
/// formula SimpleFineKnobController scores with.
/// </summary>
public class PrecisionDialByCubeZ : MonoBehaviour
{
    [Header("粗调读数来源")]
    public CoarseDialByCubeZ coarseReadingSource;

    [Header("细调手轮")]
    public SimpleFineKnobController fineKnob;

    [Header("读数显示（可选）")]
    public TMP_Text readingText;
    public string readingPrefix = "";
    public int decimalPlaces = 5;

    [Header("运行时只读")]
    public bool hasLatchedFineReading = false;
    public float fineBaseReading = 0f;
    public double fineBaseLogicalZ = 0;
    public float currentReading = 0f;

    void LateUpdate()
    {
        if (coarseReadingSource == null)
            return;

        // 细调手轮第一次被激活时，锁定当前粗调读数和逻辑位移作为基准
        if (!hasLatchedFineReading && fineKnob != null && fineKnob.isActive)
        {
            fineBaseReading = coarseReadingSource.currentReading;
            fineBaseLogicalZ = fineKnob.currentLogicalZ;
            hasLatchedFineReading = true;
        }

        // 当 slope 异常时避免除零
        if (!hasLatchedFineReading || Mathf.Abs(coarseReadingSource.slope) < 0.00000001f)
        {
            currentReading = coarseReadingSource.currentReading;
        }
        else
        {
            currentReading = (float)(fineBaseReading + (fineBaseLogicalZ - fineKnob.currentLogicalZ) / coarseReadingSource.slope);
        }

        if (readingText != null)
        {
            string format = "F" + decimalPlaces;
            string prefix = string.IsNullOrWhiteSpace(readingPrefix) ? "" : readingPrefix.TrimEnd() + " ";
            readingText.text = prefix + currentReading.ToString(format) + " mm";
        }
    }
}
