/*
 * Copies the reading-page input fields into the analysis-page fields by index and then locks the
 * copies. Numbers are normalized to numberFormat. Each field is made sure to have a
 * TableInputHandler, and a style is forced through it on Start, on OnEnable and before each sync.
 * That same handler is what SyncDataToAnalysis locks after copying.
 */
using UnityEngine;
using TMPro; // 使用新版TMP
using System.Globalization;

public class DataBridge : MonoBehaviour
{
    [Header("数据记录页面的 6 个输入框")]
    public TMP_InputField[] recordInputs;

    [Header("数据处理页面的 6 个输入框 (d0-d5)")]
    public TMP_InputField[] analysisInputs;

    [Header("读数格式")]
    public bool formatNumericValues = true;
    public string numberFormat = "F5";

    void Start()
    {
        ApplyInputTextStyles();
    }

    private void OnEnable()
    {
        ApplyInputTextStyles();
    }

    private void ApplyInputTextStyles()
    {
        // Record fields are forced white and analysis fields black at 14; the -1 is passed to
        // SetForcedTextStyle unchanged.
        ApplyInputTextStyle(recordInputs, Color.white, -1f);
        ApplyInputTextStyle(analysisInputs, Color.black, 14f);
    }

    private void ApplyInputTextStyle(TMP_InputField[] inputFields, Color color, float fontSize)
    {
        if (inputFields == null) return;

        foreach (TMP_InputField field in inputFields)
        {
            if (field == null) continue;

            TableInputHandler handler = field.GetComponent<TableInputHandler>();
            if (handler == null)
            {
                // Adding the handler when it is missing is what lets LockInput find one during the
                // sync.
                handler = field.gameObject.AddComponent<TableInputHandler>();
            }

            handler.SetForcedTextStyle(color, fontSize);
        }
    }

    public void SyncDataToAnalysis()
    {
        // Restyling first makes sure every analysis field has a handler before it is locked below.
        ApplyInputTextStyles();

        // Fields are paired by index; extra entries in the longer array are ignored.
        int pairCount = Mathf.Min(recordInputs.Length, analysisInputs.Length);

        for (int i = 0; i < pairCount; i++)
        {
            if (recordInputs[i] == null || analysisInputs[i] == null) continue;

            string value = recordInputs[i].text.Trim();

            // Example: "0.12" becomes "0.12000" with F5. Text that does not parse is copied
            // trimmed but otherwise unchanged.
            if (formatNumericValues && TryParseReading(value, out decimal reading))
            {
                value = reading.ToString(numberFormat, CultureInfo.InvariantCulture);
            }

            // Sets the text without raising onValueChanged, so listeners on the analysis fields do
            // not fire during the copy.
            analysisInputs[i].SetTextWithoutNotify(value);

            // 同步完成后直接锁定（不允许再修改）
            TableInputHandler handler = analysisInputs[i].GetComponent<TableInputHandler>();
            if (handler != null) handler.LockInput();
        }

        Debug.Log("数据同步完成，并已自动锁定方框");
    }

    private bool TryParseReading(string value, out decimal reading)
    {
        // The invariant culture is tried first, so "1.5" parses the same in every locale; the
        // current culture is the fallback for local formats such as a decimal comma. Parsing to
        // decimal keeps the typed digits exact for reformatting.
        return decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out reading)
            || decimal.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out reading);
    }
}
