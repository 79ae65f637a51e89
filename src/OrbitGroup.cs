using UnityEngine;

/// <summary>
/// 可调物件
/// 在 Inspector 中配置 Pivot / 轴向 / 角度
/// </summary>
[System.Serializable]
public class OrbitGroup
{
    [Header("圆弧旋转中心")]
    public Transform pivot;

    [Header("局部旋转轴")]
    public Vector3 localAxis = new Vector3(0, 0, 1);

    /// <summary>
    /// Degrees for each wheel unit.
    /// </summary>
    [Header("每滚轮单位对应的旋转角度")]
    public float anglePerScroll = 2f;
}
