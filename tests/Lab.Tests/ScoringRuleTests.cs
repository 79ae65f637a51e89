/*
 * Checks the scoring rules: DataProcessingCalcCore's fit and uncertainty rounding, and
 * ExamScoreManager's section scores, weighted total and end-of-session report. It also checks
 * DataProcessingExamScorer's grading of typed answers. NewManager gives each manager test a fresh
 * engine and a manager with a detail text and a started session, since EndSession writes its
 * report into detailText.
 */
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace Lab.Tests
{
    public class ScoringRuleTests
    {
        /// <summary>
        /// Six readings that both the calculation test and the exam scorer test use as their data.
        /// </summary>
        private static readonly double[] DefaultReadings = { 50.00000, 50.00633, 50.01266, 50.01898, 50.02531, 50.03164 };

        private static ExamScoreManager NewManager(WorkMode mode)
        {
            EngineHost.Reset();
            EngineHost.Step();
            ExamScoreManager manager = new GameObject("评分").AddComponent<ExamScoreManager>();
            manager.detailText = new GameObject("详情").AddComponent<TextMeshProUGUI>();
            manager.StartSession(mode);
            return manager;
        }

        [Fact]
        public void CalcCoreFitsTheDefaultReadingsAndRefusesAnotherCount()
        {
            Assert.True(DataProcessingCalcCore.TryCalculate(DefaultReadings, out var r, out string err), err);
            Assert.Equal(50.0, r.nMean, 9);
            Assert.Equal(0.00031637, r.slopeB, 8);
            Assert.Equal(632.8, r.lambdaNm, 0);
            Assert.True(r.rSquared > 0.9999);
            Assert.True(r.relativeErrorPercent < 0.02);
            Assert.True(r.roundedU >= r.uCLambda);
            Assert.Equal(System.Math.Round(r.lambdaNm, r.decimalPlaces), r.roundedLambda);

            // Any count other than six fails with the message checked below and a null result; a
            // null float array fails too.
            Assert.False(DataProcessingCalcCore.TryCalculate(new double[] { 1, 2, 3, 4, 5 }, out var none, out err));
            Assert.Null(none);
            Assert.Equal("原始读数必须是 6 个。", err);
            Assert.False(DataProcessingCalcCore.TryCalculate((float[])null, out none, out err));
        }

        [Fact]
        public void RoundUncertaintyKeepsTwoDigitsBelowFiveAndOneAboveAlwaysRoundingUp()
        {
            // For 0.0123 the leading digit is 1, so two digits are kept and rounded up to 0.013
            // with 3 places. For 0.67 the leading digit is 6, so one digit is kept, giving 0.7
            // with 1 place. Zero gives 0 with 2 places.
            Assert.Equal(0.013, DataProcessingCalcCore.RoundUncertainty(0.0123, out int places), 9);
            Assert.Equal(3, places);
            Assert.Equal(0.7, DataProcessingCalcCore.RoundUncertainty(0.67, out places), 9);
            Assert.Equal(1, places);
            Assert.Equal(0, DataProcessingCalcCore.RoundUncertainty(0, out places));
            Assert.Equal(2, places);
        }

        [Fact]
        public void BasicOperationAddsItsPartsAndPenalisesReverseTurnsPastTheFreeOnes()
        {
            ExamScoreManager manager = NewManager(WorkMode.Practice);
            // A fresh session already scores 25 before anything is recorded.
            Assert.Equal(25f, manager.Evaluate().basicRawScore);

            manager.RecordLightOpened();
            manager.RecordLightAligned(true);
            manager.RecordCoarseReading(50.5f);
            manager.RecordCollimationDone(true);
            manager.RecordFringeFineTuneDone(true);
            manager.RecordBacklashRemoved(true);
            manager.RecordRecordNodesCorrectOrder(true);
            // A later false for node order does not lower the full 100 expected next.
            manager.RecordRecordNodesCorrectOrder(false);
            Assert.Equal(100f, manager.Evaluate().basicRawScore);

            for (int i = 0; i < 8; i++) manager.RecordReverseBacklash();
            // Eight reverse turns take 7.5 off the score. Twelve more turns and a changed coarse
            // reading bring it down to 65.
            Assert.Equal(92.5f, manager.Evaluate().basicRawScore);
            for (int i = 0; i < 12; i++) manager.RecordReverseBacklash();
            manager.RecordCoarseReading(50.51f);
            Assert.Equal(65f, manager.Evaluate().basicRawScore);
        }

        [Fact]
        public void ReadingCellsScoreCountValueAndDecimals()
        {
            ExamScoreManager manager = NewManager(WorkMode.Practice);
            Assert.Equal(0f, manager.Evaluate().readingRawScore);

            // The five cells are expected to score 20, 10, 15, 10 and 10 in order, 65 in all. The
            // "abc" and "2.0001" cells also produce the errors checked below.
            manager.AddReadingNode(20, 20, 1.23456f, "1,23456", true);
            manager.AddReadingNode(40, 44, 1.5f, "1.50000", true);
            manager.AddReadingNode(60, 60, 2f, "2.0001", true);
            manager.AddReadingNode(80, 80, 3f, "3.02000", true);
            manager.AddReadingNode(100, 100, 4f, "abc", true);
            ScoreReport report = manager.Evaluate();

            Assert.Equal(20f + 10f + 15f + 10f + 10f, report.readingRawScore);
            Assert.Contains(report.errors, e => e.Contains("目标 100 的输入无法识别为数字"));
            Assert.Contains(report.errors, e => e.Contains("目标 60 的有效数字不符合要求"));
        }

        [Fact]
        public void CalculationIsDirectOrErrorBasedAndSectionsAreWeightedIntoTheTotal()
        {
            ExamScoreManager manager = NewManager(WorkMode.Practice);
            // A directly recorded score is used as it stands. The later error-based record
            // replaces it, and 632.8 against 632.8255 gives about 75.
            manager.RecordCalculationScore(80f, false, "");
            Assert.Equal(80f, manager.Evaluate().calculationRawScore);

            manager.RecordCalculation(true, 632.8f, 632.8255f);
            Assert.Equal(75f, manager.Evaluate().calculationRawScore, 1);

            manager.RecordPreviewQuizScore(60f);
            manager.RecordLightOpened();
            manager.RecordLightAligned(true);
            ScoreReport report = manager.Evaluate();
            // The expected total adds a first term of 6 with the quiz at 60, then 35 × 35 / 100
            // for the basic section, 0 for readings and 75 × 25 / 100 for calculation. That is 6 +
            // 12.25 + 0 + 18.75 = 37 out of 100.
            Assert.Equal(6f + 35f * 35f / 100f + 0f + 75f * 25f / 100f, report.totalScore, 1);
            Assert.Equal(100f, report.totalFullScore);
        }

        [Fact]
        public void FinalReportTellsPracticeFromExamAndNotesOvertime()
        {
            ExamScoreManager practice = NewManager(WorkMode.Practice);
            practice.EndSession();
            Assert.Contains("练习结果反馈", practice.detailText.text);
            Assert.Contains("建议继续练习", practice.detailText.text);

            ExamScoreManager exam = NewManager(WorkMode.Exam);
            exam.examTimeLimitSeconds = 1f;
            // 120 frames are expected to run past the 1-second limit, so the report marks overtime
            // and adds a note starting "考试超时".
            EngineHost.Step(120);
            exam.EndSession();
            Assert.Contains("实验成绩详情", exam.detailText.text);
            Assert.Contains("考试状态：超时完成", exam.detailText.text);
            Assert.Contains(exam.Evaluate().notes, n => n.StartsWith("考试超时"));
        }

        [Fact]
        public void ExamScorerReadsTypedAnswersAgainstItsTolerances()
        {
            EngineHost.Reset();
            GameObject host = new GameObject("数据处理");
            DataProcessingExamScorer scorer = host.AddComponent<DataProcessingExamScorer>();
            // Each reading is typed with 48.5 subtracted and five decimals, so 50.00633 becomes
            // "1.50633".
            scorer.dInputs = DefaultReadings.Select(d => NewInput((d - 48.5).ToString("F5", CultureInfo.InvariantCulture))).ToArray();
            // All 34 result fields start empty. Four then get text: a non-number, a value with a
            // full-width comma, a value with a symbol and unit, and a value with a Unicode minus
            // sign.
            scorer.resultInputs = Enumerable.Range(0, 34).Select(_ => NewInput("")).ToArray();
            scorer.resultInputs[0].text = "abc";
            scorer.resultInputs[3].text = "1，5";
            scorer.resultInputs[6].text = "λ=632.74nm";
            scorer.resultInputs[24].text = "−0.00001";

            scorer.OnClickGradeProcessing();

            // Grading is expected to give format credit to 4 of the 34 fields and correctness
            // credit to 3, each out of 50 points, and to lock every result field.
            Assert.Equal(50f * 4 / 34, scorer.lastFormatScore, 3);
            Assert.Equal(50f * 3 / 34, scorer.lastCorrectScore, 3);
            Assert.True(scorer.resultInputs.All(f => f.readOnly));
        }

        private static TMP_InputField NewInput(string text)
        {
            TMP_InputField field = new GameObject("输入").AddComponent<TMP_InputField>();
            field.text = text;
            return field;
        }
    }
}
