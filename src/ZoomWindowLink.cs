/*
 * Keeps a zoom camera object active exactly when its target window is active in the hierarchy,
 * checking each frame and calling SetActive only on a change.
 */
using UnityEngine;

public class ZoomWindowLink : MonoBehaviour
{
    [Header("右下角窗口")]
    public GameObject targetWindow;

    [Header("对应相机")]
    public GameObject zoomCameraObject;

    void Update()
    {
        if (targetWindow == null || zoomCameraObject == null) return;

        bool active = targetWindow.activeInHierarchy;

        if (zoomCameraObject.activeSelf != active)
        {
            zoomCameraObject.SetActive(active);
        }
    }
}
