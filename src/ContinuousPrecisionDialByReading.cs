/*
 * Spins a precision dial continuously as CoarseDialByCubeZ's reading changes, with no wrap at the
 * fraction boundary. The first LateUpdate only takes a baseline reading and angle. After that,
 * each frame turns the change in reading into degrees and adds it to an accumulated angle. The
 * accumulated angle, rather than the read-back Euler angle, is written to the dial.
 * ResetDialToCurrent forces a new baseline.
 */
using UnityEngine;

public class ContinuousPrecisionDialByReading : MonoBehaviour
{
    [Header("读数来源")]
    public CoarseDialByCubeZ readingSource;

    [Header("要转动的精准柱体（柱体.024）")]
    public Transform precisionDial;

    [Header("参数")]
    [Tooltip("精准柱体 1 圈对应多少 mm。柱体.024 这里填 0.01")]
    public float mmPerTurn = 0.01f;

    [Tooltip("是否反向旋转")]
    public bool invert = false;

    public enum RotateAxis { X, Y, Z }

    [Header("旋转轴")]
    public RotateAxis rotateAxis = RotateAxis.Z;

    [Header("初始化")]
    [Tooltip("开始运行时，是否使用当前物体角度作为起点")]
    public bool useCurrentRotationAsStart = true;

    [Tooltip("如果不使用当前角度，就用这个值作为初始角")]
    public float startAngle = 0f;

    [Header("调试只读")]
    public float currentReading = 0f;
    public float lastReading = 0f;
    public float deltaReading = 0f;
    public float accumulatedAngle = 0f;

    private bool initialized = false;

    void LateUpdate()
    {
        if (readingSource == null || precisionDial == null)
            return;

        // Both components update in LateUpdate with no set order between them, so the value read
        // here may be from the previous frame.
        currentReading = readingSource.currentReading;

        // The baseline frame does not rotate, so the dial starts from its scene pose or startAngle
        // with no jump.
        if (!initialized)
        {
            lastReading = currentReading;

            if (useCurrentRotationAsStart)
            {
                Vector3 euler = precisionDial.localEulerAngles;
                switch (rotateAxis)
                {
                    case RotateAxis.X: accumulatedAngle = euler.x; break;
                    case RotateAxis.Y: accumulatedAngle = euler.y; break;
                    // The default branch covers Z.
                    default: accumulatedAngle = euler.z; break;
                }
            }
            else
            {
                accumulatedAngle = startAngle;
            }

            initialized = true;
            return;
        }

        deltaReading = currentReading - lastReading;

        float dir = invert ? -1f : 1f;
        // Example: a change of 0.001 mm at mmPerTurn 0.01 is 0.1 turn, which is 36 degrees.
        float deltaAngle = dir * (deltaReading / mmPerTurn) * 360f;

        // Kept in its own float and never read back from localEulerAngles, whose 0 to 360 wrap
        // would otherwise break the running total.
        accumulatedAngle += deltaAngle;

        Vector3 e = precisionDial.localEulerAngles;
        switch (rotateAxis)
        {
            case RotateAxis.X: e.x = accumulatedAngle; break;
            case RotateAxis.Y: e.y = accumulatedAngle; break;
            case RotateAxis.Z: e.z = accumulatedAngle; break;
        }

        precisionDial.localEulerAngles = e;

        lastReading = currentReading;
    }

    public void ResetDialToCurrent()
    {
        // The next LateUpdate takes a fresh baseline, so a sudden jump in reading is absorbed
        // without spinning the dial.
        initialized = false;
    }
}
