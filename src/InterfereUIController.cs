using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 干涉条纹显示（挂在 Interfere/Canvas/Image 上）。
/// Whenever DCoarse, DFine, tiltX or tiltY has changed, the fringes are drawn again into a texture
/// shown on this object's Image: intensity cos²(φ/2), φ = 4π(D·cosθ + tiltX·x + tiltY·y)/λ with
/// D = DCoarse + DFine, θ from 0 at the centre to EdgeAngle at the edge and x, y from −1 to 1.
/// </summary>
public class InterfereUIController : MonoBehaviour
{
    [Header("光程差（粗调 + 细调）")]
    public float DCoarse = 0f;
    public float DFine = 0f;

    [Header("镜面倾斜")]
    public float tiltX = 0f;
    public float tiltY = 0f;

    /// <summary>
    /// Twice SimpleFineKnobController.dFinePerFringe, so one fringe passes the centre for each
    /// 0.0000101248 of DFine and the fringe count matches the picture.
    /// </summary>
    private const double Wavelength = 0.0000202496;
    private const double EdgeAngle = 0.6;

    /// <summary>
    /// Odd, so the middle pixel sits exactly on the optical axis.
    /// </summary>
    private const int TextureSize = 255;

    private Texture2D fringeTexture;
    private bool hasDrawn;
    private float drawnCoarse;
    private float drawnFine;
    private float drawnTiltX;
    private float drawnTiltY;

    void Awake()
    {
        fringeTexture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGB24, false);

        Image image = GetComponent<Image>();
        if (image != null)
        {
            image.sprite = Sprite.Create(fringeTexture, new Rect(0, 0, TextureSize, TextureSize), new Vector2(0.5f, 0.5f));
        }
    }

    // 在 LateUpdate 里画，保证本帧各旋钮写入的参数都已生效
    void LateUpdate()
    {
        if (hasDrawn && DCoarse == drawnCoarse && DFine == drawnFine && tiltX == drawnTiltX && tiltY == drawnTiltY)
            return;

        DrawFringes();
    }

    private void DrawFringes()
    {
        hasDrawn = true;
        drawnCoarse = DCoarse;
        drawnFine = DFine;
        drawnTiltX = tiltX;
        drawnTiltY = tiltY;

        double d = (double)DCoarse + DFine;
        int half = TextureSize / 2;
        Color32[] pixels = new Color32[TextureSize * TextureSize];

        for (int py = 0; py < TextureSize; py++)
        {
            double y = (double)(py - half) / half;
            for (int px = 0; px < TextureSize; px++)
            {
                double x = (double)(px - half) / half;
                double theta = EdgeAngle * Math.Sqrt(x * x + y * y);
                double phi = 4.0 * Math.PI * (d * Math.Cos(theta) + tiltX * x + tiltY * y) / Wavelength;
                double c = Math.Cos(phi / 2.0);
                // 红色激光：亮度只写入红色通道
                pixels[py * TextureSize + px] = new Color32((byte)(255.0 * c * c), 0, 0, 255);
            }
        }

        fringeTexture.SetPixels32(pixels);
        fringeTexture.Apply();
    }
}
