/*
 * Drives an interactive interference-experiment screen that talks to a backend over TCP. Three
 * placement flags set a phase from 0 to 3. Each display change sends a 12-byte request of phase,
 * value and gain, then blocks until a full 1200×400 RGB24 frame arrives back. That frame is loaded
 * into a texture, copied with optional rotation and flip into a second texture for an on-screen
 * RawImage, and can also be shown full-screen as a sprite. In phase 3 the process button steps
 * through six analysis stages, each sent with a negative step number in the value slot. Start must
 * run first because it creates the texture and receive buffer that every request fills.
 */
using UnityEngine;
using UnityEngine.UI; 
using UnityEngine.EventSystems;
using System.Net.Sockets;
using System;
using System.IO;
using TMPro; 
using System.Runtime.InteropServices;

/// <summary>
/// 干涉实验 UI 与网络交互主类
/// 集成 PNG 另存为文件窗口 + 左侧边栏显隐联动
/// </summary>
public class MichelsonUIHandler : MonoBehaviour
{
    /// <summary>
    /// Chooses how GetScreenTexture maps the received frame onto the screen texture; the two
    /// 90-degree cases swap width and height, and None copies pixels unchanged apart from the
    /// optional vertical flip.
    /// </summary>
    public enum ScreenTextureRotation
    {
        None = 0,
        Clockwise90 = 1,
        CounterClockwise90 = 2,
        Rotate180 = 3
    }

    [Header("通信配置")]
    public string ip = "127.0.0.1";
    /// <summary>
    /// Connect uses this port and ip on every attempt, including the lazy reconnects made by
    /// SendData.
    /// </summary>
    public int port = 5000;

    [Header("UI 控件绑定")]
    public Button processButton;      
    public Button saveButton;         
    public Slider gainSlider;         
    public Button toggleGlassRodButton;
    [Header("测量高度调节")]
    public Button measurementHeightUpButton;
    public Button measurementHeightDownButton;
    public TMP_Text measurementHeightText;
    public Transform measurementWindowVisual;
    public Transform measurementHeightSource;
    /// <summary>
    /// When measurementHeightSource is unassigned, ResolveMeasurementHeightSource looks for a scene
    /// object with exactly this name; a blank value skips the search.
    /// </summary>
    public string measurementHeightSourceName = "higher";
    /// <summary>
    /// When true and the source is found, every height read recomputes measurementCenterHeightCm
    /// from the source's vertical offset, replacing any value set through the Move or Set methods.
    /// </summary>
    public bool readMeasurementHeightFromSource = true;
    /// <summary>
    /// Start sets this to false before the height setup runs, so an inspector value of true does
    /// not survive startup.
    /// </summary>
    public bool autoCreateMeasurementHeightControls = false;
    /// <summary>
    /// Height in cm that normal requests send as their value. It is clamped to the min/max range on
    /// every read, so with the defaults it stays between 2.5 and 5.0.
    /// </summary>
    public float measurementCenterHeightCm = 4.5f;
    public float minMeasurementCenterHeightCm = 2.5f;
    public float maxMeasurementCenterHeightCm = 5.0f;
    public float measurementHeightStepCm = 0.1f;
    /// <summary>
    /// Unity units per cm used to move the window visual. For example, a height of 5.0 cm gives
    /// (5.0 − 4.5) × 0.01 = 0.005 units above the cached base position.
    /// </summary>
    public float heightToUnityScale = 0.01f;
    /// <summary>
    /// Divides the source's Y displacement to get cm. For example, a source raised 0.003 units
    /// gives 0.3 cm, so the height becomes 4.8 cm.
    /// </summary>
    public float measurementSourceUnityUnitsPerCm = 0.01f;
    /// <summary>
    /// Selects local or world space both for the base position, which is captured only once, and
    /// for the target position written later.
    /// </summary>
    public bool useLocalMeasurementWindowPosition = true;
    
    [Header("全屏显示联动")]
    public GameObject leftFrameToHideOnComputerClick;

    [Header("3D 模型绑定")]
    public GameObject alcoholLampModel; 
    public GameObject glassRodModel;    
    /// <summary>
    /// Used only as the raycast target in Update: a left click on this object's collider opens the
    /// full-screen panel.
    /// </summary>
    public Renderer computerScreenRenderer;
    /// <summary>
    /// Receives the rotated screen texture; if left unassigned, any RawImage found in the scene is
    /// used instead.
    /// </summary>
    public RawImage computerScreenRawImage;
    public Image fullScreenImage;
    public GameObject fullScreenUIPanel; 

    [Header("电脑屏幕显示校正")]
    public ScreenTextureRotation screenRotation;
    public bool flipScreenVertically;
    [Range(0.1f, 1.0f)]
    public float screenImageScale = 0.82f;

    /// <summary>
    /// Exactly one RGB24 frame: 1200 × 400 pixels × 3 bytes = 1,440,000 bytes. ReceiveImage only
    /// accepts a frame once this many bytes have arrived, so it must match the texture format.
    /// </summary>
    private int bufferSize = IMG_WIDTH * IMG_HEIGHT * 3; 
    private TcpClient client;
    private NetworkStream stream;
    private Texture2D texture;
    /// <summary>
    /// Holds the rotated or flipped copy of the frame. It is recreated only when its target size
    /// changes and is destroyed in OnDestroy.
    /// </summary>
    private Texture2D screenTexture;
    private UnityEngine.UI.AspectRatioFitter rawImageAspectFitter;
    private UnityEngine.UI.AspectRatioFitter fullScreenAspectFitter;
    /// <summary>
    /// Reused for every frame; Start sizes it to bufferSize, so ReceiveImage can fill it in place.
    /// </summary>
    private byte[] receiveBuffer;
    private const int IMG_WIDTH = 1200;
    private const int IMG_HEIGHT = 400;

    /// <summary>
    /// Sent as the third float of every request; Start and OnGainSliderChanged replace it with the
    /// slider's value.
    /// </summary>
    private float currentGain = 500f; 
    private bool isConnected = false;
    /// <summary>
    /// Holds 0, 1, 2 or 3 as a float and is sent as the first float of every request; it is only
    /// ever assigned literals, so the exact equality checks elsewhere match reliably.
    /// </summary>
    private float currentPhase = 0f; 
    private const float DEFAULT_MEASUREMENT_CENTER_HEIGHT_CM = 4.5f;
    /// <summary>
    /// Captured once, at the default height, so that later window positions are offsets from it.
    /// </summary>
    private Vector3 measurementWindowBasePosition;
    private bool hasMeasurementWindowBasePosition = false;
    /// <summary>
    /// The source's world Y at the first cache call, which serves as the 4.5 cm reference point.
    /// </summary>
    private float measurementHeightSourceBaseY;
    private bool hasMeasurementHeightSourceBase = false;
    
    // 物理门控状态
    private bool isLensesPlaced = false;
    private bool isPolarizerPlaced = false;    
    private bool isAlcoholLampPlaced = false;  

    [Header("图像显示状态文字")]
    public TMP_Text displayModeText;

    [Header("动态步骤提示")]
    public TMP_Text stepHintText;

    private const int ANALYSIS_STEP_COUNT = 6;
    /// <summary>
    /// 0 means no analysis has started; values 1 to 6 index AnalysisStepHints at index − 1; every
    /// RefreshDisplay puts it back to 0.
    /// </summary>
    private int analysisStepIndex = 0;

    /// <summary>
    /// Must hold ANALYSIS_STEP_COUNT entries, because a step index of 6 reads element 5.
    /// </summary>
    private static readonly string[] AnalysisStepHints = new string[]
    {
        "第 1 步/共 6 步：三幅相移干涉图",
        "第 2 步/共 6 步：三步相移求包裹相位",
        "第 3 步/共 6 步：相位展开与参考扣除",
        "第 4 步/共 6 步：相位差换算 OPD",
        "第 5 步/共 6 步：逆 Abel 恢复折射率",
        "反演完成：可调节灯光按钮控制测量高度，并重复实验。"
    };

    // Windows 原生保存对话框
    [DllImport("Comdlg32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetSaveFileName([In, Out] OpenFileName ofn);

    /// <summary>
    /// Creates the texture and receive buffer before anything can request a frame. The final
    /// EvaluateExperimentStep ends in RefreshDisplay, which fetches the first frame if the
    /// connection succeeds.
    /// </summary>
    void Start()
    {
        texture = new Texture2D(IMG_WIDTH, IMG_HEIGHT, TextureFormat.RGB24, false);
        receiveBuffer = new byte[bufferSize]; 
        
        CacheComputerScreenRawImage();
        ConfigureFullScreenImageAspect();
        // Shows the still-empty texture straight away, after the aspect fitters have been set up.
        ApplyTextureToComputerScreen(GetScreenTexture(texture));
        
        if (fullScreenUIPanel != null) fullScreenUIPanel.SetActive(false);       

        ResolveLeftFrameToHideOnComputerClick();
        ResolveAlcoholLampModel();

        // Hides the lamp so the scene matches isAlcoholLampPlaced starting as false.
        if (alcoholLampModel != null)
            alcoholLampModel.SetActive(false);

        SetGainSliderVisible(true);
        Connect();
        
        // Skips adding a listener when the inspector already wires OnProcessButtonClicked;
        // otherwise one click would run it twice and advance two steps.
        if (processButton != null && !HasPersistentProcessClick()) 
            processButton.onClick.AddListener(OnProcessButtonClicked);

        if (gainSlider != null)
        {
            gainSlider.onValueChanged.AddListener(OnGainSliderChanged);
            // The slider's value replaces the initial 500 here, so the first request carries the
            // slider's gain.
            currentGain = gainSlider.value;
        }

        if (saveButton != null) 
            saveButton.onClick.AddListener(SaveCurrentResultAsPNG);

        if (toggleGlassRodButton != null) 
            toggleGlassRodButton.onClick.AddListener(OnToggleAlcoholLampClicked);

        autoCreateMeasurementHeightControls = false;
        // The source is resolved first so that ResetMeasurementHeightState can record its starting
        // Y as the 4.5 cm baseline.
        ResolveMeasurementHeightSource();
        HideMeasurementHeightControls();
        ResetMeasurementHeightState();
        
        ResetAnalysisSequence();
        EvaluateExperimentStep();
    }

    /// <summary>
    /// The TcpClient constructor connects synchronously, so the main thread waits until the
    /// connection succeeds or fails. After a failure, isConnected stays false and the next SendData
    /// tries again.
    /// </summary>
    void Connect()
    {
        try
        {
            // A link that failed is closed before it is replaced.
            client?.Close();
            client = new TcpClient(ip, port);
            stream = client.GetStream();
            isConnected = true;
            Debug.Log("成功连接到 Python 后端");
        }
        catch (System.Exception ex)
        {
            isConnected = false;
            Debug.LogError("连接失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Public entry for other components. Each call re-evaluates the phase and sends a request,
    /// even if the value did not change.
    /// </summary>
    public void SetLensesStatus(bool isAligned)
    {
        isLensesPlaced = isAligned;
        EvaluateExperimentStep();
    }

    public void SetPolarizerStatus(bool isPlaced)
    {
        isPolarizerPlaced = isPlaced;
        EvaluateExperimentStep();
    }

    /// <summary>
    /// FindObjectsOfTypeAll also returns inactive objects and assets, and the scene.IsValid check
    /// keeps only scene instances. This lets the lamp be found even after Start has deactivated it.
    /// </summary>
    private void ResolveAlcoholLampModel()
    {
        if (alcoholLampModel != null)
        {
            return;
        }

        GameObject[] allObjects = Resources.FindObjectsOfTypeAll<GameObject>();
        foreach (GameObject candidate in allObjects)
        {
            if (candidate.scene.IsValid() && candidate.name == "酒精灯")
            {
                alcoholLampModel = candidate;
                return;
            }
        }

        Debug.LogWarning("未在当前场景中找到名为“酒精灯”的对象，放置按钮无法控制酒精灯。");
    }

    /// <summary>
    /// The placed flag flips even when no lamp model exists, so the phase still advances without a
    /// visible lamp.
    /// </summary>
    private void OnToggleAlcoholLampClicked()
    {
        ResolveAlcoholLampModel();

        isAlcoholLampPlaced = !isAlcoholLampPlaced;
        if (alcoholLampModel != null)
            alcoholLampModel.SetActive(isAlcoholLampPlaced);
        
        EvaluateExperimentStep();
    }

    private void SetGainSliderVisible(bool visible)
    {
        if (gainSlider != null)
        {
            gainSlider.gameObject.SetActive(visible);
        }
    }

    /// <summary>
    /// Builds the up and down buttons 55 units either side of the template and 42 units below it,
    /// with a label 78 units below. The new buttons start with no click listeners.
    /// </summary>
    private void EnsureMeasurementHeightControls()
    {
        if (!autoCreateMeasurementHeightControls)
        {
            return;
        }

        if (measurementHeightUpButton != null && measurementHeightDownButton != null)
        {
            return;
        }

        // Prefers the lamp toggle button as the layout template and falls back to the process
        // button.
        Button template = toggleGlassRodButton != null ? toggleGlassRodButton : processButton;
        if (template == null || template.transform.parent == null)
        {
            return;
        }

        if (measurementHeightUpButton == null)
        {
            measurementHeightUpButton = CreateMeasurementHeightButton(template, "上移", new Vector2(-55f, -42f));
        }

        if (measurementHeightDownButton == null)
        {
            measurementHeightDownButton = CreateMeasurementHeightButton(template, "下移", new Vector2(55f, -42f));
        }

        if (measurementHeightText == null)
        {
            measurementHeightText = CreateMeasurementHeightText(template, new Vector2(0f, -78f));
        }
    }

    private void HideMeasurementHeightControls()
    {
        if (measurementHeightUpButton != null)
        {
            measurementHeightUpButton.gameObject.SetActive(false);
        }

        if (measurementHeightDownButton != null)
        {
            measurementHeightDownButton.gameObject.SetActive(false);
        }

        if (measurementHeightText != null)
        {
            measurementHeightText.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// The first matching scene object in enumeration order wins; if nothing matches, the source
    /// stays null and the height remains manual.
    /// </summary>
    private void ResolveMeasurementHeightSource()
    {
        if (measurementHeightSource != null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(measurementHeightSourceName))
        {
            return;
        }

        GameObject[] allObjects = Resources.FindObjectsOfTypeAll<GameObject>();
        foreach (GameObject candidate in allObjects)
        {
            if (candidate.scene.IsValid() && candidate.name == measurementHeightSourceName)
            {
                measurementHeightSource = candidate.transform;
                return;
            }
        }
    }

    /// <summary>
    /// Records the baseline only once, on the first call that finds the source; later reads measure
    /// displacement from that Y.
    /// </summary>
    private void CacheMeasurementHeightSourceBase()
    {
        ResolveMeasurementHeightSource();
        if (measurementHeightSource == null || hasMeasurementHeightSourceBase)
        {
            return;
        }

        measurementHeightSourceBaseY = measurementHeightSource.position.y;
        hasMeasurementHeightSourceBase = true;
    }

    /// <summary>
    /// Computes height as 4.5 + ΔY / scale, then clamps it. For example, ΔY = −0.025 with a scale
    /// of 0.01 gives −2.5 cm, so 2.0, which clamps to 2.5. It also writes the result back to the
    /// field.
    /// </summary>
    private float GetCurrentMeasurementCenterHeightCm()
    {
        if (readMeasurementHeightFromSource)
        {
            CacheMeasurementHeightSourceBase();
            if (measurementHeightSource != null && hasMeasurementHeightSourceBase)
            {
                // The floor keeps the divisor positive even when the scale is set to zero or a
                // negative value.
                float safeScale = Mathf.Max(0.000001f, measurementSourceUnityUnitsPerCm);
                float heightDeltaCm = (measurementHeightSource.position.y - measurementHeightSourceBaseY) / safeScale;
                measurementCenterHeightCm = DEFAULT_MEASUREMENT_CENTER_HEIGHT_CM + heightDeltaCm;
            }
        }

        measurementCenterHeightCm = Mathf.Clamp(measurementCenterHeightCm, minMeasurementCenterHeightCm, maxMeasurementCenterHeightCm);
        return measurementCenterHeightCm;
    }

    private string GetMeasurementHeightLine()
    {
        return string.Format("测量中心高度：{0:F1} cm", GetCurrentMeasurementCenterHeightCm());
    }

    /// <summary>
    /// Acts only in phase 3. During analysis it shows the current step's hint plus the height;
    /// otherwise it shows the general phase-3 task text plus the height.
    /// </summary>
    private void UpdatePhaseThreeStepHint()
    {
        if (stepHintText == null || currentPhase != 3f)
        {
            return;
        }

        string heightLine = GetMeasurementHeightLine();
        if (analysisStepIndex >= 1 && analysisStepIndex <= ANALYSIS_STEP_COUNT)
        {
            stepHintText.text = AnalysisStepHints[analysisStepIndex - 1] + "\n" + heightLine;
            return;
        }

        stepHintText.text = "【当前任务】步骤三：热场测量实验。\n" + heightLine + "\n所有器件已就位！直接观察热畸变或点击处理按钮。";
    }

    /// <summary>
    /// Hook for whatever moves the source. It always refreshes the stored height; only in phase 3
    /// does it also reset the analysis, send a new request and update the hint.
    /// </summary>
    public void OnExternalMeasurementHeightChanged()
    {
        GetCurrentMeasurementCenterHeightCm();
        if (currentPhase == 3f)
        {
            RefreshDisplay();
            UpdatePhaseThreeStepHint();
        }
    }

    /// <summary>
    /// Copies the template's anchors, pivot, rotation and scale so the offset is relative to the
    /// template's own position. The size is fixed at 76×28.
    /// </summary>
    private Button CreateMeasurementHeightButton(Button templateButton, string label, Vector2 offset)
    {
        GameObject buttonObject = new GameObject("MeasurementHeight" + label + "Button");
        buttonObject.transform.SetParent(templateButton.transform.parent, false);

        RectTransform buttonRect = buttonObject.AddComponent<RectTransform>();
        RectTransform templateRect = templateButton.GetComponent<RectTransform>();
        if (templateRect != null)
        {
            buttonRect.anchorMin = templateRect.anchorMin;
            buttonRect.anchorMax = templateRect.anchorMax;
            buttonRect.pivot = templateRect.pivot;
            buttonRect.sizeDelta = new Vector2(76f, 28f);
            buttonRect.anchoredPosition = templateRect.anchoredPosition + offset;
            buttonRect.localRotation = templateRect.localRotation;
            buttonRect.localScale = templateRect.localScale;
        }

        Image buttonImage = buttonObject.AddComponent<Image>();
        Image templateImage = templateButton.GetComponent<Image>();
        if (templateImage != null)
        {
            buttonImage.sprite = templateImage.sprite;
            buttonImage.type = templateImage.type;
            buttonImage.color = templateImage.color;
            buttonImage.material = templateImage.material;
        }
        else
        {
            buttonImage.color = new Color(0.12f, 0.38f, 0.55f, 0.92f);
        }

        Button button = buttonObject.AddComponent<Button>();
        button.targetGraphic = buttonImage;
        button.transition = templateButton.transition;
        button.colors = templateButton.colors;
        // A fresh event object means the created button starts with no listeners.
        button.onClick = new Button.ButtonClickedEvent();

        GameObject textObject = new GameObject("Text (TMP)");
        textObject.transform.SetParent(buttonObject.transform, false);

        RectTransform textRect = textObject.AddComponent<RectTransform>();
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = Vector2.zero;
        textRect.offsetMax = Vector2.zero;

        TextMeshProUGUI buttonText = textObject.AddComponent<TextMeshProUGUI>();
        TMP_Text templateText = templateButton.GetComponentInChildren<TMP_Text>(true);
        if (templateText != null)
        {
            buttonText.font = templateText.font;
            // For example, a template font of 24 gives 19.68, while a template font of 12 gives
            // 9.84, which is raised to the floor of 14.
            buttonText.fontSize = Mathf.Max(14f, templateText.fontSize * 0.82f);
            buttonText.color = templateText.color;
        }
        else
        {
            buttonText.fontSize = 18f;
            buttonText.color = Color.white;
        }
        buttonText.text = label;
        buttonText.alignment = TextAlignmentOptions.Center;
        buttonText.enableWordWrapping = false;

        return button;
    }

    /// <summary>
    /// Builds a 220×28 label using the template's layout, with the font scaled by 0.72 and a floor
    /// of 13; the label starts empty.
    /// </summary>
    private TMP_Text CreateMeasurementHeightText(Button templateButton, Vector2 offset)
    {
        GameObject textObject = new GameObject("MeasurementHeightText");
        textObject.transform.SetParent(templateButton.transform.parent, false);

        RectTransform textRect = textObject.AddComponent<RectTransform>();
        RectTransform templateRect = templateButton.GetComponent<RectTransform>();
        if (templateRect != null)
        {
            textRect.anchorMin = templateRect.anchorMin;
            textRect.anchorMax = templateRect.anchorMax;
            textRect.pivot = templateRect.pivot;
            textRect.sizeDelta = new Vector2(220f, 28f);
            textRect.anchoredPosition = templateRect.anchoredPosition + offset;
            textRect.localRotation = templateRect.localRotation;
            textRect.localScale = templateRect.localScale;
        }

        TextMeshProUGUI text = textObject.AddComponent<TextMeshProUGUI>();
        TMP_Text templateText = templateButton.GetComponentInChildren<TMP_Text>(true);
        if (templateText != null)
        {
            text.font = templateText.font;
            text.fontSize = Mathf.Max(13f, templateText.fontSize * 0.72f);
            text.color = templateText.color;
        }
        else
        {
            text.fontSize = 16f;
            text.color = Color.white;
        }
        text.alignment = TextAlignmentOptions.Center;
        text.enableWordWrapping = false;
        text.text = string.Empty;

        return text;
    }

    /// <summary>
    /// Steps from the stored field; SetMeasurementCenterHeight then clamps the result, so repeated
    /// presses stop at the maximum.
    /// </summary>
    public void MoveMeasurementWindowUp()
    {
        SetMeasurementCenterHeight(measurementCenterHeightCm + measurementHeightStepCm);
    }

    public void MoveMeasurementWindowDown()
    {
        SetMeasurementCenterHeight(measurementCenterHeightCm - measurementHeightStepCm);
    }

    /// <summary>
    /// The RefreshDisplay read can replace the default with the source-derived height when source
    /// reading is on.
    /// </summary>
    public void ResetMeasurementHeight()
    {
        measurementCenterHeightCm = DEFAULT_MEASUREMENT_CENTER_HEIGHT_CM;
        ApplyMeasurementHeightVisual();
        ResetAnalysisSequence();
        RefreshDisplay();
    }

    /// <summary>
    /// Order matters here. The visual moves first, then the analysis is reset and a new frame
    /// requested, and only then is the hint written, so it reflects step index 0.
    /// </summary>
    public void SetMeasurementCenterHeight(float heightCm)
    {
        measurementCenterHeightCm = Mathf.Clamp(heightCm, minMeasurementCenterHeightCm, maxMeasurementCenterHeightCm);
        ApplyMeasurementHeightVisual();
        ResetAnalysisSequence();
        RefreshDisplay();
        UpdatePhaseThreeStepHint();
    }

    /// <summary>
    /// Clamps the default as well, so the height stays inside the range even if the limits exclude
    /// 4.5.
    /// </summary>
    private void ResetMeasurementHeightState()
    {
        CacheMeasurementHeightSourceBase();
        measurementCenterHeightCm = Mathf.Clamp(DEFAULT_MEASUREMENT_CENTER_HEIGHT_CM, minMeasurementCenterHeightCm, maxMeasurementCenterHeightCm);
        ApplyMeasurementHeightVisual();
    }

    /// <summary>
    /// Hides the height label on every call. It then moves the window visual by (height − 4.5) ×
    /// heightToUnityScale from its cached base; for example, 3.5 cm with 0.01 gives −0.01 units.
    /// </summary>
    private void ApplyMeasurementHeightVisual()
    {
        measurementCenterHeightCm = Mathf.Clamp(measurementCenterHeightCm, minMeasurementCenterHeightCm, maxMeasurementCenterHeightCm);

        if (measurementHeightText != null)
        {
            measurementHeightText.gameObject.SetActive(false);
        }

        CacheMeasurementWindowBasePosition();
        if (measurementWindowVisual == null || !hasMeasurementWindowBasePosition)
        {
            return;
        }

        Vector3 targetPosition = measurementWindowBasePosition;
        targetPosition.y += (measurementCenterHeightCm - DEFAULT_MEASUREMENT_CENTER_HEIGHT_CM) * heightToUnityScale;

        if (useLocalMeasurementWindowPosition)
        {
            measurementWindowVisual.localPosition = targetPosition;
        }
        else
        {
            measurementWindowVisual.position = targetPosition;
        }
    }

    /// <summary>
    /// First called from Start through ResetMeasurementHeightState, while the height is still the
    /// default, so the base corresponds to 4.5 cm.
    /// </summary>
    private void CacheMeasurementWindowBasePosition()
    {
        ResolveMeasurementWindowVisual();
        if (measurementWindowVisual == null || hasMeasurementWindowBasePosition)
        {
            return;
        }

        measurementWindowBasePosition = useLocalMeasurementWindowPosition ? measurementWindowVisual.localPosition : measurementWindowVisual.position;
        hasMeasurementWindowBasePosition = true;
    }

    /// <summary>
    /// The outer loop runs over scene objects, so the first object in enumeration order that
    /// matches any name wins, not the first name in the list.
    /// </summary>
    private void ResolveMeasurementWindowVisual()
    {
        if (measurementWindowVisual != null)
        {
            return;
        }

        string[] candidateNames = new string[]
        {
            "圆形激光测量窗口",
            "激光测量窗口",
            "测量窗口",
            "检测区域",
            "激光照射区",
            "检测光斑",
            "测量圆",
            "光圈",
            "火焰测量窗口",
            "温度场测量窗口",
            "采样圆",
            "光斑",
            "MeasurementWindow",
            "LaserMeasurementWindow",
            "SamplingCircle",
            "LaserSpot"
        };

        GameObject[] allObjects = Resources.FindObjectsOfTypeAll<GameObject>();
        foreach (GameObject candidate in allObjects)
        {
            if (!candidate.scene.IsValid())
            {
                continue;
            }

            foreach (string targetName in candidateNames)
            {
                if (candidate.name == targetName)
                {
                    measurementWindowVisual = candidate.transform;
                    return;
                }
            }
        }
    }

    /// <summary>
    /// true shows the result label; false shows the live phase-shift view label.
    /// </summary>
    private void UpdateDisplayModeText(bool isResultImage)
    {
        if (displayModeText == null)
        {
            return;
        }
        displayModeText.text = isResultImage ? "结果显示" : "等效相位偏移";
    }

    /// <summary>
    /// Tries a TextMeshPro label first and stops there if one is found; a legacy Text label is used
    /// only when no TMP label exists.
    /// </summary>
    private void SetProcessButtonText(string label)
    {
        if (processButton == null)
        {
            return;
        }

        TMP_Text tmpLabel = processButton.GetComponentInChildren<TMP_Text>(true);
        if (tmpLabel != null)
        {
            tmpLabel.text = label;
            return;
        }

        Text legacyLabel = processButton.GetComponentInChildren<Text>(true);
        if (legacyLabel != null)
        {
            legacyLabel.text = label;
        }
    }

    /// <summary>
    /// Checks the inspector-serialized listeners for one that targets this component and the
    /// OnProcessButtonClicked method by name.
    /// </summary>
    private bool HasPersistentProcessClick()
    {
        if (processButton == null) return false;

        int count = processButton.onClick.GetPersistentEventCount();
        for (int i = 0; i < count; i++)
        {
            if (processButton.onClick.GetPersistentTarget(i) == this &&
                processButton.onClick.GetPersistentMethodName(i) == nameof(OnProcessButtonClicked))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// When the click is wired in the inspector and no processButton is assigned, the clicked
    /// button is the current selection, so it is adopted and later label changes reach it.
    /// </summary>
    private void ResolveProcessButtonFromCurrentSelection()
    {
        if (processButton != null)
        {
            return;
        }

        if (EventSystem.current == null)
        {
            return;
        }

        GameObject selectedObject = EventSystem.current.currentSelectedGameObject;
        if (selectedObject == null)
        {
            return;
        }

        Button selectedButton = selectedObject.GetComponent<Button>();
        if (selectedButton != null)
        {
            processButton = selectedButton;
        }
    }

    /// <summary>
    /// Also makes the button interactable again and restores its initial label.
    /// </summary>
    private void ResetAnalysisSequence()
    {
        analysisStepIndex = 0;
        SetProcessButtonText("处理分析");
        if (processButton != null)
        {
            processButton.interactable = true;
        }
    }

    /// <summary>
    /// Does nothing outside step indexes 1 to 6; in phase 3 it appends the height line to the step
    /// hint.
    /// </summary>
    private void UpdateAnalysisStepHint()
    {
        if (stepHintText == null || analysisStepIndex < 1 || analysisStepIndex > ANALYSIS_STEP_COUNT)
        {
            return;
        }

        if (currentPhase == 3f)
        {
            stepHintText.text = AnalysisStepHints[analysisStepIndex - 1] + "\n" + GetMeasurementHeightLine();
            return;
        }

        stepHintText.text = AnalysisStepHints[analysisStepIndex - 1];
    }

    /// <summary>
    /// The checks run in precedence order, so the lamp counts only when the lenses and polarizer
    /// are both placed; for example, lenses plus lamp without a polarizer gives phase 1. Every call
    /// ends with a blocking network round trip through RefreshDisplay.
    /// </summary>
    private void EvaluateExperimentStep()
    {
        ResetAnalysisSequence();

        if (isLensesPlaced && isPolarizerPlaced && isAlcoholLampPlaced)
        {
            currentPhase = 3f;
            UpdatePhaseThreeStepHint();
        }
        else if (isLensesPlaced && isPolarizerPlaced)
        {
            currentPhase = 2f;
            if (stepHintText != null) stepHintText.text = "【当前任务】步骤二：相移校准成功！已得到三张错开的相移图样。接下来请点击界面按钮“点燃/熄灭火焰”。";
        }
        else if (isLensesPlaced)
        {
            currentPhase = 1f;
            if (stepHintText != null) stepHintText.text = "【当前任务】步骤一：基础光路已校准！已得到三张完全一模一样的初始干涉图。接下来请引入“线性偏振片”。";
        }
        else
        {
            currentPhase = 0f;
            if (stepHintText != null) stepHintText.text = "【当前任务】步骤一：基础光路调节。请在场景中调节并对齐两个凸透镜和朗奇光栅，使其处于同一直线上。";
        }
        
        RefreshDisplay();
    }

    public void SaveCurrentResultAsPNG()
    {
        // Saves the raw 1200×400 frame from texture, not the rotated screen copy; phases 0 and 1
        // share the default prefix.
        if (texture == null) return;
        try
        {
            string prefixName = "步骤一_初始基准干涉图";
            if (currentPhase == 2f) prefixName = "步骤二_相移校准常温图";
            if (currentPhase == 3f) prefixName = "步骤三_热场测量结果图";

            string timestamp = System.DateTime.Now.ToString("yyyyMMdd_HHmmss");

            OpenFileName ofn = new OpenFileName();
            ofn.structSize = Marshal.SizeOf(ofn);
            ofn.filter = "PNG Image (*.png)\0*.png\0All Files (*.*)\0*.*\0";
            // A 256-character buffer of NUL characters; the dialog writes the chosen path into it.
            ofn.file = new string(new char[256]);
            
            // 默认文件名
            string defaultFileName = prefixName + "_" + timestamp + ".png";
            char[] fileBuffer = ofn.file.ToCharArray();
            // Copies at most 255 characters so that at least one trailing NUL remains as a
            // terminator.
            System.Array.Copy(defaultFileName.ToCharArray(), fileBuffer, Math.Min(defaultFileName.Length, fileBuffer.Length - 1));
            ofn.file = new string(fileBuffer);
            
            // Tells the dialog the buffer's capacity, which here is 256 characters.
            ofn.maxFile = ofn.file.Length;
            ofn.fileTitle = new string(new char[64]);
            ofn.maxFileTitle = ofn.fileTitle.Length;
            
            // 默认打开桌面
            ofn.initialDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
            ofn.title = "请选择实验结果图的保存位置";
            ofn.defExt = "png";
            ofn.flags = 0x00000002 | 0x00000008 | 0x00000004; // OFN_OVERWRITEPROMPT | OFN_NOCHANGEDIR | OFN_HIDEREADONLY

            // 弹出原生 Windows 保存对话框
            if (GetSaveFileName(ofn))
            {
                string fullPath = ofn.file;
                
                // 写入字节流
                byte[] bytes = texture.EncodeToPNG();
                System.IO.File.WriteAllBytes(fullPath, bytes);
                
                Debug.Log("<color=green>【系统通知】图片已成功保存至自选路径: " + fullPath + "</color>");
                
                if (stepHintText != null)
                {
                    stepHintText.text = "<color=yellow>【保存成功】图片已成功另存为至目标文件夹！</color>";
                    // Invoked by name after 3 s, this restores the phase hint. It also resets the
                    // analysis and requests a fresh frame, which replaces any analysis image on
                    // screen.
                    Invoke("EvaluateExperimentStep", 3f);
                }
            }
            else
            {
                Debug.Log("[系统通知] 用户取消了保存。");
            }
        }
        catch (System.Exception ex)
        {
            Debug.LogError("呼叫底层另存为窗口失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Every slider change triggers a full blocking request and response.
    /// </summary>
    private void OnGainSliderChanged(float value) { currentGain = value; RefreshDisplay(); }
    
    /// <summary>
    /// Every refresh restarts the analysis, shows the gain slider and live label, and sends the
    /// height in cm as the value.
    /// </summary>
    private void RefreshDisplay() 
    { 
        ResetAnalysisSequence();
        SetGainSliderVisible(true);
        UpdateDisplayModeText(false);
        SendData(currentPhase, GetCurrentMeasurementCenterHeightCm(), currentGain); 
    }

    /// <summary>
    /// Acts only in phase 3. The first click sends a normal height request, then (3, −1, gain);
    /// click k sends (3, −k, gain), each waiting for a frame. After step 6, further clicks only set
    /// the final label.
    /// </summary>
    public void OnProcessButtonClicked()
    {
        ResolveProcessButtonFromCurrentSelection();

        if (currentPhase == 3f)
        {
            if (analysisStepIndex >= ANALYSIS_STEP_COUNT)
            {
                SetProcessButtonText("反演完成");
                return;
            }

            if (analysisStepIndex == 0)
            {
                SendData(currentPhase, GetCurrentMeasurementCenterHeightCm(), currentGain);
            }

            analysisStepIndex++;
            SetGainSliderVisible(false);
            UpdateDisplayModeText(true);
            UpdateAnalysisStepHint();
            SendData(3f, -analysisStepIndex, currentGain);

            if (analysisStepIndex >= ANALYSIS_STEP_COUNT)
            {
                SetProcessButtonText("反演完成");
            }
            else
            {
                SetProcessButtonText("下一步");
            }
        }
    }

    /// <summary>
    /// Packet layout: bytes 0–3 hold the phase, 4–7 the value and 8–11 the gain, each a 4-byte
    /// float in the machine's byte order. It reconnects first if needed, and on an exception it
    /// marks the link disconnected so the next call reconnects.
    /// </summary>
    void SendData(float phase, float value, float gain)
    {
        if (!isConnected || stream == null) { Connect(); if (!isConnected || stream == null) return; }
        try
        {
            byte[] phaseBytes = BitConverter.GetBytes(phase);
            byte[] valBytes = BitConverter.GetBytes(value);
            byte[] gainBytes = BitConverter.GetBytes(gain);
            byte[] send = new byte[12];
            Buffer.BlockCopy(phaseBytes, 0, send, 0, 4);
            Buffer.BlockCopy(valBytes, 0, send, 4, 4);
            Buffer.BlockCopy(gainBytes, 0, send, 8, 4);
            stream.Write(send, 0, send.Length);
            stream.Flush();
            ReceiveImage();
        }
        catch (System.Exception ex) { Debug.LogError("网络发送故障: " + ex.Message); isConnected = false; }
    }

    /// <summary>
    /// Loops because Read can return fewer bytes than asked for; a return of 0 stops the loop. A
    /// short frame is not loaded, so the screen keeps the previous image.
    /// </summary>
    void ReceiveImage()
    {
        if (stream == null) return;
        int totalRead = 0;
        try
        {
            while (totalRead < bufferSize)
            {
                int read = stream.Read(receiveBuffer, totalRead, bufferSize - totalRead);
                if (read <= 0) break;
                totalRead += read;
            }
            if (totalRead == bufferSize)
            {
                // For RGB24 with no mipmaps, the raw data must be exactly width × height × 3
                // bytes, which matches bufferSize.
                texture.LoadRawTextureData(receiveBuffer);
                texture.Apply();
                ApplyTextureToComputerScreen(GetScreenTexture(texture));
                if (fullScreenUIPanel != null && fullScreenUIPanel.activeSelf) UpdateFullScreenSprite();
            }
        }
        catch (System.Exception ex) { Debug.LogError("接收异常: " + ex.Message); }
    }

    /// <summary>
    /// Walks every destination pixel: it applies the flip to the output coordinates, then maps back
    /// into the source. For example, with Clockwise90 a 1200×400 source gives 400×1200, and
    /// destination (0,0) without a flip reads source (0,399).
    /// </summary>
    private Texture2D GetScreenTexture(Texture2D source)
    {
        if (source == null) return source;

        int srcWidth = source.width;
        int srcHeight = source.height;
        bool rotate90 = screenRotation == ScreenTextureRotation.Clockwise90 ||
                        screenRotation == ScreenTextureRotation.CounterClockwise90;
        int dstWidth = rotate90 ? srcHeight : srcWidth;
        int dstHeight = rotate90 ? srcWidth : srcHeight;

        // Reuses the existing texture when its size already matches, so per-frame allocations are
        // limited to the pixel arrays.
        if (screenTexture == null || screenTexture.width != dstWidth || screenTexture.height != dstHeight)
        {
            if (screenTexture != null)
            {
                DestroyImmediate(screenTexture, true);
                screenTexture = null;
            }

            screenTexture = new Texture2D(dstWidth, dstHeight, TextureFormat.RGB24, false);
            screenTexture.wrapMode = TextureWrapMode.Clamp;
            screenTexture.filterMode = FilterMode.Bilinear;
        }

        Color32[] src = source.GetPixels32();
        Color32[] dst = new Color32[dstWidth * dstHeight];

        for (int dstY = 0; dstY < dstHeight; dstY++)
        {
            for (int dstX = 0; dstX < dstWidth; dstX++)
            {
                int outX = dstX;
                int outY = dstY;
                if (flipScreenVertically)
                {
                    outY = dstHeight - 1 - outY;
                }

                int srcX = outX;
                int srcY = outY;

                switch (screenRotation)
                {
                    case ScreenTextureRotation.Clockwise90:
                        srcX = outY;
                        srcY = srcHeight - 1 - outX;
                        break;
                    case ScreenTextureRotation.CounterClockwise90:
                        srcX = srcWidth - 1 - outY;
                        srcY = outX;
                        break;
                    case ScreenTextureRotation.Rotate180:
                        srcX = srcWidth - 1 - outX;
                        srcY = srcHeight - 1 - outY;
                        break;
                }

                // Keeps the indices inside the source array in case the mapping and the sizes ever
                // disagree.
                srcX = Mathf.Clamp(srcX, 0, srcWidth - 1);
                srcY = Mathf.Clamp(srcY, 0, srcHeight - 1);
                dst[dstY * dstWidth + dstX] = src[srcY * srcWidth + srcX];
            }
        }

        screenTexture.SetPixels32(dst);
        screenTexture.Apply();
        return screenTexture;
    }

    /// <summary>
    /// Setting the color to white keeps the texture from being tinted; the aspect is then refitted
    /// to the new texture.
    /// </summary>
    private void ApplyTextureToComputerScreen(Texture displayTexture)
    {
        if (displayTexture == null)
        {
            return;
        }

        CacheComputerScreenRawImage();
        if (computerScreenRawImage == null)
        {
            return;
        }

        computerScreenRawImage.texture = displayTexture;
        computerScreenRawImage.color = Color.white;
        FitRawImageToTexture(displayTexture);
    }

    /// <summary>
    /// Reuses an existing AspectRatioFitter or adds one; UpdateFullScreenSprite relies on it being
    /// present.
    /// </summary>
    private void ConfigureFullScreenImageAspect()
    {
        if (fullScreenImage == null)
        {
            return;
        }

        fullScreenImage.preserveAspect = true;
        if (fullScreenAspectFitter == null)
        {
            fullScreenAspectFitter = fullScreenImage.GetComponent<UnityEngine.UI.AspectRatioFitter>();
            if (fullScreenAspectFitter == null)
            {
                fullScreenAspectFitter = fullScreenImage.gameObject.AddComponent<UnityEngine.UI.AspectRatioFitter>();
            }
        }
        fullScreenAspectFitter.aspectMode = UnityEngine.UI.AspectRatioFitter.AspectMode.FitInParent;
    }

    private void ConfigureRawImageAspect(float aspect)
    {
        if (computerScreenRawImage == null)
        {
            return;
        }

        if (rawImageAspectFitter == null)
        {
            rawImageAspectFitter = computerScreenRawImage.GetComponent<UnityEngine.UI.AspectRatioFitter>();
            if (rawImageAspectFitter == null)
            {
                rawImageAspectFitter = computerScreenRawImage.gameObject.AddComponent<UnityEngine.UI.AspectRatioFitter>();
            }
        }

        rawImageAspectFitter.aspectMode = UnityEngine.UI.AspectRatioFitter.AspectMode.FitInParent;
        rawImageAspectFitter.aspectRatio = Mathf.Max(0.0001f, aspect);
    }

    /// <summary>
    /// Sets a placeholder 1:1 aspect until FitRawImageToTexture sets the real one. When several
    /// RawImages exist, the one found may not be the intended screen.
    /// </summary>
    private void CacheComputerScreenRawImage()
    {
        if (computerScreenRawImage != null)
        {
            ConfigureRawImageAspect(1.0f);
            return;
        }

        computerScreenRawImage = FindAnyObjectByType<UnityEngine.UI.RawImage>();
        if (computerScreenRawImage != null)
        {
            ConfigureRawImageAspect(1.0f);
        }
    }

    /// <summary>
    /// For example, 1200 / 400 gives an aspect of 3.0; a 90-degree rotation gives 400 / 1200 ≈
    /// 0.333.
    /// </summary>
    private void FitRawImageToTexture(Texture displayTexture)
    {
        if (computerScreenRawImage == null || displayTexture == null)
        {
            return;
        }

        float aspect = Mathf.Max(0.0001f, (float)displayTexture.width / displayTexture.height);
        ConfigureRawImageAspect(aspect);
        computerScreenRawImage.uvRect = new Rect(0f, 0f, 1f, 1f);
    }

    void UpdateFullScreenSprite()
    {
        // The fitter was created by ConfigureFullScreenImageAspect just before the aspect is set,
        // so it is present whenever fullScreenImage is.
        if (fullScreenImage != null)
        {
            ConfigureFullScreenImageAspect();
            // The sprite made from the frame by the last update is destroyed before a new one is
            // made.
            if (fullScreenImage.sprite != null && fullScreenImage.sprite.texture == texture) Destroy(fullScreenImage.sprite);
            fullScreenImage.sprite = null;
            // Uses the raw, unrotated frame, covering its full 1200×400 area.
            fullScreenImage.sprite = Sprite.Create(texture, new Rect(0, 0, IMG_WIDTH, IMG_HEIGHT), new Vector2(0.5f, 0.5f));
            fullScreenImage.color = Color.white;
            fullScreenAspectFitter.aspectRatio = (float)texture.width / texture.height;
        }
    }

    /// <summary>
    /// Casts a ray into the 3D scene on a left click, which needs Camera.main. A hit on the screen
    /// object only opens full screen; closing needs a call to ToggleFullScreen(false).
    /// </summary>
    void Update()
    {
        if (Input.GetMouseButtonDown(0))
        {
            Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition); RaycastHit hit;
            if (Physics.Raycast(ray, out hit))
            {
                if (computerScreenRenderer != null && hit.transform == computerScreenRenderer.transform)
                {
                    ToggleFullScreen(true);
                }
            }
        }
    }

    /// <summary>
    /// With no panel assigned, nothing changes, and the left frame is not hidden either.
    /// </summary>
    public void ToggleFullScreen(bool show)
    {
        if (fullScreenUIPanel != null) 
        { 
            fullScreenUIPanel.SetActive(show); 
            
            // 进入全屏时隐藏左侧面板，退出时恢复
            SetLeftFrameVisible(!show);

            if (show) UpdateFullScreenSprite(); 
        } 
    }

    /// <summary>
    /// GameObject.Find only finds active objects, so the frame must be resolved while it is still
    /// visible. Caching it here is what lets a hidden frame be shown again.
    /// </summary>
    private void ResolveLeftFrameToHideOnComputerClick()
    {
        if (leftFrameToHideOnComputerClick != null)
        {
            return;
        }

        string[] candidateNames = { "左边栏", "左边框", "LabPanel", "LeftPanel", "Sidebar" };
        foreach (string candidateName in candidateNames)
        {
            GameObject candidate = GameObject.Find(candidateName);
            if (candidate != null)
            {
                leftFrameToHideOnComputerClick = candidate;
                break;
            }
        }
    }

    private void SetLeftFrameVisible(bool visible)
    {
        ResolveLeftFrameToHideOnComputerClick();

        if (leftFrameToHideOnComputerClick != null)
        {
            leftFrameToHideOnComputerClick.SetActive(visible);
        }
    }

    /// <summary>
    /// Frees both textures created at runtime; any sprite built from texture refers to it.
    /// </summary>
    void OnDestroy()
    {
        if (screenTexture != null)
        {
            DestroyImmediate(screenTexture, true);
            screenTexture = null;
        }
        if (texture != null)
        {
            DestroyImmediate(texture, true);
            texture = null;
        }
    }
    /// <summary>
    /// Closes the stream and then the client, if they exist.
    /// </summary>
    void OnApplicationQuit() { stream?.Close(); client?.Close(); }
}
