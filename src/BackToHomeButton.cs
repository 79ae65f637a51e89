/*
 * Restores normal time flow and then loads the home scene by name in Single mode, which unloads
 * every scene currently open; BackToHome takes no arguments, so a UI button event can call it.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class BackToHomeButton : MonoBehaviour
{
    [Header("主页场景名称")]
    [Tooltip("这里填写你的主页场景名字, 要和 .unity 场景文件名完全一致")]
    public string homeSceneName = "开始";   // ← 主页名字

    public void BackToHome()
    {
        Time.timeScale = 1f;   // 重置时间流速, 防止切场景后物理/动画仍冻结
        SceneManager.LoadScene(
            homeSceneName,
            LoadSceneMode.Single
        );
    }
}
