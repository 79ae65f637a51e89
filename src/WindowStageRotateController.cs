/*
 * Rotates a stage by keyboard once it is clicked. A left click toggles control. While control is
 * active, A and D turn the stage, the reading window and any extra parts by the same angle around
 * the base column, so they move as one rigid group. Activating disables the listed scripts and
 * tints the stage cyan, and a second click or Escape restores both.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class WindowStageRotateController : MonoBehaviour, IPointerClickHandler
{
    [Header("旋转中心（底柱圆心 / BasePivot）")]
    public Transform baseColumn;

    [Header("旋转参数")]
    public float rotateSpeed = 30f;          // 数值调大一点，体验更接近幻灯片调焦
    [Header("旋转轴（世界坐标）")]
    public Vector3 rotateAxis = new Vector3(0, 0, 1);

    [Header("占用 A/D 时要禁用的脚本（摄像机等）")]
    public MonoBehaviour[] scriptsToDisable;

    [Header("状态")]
    public bool isActive;

    [Header("读数窗（必须拖）")]
    public Transform readingWindow;

    [Header("额外一起旋转的物体（可选，可多个）")]
    public Transform[] extraParts;       // 以后要加第3个物体就拖这儿

    private Renderer stageRenderer;
    private Color originalColor;

    void Start()
    {
        // Without a pivot the component disables itself, so Update never runs.
        if (baseColumn == null)
        {
            Debug.LogError("WindowStageRotateController：BaseColumn 没拖！");
            enabled = false;
            return;
        }

        stageRenderer = GetComponent<Renderer>();
        if (stageRenderer != null)
            originalColor = stageRenderer.material.color;
    }
    void Update()
    {
        if (!isActive) return;

        float dir = 0f;
        if (Input.GetKey(KeyCode.A)) dir = 1f;
        // If both keys are held, D wins because it is checked last.
        if (Input.GetKey(KeyCode.D)) dir = -1f;

        if (dir != 0)
        {
            // The angle is in degrees per frame: at 30 deg/s and 60 fps, each frame turns 0.5
            // degrees.
            float angle = dir * rotateSpeed * Time.deltaTime;
            Vector3 axis = rotateAxis.normalized;

            // 载窗台绕底柱圆心转
            transform.RotateAround(baseColumn.position, axis, angle);

            if (readingWindow != null)
            {
                // Same pivot, axis and angle as the stage, so the window keeps its offset from it.
                readingWindow.RotateAround(baseColumn.position, axis, angle);
            }
            else
            {
                // The stage and extra parts still turn when the window is unassigned.
                Debug.LogWarning("WindowStageRotateController：readingWindow 没有赋值！");
            }

            // 额外一起转的物体
            if (extraParts != null)
            {
                foreach (var p in extraParts)
                {
                    if (p != null)
                        p.RotateAround(baseColumn.position, axis, angle);
                }
            }
        }

        // Escape only works while control is active, since Update returns early otherwise.
        if (Input.GetKeyDown(KeyCode.Escape))
            DeactivateControl();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left) return;

        if (!isActive) ActivateControl();
        else DeactivateControl();
    }

    private void ActivateControl()
    {
        isActive = true;
        Debug.Log("载窗台控制激活：A/D 旋转，ESC 退出");

        if (scriptsToDisable != null)
        {
            foreach (var s in scriptsToDisable)
                if (s != null) s.enabled = false;
        }

        SetHighlight(true);
    }
    
    private void DeactivateControl()
    {
        isActive = false;
        Debug.Log("载窗台控制取消");

        if (scriptsToDisable != null)
        {
            // Every listed script is enabled on exit, whatever its state was before activation.
            foreach (var s in scriptsToDisable)
                if (s != null) s.enabled = true;
        }

        SetHighlight(false);
    }
    private void SetHighlight(bool on)
    {
        if (stageRenderer == null) return;
        stageRenderer.material.color = on ? Color.cyan : originalColor;
    }

    // 画辅助线，方便检查旋转轴
    void OnDrawGizmosSelected()
    {
        if (baseColumn == null) return;

        Gizmos.color = Color.magenta;
        Gizmos.DrawWireSphere(baseColumn.position, 0.05f);

        Gizmos.color = Color.green;
        Vector3 axis = rotateAxis.normalized;
        // The green line shows the normalized axis, drawn 0.5 units from the pivot.
        Gizmos.DrawLine(baseColumn.position, baseColumn.position + axis * 0.5f);
    }
}
