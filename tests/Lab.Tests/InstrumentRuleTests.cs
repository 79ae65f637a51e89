/*
 * Builds instrument components on bare GameObjects after an engine reset and wires their
 * references by hand. It checks two rules. First, the centre of the fringe image alternates
 * between dark and bright as DFine grows. Second, after scrolling, the precision dial's reading
 * follows the fine wheel's scored reading.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Lab.Tests
{
    public class InstrumentRuleTests
    {
        [Fact]
        public void FringeCentreTurnsDarkAfterHalfAFringeOfDFine()
        {
            EngineHost.Reset();
            GameObject view = new GameObject("Image");
            Image image = view.AddComponent<Image>();
            InterfereUIController fringes = view.AddComponent<InterfereUIController>();
            EngineHost.Step();
            // The sprite and its texture are read only after the first Step.
            Texture2D texture = image.sprite.texture;
            int centre = texture.width / 2;
            Assert.True(texture.GetPixel(centre, centre).r > 0.99f);

            // Adding half of 0.0000101248 to DFine turns the bright centre dark, and a second half
            // brings it back to bright.
            fringes.DFine += 0.0000101248f / 2f;
            EngineHost.Step();
            Assert.True(texture.GetPixel(centre, centre).r < 0.01f);

            fringes.DFine += 0.0000101248f / 2f;
            EngineHost.Step();
            Assert.True(texture.GetPixel(centre, centre).r > 0.99f);
        }

        [Fact]
        public void PrecisionReadingAgreesWithTheFineWheelsScoredReading()
        {
            EngineHost.Reset();
            GameObject marker = new GameObject("定位立方体");
            // Places the marker so that the precision dial is expected to read 49.8 after one
            // frame.
            marker.transform.localPosition = new Vector3(0f, 0f, 0.076494f - 0.0210938f * 49.8f);
            CoarseDialByCubeZ coarse = new GameObject("粗调读数盘").AddComponent<CoarseDialByCubeZ>();
            coarse.coarseDial = new GameObject("柱体").transform;
            coarse.markerCube = marker.transform;

            SimpleFineKnobController wheel = new GameObject("细调手轮").AddComponent<SimpleFineKnobController>();
            wheel.examScoreManager = new GameObject("评分").AddComponent<ExamScoreManager>();
            wheel.stage = new GameObject("微动台").transform;
            // The coarse dial feeds both the wheel's starting value and the precision dial. The
            // wheel and the precision dial also point at each other.
            wheel.logicalZInitSource = coarse;
            PrecisionDialByCubeZ precision = new GameObject("精细读数").AddComponent<PrecisionDialByCubeZ>();
            precision.coarseReadingSource = coarse;
            precision.fineKnob = wheel;
            wheel.precisionReadingSource = precision;
            EngineHost.Step();
            Assert.Equal(49.8f, precision.currentReading, 3);

            wheel.Activate();
            EngineHost.Step();
            // Zeroes the wheel at its current position before 37 frames of -0.1 scrolling.
            wheel.SetCurrentAsZeroN();
            EngineHost.HoldAxis("Mouse ScrollWheel", -0.1f, 37);
            EngineHost.Step(37);

            Assert.True(precision.hasLatchedFineReading);
            Assert.Equal(wheel.currentExamReading, precision.currentReading, 5);
            // 37 × 0.0000013348 / 0.0210938 ≈ 0.00234, so the expected reading is about 49.80234.
            Assert.Equal(49.8f + 37 * 0.0000013348f / 0.0210938f, precision.currentReading, 4);
        }
    }
}
