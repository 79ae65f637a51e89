/*
 * Public methods for UI events that log and then load a scene, either by name or by build index,
 * without checking either value first.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class SceneJump : MonoBehaviour
{
    public string targetSceneName = "VirtualLab"; // 在Inspector中设置目标场景名称

    // 根据场景名称跳转
    public void JumpToScene()
    {
        Debug.Log("正在跳转到场景: " + targetSceneName);
        SceneManager.LoadScene(targetSceneName);
    }

    // 根据场景索引跳转（可选）
    public void JumpToSceneByIndex(int sceneIndex)
    {
        Debug.Log($"正在跳转到场景索引: {sceneIndex}");
        SceneManager.LoadScene(sceneIndex);
    }
}
