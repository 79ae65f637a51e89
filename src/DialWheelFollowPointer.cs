/*
 * Makes a dial disk and a fine wheel turn in step with a pointer that other code moves. Each frame
 * it measures how far the pointer has travelled along a chosen axis since its zero point, converts
 * that distance into turns, and rotates each disk or wheel that has a pivot by the matching angle
 * about that pivot. Start records the zero pose of the pointer and of each rotating part, and
 * ReZero records it again. Rotation is always applied from those stored poses rather than added
 * frame by frame, so the result depends only on the pointer's current position.
 */
using UnityEngine;

public class DialWheelFollowPointer : MonoBehaviour
{
    [Header("指针（由粗调/细调去移动，这个脚本只读取）")]
    public Transform pointer;

    [Tooltip("指针移动方向参考物体（建议：滑台/尺子底座/读数窗结构）")]
    public Transform pointerAxisReference;

    [Tooltip("指针沿参考物体的哪个本地轴移动（X红 Y绿 Z蓝）")]
    public Vector3 pointerAxisInRefLocal = Vector3.right;

    [Header("刻度盘（绕指定圆心旋转）")]
    public Transform dialDisk;
    public Transform dialPivot;
    public Transform dialAxisReference;
    public Vector3 dialAxisInRefLocal = Vector3.forward;

    [Header("微调手轮（绕指定圆心旋转）")]
    public Transform fineWheel;
    public Transform wheelPivot;
    public Transform wheelAxisReference;
    public Vector3 wheelAxisInRefLocal = Vector3.forward;

    [Header("位移->转动 映射（比例你之后再定）")]
    [Tooltip("指针沿轴移动多少（世界单位）= 盘/手轮转 1 圈")]
    public float distancePerRev = 0.01f;

    [Tooltip("盘面每 1 圈驱动转多少圈（可为 -1）")]
    public float dialTurnsPerRev = 1f;

    [Tooltip("手轮每 1 圈驱动转多少圈（可为 -1）")]
    public float wheelTurnsPerRev = 1f;

    public bool useModulo360 = true;

    /// <summary>
    /// Zero-point poses captured in Start and ReZero; every rotation in LateUpdate is computed from
    /// these.
    /// </summary>
    private Vector3 pointer0Pos;
    private Vector3 dial0Pos, wheel0Pos;
    private Quaternion dial0Rot, wheel0Rot;

    void Start()
    {
        if (pointer == null)
        {
            Debug.LogError("DialWheelFollowPointer：pointer 没拖！");
            enabled = false;
            return;
        }

        pointer0Pos = pointer.position;

        if (dialDisk != null)
        {
            dial0Pos = dialDisk.position;
            dial0Rot = dialDisk.rotation;
        }

        if (fineWheel != null)
        {
            wheel0Pos = fineWheel.position;
            wheel0Rot = fineWheel.rotation;
        }
    }

    void LateUpdate()
    {
        // 参考轴（世界方向）
        Vector3 axisP = GetAxisWorld(pointerAxisReference, pointerAxisInRefLocal, Vector3.right);
        Vector3 axisD = GetAxisWorld(dialAxisReference, dialAxisInRefLocal, Vector3.forward);
        Vector3 axisW = GetAxisWorld(wheelAxisReference, wheelAxisInRefLocal, Vector3.forward);

        // 沿指针轴的位移
        float move = Vector3.Dot(pointer.position - pointer0Pos, axisP);

        // A near-zero distancePerRev would make the division below blow up, so the frame is
        // skipped and the parts keep their last pose.
        if (Mathf.Abs(distancePerRev) < 1e-12f) return;

        // Example: with distancePerRev 0.01 and the pointer 0.025 along the axis, revAmount is
        // 2.5, so with dialTurnsPerRev 1 the angle is 900 degrees, which Mathf.Repeat folds to 180
        // when useModulo360 is set; negative travel such as -90 degrees maps to 270.
        float revAmount = move / distancePerRev; // 这是“圈数”比例

        // 盘面绕圈数
        if (dialDisk != null && dialPivot != null)
        {
            float angle = revAmount * 360f * dialTurnsPerRev;
            if (useModulo360) angle = Mathf.Repeat(angle, 360f);
            RotateAroundPivotAbsolute(dialDisk, dialPivot.position, axisD, angle, dial0Pos, dial0Rot);
        }

        // 手轮绕圈数
        if (fineWheel != null && wheelPivot != null)
        {
            float angle = revAmount * 360f * wheelTurnsPerRev;
            if (useModulo360) angle = Mathf.Repeat(angle, 360f);
            RotateAroundPivotAbsolute(fineWheel, wheelPivot.position, axisW, angle, wheel0Pos, wheel0Rot);
        }
    }

    /// <summary>
    /// Returns a unit world direction: a practically zero-length local axis is replaced by the
    /// fallback, then the reference's rotation is applied; with no reference the local axis is used
    /// directly as a world axis.
    /// </summary>
    Vector3 GetAxisWorld(Transform reference, Vector3 axisInRefLocal, Vector3 fallback)
    {
        Vector3 axisLocal = axisInRefLocal.sqrMagnitude < 1e-12f ? fallback : axisInRefLocal.normalized;
        if (reference == null) return axisLocal.normalized;
        return reference.TransformDirection(axisLocal).normalized;
    }

    void RotateAroundPivotAbsolute(
        Transform obj,
        Vector3 pivotWorld,
        Vector3 axisWorld,
        float angleDeg,
        Vector3 obj0Pos,
        Quaternion obj0Rot
    )
    {
        // Rotating both the stored offset from the pivot and the stored rotation by the same delta
        // moves the object as if rigidly fixed to the pivot, and because the inputs are the zero
        // pose, the same angle always yields the same pose.
        Quaternion delta = Quaternion.AngleAxis(angleDeg, axisWorld.normalized);
        obj.position = pivotWorld + delta * (obj0Pos - pivotWorld);
        obj.rotation = delta * obj0Rot;
    }

    // 把“这一帧的状态”当作新的零点
    public void ReZero()
    {
        // Requires pointer to be assigned, as it is read here without a check.
        pointer0Pos = pointer.position;
        if (dialDisk != null)
        {
            dial0Pos = dialDisk.position;
            dial0Rot = dialDisk.rotation;
        }
        if (fineWheel != null)
        {
            wheel0Pos = fineWheel.position;
            wheel0Rot = fineWheel.rotation;
        }
    }
}
