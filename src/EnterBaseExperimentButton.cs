/*
 * A mode button that writes its mode to the static ModePanelUI.SelectedMode, calls
 * MirrorAlignmentController.ResetForNewSession, then loads the base experiment scene by name.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

/// <summary>
/// 单个模式按钮：
/// 1. 给 ModePanelUI.SelectedMode 赋值
/// 2. 清掉旧映像常显状态
/// 3. 跳转到基础实验场景
/// 用法：
/// 给某个按钮（预习测验模式 / 实验操作记录模式等）挂这个脚本
/// 然后在 Inspector 里选择它对应代表的模式
/// </summary>
public class EnterBaseExperimentButton : MonoBehaviour
{
    [Header("该按钮对应的模式")]
    public WorkMode targetMode;

    [Header("进入的基础实验场景名称")]
    public string baseExperimentSceneName = "基础实验";

    [Header("按钮")]
    public Button button;

    [Header("是否自动使用当前物体上的 Button")]
    public bool useSelfButton = true;

    /// <summary>
    /// With useSelfButton set, the Button on this object replaces any assigned one, even when none
    /// is found.
    /// </summary>
    void Awake()
    {
        if (useSelfButton)
        {
            button = GetComponent<Button>();
        }

        if (button != null)
        {
            button.onClick.AddListener(EnterBaseExperiment);
        }
        else
        {
            Debug.LogWarning("EnterBaseExperimentButton: 未绑定 Button。");
        }
    }

    /// <summary>
    /// Detaches the listener so the button stops calling this destroyed component.
    /// </summary>
    void OnDestroy()
    {
        if (button != null)
        {
            button.onClick.RemoveListener(EnterBaseExperiment);
        }
    }

    public void EnterBaseExperiment()
    {
        // 把当前点击的模式记到静态变量里，让后面的实验场景知道
        ModePanelUI.SelectedMode = targetMode;

        // 换模式、重进场景时，必须把上一轮场景里留下来的
        // MirrorAlignmentController 也一起清掉，
        // 否则旧镜片可能会把新模式的参数不同映像又直接设回显示。
        MirrorAlignmentController.ResetForNewSession();

        Debug.Log("准备进入基础实验, 模式为: " + targetMode.ToString());

        // The mode and the mirror reset are already applied before this check, so a blank name
        // still changes the selected mode.
        if (string.IsNullOrWhiteSpace(baseExperimentSceneName))
        {
            Debug.LogWarning("EnterBaseExperimentButton: 基础实验场景名称为空。");
            return;
        }

        SceneManager.LoadScene(baseExperimentSceneName);
    }
}
