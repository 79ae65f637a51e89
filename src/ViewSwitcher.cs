/*
 * Swaps between two cameras, keeping exactly one active, and shows the listed objects only in the
 * first view.
 */
using UnityEngine;

public class ViewSwitcher : MonoBehaviour
{
    private bool isView1 = true;

    [Header("摄像机设置")]
    public GameObject mainCamera_1; // 主全景视角
    public GameObject mainCamera_2; // CCD视角

    [Header("需要隐藏/显示的物体")]
    public GameObject[] objectsToHideInView2; // 在第二视角中需要隐藏的物体列表

    void Start()
    {
        // Applying the initial state here turns the second camera off from the first frame.
        UpdateView();
    }

    public void ToggleView()
    {
        isView1 = !isView1;
        UpdateView();
    }

    private void UpdateView()
    {
        mainCamera_1.SetActive(isView1);
        mainCamera_2.SetActive(!isView1);

        foreach (GameObject obj in objectsToHideInView2)
        {
            if (obj != null) obj.SetActive(isView1);
        }

        Debug.Log("当前视角已切换至: " + (isView1 ? "主全景视角" : "CCD观察视角"));
    }
}
