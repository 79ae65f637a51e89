/*
 * Login page where each button records in PlayerPrefs whether the user is a student or a guest,
 * plus a display name that UIManager.GetUserInfo reads back, then moves on to experiment
 * selection.
 */
using UnityEngine;
using UnityEngine.UI;

public class EnterPage : MonoBehaviour
{
    [Header("UI References")]
    public Button startExperimentBtn;
    public Button guestModeBtn;
    public Text titleText;

    void Start()
    {
        startExperimentBtn.onClick.AddListener(OnStartExperiment);
        guestModeBtn.onClick.AddListener(OnGuestMode);
    }

    void OnStartExperiment()
    {
        PlayerPrefs.SetString("UserMode", "Student");
        PlayerPrefs.SetString("StudentId", "学生用户");
        UIManager.Instance.ShowExperimentSelect();
    }

    void OnGuestMode()
    {
        PlayerPrefs.SetString("UserMode", "Guest");
        PlayerPrefs.SetString("StudentId", "游客用户");
        UIManager.Instance.ShowExperimentSelect();
    }
}
