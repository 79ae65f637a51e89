/*
 * Serializable record pairing a target N with an input field, plus runtime fields hidden from the
 * inspector.
 */
using System;
using TMPro;
using UnityEngine;

[Serializable]
public class ReadingRowBinding
{
    public int targetN;
    public TMP_InputField inputField;

    [HideInInspector]
    public bool hasBackendRecord;
    [HideInInspector]
    public int realN;
    [HideInInspector]
    public float trueReading;
    [HideInInspector]
    public bool stageStable;
}
