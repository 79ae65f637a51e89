/*
 * Forwards pointer down, up and click events that land on a RawImage showing a camera's render
 * onto the 3D colliders that camera sees. Each callback turns the screen point into a 0–1
 * coordinate inside the image rect. It then casts a ray from targetCamera through that viewport
 * point and sends a fresh event of the matching kind up the hierarchy of the hit collider's
 * object. Events outside the image, or with no camera, no EventSystem or no hit, are dropped
 * silently.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(RawImage))]
public class RTClickForwarder : MonoBehaviour,
    IPointerClickHandler, IPointerDownHandler, IPointerUpHandler
{
    [Header("哪些层允许被点击（建议只勾旋钮/可交互物体所在层）")]
    public LayerMask hitMask = ~0;
    [Header("把渲染这个 RenderTexture 的相机拖进来")]
    public Camera targetCamera;

    public float maxDistance = 100f;

    private RectTransform rectTf;

    void Awake()
    {
        rectTf = GetComponent<RectTransform>();
    }

    // 下面三个回调里全是模板代码，只是事件类型不同
    public void OnPointerDown(PointerEventData eventData)
    { ForwardEvent(eventData, ForwardType.Down); }

    public void OnPointerUp(PointerEventData eventData)
    { ForwardEvent(eventData, ForwardType.Up); }

    public void OnPointerClick(PointerEventData eventData)
    { ForwardEvent(eventData, ForwardType.Click); }

    private void ForwardEvent(PointerEventData src, ForwardType type)
    {
        if (targetCamera == null || EventSystem.current == null) return;

        if (!TryScreenToViewport(src, out Vector2 uv)) return;

        Ray ray = targetCamera.ViewportPointToRay(new Vector3(uv.x, uv.y, 0f));
        if (!Physics.Raycast(ray, out RaycastHit hit, maxDistance, hitMask,
                              QueryTriggerInteraction.Ignore))
        {
            return;
        }

        // The new event copies button, position and click count, but position stays in the outer
        // screen's coordinates, not in the rendered camera's view.
        PointerEventData newEvent = new PointerEventData(EventSystem.current)
        {
            button = src.button,
            position = src.position,
            clickCount = src.clickCount
        };

        switch (type)
        {
            case ForwardType.Down:
                // ExecuteHierarchy starts at the collider's object and climbs to the first
                // ancestor with a matching handler, so a handler on a parent of the collider still
                // receives the event.
                ExecuteEvents.ExecuteHierarchy(hit.collider.gameObject, newEvent,
                                               ExecuteEvents.pointerDownHandler);
                break;
            case ForwardType.Up:
                ExecuteEvents.ExecuteHierarchy(hit.collider.gameObject, newEvent,
                                               ExecuteEvents.pointerUpHandler);
                break;
            case ForwardType.Click:
                ExecuteEvents.ExecuteHierarchy(hit.collider.gameObject, newEvent,
                                                ExecuteEvents.pointerClickHandler);
                break;
        }
    }

    private bool TryScreenToViewport(PointerEventData src, out Vector2 uv)
    {
        uv = Vector2.zero;

        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                rectTf, src.position, src.pressEventCamera, out Vector2 local))
        {
            return false;
        }

        Rect r = rectTf.rect;
        // r.x and r.y are the rect's lower-left corner relative to its pivot, so subtracting them
        // gives 0 at the left or bottom edge and 1 at the right or top. For example, a 200-wide
        // rect with a centred pivot has r.x = -100, so local.x = 50 gives u = 0.75.
        float u = (local.x - r.x) / r.width;
        float v = (local.y - r.y) / r.height;

        if (u < 0f || u > 1f || v < 0f || v > 1f) return false;

        uv = new Vector2(u, v);
        return true;
    }

    private enum ForwardType
    { Down, Up, Click }
}
