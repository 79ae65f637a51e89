/*
 * Moves a stage one fixed step for each frame with wheel input while the knob is active, and keeps
 * a double-precision logical Z beside the float visual position. Each step also pushes a clamped
 * DFine to the interference UI, rotates the knob, recounts fringes against a zero DFine set by
 * SetCurrentAsZeroN, and feeds exam scoring. Scoring starts only after SetCurrentAsZeroN sets the
 * N = 0 anchor while a score manager is assigned. The first step then fixes a direction; moving on
 * in that direction past a threshold reports backlash removed, and a confirmed run of reverse
 * steps reports a reverse backlash and rebases the tracking. Activate and Deactivate toggle the
 * linked cameras, windows, readout UI and hint, and pause an optional coarse controller, later
 * restoring its former enabled state.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

public class SimpleFineKnobController : MonoBehaviour, IPointerClickHandler
{
    [Header("考试评分")]
    public ExamScoreManager examScoreManager;

    [Header("对象引用")]
    public Transform knob;
    public Transform stage;
    public Transform[] extraObjects;

    [Header("干涉条纹 UI（细调时显示）")]
    public GameObject interfereCanvas;
    public InterfereUIController interfereUI;

    [Header("细调附加窗口（点细调时再显示）")]
    public GameObject fineMagnifierWindow;
    public GameObject extraWindow1;
    public GameObject extraWindow2;

    [Header("相机 / 读数显示（可选）")]
    public GameObject fineZoomCamera;
    public GameObject[] readoutCamerasToEnable;
    public GameObject[] readoutUIToEnable;

    [Header("条纹方向校正")]
    public bool stagePositiveMeansDFineIncrease = false;

    [Header("固定步进参数（显示用）")]
    public float zMovePerStep = 0.00000013348f;
    public float fineDPerStep = 0.000002f;
    public float minDFine = -0.00005f;
    public float maxDFine = 0.00005f;

    public CoarseDialByCubeZ logicalZInitSource;
    [Header("高精度逻辑位移（供其他脚本读取）")]
    public double logicalZPerStep = 0.0000013348;
    /// <summary>
    /// Always recomputed as stageBaseLogicalZ + stageStepIndex × logicalZPerStep, in double, so
    /// tiny steps do not lose precision.
    /// </summary>
    public double currentLogicalZ = 0.0;

    public double stageBaseLogicalZ = 0.0;

    [Header("真实读数来源（用于评分）")]
    public PrecisionDialByCubeZ precisionReadingSource;

    [Header("空程差判定")]
    public float backlashClearThresholdMm = 0.01f;
    
    [Header("回程差去抖")]
    [Tooltip("连续几次反方向滚轮，才算一次真正的反向回拨")]
    public int reverseConfirmSteps = 2;

    [Header("N 显示")]
    public TMP_Text nText;
    /// <summary>
    /// When false, the sign of the fringe count is flipped before display.
    /// </summary>
    public bool positiveDirectionMeansAppear;

    [Header("可选：进入细调时自动关闭粗调脚本")]
    public MonoBehaviour coarseControllerToDisable;

    [Header("视觉表现")]
    public Renderer knobRenderer;
    public Color activeColor = Color.cyan;
    public KeyCode exitKey = KeyCode.Escape;

    [Header("状态")]
    public bool isActive = false;

    [Header("手轮旋转视觉")]
    public float knobRotatePerStep = 200f;
    public Vector3 knobRotateAxis = new Vector3(0f, 0f, 1f);

    [Header("调试只读")]
    public float currentDFine = 0f;

    [Header("条纹计数标定")]
    public float dFinePerFringe = 0.0000101248f;
    public int currentSignedN = 0;

    public int lastStepDirection = 0;
    public int stageStepIndex = 0;
    public float stageBaseLocalZ = 0f;

    [Header("评分调试只读")]
    public int preRecordDirection = 0;
    public float preRecordStartReading = 0f;
    public bool preRecordTrackingStarted = false;
    public int lastDirectionAfterRecord = 0;
    public bool backlashRemovedReported = false;

    public bool n0ExamAnchorSet = false;
    public float currentExamReading = 0f;

    public int pendingReverseDirection = 0;
    public int pendingReverseStepCount = 0;

    private Color originalColor;
    private float zeroDFine = 0f;
    /// <summary>
    /// Saved in Activate so Deactivate can put the coarse controller back as it was rather than
    /// always enabling it.
    /// </summary>
    private bool coarseWasEnabled;

    void Start()
    {
        // Prefers the knob's renderer, then this object's. If neither exists, any renderer set in
        // the inspector is kept.
        Renderer r = null;

        if (knob != null)
            r = knob.GetComponent<Renderer>();

        if (r == null)
            r = GetComponent<Renderer>();

        if (r != null)
            knobRenderer = r;

        if (knobRenderer != null)
            originalColor = knobRenderer.material.color;

        if (interfereUI != null)
            currentDFine = interfereUI.DFine;

        // Fringe counting starts at zero relative to whatever DFine the UI held at startup.
        zeroDFine = currentDFine;
        currentSignedN = 0;
        stageStepIndex = 0;

        if (stage != null)
            stageBaseLocalZ = stage.localPosition.z;
        else
            stageBaseLocalZ = 0f;

        // ===== 高精度逻辑基准位置 =====
        if (logicalZInitSource != null && logicalZInitSource.markerCube != null)
        {
            // Takes the marker's local or world Z to match how the initialisation source itself
            // reads the marker.
            if (logicalZInitSource.useLocalPosition)
                stageBaseLogicalZ = logicalZInitSource.markerCube.localPosition.z;
            else
                stageBaseLogicalZ = logicalZInitSource.markerCube.position.z;

            currentLogicalZ = stageBaseLogicalZ;
        }
        else if (stage != null)
        {
            // fallback：如果没绑定初始化源，就先用 stage 当前值
            stageBaseLogicalZ = stage.localPosition.z;
            // Without an initialisation source, the stage's local Z serves as the logical base, so
            // logical and visual Z start equal.
            currentLogicalZ = stageBaseLogicalZ;
        }
        else
        {
            stageBaseLogicalZ = 0.0;
            currentLogicalZ = 0.0;
        }
        // ===== 高精度逻辑基准位置 =====
        
        // ===== 考试评分状态重置 =====
        ResetExamScoringState();
        // ===== 考试评分状态重置 =====

        SetAllVisuals(false);
        // Shows "0" at start, since currentSignedN was just cleared.
        UpdateNText();
    }

    void Update()
    {
        if (!isActive) return;

        // Any non-zero wheel value in a frame gives exactly one step, whatever its size.
        float wheel = Input.GetAxis("Mouse ScrollWheel");
        // Cleared every frame, so it is non-zero only on frames that stepped.
        lastStepDirection = 0;

        if (wheel > 0f)
        {
            ApplyOneStep(+1);
            lastStepDirection = 1;
        }
        else if (wheel < 0f)
        {
            ApplyOneStep(-1);
            lastStepDirection = -1;
        }

        if (Input.GetKeyDown(exitKey))
        {
            Deactivate();
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left) return;

        if (!isActive)
        {
            Activate();
        }
        else
        {
            Deactivate();
        }
    }

    public void Activate()
    {
        isActive = true;

        if (coarseControllerToDisable != null)
        {
            // Read before disabling, so Deactivate restores the earlier state.
            coarseWasEnabled = coarseControllerToDisable.enabled;
            coarseControllerToDisable.enabled = false;
        }

        // 进入细调时：不让左边灯被点亮 / 选中
        MirrorAlignmentController.DeselectAll();

        if (interfereCanvas != null)
        {
            interfereCanvas.SetActive(true);
        }

        if (interfereUI != null)
        {
            // Continues stepping from the UI's current DFine in case it was changed while
            // inactive.
            currentDFine = interfereUI.DFine;
        }

        SetAllVisuals(true);

        if (ExperimentModeManager.Instance != null)
        {
            ExperimentModeManager.Instance.ShowHint(true);
        }
    }

    public void Deactivate()
    {
        isActive = false;
        lastStepDirection = 0;

        if (coarseControllerToDisable != null)
        {
            coarseControllerToDisable.enabled = coarseWasEnabled;
        }

        SetAllVisuals(false);

        if (ExperimentModeManager.Instance != null)
        {
            ExperimentModeManager.Instance.ShowHint(false);
        }
    }

    public void DeactivateKnob()
    {
        Deactivate();
    }

    public void ExitFineTuneFromAnalysisButton()
    {
        Deactivate();

        if (UnityEngine.EventSystems.EventSystem.current != null)
        {
            // Clears the UI selection so the analysis button does not stay selected.
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
        }
    }

    public void ResetFine()
    {
        // zeroDFine is left alone, so N is then counted from the old zero to 0.
        currentDFine = 0f;

        if (interfereUI != null)
            interfereUI.DFine = 0f;

        UpdateFringeCounter();
    }

    public void ResetExamScoringState()
    {
        preRecordDirection = 0;
        preRecordStartReading = 0f;
        preRecordTrackingStarted = false;
        lastDirectionAfterRecord = 0;
        backlashRemovedReported = false;
        n0ExamAnchorSet = false;

        currentExamReading = 0f;
        pendingReverseDirection = 0;
        pendingReverseStepCount = 0;
    }

    private void ApplyOneStep(int stepDir)
    {
        MoveStageByStep(stepDir);

        if (interfereUI != null)
        {
            // With the default false, a positive wheel step lowers DFine.
            int dFineDir = stagePositiveMeansDFineIncrease ? stepDir : -stepDir;

            // Clamped to [minDFine, maxDFine]. For example, at 0.00005, further increasing steps
            // leave DFine unchanged while the stage still moves.
            currentDFine = Mathf.Clamp(
                currentDFine + dFineDir * fineDPerStep,
                minDFine,
                maxDFine
            );

            interfereUI.DFine = currentDFine;
        }

        if (knob != null)
        {
            // Falls back to local forward when the configured axis is nearly zero, because a zero
            // vector cannot be normalised.
            Vector3 axis = knobRotateAxis.sqrMagnitude > 0.0001f
                ? knobRotateAxis.normalized
                : Vector3.forward;

            knob.Rotate(axis, stepDir * knobRotatePerStep, Space.Self);
        }

        // Runs after MoveStageByStep, so the scoring reading uses the updated logical Z.
        UpdateFineScoring(stepDir);
        UpdateFringeCounter();
    }
    
    // ===== 细调评分：空程差与回程差记录 ===== 
    private void UpdateFineScoring(int stepDir)
    {
        if (examScoreManager == null) return;
        // Before SetCurrentAsZeroN sets the anchor, steps are not scored at all.
        if (!n0ExamAnchorSet) return;

        currentExamReading = GetExamReadingForScoring();

        // 1. 第一次细调：只记录状态，不扣分
        if (!preRecordTrackingStarted)
        {
            // The first scored step only sets the direction and start reading; nothing is
            // reported.
            preRecordTrackingStarted = true;
            preRecordDirection = stepDir;
            preRecordStartReading = currentExamReading;
            lastDirectionAfterRecord = stepDir;

            pendingReverseDirection = 0;
            pendingReverseStepCount = 0;
            return;
        }

        // 2. 正向继续：累计真实位移，达到阈值后算清除空程差
        if (stepDir == preRecordDirection)
        {
            // A forward step drops any partly counted reverse run, so reverse steps must be
            // consecutive.
            pendingReverseDirection = 0;
            pendingReverseStepCount = 0;

            // For example, start 50.000 and reading 50.012 give 0.012 ≥ 0.01, so backlash removal
            // is reported. The flag keeps it to once per anchor.
            float movedDistance = Mathf.Abs(currentExamReading - preRecordStartReading);

            if (!backlashRemovedReported && movedDistance >= backlashClearThresholdMm)
            {
                examScoreManager.RecordBacklashRemoved(true);
                backlashRemovedReported = true;
            }
        }
        // 3. 反向：连续几次反向滚轮才算真正回程差
        else
        {
            // With reverseConfirmSteps 2, the first reverse step sets the count to 1 and the
            // second reaches 2 and reports.
            if (pendingReverseDirection != stepDir)
            {
                pendingReverseDirection = stepDir;
                pendingReverseStepCount = 1;
            }
            else
            {
                pendingReverseStepCount++;
            }

            if (pendingReverseStepCount >= Mathf.Max(1, reverseConfirmSteps))
            {
                // backlashRemovedReported is not cleared here, so after a reversal further travel
                // does not report removal again.
                examScoreManager.RecordReverseBacklash();

                // 切换基准，但只能算一次回程差
                preRecordDirection = stepDir;
                // The new direction becomes the forward direction, and distance is measured from
                // this reading.
                preRecordStartReading = currentExamReading;
                lastDirectionAfterRecord = stepDir;

                pendingReverseDirection = 0;
                pendingReverseStepCount = 0;
            }
        }
    }
    
    private float GetExamReadingForScoring()
    {
        // 优先使用真实的高精度 X 轴读数
        if (precisionReadingSource != null && precisionReadingSource.coarseReadingSource != null)
        {
            float slope = precisionReadingSource.coarseReadingSource.slope;
            // Near-zero slopes are skipped to avoid dividing by them.
            if (Mathf.Abs(slope) > 0.00000001f)
            {
                if (precisionReadingSource.hasLatchedFineReading)
                {
                    // Once a fine reading is latched, the reading is extrapolated from logical Z.
                    // For example, base 10, base Z 0.001, current Z 0.0005 and slope 0.01 give 10
                    // + 0.05 = 10.05. The subtraction and division run in double before the cast.
                    return precisionReadingSource.fineBaseReading +
                        (float)((precisionReadingSource.fineBaseLogicalZ - currentLogicalZ) / slope);
                }
                // 如果还没锁定，直接返回真实读数
                return precisionReadingSource.currentReading;
            }
        }

        // 如果没绑定 precisionReadingSource，退化为逻辑位移
        return (float)currentLogicalZ;
    }
    // ===== 细调评分：空程差与回程差记录 ===== 

    // ===== 高精度移动逻辑 ===== 
    private void MoveStageByStep(int stepDir)
    {
        if (stage == null) return;

        Vector3 beforePos = stage.position;

        // Positions are rebuilt from the base plus the step index rather than added per step, so
        // repeated steps do not build up float error.
        stageStepIndex += stepDir;
        
        // 更新高精度逻辑 Z
        currentLogicalZ = stageBaseLogicalZ + stageStepIndex * logicalZPerStep;
        
        Vector3 localPos = stage.localPosition;
        // Visual-only Z, using zMovePerStep rather than logicalZPerStep.
        localPos.z = stageBaseLocalZ + stageStepIndex * zMovePerStep;   // 保留给视觉用
        stage.localPosition = localPos;

        // The delta is measured in world space after the move, so the stage's parent rotation and
        // scale carry over to the extra objects.
        Vector3 worldDelta = stage.position - beforePos;
        MoveExtraObjects(worldDelta);
    }

    private void MoveExtraObjects(Vector3 deltaWorld)
    {
        if (extraObjects == null) return;
        if (stage == null) return;

        foreach (Transform t in extraObjects)
        {
            if (t == null) continue;
            // Children already follow the stage, so moving them too would double their motion.
            if (t.IsChildOf(stage)) continue;

            t.position += deltaWorld;
        }
    }
    // ===== 高精度移动逻辑 ===== 
    
    // ===== 高精度位移读取 ===== 
    public double GetCurrentLogicalZ()
    {
        return currentLogicalZ;
    }

    public int GetStageStepIndex()
    {
        return stageStepIndex;
    }
    
    public void SetCurrentAsZeroN()
    {
        if (interfereUI != null)
        {
            currentDFine = interfereUI.DFine;
        }

        // Makes the current DFine the new zero, so later fringe counts are relative to this point.
        zeroDFine = currentDFine;
        currentSignedN = 0;
        UpdateNText();
        
        // ===== 对准目镜时，锚定当前为考试 N = 0 =====
        if (examScoreManager != null)
        {
            // Re-anchoring restarts scoring from scratch: the next step becomes the first step
            // again, and the start reading is the current scoring reading.
            n0ExamAnchorSet = true;

            preRecordTrackingStarted = false;
            preRecordDirection = 0;
            preRecordStartReading = GetExamReadingForScoring();
            lastDirectionAfterRecord = 0;
            backlashRemovedReported = false;

            currentExamReading = preRecordStartReading;
            pendingReverseDirection = 0;
            pendingReverseStepCount = 0;
        }
        // ===== 对准目镜时，锚定当前为考试 N = 0 =====
    }
    // ===== 高精度位移读取 ===== 

    private void UpdateFringeCounter()
    {
        if (dFinePerFringe <= 0f) return;
        
        float deltaFine = currentDFine - zeroDFine;
        // For example, deltaFine 0.000025 with the default per-fringe value gives 2.47, so N = 2.
        // The value −2.47 gives −2, because both signs truncate toward zero.
        float rawCount = deltaFine / dFinePerFringe;

        int signedN = 0;

        if (rawCount > 0f)
        {
            signedN = Mathf.FloorToInt(rawCount);
        }
        else if (rawCount < 0f)
        {
            signedN = -Mathf.FloorToInt(Mathf.Abs(rawCount));
        }

        if (!positiveDirectionMeansAppear)
        {
            // Flips the sign so that "appear" and "disappear" follow the configured direction.
            signedN = -signedN;
        }

        currentSignedN = signedN;
        UpdateNText();
    }

    private void UpdateNText()
    {
        if (nText == null) return;

        int absN = Mathf.Abs(currentSignedN);

        if (currentSignedN > 0)
        {
            nText.text = $"条纹计数：冒出 N = {absN} 条";
        }
        else if (currentSignedN < 0)
        {
            nText.text = $"条纹计数：消失 N = {absN} 条";
        }
        else
        {
            nText.text = "条纹计数：0 条";
        }
    }

    private void SetAllVisuals(bool on)
    {
        // Uses the renderer's material, so the highlight colour applies only to this renderer.
        if (knobRenderer != null)
            knobRenderer.material.color = on ? activeColor : originalColor;

        if (fineZoomCamera != null)
            fineZoomCamera.SetActive(on);

        if (fineMagnifierWindow != null)
            fineMagnifierWindow.SetActive(on);

        if (extraWindow1 != null)
            extraWindow1.SetActive(on);

        if (extraWindow2 != null)
            extraWindow2.SetActive(on);

        if (readoutCamerasToEnable != null)
        {
            foreach (var cam in readoutCamerasToEnable)
            {
                if (cam != null)
                    cam.SetActive(on);
            }
        }

        if (readoutUIToEnable != null)
        {
            foreach (var ui in readoutUIToEnable)
            {
                if (ui != null)
                    ui.SetActive(on);
            }
        }
    }
}
