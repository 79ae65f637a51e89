/*
 * Experiment selection page. Start overwrites the four button captions from code and wires the
 * buttons. Picking an experiment stores its key under "SelectedExperiment" in PlayerPrefs, where
 * UIManager.GetCurrentExperiment reads it, and opens the teaching panel.
 */
using UnityEngine;
using UnityEngine.UI;

public class MainPage : MonoBehaviour
{
    [Header("实验选择按钮")]
    public Button wavelengthExperimentBtn;
    public Button refractiveIndexExperimentBtn;
    public Button backButton;
    public Button helpButton;

    void Start()
    {
        // GetComponentInChildren takes the first legacy Text under each button, so these captions
        // replace whatever the scene holds.
        wavelengthExperimentBtn.GetComponentInChildren<Text>().text = "激光波长测量实验";
        refractiveIndexExperimentBtn.GetComponentInChildren<Text>().text = "空气折射率测量实验";
        backButton.GetComponentInChildren<Text>().text = "返回";
        helpButton.GetComponentInChildren<Text>().text = "实验介绍";

        wavelengthExperimentBtn.onClick.AddListener(OnWavelengthExperimentSelected);
        refractiveIndexExperimentBtn.onClick.AddListener(OnRefractiveIndexExperimentSelected);
        backButton.onClick.AddListener(OnBackToLogin);
        helpButton.onClick.AddListener(OnShowHelp);
    }

    void OnWavelengthExperimentSelected()
    {
        PlayerPrefs.SetString("SelectedExperiment", "Wavelength");
        UIManager.Instance.ShowTeachingPanel();
    }

    void OnRefractiveIndexExperimentSelected()
    {
        PlayerPrefs.SetString("SelectedExperiment", "RefractiveIndex");
        UIManager.Instance.ShowTeachingPanel();
    }

    void OnBackToLogin()
    {
        UIManager.Instance.ShowLoginPanel();
    }

    void OnShowHelp()
    {
        // Only logs; no panel is opened.
        Debug.Log("显示实验介绍");
    }
}
