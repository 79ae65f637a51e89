using UnityEngine;

[ExecuteAlways] // 可选：在编辑器里拖句柄也能实时更新，方便你调参
public class ScreenMaskHandle : MonoBehaviour
{
    [Header("屏幕渲染器（Screen 上的 MeshRenderer）")]
    public Renderer screenRenderer;

    [Header("控制圆心和半径的句柄物体")]
    public Transform maskHandle;

    [Header("Shader 属性名（一般不用改）")]
    public string maskCenterProperty = "_MaskCenter";
    public string maskRadiusProperty = "_MaskRadius";

    // 在 LateUpdate 里做，确保你在 Update 里拖动句柄时读到的是最新位置
    private void LateUpdate()
    {
        if (screenRenderer == null || maskHandle == null)
            return;

        // 播放时用 material（会生成实例），编辑模式或不需要时用 sharedMaterial
        Material mat = Application.isPlaying
            ? screenRenderer.material
            : screenRenderer.sharedMaterial;

        if (mat == null)
            return;

        Transform screenTransform = screenRenderer.transform;

        // 把句柄从「世界坐标」转换到「屏幕的本地坐标」
        Vector3 localPos = screenTransform.InverseTransformPoint(maskHandle.position);

        // 屏幕的世界缩放
        Vector3 screenScale = screenTransform.lossyScale;

        // localPos 范围是 [-0.5, 0.5]（InverseTransformPoint 已除去屏幕缩放），+0.5 变 [0,1] 做 UV
        // Example: a screen scaled 4 wide with the handle 1 to the right of its centre gives cx = 0.75.
        float cx = localPos.x + 0.5f;
        float cy = localPos.y + 0.5f;

        Vector4 center = new Vector4(cx, cy, 0, 0);
        mat.SetVector(maskCenterProperty, center);

        // local space 下 Quad 默认是 -0.5~0.5 的方块，
        // 所以半径用句柄的缩放.x 再除以屏幕的缩放.x，就变成 UV 的半径
        float handleRadiusWorld = maskHandle.lossyScale.x;       // 假定句柄是球，只取 x
        // Only the x scale is used, so on a non-square screen the radius is correct horizontally
        // only.
        float screenScaleX = screenScale.x;

        // 关键：半径 = 世界半径 / 屏幕尺寸 * 0.5f
        float radiusUV = (handleRadiusWorld / screenScaleX) * 0.5f;

        mat.SetFloat(maskRadiusProperty, radiusUV);
    }
}
