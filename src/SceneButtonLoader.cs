/*
 * Loads the scene named targetSceneName when a button is clicked; the listener is hooked once in
 * Awake.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class SceneButtonLoader : MonoBehaviour
{
    [Header("要跳转到的场景名称")]
    public string targetSceneName;

    [Header("绑定按钮")]
    public Button targetButton;

    [Header("是否使用当前物体上的 Button")]
    public bool useSelfButton = true;

    private void Awake()
    {
        // With useSelfButton on, a button assigned in the Inspector is replaced by this object's
        // Button, or by null if there is none, which then triggers the warning.
        if (useSelfButton)
        {
            targetButton = GetComponent<Button>();
        }

        if (targetButton != null)
        {
            targetButton.onClick.AddListener(LoadTargetScene);
        }
        else
        {
            Debug.LogWarning("SceneButtonLoader: 没有绑定 Button。");
        }
    }

    public void LoadTargetScene()
    {
        // Blank or whitespace-only names stop here; any other name goes straight to
        // SceneManager.LoadScene.
        if (string.IsNullOrWhiteSpace(targetSceneName))
        {
            Debug.LogWarning("SceneButtonLoader: 目标场景名称为空。");
            return;
        }

        SceneManager.LoadScene(targetSceneName);
    }
}
