/*
 * Button targets that switch between two configured scenes by name and skip the load with a
 * warning when a name is null or empty, plus one target that quits the application.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class SceneLoadController : MonoBehaviour
{
    [Header("创新实验场景名称")]
    public string innovationSceneName = "InnovationExperimentScene";

    [Header("基础实验场景名称")]
    public string basicSceneName = "BasicExperimentScene";

    // 绑定到“创新实验”按钮
    public void EnterInnovationExperiment()
    {
        if (string.IsNullOrEmpty(innovationSceneName))
        {
            Debug.LogWarning("创新实验场景名称为空, 请在 Inspector 中填写场景名称。");
            return;
        }
        SceneManager.LoadScene(innovationSceneName);
    }

    // 绑定到“返回基础实验”按钮
    public void BackToBasicExperiment()
    {
        // IsNullOrEmpty lets a whitespace-only name through to LoadScene.
        if (string.IsNullOrEmpty(basicSceneName))
        {
            Debug.LogWarning("基础实验场景名称为空, 请在 Inspector 中填写场景名称。");
            return;
        }
        SceneManager.LoadScene(basicSceneName);
    }

    public void QuitApplication()
    {
        // Application.Quit has no effect when run inside the Unity editor; it only closes a built
        // player.
        Application.Quit();
    }
}
