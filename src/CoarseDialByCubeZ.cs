/*
 * Each LateUpdate turns a stage Z position into a micrometer-style reading and rotates the dial
 * cylinder to show it. The Z value comes from SimpleFineKnobController's currentLogicalZ when that
 * is assigned, otherwise from markerCube. The reading is found by inverting a linear fit. Only the
 * fractional part of the reading sets the dial angle. The results stay in public fields, where
 * ContinuousPrecisionDialByReading reads currentReading.
 */
using UnityEngine;
using TMPro;

public class CoarseDialByCubeZ : MonoBehaviour
{
    [Header("定位立方体（兼容旧方式）")]
    public Transform markerCube;

    [Header("高精度位移来源（推荐）")]
    [Tooltip("拖入 SimpleFineKnobController，用它的 currentLogicalZ 作为优先位移来源")]
    public SimpleFineKnobController logicalZSource;

    [Header("粗调读数盘（柱体）")]
    public Transform coarseDial;

    [Header("读数显示（可选）")]
    public TMP_Text readingText;
    public string readingPrefix = "";
    public int decimalPlaces = 2;

    [Header("是否使用本地坐标（仅旧方式有效）")]
    public bool useLocalPosition = true;

    [Header("读数拟合参数")]
    [Tooltip("拟合公式：z = intercept - slope * reading")]
    public float intercept = 0.076494f;
    [Tooltip("拟合公式中的 slope")]
    public float slope = 0.0210938f;

    [Tooltip("是否反向旋转")]
    public bool invert = true;

    [Header("读数盘基准")]
    [Tooltip("当盘面显示 0.0 时，对应的基准角")]
    public float zeroAngle = 0f;

    public enum RotateAxis { X, Y, Z }

    [Header("旋转轴")]
    public RotateAxis rotateAxis = RotateAxis.Z;

    /// <summary>
    /// Written each frame for Inspector display and for other components; values set by hand are
    /// overwritten.
    /// </summary>
    [Header("运行时只读")]
    public double currentLogicalZ = 0;
    public float currentZ = 0f;
    public float currentReading = 0f;
    public float currentFraction = 0f;
    public float currentAngle = 0f;

    void LateUpdate()
    {
        if (coarseDial == null)
            return;

        // The logical Z source takes priority, and useLocalPosition is ignored while it is set.
        // With neither source, the dial and text keep their last values.
        if (logicalZSource != null)
        {
            currentLogicalZ = logicalZSource.currentLogicalZ;
            currentZ = (float)currentLogicalZ;
        }
        else if (markerCube != null)
        {
            currentZ = useLocalPosition ? markerCube.localPosition.z : markerCube.position.z;
            currentLogicalZ = currentZ;
        }
        else
        {
            return;
        }

        // 当 slope 异常时避免除零
        if (Mathf.Abs(slope) < 0.00000001f)
            return;

        // 反推当前粗调读数
        currentReading = (intercept - currentZ) / slope;

        // 只取小数部分，范围 0~1
        currentFraction = Mathf.Repeat(currentReading, 1f);

        // 非零的小数部分取补数（1 - 小数），0 保持不变
        float angleFraction = currentFraction;
        // Skipping the complement for near-zero keeps a whole reading at zeroAngle rather than a
        // full turn away. With invert set, -(1 - f)·360 is f·360 - 360, so for f 0.25 the angle is
        // -270, the same pose as 90.
        if (angleFraction > 0.000001f)
        {
            angleFraction = 1f - angleFraction;
        }

        float direction = invert ? -1f : 1f;
        currentAngle = zeroAngle + direction * angleFraction * 360f;

        // The current angles are read first so that only the chosen axis changes and the other two
        // are kept.
        Vector3 euler = coarseDial.localEulerAngles;

        switch (rotateAxis)
        {
            case RotateAxis.X:
                euler.x = currentAngle;
                break;
            case RotateAxis.Y:
                euler.y = currentAngle;
                break;
            case RotateAxis.Z:
                euler.z = currentAngle;
                break;
        }

        coarseDial.localEulerAngles = euler;

        if (readingText != null)
        {
            string format = "F" + decimalPlaces;
            // A whitespace-only prefix is dropped, and any other prefix is trimmed and gets one
            // space. For example, decimalPlaces 2 and reading 1.234 show "1.23 mm".
            string prefix = string.IsNullOrWhiteSpace(readingPrefix) ? "" : readingPrefix.TrimEnd() + " ";
            readingText.text = prefix + currentReading.ToString(format) + " mm";

        }
    }
}
