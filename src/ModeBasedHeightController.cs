/*
 * Moves a target transform's Y toward a height picked by the current work mode, keeping its X and
 * Z. Practice mode uses practiceHeight and any other mode uses examHeight. Start falls back to
 * this object's own transform and snaps to the height at once. After that, Update re-reads the
 * mode every frame and either snaps or eases toward the height. The mode comes from the assigned
 * ModePanelUI instance when there is one, otherwise from the static ModePanelUI.SelectedMode.
 */
using UnityEngine;

/// <summary>
/// 根据模式自动调整物体高度（练习模式 / 考试模式）
/// </summary>
public class ModeBasedHeightController : MonoBehaviour
{
    [Header("要控制高度的物体")]
    public Transform targetObject;

    [Header("模式管理器")]
    public ModePanelUI modePanelUI;

    [Header("使用局部坐标")]
    public bool useLocalPosition = true;

    [Header("练习模式高度")]
    public float practiceHeight = 1.2f;

    [Header("考试模式高度")]
    public float examHeight = 2f;

    [Header("是否平滑移动")]
    public bool smoothMove = true;

    [Header("移动速度")]
    public float moveSpeed = 5f;

    /// <summary>
    /// Holds the mode read on the previous frame; Update overwrites it when the mode changes.
    /// </summary>
    private WorkMode lastMode;

    void Start()
    {
        if (targetObject == null)
        {
            targetObject = transform;
        }

        lastMode = GetCurrentMode();
        // Passing true snaps the object on the first frame, so it does not glide from its
        // scene-placed height.
        ApplyHeight(lastMode, true);
    }

    void Update()
    {
        WorkMode currentMode = GetCurrentMode();

        if (currentMode != lastMode)
        {
            lastMode = currentMode;
        }

        ApplyHeight(currentMode, false);
    }

    WorkMode GetCurrentMode()
    {
        if (modePanelUI != null)
        {
            return modePanelUI.currentMode;
        }

        return ModePanelUI.SelectedMode;
    }

    void ApplyHeight(WorkMode mode, bool immediately)
    {
        if (targetObject == null)
        {
            return;
        }

        // Only WorkMode.Practice gets practiceHeight; every other mode value falls through to
        // examHeight.
        float targetHeight = mode == WorkMode.Practice ? practiceHeight : examHeight;

        if (useLocalPosition)
        {
            Vector3 currentPosition = targetObject.localPosition;
            Vector3 targetPosition = new Vector3(currentPosition.x, targetHeight, currentPosition.z);

            if (immediately || !smoothMove)
            {
                targetObject.localPosition = targetPosition;
            }
            else
            {
                // Lerp closes a fraction of the remaining gap each frame, so the object approaches
                // the height without overshooting. At 60 fps with moveSpeed 5 the factor is about
                // 0.083, closing roughly 8% per frame. Lerp clamps the factor at 1, which then
                // snaps.
                targetObject.localPosition = Vector3.Lerp(
                    targetObject.localPosition,
                    targetPosition,
                    Time.deltaTime * moveSpeed
                );
            }
        }
        else
        {
            // In world mode X and Z are kept in world space, so a parent's rotation or scale does
            // not affect which height is reached.
            Vector3 currentPosition = targetObject.position;
            Vector3 targetPosition = new Vector3(currentPosition.x, targetHeight, currentPosition.z);

            if (immediately || !smoothMove)
            {
                targetObject.position = targetPosition;
            }
            else
            {
                targetObject.position = Vector3.Lerp(
                    targetObject.position,
                    targetPosition,
                    Time.deltaTime * moveSpeed
                );
            }
        }
    }
}
