/*
 * Checks every frame whether two lenses and a grating sit within tolerance of fixed local X and Z
 * targets. It tells the MichelsonUIHandler only when the combined result changes, and ignores Y
 * entirely. Nothing runs until the handler and all three transforms are assigned.
 */
using UnityEngine;

public class OpticalAlignmentDetector : MonoBehaviour
{
    [Header("核心 UI 处理器引用")]
    public MichelsonUIHandler uiHandler;

    [Header("待监测的光学器件")]
    public Transform lens1;
    public Transform lens2;
    public Transform grating;

    [Header("精确对齐的目标参考坐标")]
    [Tooltip("如果是在一条固定的导轨上，它们的横向(Y)和纵向(Z)局部坐标应该接近某个固定值")]
    public float targetLocalX_1 = 0f;
    public float targetLocalZ_1 = -3.77f;

    public float targetLocalX_2 = 0f;
    public float targetLocalZ_2 = -1.14f;

    public float targetLocalX_3 = -1.999999f;
    public float targetLocalZ_3 = 0.31f;

    [Header("对齐容差设置 (单位: 米)")]
    [Tooltip("允许的误差范围。0.01f 代表 1 厘米以内算对齐")]
    public float tolerance = 0.01f;

    /// <summary>
    /// Starts false, so a layout that is already aligned sends SetLensesStatus(true) on the first
    /// checked frame. A misaligned start sends nothing.
    /// </summary>
    private bool isCurrentlyAligned = false;

    void Update()
    {
        if (uiHandler == null || lens1 == null || lens2 == null || grating == null)
        {
            return;
        }

        // The comparison is strict, so an offset exactly equal to tolerance counts as misaligned.
        // Example: lens1 at x 0.005, z −3.765 is 0.005 off on each axis, under 0.01, so it is
        // aligned.
        bool l1Aligned = Mathf.Abs(lens1.localPosition.x - targetLocalX_1) < tolerance && 
                         Mathf.Abs(lens1.localPosition.z - targetLocalZ_1) < tolerance;

        bool l2Aligned = Mathf.Abs(lens2.localPosition.x - targetLocalX_2) < tolerance && 
                         Mathf.Abs(lens2.localPosition.z - targetLocalZ_2) < tolerance;

        bool gAligned = Mathf.Abs(grating.localPosition.x - targetLocalX_3) < tolerance && 
                        Mathf.Abs(grating.localPosition.z - targetLocalZ_3) < tolerance;

        bool allAligned = l1Aligned && l2Aligned && gAligned;

        // The handler is called only on a transition, not every frame.
        if (allAligned != isCurrentlyAligned)
        {
            isCurrentlyAligned = allAligned;
            
            if (isCurrentlyAligned)
            {
                Debug.Log("<color=green>【物理判定】两个凸透镜与郎奇光栅已完美对齐在同一直线上！解锁步骤一图样。</color>");
                uiHandler.SetLensesStatus(true);
            }
            else
            {
                Debug.Log("<color=red>【物理判定】光学器件偏离了同一直线，锁定初始图像。</color>");
                uiHandler.SetLensesStatus(false);
            }
        }
    }
}
