/*
 * Runs the innovation scene with the backend started in each test. It checks the step hints, the
 * monitor picture, the gain slider, the laser height wheel, full-screen mode and PNG saving.
 * Progress follows a fixed order: align the first lens, place the polarizer, then light the flame,
 * and ReachPhaseThree replays that order. Changes to the monitor are detected by comparing Frame
 * fingerprints taken before and after an action.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Lab.Tests
{
    /// <summary>
    /// Jobs 29-31 of the innovation experiment, driven as a user drives the scene, against the
    /// backend stand-in running in the test process.
    /// </summary>
    public class InnovationJobTests
    {
        private const string Scene = "InnovationExperimentScene";

        [Fact]
        public void MeasurementPhasesFramesGainAnalysisAndFullScreen()
        {
            // The using block disposes the started backend at the end, even when an assertion
            // throws.
            using (CentralServer.Backend.Start())
            {
                Lab.Load(Scene);
                Assert.Contains("步骤一：基础光路调节", Hint());
                Assert.False(Lab.Find("酒精灯").activeSelf);
                long unaligned = Frame();

                // The polarizer does not count before the lenses are in line.
                Lab.Press("放置偏振片");
                Assert.Contains("步骤一：基础光路调节", Hint());
                Lab.Press("取下偏振片");

                AlignTheLens();
                Assert.Contains("基础光路已校准", Hint());
                Assert.NotEqual(unaligned, Frame());

                Lab.Press("放置偏振片");
                Assert.Contains("相移校准成功", Hint());
                Lab.Press("点燃熄灭火焰");
                Assert.True(Lab.Find("酒精灯").activeSelf);
                Assert.StartsWith("【当前任务】步骤三：热场测量实验。\n测量中心高度：4.5 cm", Hint());

                long live = Frame();
                // A horizontal drag of 75 on the gain slider is expected to set it to 750 and
                // change the live picture.
                EngineHost.Drag(Lab.Find("增益"), 75f, 0f);
                EngineHost.Step();
                Assert.Equal(750f, Lab.Get<Slider>("增益").value);
                Assert.NotEqual(live, Frame());

                // Each of the six analysis presses must change the picture. The first five hints
                // read "第 n 步/共 6 步", the sixth ends with "反演完成", and after it the gain slider is
                // hidden.
                for (int step = 1; step <= 6; step++)
                {
                    long before = Frame();
                    Lab.Press("处理分析");
                    Assert.NotEqual(before, Frame());
                    if (step < 6) Assert.StartsWith("第 " + step + " 步/共 6 步", Hint());
                }
                Assert.StartsWith("反演完成", Hint());
                Assert.Equal("反演完成", Lab.Get<TMP_Text>("处理分析文字").text);
                Assert.False(Lab.Find("增益").activeSelf);

                Lab.Click("电脑屏幕");
                Assert.True(Lab.Find("全屏面板").activeSelf);
                Assert.False(Lab.Find("左边栏").activeSelf);
                // The full-screen image is expected to be 1200 pixels wide.
                Assert.Equal(1200, Lab.Get<Image>("全屏画面").sprite.texture.width);
                Lab.Press("退出全屏");
                Assert.False(Lab.Find("全屏面板").activeSelf);
                Assert.True(Lab.Find("左边栏").activeSelf);
            }
        }

        [Fact]
        public void LaserSwitchTurnsTheBeamOnAndItsWheelSetsTheMeasurementHeight()
        {
            using (CentralServer.Backend.Start())
            {
                ReachPhaseThree();
                Assert.False(Lab.Find("激光束").activeSelf);
                // Scrolling before the laser is on must leave the height at 4.5 cm.
                Lab.Scroll(-0.1f, 3);
                Assert.Contains("测量中心高度：4.5 cm", Hint());

                Lab.Click("激光开关");
                Assert.True(Lab.Find("激光束").activeSelf);
                long before = Frame();
                // With the beam on, five frames of -0.1 take the height from 4.5 to 4.0 cm. Ten
                // frames of +0.1 then take it to 5.0 cm, so each frame moves it 0.1 cm either way.
                Lab.Scroll(-0.1f, 5);
                Assert.Contains("测量中心高度：4.0 cm", Hint());
                Assert.Equal(-0.005f, Lab.Find("圆形激光测量窗口").transform.position.y, 4);
                Assert.NotEqual(before, Frame());

                Lab.Scroll(0.1f, 10);
                Assert.Contains("测量中心高度：5.0 cm", Hint());
            }
        }

        [Fact]
        public void SaveButtonWritesTheCurrentFrameAsPngWhereTheDialogAnswers()
        {
            // A GUID in "N" form gives 32 hex digits with no hyphens, so each run writes its own
            // temp file.
            string path = Path.Combine(Path.GetTempPath(), "innovation-" + Guid.NewGuid().ToString("N") + ".png");
            SetDialogPath(path);
            try
            {
                using (CentralServer.Backend.Start())
                {
                    ReachPhaseThree();
                    string phaseHint = Hint();
                    Lab.Press("保存结果");

                    Texture2D shown = (Texture2D)Lab.Get<RawImage>("屏幕画面").texture;
                    // The saved file must match, byte for byte, the PNG encoding of the texture
                    // shown on the monitor.
                    Assert.Equal(shown.EncodeToPNG(), File.ReadAllBytes(path));
                    Assert.Contains("【保存成功】", Hint());
                    // After 181 more frames, the save message must have given way to the phase
                    // hint read before saving.
                    EngineHost.Step(181);
                    Assert.Equal(phaseHint, Hint());
                }
            }
            finally
            {
                // Clears the path and deletes the file even when the test fails; File.Delete does
                // nothing if the file was never written.
                SetDialogPath(null);
                File.Delete(path);
            }
        }

        private static void ReachPhaseThree()
        {
            Lab.Load(Scene);
            AlignTheLens();
            Lab.Press("放置偏振片");
            Lab.Press("点燃熄灭火焰");
            Assert.Contains("步骤三：热场测量实验", Hint());
        }

        /// <summary>
        /// The first lens stands 0.5 off the line: select it, hold W for 6 frames (5 units/s),
        /// deselect it.
        /// </summary>
        private static void AlignTheLens()
        {
            Lab.Click("凸透镜1");
            EngineHost.HoldKey(KeyCode.W, 6);
            EngineHost.Step(6);
            Lab.Click("凸透镜1");
        }

        private static string Hint() => Lab.Get<TMP_Text>("步骤提示").text;

        /// <summary>
        /// A fingerprint of the picture on the monitor.
        /// </summary>
        private static long Frame()
        {
            // Weights red, green and blue by 1, 3 and 7, and each pixel by its index mod 97 plus
            // 1, so moving content changes the sum as well as recolouring it. Using long keeps the
            // sum from overflowing. For example, pixel 0 with colour (10, 20, 30) adds 10 + 60 +
            // 210 = 280. The same colour at index 96 adds 280 × 97, and index 97 wraps back to
            // weight 1.
            Color32[] pixels = ((Texture2D)Lab.Get<RawImage>("屏幕画面").texture).GetPixels32();
            long sum = 0;
            for (int i = 0; i < pixels.Length; i++) sum += (pixels[i].r + 3L * pixels[i].g + 7L * pixels[i].b) * (i % 97 + 1);
            return sum;
        }

        /// <summary>
        /// The dialog stand-in is native code and reads the process environment, which
        /// Environment.SetEnvironmentVariable leaves unchanged on Linux; libc's setenv changes it.
        /// </summary>
        private static void SetDialogPath(string path)
        {
            Environment.SetEnvironmentVariable("SAVE_DIALOG_PATH", path);
            if (OperatingSystem.IsWindows()) return;
            // An overwrite argument of 1 replaces any value already set, and a null path removes
            // the variable instead.
            if (path != null) setenv("SAVE_DIALOG_PATH", path, 1);
            else unsetenv("SAVE_DIALOG_PATH");
        }

        [DllImport("libc", CharSet = CharSet.Ansi)]
        private static extern int setenv(string name, string value, int overwrite);

        [DllImport("libc", CharSet = CharSet.Ansi)]
        private static extern int unsetenv(string name);
    }
}
