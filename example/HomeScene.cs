// The home scene "开始": sign-in, experiment choice, teaching panel with its video, mode choice,
// scene navigation and the dropdown sample, wired as the Inspector would.
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Example
{
    /// <summary>
    /// Builds every object of the home scene in code; Build is its only public member, and each
    /// private helper below makes one panel or group under the canvas and returns it or wires it in
    /// place.
    /// </summary>
    internal static class HomeScene
    {
        /// <summary>
        /// Order matters here: the canvas, UIManager and SceneLoadController exist before any panel
        /// is built, because the panel builders receive ui and loader and bind button calls to
        /// those very instances, and the panels are assigned to ui's fields only after they are
        /// complete.
        /// </summary>
        public static void Build()
        {
            // The camera sits at z = -10 with no rotation, and main: true makes SceneKit tag it
            // MainCamera.
            SceneKit.Camera("主摄像机", new Vector3(0f, 1f, -10f), Vector3.zero, main: true);
            SceneKit.EventSystem();
            RectTransform canvas = SceneKit.Canvas("主界面");

            // UIManager sits on a child of the canvas, beside its panels, not on a root object: its
            // DontDestroyOnLoad then has no effect, so it ends with the scene like its panels, and
            // the copy built on coming back home finds Instance destroyed (equal to null), takes
            // over and shows the sign-in again.
            UIManager ui = SceneKit.Node("界面管理", canvas).AddComponent<UIManager>();
            // This single loader is shared: the experiment-select panel and the navigation strip
            // both bind buttons to it. Its innovationSceneName matches the name Scenes registers
            // for build index 2.
            SceneLoadController loader = SceneKit.Node("场景加载", canvas).AddComponent<SceneLoadController>();
            loader.innovationSceneName = "InnovationExperimentScene";

            // Only the sign-in panel is built active; every other panel passes false to Panel and
            // starts hidden.
            ui.loginPanel = BuildLoginPanel(canvas);
            ui.experimentSelectPanel = BuildExperimentSelectPanel(canvas, loader);
            ui.teachingPanel = BuildTeachingPanel(canvas, ui);
            ui.modeSelectPanel = BuildModeSelectPanel(canvas, ui);
            // The lab and result panels are bare 1200 × 800 images with no children, hidden and
            // handed to UIManager as they are.
            ui.labPanel = Panel("实验面板", canvas, false);
            ui.resultPanel = Panel("结果面板", canvas, false);

            // Both groups are 240 wide, placed at x = -820 and x = 820, so they span 700 to 940
            // from the centre on either side. That leaves them clear of the panels, which reach
            // only 600 either way.
            BuildNavigation(canvas, loader);
            BuildDropdownSample(canvas);
        }

        /// <summary>
        /// Every panel is a 1200 × 800 image at the canvas centre, so all of them overlap, and only
        /// their active flags decide which one is visible. Children added later sit under a panel
        /// that may already be inactive.
        /// </summary>
        private static GameObject Panel(string name, Transform parent, bool active)
        {
            GameObject panel = SceneKit.Image(name, parent, Vector2.zero, new Vector2(1200f, 800f)).gameObject;
            panel.SetActive(active);
            return panel;
        }

        /// <summary>
        /// The title is a legacy Text and both buttons get legacy labels. No click call is bound to
        /// these buttons here.
        /// </summary>
        private static GameObject BuildLoginPanel(Transform canvas)
        {
            GameObject panel = Panel("登录面板", canvas, true);
            EnterPage page = panel.AddComponent<EnterPage>();
            page.titleText = SceneKit.LegacyLabel("标题", panel.transform, "迈克尔逊干涉仪虚拟仿真实验", new Vector2(0f, 250f));
            // EnterPage adds its own listeners in Start.
            page.startExperimentBtn = SceneKit.Button("学生登录", panel.transform, "学生登录", new Vector2(0f, 50f), true);
            page.guestModeBtn = SceneKit.Button("游客模式", panel.transform, "游客模式", new Vector2(0f, -50f), true);
            return panel;
        }

        /// <summary>
        /// The four MainPage buttons carry the placeholder label "Button".
        /// </summary>
        private static GameObject BuildExperimentSelectPanel(Transform canvas, SceneLoadController loader)
        {
            GameObject panel = Panel("实验选择面板", canvas, false);
            MainPage page = panel.AddComponent<MainPage>();
            // MainPage relabels these (legacy Text) and adds its own listeners in Start.
            page.wavelengthExperimentBtn = SceneKit.Button("波长实验", panel.transform, "Button", new Vector2(-250f, 100f), true);
            page.refractiveIndexExperimentBtn = SceneKit.Button("折射率实验", panel.transform, "Button", new Vector2(250f, 100f), true);
            page.backButton = SceneKit.Button("返回登录", panel.transform, "Button", new Vector2(-250f, -250f), true);
            page.helpButton = SceneKit.Button("实验介绍", panel.transform, "Button", new Vector2(250f, -250f), true);

            // This is the only button on the panel bound at build time. It calls the shared loader
            // directly, not through MainPage, and its label is TextMeshPro rather than legacy
            // Text.
            Button innovation = SceneKit.Button("创新实验", panel.transform, "创新实验", new Vector2(0f, -50f));
            innovation.onClick.AddPersistentCall(loader, nameof(SceneLoadController.EnterInnovationExperiment));
            return panel;
        }

        /// <summary>
        /// The video screen and the principle sheet share the same rectangle, 800 × 450 at (0,
        /// 100). The sheet is created after the screen, so it comes later among the panel's
        /// children.
        /// </summary>
        private static GameObject BuildTeachingPanel(Transform canvas, UIManager ui)
        {
            GameObject panel = Panel("教学面板", canvas, false);
            SceneKit.Label("教学标题", panel.transform, "实验教学", new Vector2(0f, 350f));

            RawImage screen = SceneKit.RawImage("教学视频", panel.transform, new Vector2(0f, 100f), new Vector2(800f, 450f));
            // The VideoPlayer is added to the same object as the RawImage and the VideoController,
            // and the controller is handed that player.
            VideoController video = screen.gameObject.AddComponent<VideoController>();
            video.videoPlayer = screen.gameObject.AddComponent<VideoPlayer>();
            SceneKit.Button("播放暂停", panel.transform, "播放/暂停", new Vector2(0f, -170f))
                .onClick.AddPersistentCall(video, nameof(VideoController.TogglePlayPause));

            // A principle sheet that fades in and out (UIBase), hidden until asked for.
            GameObject sheet = SceneKit.Image("原理面板", panel.transform, new Vector2(0f, 100f), new Vector2(800f, 450f)).gameObject;
            // Show and Hide on this one UIBase are the targets of the open and close buttons. The
            // close button is a child of the sheet, so it is hidden whenever the sheet is.
            UIBase fade = sheet.AddComponent<UIBase>();
            SceneKit.Label("原理文字", sheet.transform, "分束镜把激光分成两束, 两束光反射后相遇形成干涉条纹。", new Vector2(0f, 50f));
            SceneKit.Button("关闭原理", sheet.transform, "关闭", new Vector2(0f, -180f))
                .onClick.AddPersistentCall(fade, nameof(UIBase.Hide));
            // The sheet is deactivated only after its UIBase, text and close button are in place.
            sheet.SetActive(false);
            SceneKit.Button("实验原理", panel.transform, "实验原理", new Vector2(-300f, -300f))
                .onClick.AddPersistentCall(fade, nameof(UIBase.Show));

            // Moving between panels goes through UIManager: forward to mode choice, or back to
            // experiment choice.
            SceneKit.Button("选择模式", panel.transform, "开始实验", new Vector2(300f, -300f))
                .onClick.AddPersistentCall(ui, nameof(UIManager.ShowModeSelect));
            SceneKit.Button("返回实验选择", panel.transform, "返回", new Vector2(0f, -300f))
                .onClick.AddPersistentCall(ui, nameof(UIManager.ShowExperimentSelect));
            return panel;
        }

        /// <summary>
        /// The practice and exam buttons name the same scene, "基础实验" (build index 1 in Scenes), and
        /// differ only in targetMode. Neither gets a click call bound here.
        /// </summary>
        private static GameObject BuildModeSelectPanel(Transform canvas, UIManager ui)
        {
            GameObject panel = Panel("模式选择面板", canvas, false);
            // Each mode button's EnterBaseExperimentButton listens on its own Button from Awake.
            EnterBaseExperimentButton practice = SceneKit.Button("练习模式", panel.transform, "练习模式", new Vector2(-250f, 50f))
                .gameObject.AddComponent<EnterBaseExperimentButton>();
            practice.targetMode = WorkMode.Practice;
            practice.baseExperimentSceneName = "基础实验";
            EnterBaseExperimentButton exam = SceneKit.Button("考试模式", panel.transform, "考试模式", new Vector2(250f, 50f))
                .gameObject.AddComponent<EnterBaseExperimentButton>();
            exam.targetMode = WorkMode.Exam;
            exam.baseExperimentSceneName = "基础实验";

            SceneKit.Button("返回教学", panel.transform, "返回", new Vector2(0f, -250f))
                .onClick.AddPersistentCall(ui, nameof(UIManager.ShowTeachingPanel));
            return panel;
        }

        /// <summary>
        /// A strip of scene buttons beside the panels, always shown.
        /// </summary>
        private static void BuildNavigation(Transform canvas, SceneLoadController loader)
        {
            // The strip is centred at x = -820 and is 240 wide, so it covers -940 to -700, to the
            // left of the panels.
            Transform strip = SceneKit.Ui("场景导航", canvas, new Vector2(-820f, 0f), new Vector2(240f, 800f));

            // This strip offers three ways to change scene: SceneButtonLoader by name, SceneJump
            // by name, and SceneJump by build index.
            SceneButtonLoader basic = SceneKit.Button("进入基础实验", strip, "进入基础实验", new Vector2(0f, 300f))
                .gameObject.AddComponent<SceneButtonLoader>();
            basic.targetSceneName = "基础实验";

            // SceneJump sits on a plain node with no button of its own. Two buttons below call it,
            // one by name and one by index.
            SceneJump jump = SceneKit.Node("场景跳转", strip).AddComponent<SceneJump>();
            jump.targetSceneName = "InnovationExperimentScene";
            SceneKit.Button("按名跳转", strip, "跳转创新实验", new Vector2(0f, 180f))
                .onClick.AddPersistentCall(jump, nameof(SceneJump.JumpToScene));
            // The index call is given 1, and Scenes registers index 1 as "基础实验". So this button
            // leads to the base experiment, not to the scene named in targetSceneName.
            SceneKit.Button("按序号跳转", strip, "跳转场景 1", new Vector2(0f, 60f))
                .onClick.AddPersistentCall(jump, nameof(SceneJump.JumpToSceneByIndex), 1);

            // Quitting goes through the same loader that the innovation buttons use.
            SceneKit.Button("退出实验", strip, "退出", new Vector2(0f, -60f))
                .onClick.AddPersistentCall(loader, nameof(SceneLoadController.QuitApplication));
        }

        private static void BuildDropdownSample(Transform canvas)
        {
            // The sample component sits on the group itself; the dropdowns, result label and
            // confirm button are its children.
            Transform group = SceneKit.Ui("下拉示例", canvas, new Vector2(820f, 0f), new Vector2(240f, 800f));
            DropdownSample sample = group.gameObject.AddComponent<DropdownSample>();

            TMP_Dropdown plain = Dropdown("下拉框一", group, new Vector2(0f, 200f), false);
            TMP_Dropdown withPlaceholder = Dropdown("下拉框二", group, new Vector2(0f, 100f), true);
            TextMeshProUGUI result = SceneKit.Label("选择结果", group, "", new Vector2(0f, -100f));
            // These fields are filled by name through reflection. Each string must match a
            // declared field exactly, or GetField returns null and SetValue throws a
            // NullReferenceException.
            SceneKit.SetField(sample, "text", result);
            SceneKit.SetField(sample, "dropdownWithoutPlaceholder", plain);
            SceneKit.SetField(sample, "dropdownWithPlaceholder", withPlaceholder);

            // The confirm button sits at y = 0, between the dropdowns at 200 and 100 and the
            // result label at -100.
            SceneKit.Button("确认选择", group, "确认", new Vector2(0f, 0f))
                .onClick.AddPersistentCall(sample, nameof(DropdownSample.OnButtonClick));
        }

        /// <summary>
        /// Three options; the one with a placeholder starts with nothing chosen (-1).
        /// </summary>
        private static TMP_Dropdown Dropdown(string name, Transform parent, Vector2 position, bool placeholder)
        {
            // The image is the dropdown's target graphic, and its 200 × 40 size holds the closed
            // box.
            Image image = SceneKit.Image(name, parent, position, new Vector2(200f, 40f));
            TMP_Dropdown dropdown = image.gameObject.AddComponent<TMP_Dropdown>();
            dropdown.targetGraphic = image;
            // Options are added before any value is set, because TMP_Dropdown clamps value to the
            // option range.
            foreach (string option in new[] { "选项 A", "选项 B", "选项 C" }) dropdown.options.Add(new TMP_Dropdown.OptionData(option));
            if (placeholder)
            {
                // TMP_Dropdown only allows a value of -1 when a placeholder is present, so the
                // placeholder has to be assigned before the value. The dropdown without a
                // placeholder keeps its default value.
                dropdown.placeholder = SceneKit.Label(name + "提示", image.transform, "请选择...", Vector2.zero);
                dropdown.value = -1;
            }
            return dropdown;
        }
    }
}
