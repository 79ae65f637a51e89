// The base experiment scene "基础实验": measuring the laser wavelength with the Michelson
// interferometer, in practice or exam mode. Built in code as the scene file holds it: every object
// by name, every component wired field by field as in the Inspector, buttons bound through
// persistent calls.
//
// The main camera stands at (0, 1, -3) looking along +z; everything clicked is a blank cube in the
// plane z = 0, so nothing stands between the camera and a clicked cube. Parts that only move are
// behind that plane (z >= 0.5) or are plain nodes without a collider. UI positions are offsets
// from the centre of the 1920 × 1080 canvas.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Builds the whole experiment scene in one pass of Build. It makes the UI first, then the
    /// score manager and the mode objects, then each instrument part with its controller. After
    /// that it wires the data path from the record table to the analysis grid to the grader, and
    /// ends with the assistant, the camera and the view helpers. Shared objects are created once
    /// and handed to each component that needs them: the score manager, the single fringe
    /// controller, the coarse dial and the fine wheel. Order matters wherever one object must exist
    /// before another can take a reference to it. The three large panels are switched off only at
    /// the very end, after everything on them is wired.
    /// </summary>
    internal static class BaseExperimentScene
    {
        /// <summary>
        /// The marker's z when the coarse stage is at offset 0: the coarse dial then reads 48.81 mm,
        /// and 2.5 wheel units (offset 0.025 along -z) bring it to 50.00 mm. The dial reads
        /// (intercept - z) / slope with intercept 0.076494 and slope 0.0210938.
        /// </summary>
        private const float MarkerStartZ = 0.076494f + 0.025f - 50f * 0.0210938f;

        /// <summary>
        /// Runs top to bottom with no branches. Objects are made with SceneKit helpers and linked
        /// by assigning fields. Button actions are bound through AddPersistentCall by a method name
        /// given as a string, so renaming a target method leaves that binding pointing at a name
        /// that no longer exists.
        /// </summary>
        public static void Build()
        {
            // Without an EventSystem in the scene, Unity UI delivers no pointer or keyboard
            // events, so none of the buttons, input fields or the scroll view below would respond.
            SceneKit.EventSystem();
            // Root of all the UI below; each position passed to the UI helpers is an offset from
            // its centre, so x runs from about -960 to 960 and y from -540 to 540.
            RectTransform canvas = SceneKit.Canvas("界面");

            /* ===================== cameras ===================== */

            Camera mainCamera = SceneKit.Camera("主相机", new Vector3(0f, 1f, -3f), Vector3.zero, true);
            // The CCD view looks at the observation screen; it is the main camera while it is on.
            Camera ccdCamera = SceneKit.Camera("CCD相机", new Vector3(0f, 1f, 0.5f), Vector3.zero, true);

            /* ===================== top bar: mode, score, countdown (job 19), way home ===================== */

            RectTransform modeBar = SceneKit.Ui("模式栏", canvas, new Vector2(-640f, 510f), new Vector2(640f, 50f));
            // Both labels go to ModePanelUI in the mode block; the bar is 640 wide at x = -640, so
            // it spans -960 to -320, and the three labels sit 220 apart inside it.
            TextMeshProUGUI modeText = SceneKit.Label("模式", modeBar, "练习模式", new Vector2(-220f, 0f));
            TextMeshProUGUI infoText = SceneKit.Label("得分", modeBar, "", new Vector2(0f, 0f));
            // ModePanelUI finds this label by its name.
            SceneKit.Label("倒计时", modeBar, "", new Vector2(220f, 0f));
            // Made on the canvas, not inside the mode bar, so moving the bar to its exam position
            // does not move this button.
            SceneKit.HomeButton(canvas, new Vector2(200f, 510f));
            // Both hints share the point (640, 510); the practice hint goes into the switcher's
            // practiceOnlyUI and the exam hint into examOnlyUI.
            TextMeshProUGUI practiceHint = SceneKit.Label("练习提示", canvas, "练习模式：实时显示得分，可随时查看提示", new Vector2(640f, 510f));
            TextMeshProUGUI examHint = SceneKit.Label("考试提示", canvas, "考试模式：限时完成，结束后查看成绩", new Vector2(640f, 510f));

            // The control row at y = 450 steps 210 to the right per item, from -850 to 620, and
            // the observation label closes it at 830.
            Button practiceButton = SceneKit.Button("练习模式", canvas, "练习模式", new Vector2(-850f, 450f));
            Button examButton = SceneKit.Button("考试模式", canvas, "考试模式", new Vector2(-640f, 450f));
            Button recordToggle = SceneKit.Button("记录按钮", canvas, "数据记录", new Vector2(-430f, 450f));
            Button analysisToggle = SceneKit.Button("分析按钮", canvas, "数据处理", new Vector2(-220f, 450f));
            Button endButton = SceneKit.Button("结束实验", canvas, "结束实验", new Vector2(-10f, 450f));
            Button viewButton = SceneKit.Button("切换视角", canvas, "主视角/CCD", new Vector2(200f, 450f));
            Button observationButton = SceneKit.Button("观测切换", canvas, "切换观测方式", new Vector2(410f, 450f));
            Button cameraLockButton = SceneKit.Button("锁定视角", canvas, "锁定/解锁视角", new Vector2(620f, 450f));
            TextMeshProUGUI observationText = SceneKit.Label("观测模式文字", canvas, "人眼观测", new Vector2(830f, 450f));

            // SimpleStepTextController writes into this line at the bottom of the canvas; the text
            // given here is what shows before any step entry is matched.
            TextMeshProUGUI stepText = SceneKit.Label("步骤说明", canvas, "点击仪器上的部件查看操作步骤。", new Vector2(0f, -510f));

            /* ===================== screen and fringe view (jobs 9, 10) ===================== */

            Image screenPanel = SceneKit.Image("光屏", canvas, new Vector2(-700f, 120f), new Vector2(400f, 400f));
            // The spot group sits at the shared mirror offset; under 10 from the centre counts as aligned.
            Image spotGroup = SceneKit.Image("光斑组", screenPanel.transform, Vector2.zero, new Vector2(40f, 40f));
            // Same centre and size as the screen panel (400 × 400 at -700, 120), so the spot view
            // and the fringe view take one place on screen; the alignment mode manager receives
            // both.
            Image fringeImage = SceneKit.Image("干涉条纹", canvas, new Vector2(-700f, 120f), new Vector2(400f, 400f));
            // The only InterfereUIController in the scene: the three mirror knobs, the coarse
            // wheel M1, the fine wheel, the orbit turntable and the fine knob all get this one
            // instance, so any fringe state they change is shared.
            InterfereUIController fringes = fringeImage.gameObject.AddComponent<InterfereUIController>();
            // No persistent call is bound to this button here; it goes to the alignment mode
            // manager as switchBtn and is a target of the second step entry.
            Button switchButton = SceneKit.Button("切换条纹", canvas, "切换到干涉条纹", new Vector2(-700f, -110f));
            TextMeshProUGUI scrollHint = SceneKit.Label("滚轮提示", canvas, "滚动鼠标滚轮进行调节", new Vector2(-700f, -160f));
            scrollHint.gameObject.AddComponent<CanvasGroup>();

            /* ===================== readings and knob windows (jobs 11, 12, 13) ===================== */

            Image readingWindow = SceneKit.Image("读数窗口", canvas, new Vector2(720f, 300f), new Vector2(420f, 160f));
            // The coarse line is written by the coarse dial component and the precise line by the
            // precision dial, both set up further down.
            TextMeshProUGUI coarseReadingText = SceneKit.Label("粗调读数", readingWindow.transform, "", new Vector2(0f, 40f));
            TextMeshProUGUI preciseReadingText = SceneKit.Label("精细读数", readingWindow.transform, "", new Vector2(0f, -20f));

            Image scalePanel = SceneKit.Image("主尺面板", canvas, new Vector2(720f, 140f), new Vector2(420f, 120f));
            // The slider runs from 0 to 1 and starts at 0.5. It, the panel and the legacy Text
            // label below all go to M1, whose scaleText field takes a UnityEngine.UI.Text rather
            // than a TextMeshPro label.
            Slider scaleSlider = SceneKit.Slider("主尺", scalePanel.transform, new Vector2(0f, 25f), 0f, 1f, 0.5f);
            Text scaleText = SceneKit.LegacyLabel("主尺读数", scalePanel.transform, "", new Vector2(0f, -30f));

            Image fringeCountWindow = SceneKit.Image("条纹计数窗", canvas, new Vector2(720f, 0f), new Vector2(420f, 120f));
            // The fine wheel writes N into this label as nText and gets the whole window as
            // extraWindow1; the button below zeroes N through SetCurrentAsZeroN.
            TextMeshProUGUI fringeCountText = SceneKit.Label("条纹计数", fringeCountWindow.transform, "", new Vector2(0f, 25f));
            Button zeroButton = SceneKit.Button("N置零", fringeCountWindow.transform, "N 置零", new Vector2(0f, -30f));

            // The three magnifier windows sit in a row at y = -170, 320 apart and each 300 wide,
            // which leaves 20 between them; from right to left they go to the fine wheel, the
            // stage knob and the orbit turntable.
            Image fineMagnifier = SceneKit.Image("细调放大窗", canvas, new Vector2(780f, -170f), new Vector2(300f, 180f));
            Image coarseMagnifier = SceneKit.Image("放大镜窗口", canvas, new Vector2(460f, -170f), new Vector2(300f, 180f));
            Image orbitWindow = SceneKit.Image("粗调窗口", canvas, new Vector2(140f, -170f), new Vector2(300f, 180f));

            /* ===================== record panel (jobs 14, 23, 25) ===================== */

            Image recordPanel = SceneKit.Image("记录面板", canvas, new Vector2(0f, 20f), new Vector2(800f, 520f));
            // Index 0 is the starting reading d0; indices 1 to 5 are the readings at N = 20, 40,
            // 60, 80 and 100, matching the recorder rows built later.
            string[] recordNames = { "记录d0", "记录20", "记录40", "记录60", "记录80", "记录100" };
            TMP_InputField[] recordInputs = new TMP_InputField[6];
            for (int i = 0; i < 6; i++)
            {
                // Row i sits at y = 180 - 60i, from 180 down to -120. The title is "N = 0 (d0)"
                // for i = 0 and N = 20i otherwise, so i = 3 gives "N = 60".
                SceneKit.Label(recordNames[i] + "标题", recordPanel.transform, i == 0 ? "N = 0 (d0)" : "N = " + (i * 20), new Vector2(-320f, 180f - i * 60f));
                recordInputs[i] = SceneKit.Input(recordNames[i], recordPanel.transform, new Vector2(-120f, 180f - i * 60f));
            }
            // The three buttons line up with the first three rows (y = 180, 120, 60); they are
            // bound to the recorder further down.
            Button okButton = SceneKit.Button("确定", recordPanel.transform, "记录当前数据", new Vector2(200f, 180f));
            Button submitButton = SceneKit.Button("提交", recordPanel.transform, "提交记录", new Vector2(200f, 120f));
            Button resetButton = SceneKit.Button("重置", recordPanel.transform, "重置记录", new Vector2(200f, 60f));
            // The recorder receives this label as hintText.
            TextMeshProUGUI recordHint = SceneKit.Label("记录提示", recordPanel.transform, "", new Vector2(150f, -10f));
            // A close-up of the fine wheel, rendered by its own camera; a click on it reaches the wheel.
            RawImage wheelView = SceneKit.RawImage("读数放大窗", recordPanel.transform, new Vector2(200f, -150f), new Vector2(240f, 160f));

            /* ===================== analysis panel (jobs 15, 16, 17) ===================== */

            Image analysisPanel = SceneKit.Image("分析面板", canvas, new Vector2(0f, -60f), new Vector2(1760f, 660f));
            // Six boxes at x = -740 + 185i, from -740 to 185, index-aligned with the six record
            // inputs that DataBridge receives; the calculator and the scorer both take this array
            // as dInputs.
            TMP_InputField[] analysisInputs = new TMP_InputField[6];
            for (int i = 0; i < 6; i++)
            {
                analysisInputs[i] = SceneKit.Input("分析d" + i, analysisPanel.transform, new Vector2(-740f + i * 185f, 270f));
            }
            // The 34 result boxes, in the order of the scorer's template (第1空 ... 第34空).
            TMP_InputField[] resultInputs = new TMP_InputField[34];
            for (int i = 0; i < 34; i++)
            {
                // The grid has nine columns: a box goes to column i % 9 and row i / 9, so the rows
                // hold 9, 9, 9 and 7 boxes. The last box, i = 33, lands at column 6, row 3, that
                // is x = 370 and y = 10, and is named 第34空.
                resultInputs[i] = SceneKit.Input("第" + (i + 1) + "空", analysisPanel.transform, new Vector2(-740f + (i % 9) * 185f, 190f - (i / 9) * 60f));
            }
            // The action row at y = -250 holds the three buttons and then the score and detail
            // labels that the scorer writes.
            Button syncButton = SceneKit.Button("同步数据", analysisPanel.transform, "同步记录数据", new Vector2(-640f, -250f));
            Button autoCalcButton = SceneKit.Button("自动计算", analysisPanel.transform, "自动计算", new Vector2(-420f, -250f));
            Button gradeButton = SceneKit.Button("提交计算", analysisPanel.transform, "提交计算结果", new Vector2(-200f, -250f));
            TextMeshProUGUI calcScoreText = SceneKit.Label("计算得分", analysisPanel.transform, "", new Vector2(100f, -250f));
            TextMeshProUGUI calcDetailText = SceneKit.Label("计算详情", analysisPanel.transform, "", new Vector2(500f, -250f));

            /* ===================== report panel (job 18) ===================== */

            Image reportPanel = SceneKit.Image("成绩面板", canvas, Vector2.zero, new Vector2(900f, 760f));
            // Both labels are given to the score manager as scoreText and detailText; the detail
            // label is resized to 860 × 600 to fill most of the 900 × 760 report panel.
            TextMeshProUGUI totalScoreText = SceneKit.Label("总分", reportPanel.transform, "", new Vector2(0f, 330f));
            TextMeshProUGUI reportText = SceneKit.Label("成绩详情", reportPanel.transform, "", new Vector2(0f, 0f));
            reportText.GetComponent<RectTransform>().sizeDelta = new Vector2(860f, 600f);

            /* ===================== AI assistant (jobs 20, 24) ===================== */

            Image aiPanel = SceneKit.Image("AI助手", canvas, new Vector2(-660f, -330f), new Vector2(560f, 340f));
            // The ScrollRect sits on a 540 × 220 node and the message list is a child of it; the
            // assistant receives the ScrollRect and the list as two separate fields.
            ScrollRect chat = SceneKit.Ui("聊天记录", aiPanel.transform, new Vector2(0f, 50f), new Vector2(540f, 220f)).gameObject.AddComponent<ScrollRect>();
            RectTransform messages = SceneKit.Ui("消息列表", chat.transform, Vector2.zero, new Vector2(540f, 220f));
            // The question box is 190 left of the send button on the same row at y = -90.
            TMP_InputField questionInput = SceneKit.Input("提问框", aiPanel.transform, new Vector2(-120f, -90f));
            Button sendButton = SceneKit.Button("发送", aiPanel.transform, "发送", new Vector2(70f, -90f));
            Button clearButton = SceneKit.Button("清空", aiPanel.transform, "清空", new Vector2(200f, -90f));
            Button[] quickButtons = new Button[5];
            string[] quickLabels = { "干涉仪结构", "消除空程差", "波长计算", "三点校准", "回程差" };
            for (int i = 0; i < 5; i++)
            {
                // Buttons sit at x = -224 + 112i, from -224 to 224. Each is resized to 104 wide,
                // which leaves 8 between neighbours, and together they span -276 to 276 inside the
                // 560-wide panel.
                quickButtons[i] = SceneKit.Button("快捷问题" + (i + 1), aiPanel.transform, quickLabels[i], new Vector2(-224f + i * 112f, -145f));
                quickButtons[i].GetComponent<RectTransform>().sizeDelta = new Vector2(104f, 40f);
            }

            /* ===================== score manager (jobs 8-19) ===================== */

            ExamScoreManager score = SceneKit.Node("评分").AddComponent<ExamScoreManager>();
            // The score manager is created before any instrument controller so that each one below
            // can be given it.
            score.scoreText = totalScoreText;
            score.detailText = reportText;

            /* ===================== mode: panel, layout, height (job 19) ===================== */

            ModePanelUI modePanel = SceneKit.Node("模式管理").AddComponent<ModePanelUI>();
            modePanel.modeText = modeText;
            modePanel.infoText = infoText;
            // The mode panel gets the mode bar labels and the shared score manager; the mode
            // switcher and the sign's height controller below take this panel as their link.
            modePanel.scoreManager = score;
            // The assistant is not available in an exam.
            modePanel.hideInExamObjects = new[] { aiPanel.gameObject };

            CameraModeSwitcher modeSwitcher = SceneKit.Node("模式切换器").AddComponent<CameraModeSwitcher>();
            modeSwitcher.modePanelUI = modePanel;
            modeSwitcher.practiceOnlyUI = new[] { practiceHint.gameObject };
            modeSwitcher.examOnlyUI = new[] { examHint.gameObject };
            // Only the mode bar has an exam position: it moves from x = -640 to the top centre at
            // (0, 510). The home button and the two hints are on the canvas, not the bar, so they
            // stay where they are.
            modeSwitcher.examLayoutItems = new[]
            {
                new ModeLayoutItem { target = modeBar, examAnchoredPosition = new Vector3(0f, 510f, 0f) }
            };
            // Both mode buttons call the switcher, not the mode panel, which the switcher holds as
            // modePanelUI.
            practiceButton.onClick.AddPersistentCall(modeSwitcher, "SetPracticeMode");
            examButton.onClick.AddPersistentCall(modeSwitcher, "SetExamMode");

            // A sign above the bench: lower in practice, raised in an exam.
            GameObject sign = SceneKit.Node("提示牌", null, new Vector3(-1.5f, 1.2f, 1f));
            // The controller targets the sign's own transform and reads the mode through the same
            // mode panel.
            ModeBasedHeightController signHeight = sign.AddComponent<ModeBasedHeightController>();
            signHeight.targetObject = sign.transform;
            signHeight.modePanelUI = modePanel;

            /* ===================== alignment mode manager (job 9) ===================== */

            // Made before the mirror knobs, so its Start hides the fringe view before they set the tilt.
            ExperimentModeManager modeManager = SceneKit.Node("实验模式").AddComponent<ExperimentModeManager>();
            // The spot group given here is the same RectTransform each mirror knob moves, so the
            // manager and the knobs act on one spot position.
            modeManager.screenPanel = screenPanel.gameObject;
            modeManager.interferenceUI = fringeImage.gameObject;
            modeManager.adjustableGroup = spotGroup.GetComponent<RectTransform>();
            modeManager.switchBtn = switchButton;
            modeManager.scrollHint = scrollHint.gameObject;
            modeManager.examScoreManager = score;

            /* ===================== lamp (jobs 8, 27) ===================== */

            GameObject axisReference = SceneKit.Node("光轴基准", null, new Vector3(-2.7f, 1f, 1f));
            GameObject lamp = SceneKit.Cube("灯", null, new Vector3(-2.7f, 0.6f, 1f), 0.25f);
            Light lampLight = lamp.AddComponent<Light>();
            // Centred at x = -1.5 and scaled to 2.2 along x, the beam reaches from -2.6 to -0.4
            // and starts at the lamp's height of 0.6.
            GameObject beam = SceneKit.Cube("光束", null, new Vector3(-1.5f, 0.6f, 1f));
            beam.transform.localScale = new Vector3(2.2f, 0.02f, 0.02f);
            // The mask handle marks the lit spot on the observation screen, so it rises with the lamp.
            GameObject maskHandle = SceneKit.Node("遮罩句柄", null, new Vector3(0f, 0.6f, 1.5f));
            maskHandle.transform.localScale = Vector3.one * 0.3f;

            // The clickable part of the lamp, in the z = 0 plane; the lamp itself stays at z = 1.
            GameObject lampKnob = SceneKit.Cube("灯旋钮", null, new Vector3(-2.4f, 0.3f, 0f), 0.2f);
            KnobControl lampControl = lampKnob.AddComponent<KnobControl>();
            lampControl.lampMain = lamp.transform;
            // The beam and the mask handle both start at the lamp's height, y = 0.6, so moving
            // them with the lamp keeps them level with it.
            lampControl.followers = new[] { beam.transform, maskHandle.transform };
            lampControl.lampLight = lampLight;
            lampControl.examScoreManager = score;
            lampControl.heightReference = axisReference.transform;
            lampControl.beamObject = beam;

            // A screen 2 wide and 1.5 high: the mask centre is the handle's place across it in UV.
            GameObject screen = SceneKit.Cube("观察屏", null, new Vector3(0f, 1f, 1.5f), 1f);
            // The screen's centre is at y = 1, the axis height. A lift of 0.4 that brings the lamp
            // to the axis brings the handle from y = 0.6 to 1, the screen centre.
            screen.transform.localScale = new Vector3(2f, 1.5f, 1f);
            ScreenMaskHandle mask = screen.AddComponent<ScreenMaskHandle>();
            mask.screenRenderer = screen.GetComponent<MeshRenderer>();
            mask.maskHandle = maskHandle.transform;

            /* ===================== mirror knobs (job 9) ===================== */

            // Knob 1 moves the spot along x, knob 2 along y, knob 3 along the diagonal.
            Vector2[] mirrorDirections = { new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(-0.7071f, -0.7071f) };
            // Knobs stand at x = -1.6, -1.2 and -0.8. All three get the same spot group, so their
            // moves add up on one rectangle, and the third direction has length 1 (0.7071² × 2 ≈
            // 1).
            GameObject[] mirrorKnobs = new GameObject[3];
            for (int i = 0; i < 3; i++)
            {
                mirrorKnobs[i] = SceneKit.Cube("镜旋钮" + (i + 1), null, new Vector3(-1.6f + i * 0.4f, 0.3f, 0f), 0.2f);
                MirrorAlignmentController mirror = mirrorKnobs[i].AddComponent<MirrorAlignmentController>();
                mirror.adjustableGroup = spotGroup.GetComponent<RectTransform>();
                mirror.moveDirection = mirrorDirections[i];
                mirror.interfereUI = fringes;
            }

            /* ===================== coarse dial and readings (job 13) ===================== */

            // The marker moves with the coarse stage; the coarse dial reads its z.
            GameObject marker = SceneKit.Node("定位块", null, new Vector3(0.3f, 0.05f, MarkerStartZ));

            // One node is both the component's holder and its coarseDial transform. With the
            // marker at MarkerStartZ ≈ -0.953196, the reading is (0.076494 + 0.953196) / 0.0210938
            // ≈ 48.81 mm, and each 0.01 of travel along -z adds about 0.474 mm.
            GameObject coarseDialObject = SceneKit.Node("粗调读数盘", null, new Vector3(0.3f, 0.05f, 1f));
            CoarseDialByCubeZ coarseDial = coarseDialObject.AddComponent<CoarseDialByCubeZ>();
            coarseDial.markerCube = marker.transform;
            coarseDial.coarseDial = coarseDialObject.transform;
            coarseDial.readingText = coarseReadingText;

            // The precise reading is built on the coarse dial. Its fineKnob link can only be set
            // once the fine wheel exists, so it is assigned after the fine wheel block.
            PrecisionDialByCubeZ precisionDial = SceneKit.Node("精细读数器").AddComponent<PrecisionDialByCubeZ>();
            precisionDial.coarseReadingSource = coarseDial;
            precisionDial.readingText = preciseReadingText;

            GameObject drum = SceneKit.Node("精密鼓轮", null, new Vector3(0.5f, 0.05f, 1f));
            // The drum takes its reading from the same coarse dial and turns the drum node.
            ContinuousPrecisionDialByReading drumControl = drum.AddComponent<ContinuousPrecisionDialByReading>();
            drumControl.readingSource = coarseDial;
            drumControl.precisionDial = drum.transform;

            /* ===================== coarse wheel M1 (job 11) ===================== */

            GameObject coarseStage = SceneKit.Cube("动镜滑台", null, new Vector3(0f, 0.05f, 0.5f), 0.2f);
            GameObject coarseWheel = SceneKit.Cube("粗调手轮", null, new Vector3(0f, 0.3f, 0f), 0.2f);
            M1CoarseKnobController m1 = coarseWheel.AddComponent<M1CoarseKnobController>();
            m1.examScoreManager = score;
            m1.realReadingSource = coarseDial;
            m1.knob = coarseWheel.transform;
            m1.stage = coarseStage.transform;
            // The marker is moved along with the stage, and its z is what the coarse dial reads,
            // so this line is what ties M1 to the readings.
            m1.extraObjects = new[] { marker.transform };
            m1.scalePanel = scalePanel.gameObject;
            m1.scaleSlider = scaleSlider;
            m1.scaleText = scaleText;
            // Moving along -z lowers the marker's z and so raises the reading, because the dial
            // computes (intercept - z) / slope.
            m1.localMoveAxis = new Vector3(0f, 0f, -1f);
            m1.interfereUI = fringes;

            // The dial disk and wheel on the reading window follow the marker along the stage axis.
            GameObject pointerDial = SceneKit.Node("指针刻度盘", null, new Vector3(0.3f, 0.5f, 1f));
            GameObject pointerDialPivot = SceneKit.Node("刻度盘轴", null, new Vector3(0.3f, 0.5f, 1f));
            GameObject pointerWheel = SceneKit.Node("指针手轮", null, new Vector3(0.5f, 0.5f, 1f));
            GameObject pointerWheelPivot = SceneKit.Node("手轮轴", null, new Vector3(0.5f, 0.5f, 1f));
            // The pointer axis (0, 0, -1) in the coarse stage's frame is the same axis M1 moves
            // the stage and marker along. Each dial or wheel node shares its position with its
            // pivot node.
            DialWheelFollowPointer follow = SceneKit.Node("读数联动").AddComponent<DialWheelFollowPointer>();
            follow.pointer = marker.transform;
            follow.pointerAxisReference = coarseStage.transform;
            follow.pointerAxisInRefLocal = new Vector3(0f, 0f, -1f);
            follow.dialDisk = pointerDial.transform;
            follow.dialPivot = pointerDialPivot.transform;
            follow.fineWheel = pointerWheel.transform;
            follow.wheelPivot = pointerWheelPivot.transform;

            /* ===================== fine wheel (jobs 12, 13) ===================== */

            GameObject fineStage = SceneKit.Cube("微动台", null, new Vector3(0.6f, 0.05f, 0.5f), 0.15f);
            // Each magnifier camera sits 0.6 in front of its knob on the same x and y: this one
            // for the fine wheel, the next one for the stage knob.
            GameObject fineCamera = SceneKit.Camera("细调相机", new Vector3(0.6f, 0.3f, -0.6f), Vector3.zero).gameObject;
            GameObject fineWheelObject = SceneKit.Cube("细调手轮", null, new Vector3(0.6f, 0.3f, 0f), 0.2f);
            SimpleFineKnobController fineWheel = fineWheelObject.AddComponent<SimpleFineKnobController>();
            fineWheel.examScoreManager = score;
            fineWheel.knob = fineWheelObject.transform;
            fineWheel.stage = fineStage.transform;
            fineWheel.interfereCanvas = fringeImage.gameObject;
            fineWheel.interfereUI = fringes;
            fineWheel.fineMagnifierWindow = fineMagnifier.gameObject;
            fineWheel.extraWindow1 = fringeCountWindow.gameObject;
            fineWheel.fineZoomCamera = fineCamera;
            // Wide enough for N to reach 100 (about 506 steps of 0.000002).
            fineWheel.minDFine = -0.002f;
            // The range is symmetric about 0, giving ±1000 steps of 0.000002, about twice the 506
            // steps that N = 100 needs.
            fineWheel.maxDFine = 0.002f;
            // The coarse dial feeds the fine wheel's starting value, and the fine wheel reads back
            // from the precision dial.
            fineWheel.logicalZInitSource = coarseDial;
            fineWheel.precisionReadingSource = precisionDial;
            fineWheel.nText = fringeCountText;
            // M1 is handed to the fine wheel under this field; the orbit turntable below also
            // receives the fine wheel.
            fineWheel.coarseControllerToDisable = m1;
            // Completes the two-way link between the precision dial and the fine wheel; neither
            // could be fully wired until both existed.
            precisionDial.fineKnob = fineWheel;
            zeroButton.onClick.AddPersistentCall(fineWheel, "SetCurrentAsZeroN");

            /* ===================== stage knob with magnifier (job 11) ===================== */

            GameObject sampleStage = SceneKit.Cube("载物台", null, new Vector3(1.2f, 0.05f, 0.5f), 0.2f);
            // This camera sits at (1.2, 0.3, -0.6), 0.6 in front of the stage knob it magnifies,
            // as the fine wheel's camera does for its knob.
            GameObject magnifierCamera = SceneKit.Camera("放大镜相机", new Vector3(1.2f, 0.3f, -0.6f), Vector3.zero).gameObject;
            GameObject stageKnob = SceneKit.Cube("粗动旋钮", null, new Vector3(1.2f, 0.3f, 0f), 0.2f);
            CoarseKnobController stageControl = stageKnob.AddComponent<CoarseKnobController>();
            stageControl.magnifierWindow = coarseMagnifier.gameObject;
            stageControl.zoomCamera = magnifierCamera;
            stageControl.stage = sampleStage.transform;
            stageControl.knob = stageKnob.transform;

            /* ===================== coarse turntable on orbits (job 11) ===================== */

            GameObject orbitPivot = SceneKit.Node("圆弧支架", null, new Vector3(1.8f, 0.6f, 1f));
            GameObject mirrorMount = SceneKit.Node("反射镜支架", null, new Vector3(2.1f, 0.6f, 1f));
            // The orbit camera shares x and y with the orbit pivot and stands 0.7 in front of it.
            GameObject orbitCamera = SceneKit.Camera("粗调相机", new Vector3(1.8f, 0.6f, 0.3f), Vector3.zero).gameObject;
            GameObject turntable = SceneKit.Cube("粗调转盘", null, new Vector3(1.8f, 0.3f, 0f), 0.2f);
            CoarseKnobOrbitController orbit = turntable.AddComponent<CoarseKnobOrbitController>();
            orbit.interfereUI = fringes;
            orbit.knobVisual = turntable.transform;
            // The main orbit keeps its default step; the mirror mount's orbit turns 100 per
            // scroll.
            orbit.mainOrbit = new CoarseOrbitGroup { pivot = orbitPivot.transform };
            orbit.extraOrbits = new[] { new CoarseOrbitGroup { pivot = mirrorMount.transform, anglePerScroll = 100f } };
            orbit.fineController = fineWheel;
            orbit.knobRenderer = turntable.GetComponent<MeshRenderer>();
            orbit.coarseWindow1 = orbitWindow.gameObject;
            orbit.linkedZoomCamera = orbitCamera;

            /* ===================== fine knob on the fringe view (job 12) ===================== */

            GameObject fineKnobObject = SceneKit.Cube("细调旋钮", null, new Vector3(2.4f, 0.3f, 0f), 0.2f);
            // Shares the fringe canvas and the fringe controller with the fine wheel, so both
            // knobs drive one fringe display.
            FineKnobController fineKnob = fineKnobObject.AddComponent<FineKnobController>();
            fineKnob.interfereCanvas = fringeImage.gameObject;
            fineKnob.interfereUI = fringes;
            fineKnob.knob = fineKnobObject.transform;

            /* ===================== record (job 14) ===================== */

            DataRecordingExamBridge recorder = recordPanel.gameObject.AddComponent<DataRecordingExamBridge>();
            recorder.examScoreManager = score;
            recorder.fineController = fineWheel;
            recorder.precisionDial = precisionDial;
            recorder.d0Input = recordInputs[0];
            recorder.rows = new List<ReadingRowBinding>();
            for (int i = 1; i < 6; i++)
            {
                // i runs from 1 to 5, so targetN takes the values 20, 40, 60, 80 and 100 on inputs
                // 1 to 5, the same rows titled N = 20i above; i = 5 pairs targetN 100 with
                // recordInputs[5].
                recorder.rows.Add(new ReadingRowBinding { targetN = i * 20, inputField = recordInputs[i] });
            }
            recorder.hintText = recordHint;
            okButton.onClick.AddPersistentCall(recorder, "RecordCurrentData");
            submitButton.onClick.AddPersistentCall(recorder, "SubmitToExamSystem");
            resetButton.onClick.AddPersistentCall(recorder, "ResetRecordPanelData");

            for (int i = 0; i < 6; i++)
            {
                TableInputHandler cell = recordInputs[i].gameObject.AddComponent<TableInputHandler>();
                // Each cell points at the next row's input; the last one, recordInputs[5], gets
                // null because no row follows it.
                cell.nextField = i < 5 ? recordInputs[i + 1] : null;
                recordInputs[i].onEndEdit.AddPersistentCall(cell, "OnEntrySubmitted");
            }

            /* ===================== sync to the analysis page (job 15) ===================== */

            DataBridge bridge = analysisPanel.gameObject.AddComponent<DataBridge>();
            bridge.recordInputs = recordInputs;
            bridge.analysisInputs = analysisInputs;
            syncButton.onClick.AddPersistentCall(bridge, "SyncDataToAnalysis");

            /* ===================== least squares and grading (jobs 16, 17) ===================== */

            DataProcessingAutoCalc calc = analysisPanel.gameObject.AddComponent<DataProcessingAutoCalc>();
            DataProcessingExamScorer scorer = analysisPanel.gameObject.AddComponent<DataProcessingExamScorer>();
            calc.dInputs = analysisInputs;
            // Boxes 0 to 8 take the nine single results, from the N mean to the relative error.
            calc.nMean = Slot(resultInputs[0]);
            calc.dMean = Slot(resultInputs[1]);
            calc.slopeB = Slot(resultInputs[2]);
            calc.interceptA = Slot(resultInputs[3]);
            calc.equationA = Slot(resultInputs[4]);
            calc.equationB = Slot(resultInputs[5]);
            calc.lambdaNm = Slot(resultInputs[6]);
            calc.lambdaInErrorFormula = Slot(resultInputs[7]);
            calc.relativeErrorPercent = Slot(resultInputs[8]);
            // dCopy, fittedD and residualV are indexed in place, so the calculator must already
            // hold arrays of at least six slots. For i = 5 the loop fills boxes 14, 20 and 26,
            // that is 第15空, 第21空 and 第27空.
            for (int i = 0; i < 6; i++)
            {
                calc.dCopy[i] = Slot(resultInputs[9 + i]);
                calc.fittedD[i] = Slot(resultInputs[15 + i]);
                calc.residualV[i] = Slot(resultInputs[21 + i]);
            }
            // Boxes 27 to 33 take the last seven results, so all 34 boxes are used exactly once: 9
            // + 18 + 7.
            calc.rSquared = Slot(resultInputs[27]);
            calc.residualStdS = Slot(resultInputs[28]);
            calc.uAB = Slot(resultInputs[29]);
            calc.uBB = Slot(resultInputs[30]);
            calc.uCB = Slot(resultInputs[31]);
            calc.uCLambda = Slot(resultInputs[32]);
            calc.relativeUncertaintyPercent = Slot(resultInputs[33]);
            // AutoCalc adds its own listener to this button in Start.
            calc.autoCalculateButton = autoCalcButton;
            calc.examScorer = scorer;

            // The scorer reads the same six d values and 34 boxes the calculator writes, and
            // reports to the shared score manager.
            scorer.examScoreManager = score;
            scorer.autoCalc = calc;
            scorer.dInputs = analysisInputs;
            scorer.resultInputs = resultInputs;
            scorer.totalScoreText = calcScoreText;
            scorer.detailText = calcDetailText;
            gradeButton.onClick.AddPersistentCall(scorer, "OnClickGradeProcessing");

            /* ===================== end of the experiment (job 18) ===================== */

            EndExamUIController end = SceneKit.Node("结束控制").AddComponent<EndExamUIController>();
            end.examScoreManager = score;
            end.objectsToHideAfterEnd = new[] { recordPanel.gameObject, analysisPanel.gameObject };
            end.objectsToShowAfterEnd = new[] { reportPanel.gameObject };
            endButton.onClick.AddPersistentCall(end, "OnClickEndExam");

            /* ===================== AI assistant (job 20) ===================== */

            // The assistant binds its own buttons and the question's submit in Start.
            AIAssistantBubbleUI assistant = aiPanel.gameObject.AddComponent<AIAssistantBubbleUI>();
            assistant.questionInput = questionInput;
            assistant.chatScrollRect = chat;
            assistant.messageContent = messages;
            assistant.sendButton = sendButton;
            assistant.clearButton = clearButton;
            assistant.questionButton1 = quickButtons[0];
            assistant.questionButton2 = quickButtons[1];
            assistant.questionButton3 = quickButtons[2];
            assistant.questionButton4 = quickButtons[3];
            assistant.questionButton5 = quickButtons[4];

            /* ===================== free camera (job 21) ===================== */

            CameraController freeCamera = mainCamera.gameObject.AddComponent<CameraController>();
            cameraLockButton.onClick.AddPersistentCall(freeCamera, "ToggleCameraMovement");

            /* ===================== main/CCD view, observation mode (job 22) ===================== */

            ViewSwitcher views = SceneKit.Node("视角控制").AddComponent<ViewSwitcher>();
            // View 1 is the main camera and view 2 the CCD camera.
            views.mainCamera_1 = mainCamera.gameObject;
            views.mainCamera_2 = ccdCamera.gameObject;
            // The free camera only exists in the main view.
            views.objectsToHideInView2 = new[] { cameraLockButton.gameObject };
            viewButton.onClick.AddPersistentCall(views, "ToggleView");

            // The observation button calls ToggleObservationMode, and this label, starting as
            // 人眼观测, is the controller's modeText.
            ObservationModeManager observation = SceneKit.Node("观测控制").AddComponent<ObservationModeManager>();
            observation.modeText = observationText;
            observationButton.onClick.AddPersistentCall(observation, "ToggleObservationMode");

            /* ===================== zoom window and window stage (job 23) ===================== */

            GameObject wheelViewCamera = SceneKit.Camera("读数放大相机", new Vector3(0.6f, 0.3f, -0.5f), Vector3.zero).gameObject;
            ZoomWindowLink zoomLink = SceneKit.Node("放大窗联动").AddComponent<ZoomWindowLink>();
            zoomLink.targetWindow = wheelView.gameObject;
            zoomLink.zoomCameraObject = wheelViewCamera;

            // The clickable stage at y = 1.7 lies between the base column (1.4) and the reading
            // window (1.95), all at x = 1.5; the two moving parts stand behind the plane at z =
            // 0.3.
            GameObject baseColumn = SceneKit.Node("底柱", null, new Vector3(1.5f, 1.4f, 0.3f));
            GameObject windowPart = SceneKit.Node("读数窗", null, new Vector3(1.5f, 1.95f, 0.3f));
            GameObject windowStage = SceneKit.Cube("载窗台", null, new Vector3(1.5f, 1.7f, 0f), 0.2f);
            WindowStageRotateController stageRotate = windowStage.AddComponent<WindowStageRotateController>();
            stageRotate.baseColumn = baseColumn.transform;
            stageRotate.readingWindow = windowPart.transform;
            // A and D also move the free camera, so it lets go of them while the stage has them.
            stageRotate.scriptsToDisable = new MonoBehaviour[] { freeCamera };

            /* ===================== drag, panel toggles (job 24) ===================== */

            aiPanel.gameObject.AddComponent<UIDragWindow>();
            // The record and analysis buttons on the top row call this component to toggle the two
            // panels.
            UIPanelToggler panels = SceneKit.Node("面板切换").AddComponent<UIPanelToggler>();
            panels.recordPanel = recordPanel.gameObject;
            panels.analysisPanel = analysisPanel.gameObject;
            recordToggle.onClick.AddPersistentCall(panels, "ToggleRecordPanel");
            analysisToggle.onClick.AddPersistentCall(panels, "ToggleAnalysisPanel");

            /* ===================== click through the close-up (job 25) ===================== */

            RTClickForwarder forwarder = wheelView.gameObject.AddComponent<RTClickForwarder>();
            forwarder.targetCamera = wheelViewCamera.GetComponent<Camera>();

            /* ===================== step text (job 26) ===================== */

            SimpleStepTextController steps = SceneKit.Node("步骤控制").AddComponent<SimpleStepTextController>();
            steps.mainCamera = mainCamera;
            steps.currentStepText = stepText;
            steps.stepEntries = new[]
            {
                new StepEntry { targetObjects = new[] { lampKnob }, stepText = "第一步：点击灯旋钮打开光源，滚动滚轮把灯升到光轴高度，按 Esc 退出。" },
                new StepEntry { targetObjects = mirrorKnobs, targetButtons = new[] { switchButton }, stepText = "第二步：用三个镜旋钮把光斑调到中心，切换到干涉条纹后再细调条纹。" },
                new StepEntry { targetObjects = new[] { coarseWheel, stageKnob, turntable }, stepText = "第三步：转动粗调手轮，使粗调读数落在 49.5 ~ 50.5 mm。" },
                new StepEntry { targetObjects = new[] { fineWheelObject, fineKnobObject }, targetButtons = new[] { zeroButton }, stepText = "第四步：沿同一方向转动细调手轮消除空程差，N 置零后开始数条纹。" },
                new StepEntry { targetButtons = new[] { recordToggle, okButton, submitButton }, stepText = "第五步：每变化 20 条记录一次精细读数，保留五位小数。" },
                new StepEntry { targetButtons = new[] { analysisToggle, syncButton, autoCalcButton, gradeButton }, stepText = "第六步：同步数据，用最小二乘法计算波长。" },
                new StepEntry { targetButtons = new[] { endButton }, stepText = "第七步：结束实验，查看成绩报告。" }
            };

            /* ===================== start state of the panels ===================== */

            recordPanel.gameObject.SetActive(false);
            analysisPanel.gameObject.SetActive(false);
            reportPanel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Makes one new ResultSlot per box, so no two calculator fields share a slot.
        /// </summary>
        private static DataProcessingAutoCalc.ResultSlot Slot(TMP_InputField field) =>
            new DataProcessingAutoCalc.ResultSlot { inputField = field };
    }
}
