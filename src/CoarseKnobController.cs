/*
 * Click-to-toggle knob: while it is active, each mouse scroll moves the stage along its local axis
 * and spins the knob. On activation it shows the magnifier window and zoom camera and tints the
 * knob yellow. Update returns at once while the knob is inactive, so Escape is only heard when it
 * is active. Escape runs ExitControl, which switches everything off and restores the color.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class CoarseKnobController : MonoBehaviour, IPointerClickHandler
{
    [Header("UI与相机引用")]
    public GameObject magnifierWindow;
    public GameObject zoomCamera;

    [Header("物理模型引用")]
    public Transform stage;        // 带动的整个桌面平台（在Z轴移动）
    public Transform knob;  // 按钮本身，用来转动

    [Header("调节参数")]
    public float moveSpeed = 0.005f;
    public Vector3 localMoveAxis = Vector3.forward; // 平台在自身局部坐标下的移动方向

    public bool isActive = false;

    private Renderer knobRenderer;
    private Color originalColor;

    void Start()
    {
        knobRenderer = GetComponent<Renderer>();
        // Reading .material gives this renderer its own material instance, so the saved color and
        // the tint affect only this knob.
        if (knobRenderer != null) originalColor = knobRenderer.material.color;
    }

    public void OnPointerClick(PointerEventData eventData)
{
    if (eventData.button != PointerEventData.InputButton.Left) return;
    // A second left click turns control off, with the same result as Escape.
    isActive = !isActive; 

    if (magnifierWindow != null) magnifierWindow.SetActive(isActive);
    if (zoomCamera != null) zoomCamera.SetActive(isActive);
    if (knobRenderer != null) knobRenderer.material.color = isActive ? Color.yellow : originalColor;
}

    void Update()
    {
        if (!isActive) return;

        float scroll = Input.GetAxis("Mouse ScrollWheel");

        if (Mathf.Abs(scroll) > 0.0001f)
        {
            if (stage != null)
            {
                // The move scales with the raw scroll value. For example, a 0.1 scroll step at
                // moveSpeed 0.005 moves 0.0005 units along localMoveAxis in the stage's own space.
                stage.Translate(localMoveAxis * scroll * moveSpeed, Space.Self);
            }

            if (knob != null)
            {
                // A fixed 300 degrees per scroll unit, independent of moveSpeed; a 0.1 step turns
                // the knob 30 degrees.
                knob.Rotate(Vector3.forward, scroll * 300f);
            }
        }

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            ExitControl();
        }
    }

    void ExitControl()
    {
        isActive = false;

        if (magnifierWindow != null) magnifierWindow.SetActive(false);
        if (zoomCamera != null) zoomCamera.SetActive(false);
        if (knobRenderer != null) knobRenderer.material.color = originalColor;
    }
}
