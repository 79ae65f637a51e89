/*
 * Shows step text in a TMP label when a listed UI button or a listed scene object is clicked.
 * Start fills in the camera and adds one listener per button, bound to that button's step index.
 * On each left mouse press, Update raycasts from the camera and looks for the first entry whose
 * target objects include the hit object or one of its ancestors. ShowStep checks the index against
 * the array bounds before it writes the text.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[System.Serializable]
public class StepEntry
{
    [Header("这一步对应的场景物体（可多个）")]
    public GameObject[] targetObjects;

    [Header("这一步对应的UI按钮（可多个）")]
    public Button[] targetButtons;

    [Header("点击后显示的步骤文本")]
    [TextArea(2, 5)]
    public string stepText;
}

public class SimpleStepTextController : MonoBehaviour
{
    [Header("主摄像机（不填则自动用 Camera.main）")]
    public Camera mainCamera;

    [Header("当前步骤文本")]
    public TMP_Text currentStepText;

    [Header("步骤配置")]
    public StepEntry[] stepEntries;

    [Header("可点击层")]
    public LayerMask clickableLayers = ~0;

    private void Start()
    {
        if (mainCamera == null)
        {
            mainCamera = Camera.main;
        }

        BindAllButtons();
    }

    private void Update()
    {
        // Nothing here checks whether the press landed on UI, so clicking a step button also
        // raycasts into the scene behind it.
        if (Input.GetMouseButtonDown(0))
        {
            TryHandleObjectClick();
        }
    }

    private void BindAllButtons()
    {
        if (stepEntries == null)
            return;

        for (int i = 0; i < stepEntries.Length; i++)
        {
            int entryIndex = i; // 局部变量，防止闭包问题

            if (stepEntries[i] == null || stepEntries[i].targetButtons == null)
                continue;

            for (int j = 0; j < stepEntries[i].targetButtons.Length; j++)
            {
                Button btn = stepEntries[i].targetButtons[j];
                if (btn == null) continue;

                btn.onClick.AddListener(() =>
                {
                    ShowStep(entryIndex);
                });
            }
        }
    }

    private void TryHandleObjectClick()
    {
        if (mainCamera == null || currentStepText == null)
            return;

        Ray ray = mainCamera.ScreenPointToRay(Input.mousePosition);
        if (Physics.Raycast(ray, out RaycastHit hit, 1000f, clickableLayers))
        {
            GameObject clickedObj = hit.collider.gameObject;

            // Entries are searched in array order, so an object listed under two entries always
            // shows the lower-indexed step.
            for (int i = 0; i < stepEntries.Length; i++)
            {
                if (stepEntries[i] == null || stepEntries[i].targetObjects == null)
                    continue;

                for (int j = 0; j < stepEntries[i].targetObjects.Length; j++)
                {
                    GameObject target = stepEntries[i].targetObjects[j];
                    if (target == null) continue;

                    if (IsSameOrChildOf(clickedObj, target))
                    {
                        ShowStep(i);
                        return;
                    }
                }
            }
        }
    }

    private void ShowStep(int stepIndex)
    {
        if (currentStepText == null)
            return;

        if (stepEntries == null)
            return;

        if (stepIndex < 0 || stepIndex >= stepEntries.Length)
            return;

        currentStepText.text = stepEntries[stepIndex].stepText;
    }

    /// <summary>
    /// Walks from the hit object up through its parents to the root. For example, hitting a child
    /// mesh of a target panel returns true, but hitting the panel when only its child is the target
    /// returns false.
    /// </summary>
    private bool IsSameOrChildOf(GameObject clickedObj, GameObject targetObj)
    {
        if (clickedObj == targetObj)
            return true;

        Transform t = clickedObj.transform;
        while (t != null)
        {
            if (t.gameObject == targetObj)
                return true;

            t = t.parent;
        }

        return false;
    }

}
