/*
 * Each call to ToggleObservationMode flips between eye and screen observation, updates a
 * TextMeshPro label's text and colour, and logs the chosen view.
 */
using UnityEngine;
using TMPro;

public class ObservationModeManager : MonoBehaviour
{
    [Header("UI 引用")]
    public TextMeshProUGUI modeText;

    [Header("状态设置")]
    public string eyeModeString = "人眼观测";
    public string screenModeString = "显示屏观测";

    /// <summary>
    /// Starts in eye mode, so the first toggle switches to screen mode.
    /// </summary>
    private bool isEyeMode = true;

    public void ToggleObservationMode()
    {
        isEyeMode = !isEyeMode;

        if (isEyeMode)
        {
            // modeText is used without a null check and must be assigned before the first toggle.
            modeText.text = eyeModeString;
            modeText.color = Color.white;
            SetEyeObservationView();
        }
        else
        {
            modeText.text = screenModeString;
            modeText.color = Color.cyan;
            SetScreenObservationView();
        }
    }

    private void SetEyeObservationView()
    {
        Debug.Log("切换到：人眼观测");
    }

    private void SetScreenObservationView()
    {
        Debug.Log("切换到：显示屏观测");
    }
}
