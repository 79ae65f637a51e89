/*
 * Lets the user drag a UI window. On drag start it records the window's anchored position and the
 * pointer position in the canvas's local space. Each drag event then moves the window by the
 * pointer's offset from that start point and can clamp it inside the canvas.
 */
using UnityEngine;
using UnityEngine.EventSystems;

[RequireComponent(typeof(RectTransform))]
public class UIDragWindow : MonoBehaviour, IBeginDragHandler, IDragHandler
{
    [Header("可选：不填则自动找父 Canvas")]
    public Canvas parentCanvas;

    [Header("是否限制窗口不拖出屏幕")]
    public bool clampToScreen = true;

    private RectTransform rect;
    private Vector2 startAnchoredPos;
    private Vector2 startPointerLocalPos;

    void Awake()
    {
        rect = GetComponent<RectTransform>();

        if (parentCanvas == null)
            parentCanvas = GetComponentInParent<Canvas>();
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        // Without a canvas, dragging is ignored.
        if (parentCanvas == null)
            return;

        startAnchoredPos = rect.anchoredPosition;

        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            parentCanvas.transform as RectTransform,
            eventData.position,
            eventData.pressEventCamera,
            out startPointerLocalPos
        );
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (parentCanvas == null)
            return;

        RectTransform canvasRect = parentCanvas.transform as RectTransform;

        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            canvasRect,
            eventData.position,
            eventData.pressEventCamera,
            out Vector2 currentPointerLocalPos
        );

        // The offset is measured from the drag start rather than the previous event, so no error
        // piles up over many events.
        Vector2 delta = currentPointerLocalPos - startPointerLocalPos;
        rect.anchoredPosition = startAnchoredPos + delta;

        if (clampToScreen)
        {
            ClampInsideCanvas(canvasRect);
        }
    }

    private void ClampInsideCanvas(RectTransform canvasRect)
    {
        // Bounds subtract the window's own extents: a 1920x1080 canvas (min -960,-540) and a
        // centred 400x300 window (min -200,-150) give a lower limit of (-760,-390).
        Vector2 canvasMin = canvasRect.rect.min - rect.rect.min;
        Vector2 canvasMax = canvasRect.rect.max - rect.rect.max;

        Vector2 pos = rect.anchoredPosition;
        pos.x = Mathf.Clamp(pos.x, canvasMin.x, canvasMax.x);
        pos.y = Mathf.Clamp(pos.y, canvasMin.y, canvasMax.y);

        rect.anchoredPosition = pos;
    }
}
