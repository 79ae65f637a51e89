/*
 * Drives the home scene through Lab's load and click helpers, then checks which of the tracked
 * panels are active. It also checks the saved user mode, the chosen experiment, scene switches,
 * quitting, the principle sheet's fade, the teaching video and the dropdown sample. Each test or
 * loop pass reloads "开始" first, so panel state from an earlier pass does not carry over. Static
 * values such as ModePanelUI.SelectedMode and Time.timeScale are set by the test where they
 * matter.
 */
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;

namespace Lab.Tests
{
    /// <summary>
    /// The jobs of the home scene "开始", driven by clicks as a user gives them.
    /// </summary>
    public class HomeJobTests
    {
        /// <summary>
        /// ShownPanels reports active panels in this order, so each expected array must list them
        /// in the same order.
        /// </summary>
        private static readonly string[] Panels = { "登录面板", "实验选择面板", "教学面板", "模式选择面板", "实验面板", "结果面板" };

        private static string[] ShownPanels() => Panels.Where(Shown).ToArray();

        /// <summary>
        /// Uses activeInHierarchy, so a panel that is enabled under an inactive parent counts as
        /// hidden.
        /// </summary>
        private static bool Shown(string name) => Lab.Find(name).activeInHierarchy;

        /// <summary>
        /// Loads a fresh home scene, signs in as a guest and opens the wavelength experiment, which
        /// leaves the teaching panel showing.
        /// </summary>
        private static void OpenTeachingPanel()
        {
            Lab.Load("开始");
            Lab.Click("游客模式");
            Lab.Click("波长实验");
        }

        /// <summary>
        /// Captures everything written to Console while the action runs and returns it as one
        /// string.
        /// </summary>
        private static string Output(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                // The restore sits in finally so that a click that throws does not leave later
                // tests writing into this StringWriter.
                Console.SetOut(console);
            }
            return log.ToString();
        }

        [Fact]
        public void StudentAndGuestSignInOpenTheExperimentList()
        {
            // Runs the same checks for the student and guest buttons. The third value is the exact
            // text GetUserInfo must return, including the trailing " - " for a student.
            foreach ((string button, string mode, string user) in new[] { ("学生登录", "Student", "学生用户 - "), ("游客模式", "Guest", "游客用户") })
            {
                Lab.Load("开始");
                Assert.Equal(new[] { "登录面板" }, ShownPanels());

                Lab.Click(button);

                Assert.Equal(new[] { "实验选择面板" }, ShownPanels());
                Assert.Equal(mode, PlayerPrefs.GetString("UserMode", ""));
                Assert.Equal(user, UIManager.Instance.GetUserInfo());
            }
        }

        [Fact]
        public void ExperimentListOpensTheTeachingPanelGoesBackAndHelps()
        {
            Lab.Load("开始");
            Lab.Click("游客模式");
            // Each caption is read from the Text on the object named after its button plus "文字".
            Assert.Equal(new[] { "激光波长测量实验", "空气折射率测量实验", "返回", "实验介绍" },
                new[] { "波长实验", "折射率实验", "返回登录", "实验介绍" }.Select(b => Lab.Get<Text>(b + "文字").text));

            Lab.Click("折射率实验");
            Assert.Equal(new[] { "教学面板" }, ShownPanels());
            Assert.Equal("RefractiveIndex", UIManager.Instance.GetCurrentExperiment());

            Lab.Click("返回实验选择");
            Lab.Click("波长实验");
            Assert.Equal(new[] { "教学面板" }, ShownPanels());
            Assert.Equal("Wavelength", UIManager.Instance.GetCurrentExperiment());

            Lab.Click("返回实验选择");
            // The introduction button is checked only through its console output, and the
            // experiment list must stay the only shown panel.
            Assert.Contains("显示实验介绍", Output(() => Lab.Click("实验介绍")));
            Assert.Equal(new[] { "实验选择面板" }, ShownPanels());

            Lab.Click("返回登录");
            Assert.Equal(new[] { "登录面板" }, ShownPanels());
        }

        [Fact]
        public void ModeButtonsEnterTheBaseExperimentInTheirMode()
        {
            foreach ((string button, WorkMode mode, WorkMode other) in new[] { ("练习模式", WorkMode.Practice, WorkMode.Exam), ("考试模式", WorkMode.Exam, WorkMode.Practice) })
            {
                OpenTeachingPanel();
                Lab.Click("选择模式");
                Assert.Equal(new[] { "模式选择面板" }, ShownPanels());
                // Presets the opposite mode, so the next assertion passes only if the click itself
                // wrote SelectedMode; the static value outlives scene loads.
                ModePanelUI.SelectedMode = other;

                Lab.Click(button);

                Assert.Equal("基础实验", SceneManager.GetActiveScene().name);
                Assert.Equal(mode, ModePanelUI.SelectedMode);
            }
        }

        [Fact]
        public void SceneButtonsLoadTheirScenesComeHomeAndQuit()
        {
            // Each pair is a button name and the scene that clicking it from the experiment list
            // must make active.
            var routes = new[]
            {
                ("进入基础实验", "基础实验"),
                ("按名跳转", "InnovationExperimentScene"),
                ("按序号跳转", "基础实验"),
                ("创新实验", "InnovationExperimentScene"),
            };
            foreach ((string button, string scene) in routes)
            {
                Lab.Load("开始");
                Lab.Click("游客模式");
                Lab.Click(button);
                Assert.True(scene == SceneManager.GetActiveScene().name, button + " loaded " + SceneManager.GetActiveScene().name);
            }
            // The loop ends in "InnovationExperimentScene" from the last route, and this button is
            // clicked there.
            Lab.Click("返回基础实验");
            Assert.Equal("基础实验", SceneManager.GetActiveScene().name);

            // Home from each experiment, once from a paused clock: the sign-in shows and works.
            Time.timeScale = 0f;
            // Time.timeScale was zeroed just before this, so the check shows that going home sets
            // it back to 1.
            Lab.Click("返回主页");
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(new[] { "登录面板" }, ShownPanels());
            Lab.Load("InnovationExperimentScene");
            Lab.Click("返回主页");
            Assert.Equal(new[] { "登录面板" }, ShownPanels());
            Lab.Click("游客模式");
            Assert.Equal(new[] { "实验选择面板" }, ShownPanels());

            Lab.Click("退出实验");
            Assert.True(EngineHost.QuitRequested);
        }

        [Fact]
        public void PrincipleSheetFadesInAndOut()
        {
            OpenTeachingPanel();
            Assert.False(Shown("原理面板"));

            Lab.Click("实验原理");
            CanvasGroup fade = Lab.Get<CanvasGroup>("原理面板");
            Assert.True(Shown("原理面板"));
            // One frame after opening, the sheet is active with alpha still near 0; 20 more frames
            // bring it to exactly 1.
            Assert.InRange(fade.alpha, 0f, 0.2f);
            EngineHost.Step(20);
            Assert.Equal(1f, fade.alpha);

            Lab.Click("关闭原理");
            Assert.True(Shown("原理面板"));
            // One frame after closing, the sheet is still active with alpha just under 1 while it
            // fades out.
            Assert.InRange(fade.alpha, 0.8f, 0.99f);

            // Shown again while it fades out, it stays.
            Lab.Click("实验原理");
            EngineHost.Step(20);
            Assert.True(Shown("原理面板"));
            Assert.Equal(1f, fade.alpha);

            Lab.Click("关闭原理");
            EngineHost.Step(20);
            // Only a finished fade-out deactivates the sheet, leaving alpha at 0.
            Assert.False(Shown("原理面板"));
            Assert.Equal(0f, fade.alpha);
        }

        [Fact]
        public void PlayPauseButtonTogglesTheTeachingVideo()
        {
            OpenTeachingPanel();
            VideoPlayer player = Lab.Get<VideoPlayer>("教学视频");
            Assert.False(player.isPlaying);

            Lab.Click("播放暂停");
            Assert.True(player.isPlaying);
            Lab.Click("播放暂停");
            Assert.False(player.isPlaying);
        }

        [Fact]
        public void DropdownSampleAsksForAChoiceThenReportsBoth()
        {
            Lab.Load("开始");
            TMP_Text result = Lab.Get<TMP_Text>("选择结果");

            Lab.Click("确认选择");
            Assert.Equal("Error: Please make a selection", result.text);

            // Picks option 2 in the first dropdown and option 1 in the second. The Step lets both
            // changes apply before confirming, and the result joins them as "2 - 1".
            EngineHost.Choose(Lab.Find("下拉框一"), 2);
            EngineHost.Choose(Lab.Find("下拉框二"), 1);
            EngineHost.Step();
            Lab.Click("确认选择");
            Assert.Equal("Selected values:\n2 - 1", result.text);
        }
    }
}
