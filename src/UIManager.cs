/*
 * Persistent singleton that keeps at most one of six panels visible and reads the user and
 * experiment choices back from PlayerPrefs. The first instance survives scene loads, and any later
 * copy destroys its own object in Awake.
 */
using UnityEngine;

public class UIManager : MonoBehaviour
{
    public static UIManager Instance { get; private set; }

    [Header("UI Panels")]
    public GameObject loginPanel;
    public GameObject experimentSelectPanel;
    public GameObject teachingPanel;
    public GameObject modeSelectPanel;
    public GameObject labPanel;
    public GameObject resultPanel;

    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    void Start()
    {
        ShowLoginPanel();
    }

    public void ShowLoginPanel() => SetActivePanel(loginPanel);
    public void ShowExperimentSelect() => SetActivePanel(experimentSelectPanel);
    public void ShowTeachingPanel() => SetActivePanel(teachingPanel);
    public void ShowModeSelect() => SetActivePanel(modeSelectPanel);
    public void ShowLabPanel() => SetActivePanel(labPanel);
    public void ShowResultPanel() => SetActivePanel(resultPanel);

    void SetActivePanel(GameObject activePanel)
    {
        // Every panel is switched off first, so the requested one ends up as the only visible
        // panel.
        loginPanel.SetActive(false);
        experimentSelectPanel.SetActive(false);
        teachingPanel.SetActive(false);
        modeSelectPanel.SetActive(false);
        labPanel.SetActive(false);
        resultPanel.SetActive(false);

        if (activePanel != null)
            activePanel.SetActive(true);
    }

    public string GetCurrentExperiment()
    {
        // Falls back to "Wavelength" when no experiment has been chosen yet.
        return PlayerPrefs.GetString("SelectedExperiment", "Wavelength");
    }

    public string GetUserInfo()
    {
        string mode = PlayerPrefs.GetString("UserMode", "Guest");
        if (mode == "Student")
        {
            // Result is "<id> - <class>"; with no ClassName stored, it ends in a bare " - ".
            string id = PlayerPrefs.GetString("StudentId", "");
            string className = PlayerPrefs.GetString("ClassName", "");
            return $"{id} - {className}";
        }
        // Any mode other than "Student", including a missing key, yields the guest label.
        return "游客用户";
    }
}
