/*
 * Drives the base experiment scene through simulated clicks, wheel turns, keys, button presses and
 * typing, then asserts on visible UI, transforms, textures and the exam scorer. The private
 * helpers wrap Lab and EngineHost: Load sets the static mode before loading the scene, and the
 * input helpers step frames after each input so its effects are in place before the next assert.
 * Report re-runs the scorer on every call, so HasError reflects the scene at that moment. Every
 * scene test calls Load first, and the final test checks RegistableValue on its own without a
 * scene.
 */
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Lab.Tests
{
    /// <summary>
    /// Jobs 8-28 of the base experiment scene "基础实验", driven as a user drives them: clicks on the
    /// instrument, the mouse wheel, keys, buttons and typing; checked by what the user sees.
    /// </summary>
    public class BaseJobTests
    {
        /// <summary>
        /// The home scene's choice lives in a static; each test starts from practice mode.
        /// </summary>
        private static void Load(WorkMode mode = WorkMode.Practice)
        {
            // The mode is written before the scene loads because the loaded scene opens in
            // whatever mode is stored here, as the exam-mode reload in the mode-button test shows.
            ModePanelUI.SelectedMode = mode;
            Lab.Load("基础实验");
        }

        /// <summary>
        /// Lookup order is input field, then TMP text, then legacy UI Text, and the first lookup
        /// that yields a component supplies the text.
        /// </summary>
        private static string Text(string name) =>
            Lab.Get<TMP_InputField>(name)?.text ?? Lab.Get<TMP_Text>(name)?.text ?? Lab.Get<Text>(name).text;

        /// <summary>
        /// activeInHierarchy is used, so an object counts as hidden when it or any of its parents
        /// is inactive.
        /// </summary>
        private static bool Active(string name) => Lab.Find(name).activeInHierarchy;

        private static Vector3 Position(string name) => Lab.Find(name).transform.position;

        private static Vector3 Angles(string name) => Lab.Find(name).transform.eulerAngles;

        private static void Near(double expected, double actual, double tolerance) =>
            Assert.InRange(actual, expected - tolerance, expected + tolerance);

        /// <summary>
        /// Only the first space-separated token is parsed, with the invariant culture, so "48.81
        /// mm" gives 48.81 whatever the machine's decimal separator is.
        /// </summary>
        private static float Number(string name) => float.Parse(Text(name).Split(' ')[0], CultureInfo.InvariantCulture);

        /// <summary>
        /// The spot is measured in the UI's anchored units, and a centred spot sits at (0, 0); the
        /// mirror test treats a magnitude below 1 as centred.
        /// </summary>
        private static Vector2 Spot() => Lab.Get<RectTransform>("光斑组").anchoredPosition;

        private static ScoreReport Report() => Object.FindObjectOfType<ExamScoreManager>().Evaluate();

        /// <summary>
        /// Matching is by prefix because some messages carry values after a fixed start, such as
        /// the coarse-position error.
        /// </summary>
        private static bool HasError(string start) => Report().errors.Any(e => e.StartsWith(start));

        private static void Hold(KeyCode key, int frames = 1)
        {
            // The key is held for exactly as many frames as are then stepped, so a 30-frame hold
            // means 30 frames of input at 60 frames a second, which is half a second.
            EngineHost.HoldKey(key, frames);
            EngineHost.Step(frames);
        }

        private static void Type(string name, string text)
        {
            // One frame is stepped after typing so the field's listeners have run before anything
            // is asserted.
            EngineHost.Type(Lab.Find(name), text);
            EngineHost.Step();
        }

        private static void Enter(string name)
        {
            // Submitting also takes one frame to act, for example to lock the cell or to move the
            // selection.
            EngineHost.Enter(Lab.Find(name));
            EngineHost.Step();
        }

        /// <summary>
        /// The assistant's message bubbles, oldest first.
        /// </summary>
        private static string[] Bubbles() =>
            Object.FindObjectsOfType<TMP_Text>(false).Where(t => t.name == "BubbleText").Select(t => t.text).ToArray();

        private static Color CentrePixel()
        {
            // The sprite's texture is read directly, so this sees the fringe pattern as it is
            // drawn, not as it appears on screen.
            Texture2D texture = Lab.Get<Image>("干涉条纹").sprite.texture;
            // Integer division picks the middle pixel, for example (128, 128) on a 256 by 256
            // texture.
            return texture.GetPixel(texture.width / 2, texture.height / 2);
        }

        /// <summary>
        /// Knob 1 moves the spot 45 units along x per wheel unit, knob 2 along y.
        /// </summary>
        private static void CentreSpot()
        {
            Lab.Click("镜旋钮1");
            // Scrolling by minus the offset over 45 cancels it, for example x = 90 needs a wheel
            // amount of -2.
            Lab.Scroll(-Spot().x / 45f);
            Lab.Click("镜旋钮2");
            Lab.Scroll(-Spot().y / 45f);
        }

        [Fact]
        public void LampKnobTogglesTheLampAndRaisesItToTheAxisWhileLit()
        {
            Load();
            Assert.False(Active("光束"));
            // The lamp is still unlit here, so the eight wheel ticks leave it at its starting
            // height of 0.6.
            Lab.Scroll(0.1f, 8);
            Assert.Equal(0.6f, Position("灯").y, 4);

            Lab.Click("灯旋钮");
            Assert.True(Active("光束"));
            Assert.Equal(1.2f, Lab.Get<Light>("灯").intensity);
            Assert.True(HasError("基础操作-光源调节未完成"));

            // Once the lamp is lit, the same eight ticks bring the lamp and its beam up to the
            // axis height of 1, and the light-source error clears.
            Lab.Scroll(0.1f, 8);
            Assert.Equal(1f, Position("灯").y, 4);
            Assert.Equal(1f, Position("光束").y, 4);
            Assert.False(HasError("基础操作-光源调节未完成"));

            // Escape deselects the knob, so further wheel input no longer moves the lamp.
            Hold(KeyCode.Escape);
            Lab.Scroll(0.1f, 8);
            Assert.Equal(1f, Position("灯").y, 4);

            // A second click on the lamp knob hides the beam and drops the intensity to zero.
            Lab.Click("灯旋钮");
            Assert.False(Active("光束"));
            Assert.Equal(0f, Lab.Get<Light>("灯").intensity);
        }

        [Fact]
        public void MirrorKnobsCentreTheSpotThenTheSwitchOpensTheFringesAndTheKnobsTiltThem()
        {
            Load();
            Assert.False(Active("光屏"));
            // Selecting the first mirror knob is what brings up the screen and the fringe switch.
            Lab.Click("镜旋钮1");
            Assert.True(Active("光屏"));
            Assert.True(Active("切换条纹"));

            // Off centre the switch does nothing.
            Lab.Scroll((30f - Spot().x) / 45f);
            // With the wheel amount (30 - x) / 45 the spot lands on x = 30 to within 0.01, which
            // is off centre.
            Assert.Equal(30f, Spot().x, 2);
            Lab.Press("切换条纹");
            Assert.False(Active("干涉条纹"));

            // Knob 1 is still selected, so this scroll brings x back to 0 before knob 2 is used to
            // do the same for y.
            Lab.Scroll(-Spot().x / 45f);
            Lab.Click("镜旋钮2");
            Lab.Scroll(-Spot().y / 45f);
            Assert.True(Spot().magnitude < 1f);
            // The switch lights up on the next frame.
            EngineHost.Step();
            Assert.True(HasError("基础操作-准直操作未完成"));
            Lab.Press("切换条纹");
            Assert.True(Active("干涉条纹"));
            Assert.False(Active("光屏"));
            Assert.False(HasError("基础操作-准直操作未完成"));

            // Knob 2 is still selected: in the fringe view its wheel tilts the fringes.
            Color[] before = Lab.Get<Image>("干涉条纹").sprite.texture.GetPixels32().Select(c => (Color)c).ToArray();
            Assert.True(HasError("基础操作-模式切换后条纹细调未完成"));
            Vector2 spot = Spot();
            // Four steps of 5 wheel units leave the spot exactly where it was, which shows that
            // the wheel now drives the fringes and not the mirror.
            Lab.Scroll(5f, 4);
            Assert.Equal(spot, Spot());
            Assert.False(HasError("基础操作-模式切换后条纹细调未完成"));
            Color32[] after = Lab.Get<Image>("干涉条纹").sprite.texture.GetPixels32();
            // The before values are already in 0 to 1 after the Color32-to-Color conversion, and
            // the after values are scaled by 1/255 to match; at least one pixel's red must change
            // by more than half.
            Assert.Contains(Enumerable.Range(0, after.Length), i => Mathf.Abs(after[i].r / 255f - before[i].r) > 0.5f);
        }

        [Fact]
        public void FringeViewDrawsRingsAboutTheCentreAndHalfAFringeOfDFineSwapsBrightAndDark()
        {
            Load();
            CentreSpot();
            // Escape clears the knob 2 selection left by CentreSpot before the fine knob is
            // clicked.
            Hold(KeyCode.Escape);
            Lab.Click("细调旋钮");
            Assert.True(Active("干涉条纹"));

            Texture2D texture = Lab.Get<Image>("干涉条纹").sprite.texture;
            int c = texture.width / 2;
            // Red values are sampled outward from the centre along +x and then compared every
            // seventh radius against -x and +y, which shows the rings are symmetric about the
            // centre.
            float[] radius = Enumerable.Range(0, c).Select(r => texture.GetPixel(c + r, c).r).ToArray();
            for (int r = 1; r < c; r += 7)
            {
                Assert.Equal(radius[r], texture.GetPixel(c - r, c).r, 2);
                Assert.Equal(radius[r], texture.GetPixel(c, c + r).r, 2);
            }
            // Both near-black and near-white samples along the radius show that dark and bright
            // rings are both drawn.
            Assert.True(radius.Min() < 0.05f && radius.Max() > 0.95f);

            float centre = CentrePixel().r;
            // The fine knob changes DFine by 0.000002 per wheel unit; half a fringe is 0.0000050624.
            Lab.Scroll(2.5312f);
            // Half a fringe swaps bright and dark, so a centre red of 0.8 becomes 0.2.
            Assert.Equal(1f - centre, CentrePixel().r, 2);
        }

        [Fact]
        public void CoarseKnobsMoveTheStageTheOrbitsAndDCoarseAndTheWheelScoresTheReading()
        {
            Load();
            InterfereUIController fringes = Lab.Get<InterfereUIController>("干涉条纹");

            // The turntable turns its orbits and DCoarse, and switches the fine wheel off.
            Lab.Click("细调手轮");
            Assert.True(Active("条纹计数窗"));
            Lab.Click("粗调转盘");
            Assert.False(Active("条纹计数窗"));
            Assert.True(Active("粗调窗口"));
            // Half a wheel unit turns the arc mount to 100 degrees and the mirror mount to 50
            // degrees, and sets DCoarse to 0.00031.
            Lab.Scroll(0.5f);
            Assert.Equal(100f, Angles("圆弧支架").z, 2);
            Assert.Equal(50f, Angles("反射镜支架").z, 2);
            Assert.Equal(0.00031f, fringes.DCoarse, 7);
            Lab.Click("粗调转盘");
            Assert.False(Active("粗调窗口"));

            // The stage knob moves its stage and shows the magnifier.
            Lab.Click("粗动旋钮");
            Assert.True(Active("放大镜窗口"));
            Assert.True(Active("放大镜相机"));
            // Four steps of 0.5 take the stage to z = 0.51, checked to four places.
            Lab.Scroll(0.5f, 4);
            Assert.Equal(0.51f, Position("载物台").z, 4);
            Lab.Click("粗动旋钮");
            Assert.False(Active("放大镜窗口"));

            // The coarse wheel: 2.5 wheel units are 0.025 of travel, 50 mm on the scale.
            Lab.Click("粗调手轮");
            Assert.True(Active("主尺面板"));
            Assert.True(HasError("基础操作-粗调定位未落在"));
            // Twenty-five ticks of 0.1 make the 2.5 wheel units, and the 90 frames are stepped
            // before the scale is read.
            Lab.Scroll(0.1f, 25);
            EngineHost.Step(90);
            Assert.Equal("主尺读数：50.00 mm", Text("主尺读数"));
            // A 50.00 mm reading leaves the main-scale slider at 0.75 and DCoarse at 0.0008.
            Assert.Equal(0.75f, Lab.Get<Slider>("主尺").value, 3);
            Assert.Equal(0.0008f, fringes.DCoarse, 6);
            Assert.Equal("50.00 mm", Text("粗调读数"));
            Assert.False(HasError("基础操作-粗调定位未落在"));

            // After the wheel is deselected, ten more ticks and 30 frames leave the reading at
            // 50.00 mm.
            Lab.Click("粗调手轮");
            Assert.False(Active("主尺面板"));
            Lab.Scroll(0.1f, 10);
            EngineHost.Step(30);
            Assert.Equal("主尺读数：50.00 mm", Text("主尺读数"));
        }

        [Fact]
        public void FineWheelCountsFringesFromZeroAndScoresBacklashAndReverseTurns()
        {
            Load();
            // The fine knob switches the stage knob off; its wheel counts as fine-tuning the fringes.
            Lab.Click("粗动旋钮");
            // Selecting the fine knob hides the magnifier window that the stage knob had opened.
            Lab.Click("细调旋钮");
            Assert.False(Active("放大镜窗口"));
            Assert.True(Active("干涉条纹"));
            Assert.True(HasError("基础操作-模式切换后条纹细调未完成"));
            Lab.Scroll(0.1f);
            Assert.False(HasError("基础操作-模式切换后条纹细调未完成"));
            Lab.Click("细调旋钮");
            Assert.False(Active("干涉条纹"));

            Lab.Click("细调手轮");
            Assert.True(Active("条纹计数窗"));
            Assert.True(Active("细调放大窗"));
            // Three reverse ticks are turned before zeroing, so the count starts from 0 after
            // them.
            Lab.Scroll(-0.1f, 3);
            Lab.Press("N置零");
            Assert.Equal("条纹计数：0 条", Text("条纹计数"));

            // About 5.06 steps a fringe; 0.01 mm of travel in one direction removes the backlash.
            Lab.Scroll(-0.1f, 103);
            // 103 ticks at about 5.06 a fringe give 20.4, which is shown as 20; the backlash error
            // still stands at this point.
            Assert.Equal("条纹计数：消失 N = 20 条", Text("条纹计数"));
            Assert.True(HasError("基础操作-空程差消除未达标"));
            Lab.Scroll(-0.1f, 57);
            // 160 ticks in all give about 31.6, which is shown as 31, and by now the travel in one
            // direction is enough to clear the backlash error.
            Assert.Equal("条纹计数：消失 N = 31 条", Text("条纹计数"));
            Assert.False(HasError("基础操作-空程差消除未达标"));

            // One stray reverse tick is forgiven, two in a row count as a reverse turn.
            Lab.Scroll(0.1f);
            Lab.Scroll(-0.1f);
            Assert.DoesNotContain(Report().errors, e => e.Contains("反向回拨"));
            for (int i = 0; i < 6; i++)
            {
                // Each pass turns two ticks, forward on even passes and back on odd ones, so every
                // pass is a two-tick run against the previous direction; six passes give six
                // reverse turns, and 25 - (6 - 5) × 2.5 = 22.5.
                Lab.Scroll(i % 2 == 0 ? 0.1f : -0.1f, 2);
            }
            Assert.Contains("基础操作-记录过程中发生 6 次反向回拨，本项得分 22.5/25（前 5 次不扣分）", Report().errors);

            // While the wheel is on, the coarse wheel is off.
            Lab.Click("粗调手轮");
            Assert.False(Active("主尺面板"));
        }

        [Fact]
        public void DialsFollowTheCoarseStageAndThePreciseReadingAddsTheFineWheel()
        {
            Load();
            // The coarse reading starts at 48.81 mm, and the precise reading starts near 48.81481.
            Assert.Equal("48.81 mm", Text("粗调读数"));
            float start = Number("精细读数");
            Near(48.81481, start, 0.00002);

            Lab.Click("粗调手轮");
            Lab.Scroll(0.1f, 5);
            EngineHost.Step(90);
            float coarse = Number("精细读数");
            // 0.5 wheel units are 0.005 of travel, and 0.005 / 0.0210938 adds about 0.237 mm; the
            // same ratio turns 0.025 of travel into the 48.81 to 50.00 mm step of the coarse-wheel
            // test.
            Near(start + 0.005 / 0.0210938, coarse, 0.0005);
            Assert.Equal(coarse.ToString("F2") + " mm", Text("粗调读数"));
            // The coarse dial shows the fraction of a millimetre, the drum turns once per 0.01 mm and
            // the pointer dial and wheel once per 0.01 of travel.
            Near(Mathf.Repeat(coarse, 1f) * 360f, Angles("粗调读数盘").z, 0.1);
            Near(Mathf.Repeat((coarse - start) / 0.01f * 360f, 360f), Angles("精密鼓轮").z, 2);
            // 0.005 of travel is half of 0.01, so the pointer dial and the pointer wheel both
            // stand at 180 degrees.
            Near(180, Angles("指针刻度盘").z, 0.5);
            Near(180, Angles("指针手轮").z, 0.5);
            Lab.Click("粗调手轮");

            Lab.Click("细调手轮");
            Lab.Scroll(-0.1f, 10);
            // Each fine tick adds 0.0000013348 / 0.0210938, about 0.0000633 mm, so ten ticks add
            // about 0.000633 mm, while the coarse text keeps two decimals and stays the same.
            Near(coarse + 10 * 0.0000013348 / 0.0210938, Number("精细读数"), 0.00002);
            Assert.Equal(coarse.ToString("F2") + " mm", Text("粗调读数"));
        }

        [Fact]
        public void RecordBindsTheNearestRowAndCellsLockOnlyOnANumber()
        {
            Load();
            Lab.Press("记录按钮");
            Lab.Press("确定");
            // Recording at a count of 0 is refused, and the message names 20 as the nearest target
            // row.
            Assert.Equal("当前圈数 0 离标准节点太远，未记录（最近目标 20）", Text("记录提示"));

            Lab.Click("细调手轮");
            Lab.Press("N置零");
            // 103 ticks reach a count of 20, so this record binds to the 20 row and echoes the
            // precise reading.
            Lab.Scroll(-0.1f, 103);
            Lab.Press("确定");
            string reading = Text("精细读数").Split(' ')[0];
            Assert.Equal("已记录：目标 20，真实圈数 20，真实读数 " + reading, Text("记录提示"));

            Type("记录20", reading);
            Enter("记录20");
            Assert.False(Lab.Get<TMP_InputField>("记录20").interactable);
            // Submitting a number locks the cell and moves the selection on to the next row's
            // cell.
            Assert.Equal(EventSystem.current.currentSelectedGameObject, Lab.Find("记录40"));

            Type("记录40", "abc");
            Enter("记录40");
            // A non-number turns the cell red and leaves it editable, and after 15 frames the cell
            // is white again.
            Assert.Equal(Color.red, Lab.Get<Image>("记录40").color);
            Assert.True(Lab.Get<TMP_InputField>("记录40").interactable);
            EngineHost.Step(15);
            Assert.Equal(Color.white, Lab.Get<Image>("记录40").color);

            Enter("记录60");
            // Submitting an empty cell also marks it red, and the selection stays on that cell.
            Assert.Equal(Color.red, Lab.Get<Image>("记录60").color);
            Assert.Equal(EventSystem.current.currentSelectedGameObject, Lab.Find("记录60"));

            Lab.Press("提交");
            Assert.Equal("已提交到考试系统。基础操作最后10分：未达标", Text("记录提示"));
            // With only the 20 row filled, the basic check is not met and the reading raw score is
            // 20.
            Assert.Equal(20f, Report().readingRawScore);

            Lab.Press("重置");
            Assert.Equal("记录面板已重置", Text("记录提示"));
            Assert.Equal("", Text("记录20"));

            // Rows cleared by 重置 are filled back from the scorer before the basic check.
            Load();
            Lab.Press("记录按钮");
            Lab.Click("细调手轮");
            Lab.Press("N置零");
            string[] readings = new string[5];
            for (int i = 0; i < 5; i++)
            {
                Lab.Scroll(-0.1f, 103);
                Lab.Press("确定");
                readings[i] = Text("精细读数").Split(' ')[0];
            }
            Lab.Press("重置");
            // Loop index i fills row 20 × i + 20, so i = 0 is the 20 row and i = 4 is the 100 row.
            for (int i = 0; i < 5; i++) Type("记录" + (20 * i + 20), readings[i]);
            Lab.Press("提交");
            Assert.Equal("已提交到考试系统。基础操作最后10分：已达标", Text("记录提示"));
        }

        [Fact]
        public void SyncCopiesTheRecordTableIntoTheAnalysisTableAndLocksIt()
        {
            Load();
            Lab.Press("记录按钮");
            string[] cells = { "记录d0", "记录20", "记录40", "记录60", "记录80", "记录100" };
            string[] typed = { "50.0002", "50.0067", "50.0131", "50.0195", "50.026", "50.0324" };
            for (int i = 0; i < 6; i++)
            {
                Type(cells[i], typed[i]);
            }

            Lab.Press("分析按钮");
            Lab.Press("同步数据");
            // Synced values are shown to five decimals, so "50.026" appears as "50.02600", and
            // each analysis cell is then locked.
            string[] shown = { "50.00020", "50.00670", "50.01310", "50.01950", "50.02600", "50.03240" };
            for (int i = 0; i < 6; i++)
            {
                Assert.Equal(shown[i], Text("分析d" + i));
                Assert.False(Lab.Get<TMP_InputField>("分析d" + i).interactable);
            }
        }

        [Fact]
        public void AutoCalculationFillsAndGradesTheThirtyFourBoxes()
        {
            Load();
            Lab.Press("分析按钮");
            // Blank readings show the defaults that the calculation will use.
            Assert.Equal("50.00000", Text("分析d0"));
            Assert.Equal("50.03164", Text("分析d5"));

            Lab.Press("自动计算");
            Assert.Equal("50.0", Text("第1空"));
            // Box 2 is the midpoint of the defaults 50.00000 and 50.03164, and box 3 is their
            // difference over 100 fringes.
            Assert.Equal("50.01582", Text("第2空"));
            Assert.Equal("0.00031637", Text("第3空"));
            // Box 7 is twice the slope, since 2 × 0.00031637 mm is 0.00063274 mm, or 632.74 nm.
            Assert.Equal("632.74", Text("第7空"));
            Assert.Equal("0.01", Text("第9空"));
            Assert.Equal("50.03164", Text("第15空"));
            Assert.Equal("0.000004", Text("第24空"));
            // After the automatic calculation, each of the 34 boxes is filled and read-only.
            for (int i = 1; i <= 34; i++)
            {
                Assert.NotEqual("", Text("第" + i + "空"));
                Assert.True(Lab.Get<TMP_InputField>("第" + i + "空").readOnly);
            }
            Assert.Equal("计算得分: 100.0", Text("计算得分"));
            Assert.Equal(100f, Report().calculationRawScore);
        }

        [Fact]
        public void GradingTypedAnswersScoresFilledAndCorrectBoxesAndLocksThem()
        {
            Load();
            Lab.Press("分析按钮");
            Type("第1空", "50");
            Type("第3空", "0.0003");
            // The answer "λ=632.74nm" is graded as correct, so the grader reads the number out of
            // surrounding text.
            Type("第7空", "λ=632.74nm");

            Lab.Press("提交计算");
            // 3 of 34 filled, 2 right: 50 × 3/34 + 50 × 2/34.
            Assert.Equal("计算得分: 7.4", Text("计算得分"));
            Assert.Contains("第3空 斜率 b: 错误, 标准答案应为 0.00031637", Text("计算详情"));
            Assert.Contains("第7空 实验波长: 正确", Text("计算详情"));
            Assert.Equal(250f / 34f, Report().calculationRawScore, 3);
            // Box 2 was never typed in, yet it is locked, so grading locks every box and not only
            // the filled ones.
            Assert.True(Lab.Get<TMP_InputField>("第2空").readOnly);
        }

        [Fact]
        public void EndButtonShowsThePracticeOrTheExamReportOnce()
        {
            Load();
            Lab.Press("记录按钮");
            Lab.Press("结束实验");
            Assert.True(Active("成绩面板"));
            Assert.False(Active("记录面板"));
            Assert.StartsWith("练习结果反馈", Text("成绩详情"));
            Assert.Contains("推荐操作：建议继续练习", Text("成绩详情"));

            Load(WorkMode.Exam);
            // At 60 frames a second, 120 frames are the 2 seconds shown as the finishing time.
            EngineHost.Step(120);
            Lab.Press("结束实验");
            string report = Text("成绩详情");
            Assert.StartsWith("实验成绩详情", report);
            Assert.Contains("考试状态：正常完成", report);
            Assert.Contains("完成时间：00分02秒", report);

            EngineHost.Step(120);
            Lab.Press("结束实验");
            // Ending again 120 frames later gives the same text, so the exam report is fixed on
            // the first end.
            Assert.Equal(report, Text("成绩详情"));
        }

        [Fact]
        public void ModeButtonsSwitchLabelsScoreCountdownLayoutAndHeight()
        {
            Load();
            Assert.Equal("练习模式", Text("模式"));
            // Practice mode shows a running score of 8.8 before any action has been taken.
            Assert.Equal("当前得分：8.8", Text("得分"));
            Assert.Equal("", Text("倒计时"));
            Assert.True(Active("练习提示"));
            Assert.False(Active("考试提示"));
            Assert.Equal(1.2f, Position("提示牌").y, 3);

            Lab.Press("考试模式");
            Assert.Equal("考试模式", Text("模式"));
            Assert.Equal("", Text("得分"));
            Assert.Equal("10:00", Text("倒计时"));
            EngineHost.Step(61);
            // 61 frames are just over one second, which is enough for 10:00 to tick down to 09:59.
            Assert.Equal("09:59", Text("倒计时"));
            Assert.False(Active("练习提示"));
            Assert.True(Active("考试提示"));
            Assert.False(Active("AI助手"));
            Assert.Equal(new Vector2(0f, 510f), Lab.Get<RectTransform>("模式栏").anchoredPosition);
            EngineHost.Step(120);
            // 120 frames after the switch the sign stands at a height of 2, up from 1.2 in
            // practice mode.
            Assert.Equal(2f, Position("提示牌").y, 2);

            Lab.Press("练习模式");
            Assert.Equal("练习模式", Text("模式"));
            Assert.Equal("", Text("倒计时"));
            Assert.Equal(new Vector2(-640f, 510f), Lab.Get<RectTransform>("模式栏").anchoredPosition);

            // The choice made on the home page opens the scene in that mode.
            Load(WorkMode.Exam);
            Assert.Equal("考试模式", Text("模式"));
            Assert.Equal("10:00", Text("倒计时"));
            // The countdown stays at zero once it has run out.
            EngineHost.Step(36010);
            // 36010 frames at 60 a second are about 600.2 seconds, just past the ten minutes.
            Assert.Equal("00:00", Text("倒计时"));
        }

        [Fact]
        public void AssistantAnswersTypedAndQuickQuestionsAndExplainsAnEmptyQuestionOrAMissingBackend()
        {
            Load();
            Assert.StartsWith("<b>AI助教</b>\n你好", Assert.Single(Bubbles()));
            // Sending with an empty box adds a system bubble instead of a question.
            Lab.Press("发送");
            Assert.Equal("<b>系统</b>\n请先输入问题。", Bubbles().Last());

            // The backend runs only inside the using block, so the quick question asked after it
            // gets the unreachable-service reply.
            using (CentralServer.Backend.Start())
            {
                Type("提问框", "如何消除空程差?");
                Enter("提问框");
                Assert.Equal("", Text("提问框"));
                Assert.Equal("<b>AI助教</b>\n正在思考中...", Bubbles().Last());
                // The send button stays disabled from sending until the reply arrives.
                Assert.False(Lab.Get<Button>("发送").interactable);
                Lab.StepUntil(() => Bubbles().Last().Contains("收到问题"));
                Assert.StartsWith("<b>AI助教</b>\n（后端替身）收到问题：如何消除空程差?", Bubbles().Last());
                Assert.Equal("<b>学生</b>\n如何消除空程差?", Bubbles()[Bubbles().Length - 2]);
                Assert.True(Lab.Get<Button>("发送").interactable);

                Lab.Press("快捷问题3");
                Lab.StepUntil(() => Bubbles().Last().Contains("收到问题：波长如何计算?"));
                // The six bubbles are the greeting, the system note and two question-and-answer
                // pairs, so the thinking bubble is replaced by the answer rather than added to.
                Assert.Equal(6, Bubbles().Length);
            }

            Lab.Press("快捷问题1");
            Lab.StepUntil(() => Bubbles().Last().Contains("请求地址"));
            // Status code 0 marks a request that got no HTTP response at all.
            Assert.StartsWith("<b>AI助教</b>\n请先启动 MichelsonCentralServer.py 后端服务\n请求地址: http://127.0.0.1:5050/ask\n状态码: 0", Bubbles().Last());

            Lab.Press("清空");
            // Clearing leaves only a fresh greeting.
            Assert.StartsWith("<b>AI助教</b>\n你好", Assert.Single(Bubbles()));
        }

        [Fact]
        public void FreeCameraMovesTurnsSpeedsUpResetsAndLocks()
        {
            Load();
            Hold(KeyCode.W, 30);
            // 30 frames are half a second, which takes z from -3 to -0.5 at 5 units a second; E
            // lifts y by the same 2.5.
            Near(-0.5, Position("主相机").z, 0.001);
            Hold(KeyCode.E, 30);
            Assert.Equal(3.5f, Position("主相机").y, 3);

            // Shift takes effect from the next frame.
            EngineHost.HoldKey(KeyCode.LeftShift, 31);
            Hold(KeyCode.S, 31);
            // The first of the 31 frames still moves at 5 units a second and the other 30 move at
            // 10, which gives (5 + 300) / 60.
            Assert.Equal(-0.5f - (5f + 30 * 10f) / 60f, Position("主相机").z, 3);

            EngineHost.HoldMouseButton(1, 30);
            EngineHost.HoldAxis("Mouse X", 1f, 30);
            EngineHost.Step(30);
            Assert.Equal(100f, Angles("主相机").y, 2);

            Hold(KeyCode.R);
            // R restores both the start position (0, 1, -3) and the identity rotation.
            Assert.Equal(new Vector3(0f, 1f, -3f), Position("主相机"));
            Assert.Equal(Quaternion.identity.eulerAngles, Angles("主相机"));

            Lab.Press("锁定视角");
            Hold(KeyCode.W, 30);
            // While locked, W has no effect; pressing the button again unlocks the view, and the
            // same 30 frames reach -0.5 once more.
            Assert.Equal(new Vector3(0f, 1f, -3f), Position("主相机"));
            Lab.Press("锁定视角");
            Hold(KeyCode.W, 30);
            Assert.Equal(-0.5f, Position("主相机").z, 3);
        }

        [Fact]
        public void ViewButtonSwitchesToTheCcdCameraAndObservationButtonRelabels()
        {
            Load();
            Assert.True(Active("主相机"));
            Assert.False(Active("CCD相机"));
            Lab.Press("切换视角");
            Assert.False(Active("主相机"));
            Assert.True(Active("CCD相机"));
            // The lock button is hidden while the CCD camera view is active and comes back with
            // the main camera.
            Assert.False(Active("锁定视角"));
            Lab.Press("切换视角");
            Assert.True(Active("主相机"));
            Assert.True(Active("锁定视角"));

            Assert.Equal("人眼观测", Text("观测模式文字"));
            Lab.Press("观测切换");
            Assert.Equal("显示屏观测", Text("观测模式文字"));
            // The screen-observation label is also coloured cyan.
            Assert.Equal(Color.cyan, Lab.Get<TMP_Text>("观测模式文字").color);
            Lab.Press("观测切换");
            Assert.Equal("人眼观测", Text("观测模式文字"));
        }

        [Fact]
        public void ZoomCameraFollowsItsWindowAndTheWindowStageTurnsWithAAndD()
        {
            Load();
            Assert.False(Active("读数放大相机"));
            Lab.Press("记录按钮");
            EngineHost.Step();
            // The zoom camera turns on one frame after the record panel opens and turns off one
            // frame after it closes.
            Assert.True(Active("读数放大相机"));
            Lab.Press("记录按钮");
            EngineHost.Step();
            Assert.False(Active("读数放大相机"));

            // 30 degrees a second about the base column; the free camera lets go of A and D.
            Lab.Click("载窗台");
            Hold(KeyCode.A, 60);
            // 60 frames of A are one second, and at 30 degrees a second the stage and the reading
            // window both reach 30 degrees.
            Assert.Equal(30f, Angles("载窗台").z, 2);
            Assert.Equal(30f, Angles("读数窗").z, 2);
            Vector3 column = Position("底柱");
            // The stage swings on a radius of 0.3 about the column, so its x offset is -0.3 × sin
            // 30°, which is -0.15.
            Assert.Equal(-0.3f * Mathf.Sin(30f * Mathf.Deg2Rad), Position("载窗台").x - column.x, 3);
            Assert.Equal(new Vector3(0f, 1f, -3f), Position("主相机"));
            Hold(KeyCode.D, 30);
            // D turns the stage back, and 30 frames take off 15 degrees.
            Assert.Equal(15f, Angles("载窗台").z, 2);

            Hold(KeyCode.Escape);
            Hold(KeyCode.A, 30);
            Assert.Equal(15f, Angles("载窗台").z, 2);
            // Once Escape has released the stage, A moves the camera instead: half a second at 5
            // units a second is 2.5 to the left, and the stage stays at 15 degrees.
            Assert.Equal(-2.5f, Position("主相机").x, 3);
        }

        [Fact]
        public void AssistantWindowDragsInsideTheScreenAndRecordAndAnalysisPanelsExcludeEachOther()
        {
            Load();
            EngineHost.Drag(Lab.Find("AI助手"), 100f, 50f);
            EngineHost.Step();
            Assert.Equal(new Vector2(-560f, -280f), Lab.Get<RectTransform>("AI助手").anchoredPosition);
            EngineHost.Drag(Lab.Find("AI助手"), -3000f, -3000f);
            EngineHost.Step();
            // A very large drag stops at (-680, -370), which keeps the window inside the screen.
            Assert.Equal(new Vector2(-680f, -370f), Lab.Get<RectTransform>("AI助手").anchoredPosition);

            Lab.Press("记录按钮");
            Assert.True(Active("记录面板"));
            Lab.Press("分析按钮");
            Assert.True(Active("分析面板"));
            Assert.False(Active("记录面板"));
            Lab.Press("分析按钮");
            // Pressing the analysis button again closes its panel without reopening the record
            // panel.
            Assert.False(Active("分析面板"));
            Assert.False(Active("记录面板"));
        }

        [Fact]
        public void ClickOnTheCloseUpReachesTheFineWheel()
        {
            Load();
            Lab.Press("记录按钮");
            Lab.Click("读数放大窗");
            // A click on the close-up acts like clicking the fine wheel: it opens the counter
            // window showing 0, and a second click closes it.
            Assert.True(Active("条纹计数窗"));
            Assert.Equal("条纹计数：0 条", Text("条纹计数"));
            Lab.Click("读数放大窗");
            Assert.False(Active("条纹计数窗"));
        }

        [Fact]
        public void StepTextFollowsTheClickedPartOrButton()
        {
            Load();
            Assert.Equal("点击仪器上的部件查看操作步骤。", Text("步骤说明"));
            Lab.Click("镜旋钮3");
            // The most recent click or press decides which step is shown, whichever part or button
            // it was on.
            Assert.StartsWith("第二步", Text("步骤说明"));
            Lab.Press("记录按钮");
            Assert.StartsWith("第五步", Text("步骤说明"));
            Lab.Click("细调手轮");
            Assert.StartsWith("第四步", Text("步骤说明"));
            Lab.Press("结束实验");
            Assert.StartsWith("第七步", Text("步骤说明"));
        }

        [Fact]
        public void ScreenMaskFollowsTheLampSpot()
        {
            Load();
            Material screen = Lab.Get<MeshRenderer>("观察屏").material;
            Assert.Equal(0.5f, screen.GetVector("_MaskCenter").x, 4);
            // Before the lamp is lit and raised, the mask centre sits 0.4 / 1.5, about 0.267,
            // below the middle; 0.4 is the gap between the lamp's 0.6 and the axis at 1 seen in
            // the lamp test.
            Assert.Equal(0.5f - 0.4f / 1.5f, screen.GetVector("_MaskCenter").y, 4);
            Assert.Equal(0.075f, screen.GetFloat("_MaskRadius"), 4);

            Lab.Click("灯旋钮");
            Lab.Scroll(0.1f, 8);
            // Once the lamp is raised to the axis, the mask centre y is 0.5.
            Assert.Equal(0.5f, screen.GetVector("_MaskCenter").y, 4);
        }

        [Fact]
        public void RegistableValueNotifiesOnEverySetButNotOnConstruction()
        {
            int calls = 0;
            int last = 0;
            // The value given to the constructor does not fire the callback, so calls stays 0
            // until the first set.
            RegistableValue<int> value = new RegistableValue<int>(3) { OnValueChanged = v => { calls++; last = v; } };
            Assert.Equal(3, value.Value);
            Assert.Equal(0, calls);
            value.Value = 5;
            value.Value = 5;
            // Setting the same value twice still fires twice, so the callback runs on every
            // assignment, even when the value is unchanged.
            Assert.Equal(2, calls);
            Assert.Equal(5, last);
        }
    }
}
