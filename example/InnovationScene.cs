// The innovation experiment "InnovationExperimentScene" as its scene file holds it: the optical
// rail with two lenses and a Ronchi grating (one lens off the line), the alcohol lamp, the laser
// with its switch and measurement window, the monitor that shows the backend's frames, the left
// frame with the experiment buttons and the ways back, and the full-screen panel. Art is a blank placeholder.
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Example.SceneKit;

namespace Example
{
    internal static class InnovationScene
    {
        public static void Build()
        {
            // The main camera looks along +Z; everything clicked lies in front of it, nothing in
            // front of anything else, and nothing under the left frame on screen.
            Camera("Main Camera", new Vector3(0f, 0f, -10f), Vector3.zero, true);
            EventSystem();

            // The rail keeps an identity pose, so moving a part along world X changes the local X
            // that OpticalAlignmentDetector compares with its default targets. The first lens
            // stands 0.5 off its target X of 0: held Vertical (W) moves it 5 units/s, so 6 frames
            // at 60 fps bring it into line.
            GameObject rail = Node("光学导轨");
            GameObject lens1 = Part("凸透镜1", rail.transform, new Vector3(-0.5f, 1f, -3.77f));
            GameObject lens2 = Part("凸透镜2", rail.transform, new Vector3(0f, 0f, -1.14f));
            GameObject grating = Part("朗奇光栅", rail.transform, new Vector3(-1.999999f, -1f, 0.31f));

            // The lamp is hidden by MichelsonUIHandler at Start and lit by the flame button.
            GameObject lamp = Node("酒精灯", null, new Vector3(-1f, -0.6f, 1.2f));
            lamp.AddComponent<MeshRenderer>();

            // The laser: "higher" is the height mount the switch's wheel moves (the measurement
            // height source); the measurement window follows it.
            GameObject higher = Node("higher", null, new Vector3(-1f, 0f, 1f));
            GameObject beam = Node("激光束", higher.transform);
            beam.AddComponent<MeshRenderer>();
            GameObject window = Node("圆形激光测量窗口", null, new Vector3(-1f, 0f, 1.2f));
            window.AddComponent<MeshRenderer>();

            GameObject laserSwitch = Cube("激光开关", null, new Vector3(2.5f, -1.5f, 0f), 0.3f);
            MultiLaserSwitch laser = laserSwitch.AddComponent<MultiLaserSwitch>();
            laser.allLasers = new[] { beam };
            laser.laserMain = higher.transform;
            laser.followers = new[] { window.transform };
            laser.switchRenderer = laserSwitch.GetComponent<MeshRenderer>();
            laser.activeMat = NewMaterial("激光开启");
            laser.inactiveMat = NewMaterial("激光关闭");
            laser.selectedMat = NewMaterial("激光选中");

            // The monitor: a cube the user clicks for full screen, with a world-space canvas on
            // its face holding the picture.
            GameObject monitor = Cube("电脑屏幕", null, new Vector3(4f, 1.5f, 0f), 1f);
            monitor.transform.localScale = new Vector3(1.6f, 0.9f, 0.05f);
            RectTransform screenCanvas = Ui("屏幕画布", null, Vector2.zero, new Vector2(1600f, 900f));
            screenCanvas.gameObject.AddComponent<Canvas>();
            screenCanvas.position = new Vector3(4f, 1.5f, -0.03f);
            screenCanvas.localScale = Vector3.one * 0.001f;
            RawImage screenPicture = RawImage("屏幕画面", screenCanvas, Vector2.zero, new Vector2(1500f, 500f));

            // The overlay UI: the left frame with the experiment's controls, the full-screen panel.
            RectTransform canvas = Canvas("界面");
            Image leftFrame = Image("左边栏", canvas, new Vector2(-700f, 0f), new Vector2(480f, 1000f));
            TextMeshProUGUI stepHint = Label("步骤提示", leftFrame.transform, "", new Vector2(0f, 380f));
            TextMeshProUGUI displayMode = Label("显示模式", leftFrame.transform, "等效相位偏移", new Vector2(0f, 300f));
            Button placePolarizer = Button("放置偏振片", leftFrame.transform, "放置偏振片", new Vector2(0f, 200f));
            Button removePolarizer = Button("取下偏振片", leftFrame.transform, "取下偏振片", new Vector2(0f, 140f));
            Button flame = Button("点燃熄灭火焰", leftFrame.transform, "点燃/熄灭火焰", new Vector2(0f, 80f));
            Button process = Button("处理分析", leftFrame.transform, "处理分析", new Vector2(0f, 20f));
            Button save = Button("保存结果", leftFrame.transform, "保存结果图", new Vector2(0f, -40f));
            Label("增益标签", leftFrame.transform, "增益", new Vector2(0f, -90f));
            Slider gain = Slider("增益", leftFrame.transform, new Vector2(0f, -120f), 0f, 1000f, 500f);
            SceneLoadController loader = Node("场景加载", leftFrame.transform).AddComponent<SceneLoadController>();
            loader.basicSceneName = "基础实验";
            Button("返回基础实验", leftFrame.transform, "返回基础实验", new Vector2(0f, -300f))
                .onClick.AddPersistentCall(loader, nameof(SceneLoadController.BackToBasicExperiment));
            HomeButton(leftFrame.transform, new Vector2(0f, -360f));

            Image fullScreenPanel = Image("全屏面板", canvas, Vector2.zero, new Vector2(1920f, 1080f));
            Image fullScreenPicture = Image("全屏画面", fullScreenPanel.transform, new Vector2(0f, 60f), new Vector2(1800f, 600f));
            Button leaveFullScreen = Button("退出全屏", fullScreenPanel.transform, "退出全屏", new Vector2(0f, -450f));

            MichelsonUIHandler handler = Node("实验控制").AddComponent<MichelsonUIHandler>();
            handler.processButton = process;
            handler.saveButton = save;
            handler.gainSlider = gain;
            handler.toggleGlassRodButton = flame;
            handler.measurementWindowVisual = window.transform;
            handler.measurementHeightSource = higher.transform;
            handler.leftFrameToHideOnComputerClick = leftFrame.gameObject;
            handler.alcoholLampModel = lamp;
            handler.computerScreenRenderer = monitor.GetComponent<MeshRenderer>();
            handler.computerScreenRawImage = screenPicture;
            handler.fullScreenImage = fullScreenPicture;
            handler.fullScreenUIPanel = fullScreenPanel.gameObject;
            handler.displayModeText = displayMode;
            handler.stepHintText = stepHint;
            laser.michelsonUIHandler = handler;

            // Inspector-wired calls. The handler adds its own listeners in Start to the flame,
            // save and gain controls, and skips the process button because it is wired here.
            placePolarizer.onClick.AddPersistentCall(handler, "SetPolarizerStatus", true);
            removePolarizer.onClick.AddPersistentCall(handler, "SetPolarizerStatus", false);
            process.onClick.AddPersistentCall(handler, "OnProcessButtonClicked");
            leaveFullScreen.onClick.AddPersistentCall(handler, "ToggleFullScreen", false);

            OpticalAlignmentDetector detector = Node("光路检测").AddComponent<OpticalAlignmentDetector>();
            detector.uiHandler = handler;
            detector.lens1 = lens1.transform;
            detector.lens2 = lens2.transform;
            detector.grating = grating.transform;
        }

        /// <summary>
        /// An optical part on the rail that a click selects and the Vertical axis moves.
        /// </summary>
        private static GameObject Part(string name, Transform rail, Vector3 localPosition)
        {
            GameObject part = Cube(name, rail, localPosition, 0.3f);
            ObjectController mover = part.AddComponent<ObjectController>();
            mover.activeMaterial = NewMaterial(name + "选中");
            mover.inactiveMaterial = NewMaterial(name + "未选中");
            return part;
        }

        private static Material NewMaterial(string name) => new Material { name = name };
    }
}
