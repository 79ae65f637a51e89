/*
 * Toggles a record panel and an analysis panel so that opening either one closes the other;
 * closing one leaves the other as it is.
 */
using UnityEngine;

public class UIPanelToggler : MonoBehaviour
{
    public GameObject recordPanel;
    public GameObject analysisPanel;

    public void ToggleRecordPanel()
    {
        if (recordPanel != null)
        {
            // The state is read before flipping, so the other panel is closed only when this one
            // is being opened.
            bool isActive = recordPanel.activeSelf;
            recordPanel.SetActive(!isActive);
            if (!isActive && analysisPanel != null)
            {
                analysisPanel.SetActive(false);
            }
        }
    }

    public void ToggleAnalysisPanel()
    {
        if (analysisPanel != null)
        {
            bool isActive = analysisPanel.activeSelf;
            analysisPanel.SetActive(!isActive);
            if (!isActive && recordPanel != null)
            {
                recordPanel.SetActive(false);
            }
        }
    }
}
