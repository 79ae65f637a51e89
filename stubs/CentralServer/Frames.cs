// Stand-in for the project's Python backend (MichelsonCentralServer.py, not part of the project):
// computes the 1200 x 400 RGB24 frames of the innovation experiment's frame service. A frame is
// three 400 x 400 panels side by side; buffer row 0 is the bottom row, as Texture2D reads it.
using System;
using System.Linq;

namespace CentralServer
{
    public static class Frames
    {
        public const int Width = 1200;
        public const int Height = 400;
        public const int Panel = 400;
        public const float DefaultHeightCm = 4.5f;

        private const int N = Panel * Panel;
        private const double FringePeriodPx = 32.0;       // carrier fringes run horizontally
        private const double WavelengthM = 632.8e-9;      // He-Ne laser
        private const double PixelM = 1.5e-4;             // a panel spans 6 cm
        private const double AirIndexMinusOne = 2.92e-4;  // n - 1 of air at T0
        private const double AmbientK = 293.0;

        /// <summary>
        /// Fills frame (Width * Height * 3 bytes) for one request. Phase 0 (or any unknown phase):
        /// unaligned light without fringes; 1: three identical interferograms; 2: the three shifted
        /// by 0, 2π/3 and 4π/3; 3: the shifted frames bent by a flame at value cm, or analysis step
        /// -value (1..6) for the flame at heightCm. Gain 500 is unit brightness.
        /// </summary>
        public static void Render(byte[] frame, float phase, float value, float gain, float heightCm)
        {
            double scale = float.IsFinite(gain) ? Math.Max(0.0, gain / 500.0) : 1.0;
            Canvas canvas = new Canvas(frame, scale);

            if (phase == 1f || phase == 2f)
            {
                DrawFringes(canvas, phase == 2f, 0.0, true, -1);
            }
            else if (phase == 3f)
            {
                int step = value < 0f ? (int)Math.Round(-value) : 0;
                if (step >= 1 && step <= 6)
                {
                    DrawStep(canvas, step, heightCm);
                }
                else
                {
                    DrawFringes(canvas, true, value > 0f ? value : heightCm, true, -1);
                }
            }
            else
            {
                DrawUnaligned(canvas);
            }
        }

        // ---- The optics ----

        /// <summary>
        /// Row of a panel (0 = bottom) for a measurement height of 2..5.5 cm.
        /// </summary>
        private static double RowOfHeight(double heightCm)
        {
            return Math.Clamp((heightCm - 2.0) / 3.5, 0.0, 1.0) * (Panel - 1);
        }

        /// <summary>
        /// Phase delay of the warm plume: a Gaussian around the centre column at the height's row,
        /// negative because hot air has a lower index; stronger nearer the flame (lower heights).
        /// </summary>
        private static double FlamePhase(int x, int y, double heightCm)
        {
            if (!(heightCm > 0.0))
            {
                return 0.0;
            }

            double amplitude = 2.0 * Math.PI * (1.0 + 0.8 * (5.0 - Math.Clamp(heightCm, 2.0, 5.5)));
            double dx = x - (Panel - 1) / 2.0;
            double dy = y - RowOfHeight(heightCm);
            return -amplitude * Math.Exp(-dx * dx / (2.0 * 30.0 * 30.0)) * Math.Exp(-dy * dy / (2.0 * 80.0 * 80.0));
        }

        private static double Envelope(int x, int y)
        {
            double dx = x - (Panel - 1) / 2.0;
            double dy = y - (Panel - 1) / 2.0;
            return 1.0 - 0.3 * (dx * dx + dy * dy) / (2.0 * 200.0 * 200.0);
        }

        private static double Intensity(int x, int y, int k, bool shifted, double heightCm)
        {
            double shift = shifted ? k * 2.0 * Math.PI / 3.0 : 0.0;
            double phase = 2.0 * Math.PI * y / FringePeriodPx + FlamePhase(x, y, heightCm) + shift;
            return Envelope(x, y) * (0.5 + 0.45 * Math.Cos(phase));
        }

        /// <summary>
        /// A repeatable pseudo-random number in 0..1 for a pixel.
        /// </summary>
        private static double Hash(int x, int y, int seed)
        {
            uint h = (uint)(x * 73856093) ^ (uint)(y * 19349663) ^ (uint)(seed * 83492791);
            h ^= h >> 13;
            h *= 0x5bd1e995;
            h ^= h >> 15;
            return (h & 0xffff) / 65535.0;
        }

        /// <summary>
        /// Not aligned: the beams do not overlap, so each panel shows only a blurred, low-contrast
        /// speckle, the sum of a few random slow plane waves, and no fringes.
        /// </summary>
        private static void DrawUnaligned(Canvas canvas)
        {
            const int Waves = 10;
            double[] kx = new double[Waves];
            double[] ky = new double[Waves];
            double[] offset = new double[Waves];
            for (int k = 0; k < 3; k++)
            {
                for (int j = 0; j < Waves; j++)
                {
                    double angle = 2.0 * Math.PI * Hash(j, k, 11);
                    double frequency = 2.0 * Math.PI / 40.0 * Hash(j, k, 12);
                    kx[j] = frequency * Math.Cos(angle);
                    ky[j] = frequency * Math.Sin(angle);
                    offset[j] = 2.0 * Math.PI * Hash(j, k, 13);
                }

                for (int y = 0; y < Panel; y++)
                {
                    for (int x = 0; x < Panel; x++)
                    {
                        double re = 0.0;
                        double im = 0.0;
                        for (int j = 0; j < Waves; j++)
                        {
                            double phase = kx[j] * x + ky[j] * y + offset[j];
                            re += Math.Cos(phase);
                            im += Math.Sin(phase);
                        }

                        double speckle = Math.Min((re * re + im * im) / Waves, 3.0);
                        double v = Envelope(x, y) * (0.38 + 0.1 * speckle + 0.04 * (Hash(x, y, k) - 0.5));
                        canvas.Set(k, x, y, v, v, v);
                    }
                }
            }
        }

        /// <summary>
        /// The three camera frames; marker &gt;= 0 draws a yellow line on that row.
        /// </summary>
        private static void DrawFringes(Canvas canvas, bool shifted, double heightCm, bool noise, int marker)
        {
            for (int k = 0; k < 3; k++)
            {
                for (int y = 0; y < Panel; y++)
                {
                    for (int x = 0; x < Panel; x++)
                    {
                        double v = Intensity(x, y, k, shifted, heightCm);
                        if (noise)
                        {
                            // The same camera noise in each panel keeps phase 1's panels identical.
                            v += 0.04 * (Hash(x, y, 0) - 0.5);
                        }

                        if (marker >= 0 && (y == marker || y == marker + 1))
                        {
                            canvas.Set(k, x, y, 1.0, 0.9, 0.1);
                        }
                        else
                        {
                            canvas.Set(k, x, y, v, v, v);
                        }
                    }
                }
            }
        }

        // ---- The analysis: three-step phase shifting, unwrapping, OPD, inverse Abel, temperature ----

        private static void DrawStep(Canvas canvas, int step, double heightCm)
        {
            int row = (int)Math.Round(RowOfHeight(heightCm));
            if (step == 1)
            {
                DrawFringes(canvas, true, heightCm, false, row);
                return;
            }

            // Wrapped phases of the measurement (flame) and the reference (no flame).
            double[] measured = new double[N];
            double[] reference = new double[N];
            double[] difference = new double[N];
            for (int y = 0; y < Panel; y++)
            {
                for (int x = 0; x < Panel; x++)
                {
                    int i = y * Panel + x;
                    measured[i] = WrappedPhase(x, y, heightCm);
                    reference[i] = WrappedPhase(x, y, 0.0);
                    difference[i] = Wrap(measured[i] - reference[i]);
                }
            }

            if (step == 2)
            {
                DrawMap(canvas, 0, measured, -Math.PI, Math.PI, Grey);
                DrawMap(canvas, 1, reference, -Math.PI, Math.PI, Grey);
                DrawMap(canvas, 2, difference, -Math.PI, Math.PI, Grey);
                return;
            }

            // Unwrap each row from the left edge, where the flame leaves the phase untouched.
            double[] unwrapped = new double[N];
            for (int y = 0; y < Panel; y++)
            {
                int i = y * Panel;
                unwrapped[i] = difference[i];
                for (int x = 1; x < Panel; x++)
                {
                    unwrapped[i + x] = unwrapped[i + x - 1] + Wrap(difference[i + x] - difference[i + x - 1]);
                }
            }

            if (step == 3)
            {
                DrawMap(canvas, 0, unwrapped, unwrapped.Min(), unwrapped.Max(), Grey);
                DrawMap(canvas, 1, unwrapped, unwrapped.Min(), unwrapped.Max(), Jet);
                DrawPlot(canvas, 2, unwrapped.AsSpan(row * Panel, Panel).ToArray(), 0.2, 1.0, 0.3);
                return;
            }

            double[] opd = new double[N];
            for (int i = 0; i < N; i++)
            {
                opd[i] = unwrapped[i] * WavelengthM / (2.0 * Math.PI);
            }

            if (step == 4)
            {
                double extent = Math.Max(Math.Abs(opd.Min()), Math.Abs(opd.Max()));
                DrawMap(canvas, 0, opd, -extent, extent, Diverging);
                double[] bands = new double[N];
                for (int i = 0; i < N; i++)
                {
                    bands[i] = Math.Floor(opd[i] / (WavelengthM / 4.0)) % 2.0 == 0.0 ? 1.0 : 0.0;
                }

                DrawMap(canvas, 1, bands, 0.0, 1.0, Grey);
                DrawPlot(canvas, 2, ColumnOf(opd, Panel / 2), 1.0, 0.6, 0.2);
                return;
            }

            double[] index = InverseAbel(opd);
            if (step == 5)
            {
                DrawMap(canvas, 0, index, index.Min(), index.Max(), Cool);
                DrawPlot(canvas, 1, index.AsSpan(row * Panel, Panel).ToArray(), 0.3, 0.8, 1.0);
                DrawPlot(canvas, 2, ColumnOf(index, Panel / 2), 0.8, 0.4, 1.0);
                return;
            }

            // Step 6: the temperature field by the Gladstone-Dale relation, (n - 1) ∝ 1 / T.
            double[] temperature = new double[N];
            for (int i = 0; i < N; i++)
            {
                double nMinusOne = Math.Max(0.2 * AirIndexMinusOne, AirIndexMinusOne + index[i]);
                temperature[i] = AmbientK * AirIndexMinusOne / nMinusOne;
            }

            double[] isotherms = new double[N];
            double low = temperature.Min();
            double high = temperature.Max();
            for (int i = 0; i < N; i++)
            {
                double shade = 0.3 + 0.5 * (temperature[i] - low) / Math.Max(high - low, 1e-9);
                isotherms[i] = Math.Floor((temperature[i] - AmbientK) / 25.0) % 2.0 == 0.0 ? shade : 0.6 * shade;
            }

            DrawMap(canvas, 0, temperature, low, high, Hot);
            DrawMap(canvas, 1, isotherms, 0.0, 1.0, Grey);
            DrawPlot(canvas, 2, temperature.AsSpan(row * Panel, Panel).ToArray(), 1.0, 0.3, 0.1);
        }

        /// <summary>
        /// Three-step phase shifting (0, 2π/3, 4π/3): tan φ = √3 (I3 - I2) / (2 I1 - I2 - I3).
        /// </summary>
        private static double WrappedPhase(int x, int y, double heightCm)
        {
            double i1 = Intensity(x, y, 0, true, heightCm);
            double i2 = Intensity(x, y, 1, true, heightCm);
            double i3 = Intensity(x, y, 2, true, heightCm);
            return Math.Atan2(Math.Sqrt(3.0) * (i3 - i2), 2.0 * i1 - i2 - i3);
        }

        /// <summary>
        /// Index change δn(r) from the optical path difference of each row, taken as the Abel
        /// projection of a field symmetric about the centre column:
        /// δn(r) = -1/π ∫ OPD'(s) / sqrt(s² - r²) ds; pixel centres lie at r = j + 1/2 from the axis.
        /// </summary>
        private static double[] InverseAbel(double[] opd)
        {
            const int Half = Panel / 2;
            double[] result = new double[N];
            double[] profile = new double[Half + 1];
            for (int y = 0; y < Panel; y++)
            {
                for (int j = 0; j <= Half; j++)
                {
                    int right = Math.Min(Half + j, Panel - 1);
                    int left = Math.Max(Half - 1 - j, 0);
                    profile[j] = 0.5 * (opd[y * Panel + right] + opd[y * Panel + left]);
                }

                for (int r = 0; r < Half; r++)
                {
                    double sum = 0.0;
                    for (int s = r; s < Half; s++)
                    {
                        double slope = (profile[s + 1] - profile[s]) / PixelM;
                        double sMid = (s + 1.0) * PixelM;
                        double rM = (r + 0.5) * PixelM;
                        sum += slope * PixelM / Math.Sqrt(sMid * sMid - rM * rM);
                    }

                    double dn = -sum / Math.PI;
                    result[y * Panel + Math.Min(Half + r, Panel - 1)] = dn;
                    result[y * Panel + Math.Max(Half - 1 - r, 0)] = dn;
                }
            }

            return result;
        }

        // ---- Drawing ----

        private static void DrawMap(Canvas canvas, int panel, double[] values, double low, double high, Func<double, (double, double, double)> colours)
        {
            double range = high - low;
            for (int y = 0; y < Panel; y++)
            {
                for (int x = 0; x < Panel; x++)
                {
                    double t = range > 1e-30 ? (values[y * Panel + x] - low) / range : 0.5;
                    (double r, double g, double b) = colours(Math.Clamp(t, 0.0, 1.0));
                    canvas.Set(panel, x, y, r, g, b);
                }
            }
        }

        /// <summary>
        /// A line plot of 400 values on a dark panel, with axes and a zero line when it is in range.
        /// </summary>
        private static void DrawPlot(Canvas canvas, int panel, double[] values, double r, double g, double b)
        {
            const int Margin = 24;
            const int Size = Panel - 2 * Margin;
            for (int y = 0; y < Panel; y++)
            {
                for (int x = 0; x < Panel; x++)
                {
                    bool axis = (x == Margin && y >= Margin) || (y == Margin && x >= Margin);
                    double v = axis ? 0.55 : 0.1;
                    canvas.Set(panel, x, y, v, v, v);
                }
            }

            double low = values.Min();
            double high = values.Max();
            double range = high - low > 1e-30 ? high - low : 1.0;
            if (low < 0.0 && high > 0.0)
            {
                int zero = Margin + (int)Math.Round(-low / range * Size);
                for (int x = Margin; x < Margin + Size; x += 4)
                {
                    canvas.Set(panel, x, zero, 0.4, 0.4, 0.4);
                }
            }

            int previous = -1;
            for (int i = 0; i < values.Length; i++)
            {
                int x = Margin + (int)Math.Round(i * (Size - 1.0) / (values.Length - 1));
                int y = Margin + (int)Math.Round((values[i] - low) / range * Size);
                int from = previous < 0 ? y : Math.Min(previous, y);
                int to = previous < 0 ? y : Math.Max(previous, y);
                for (int yy = from; yy <= to; yy++)
                {
                    canvas.Set(panel, x, yy, r, g, b);
                    canvas.Set(panel, x + 1, yy, r, g, b);
                }

                previous = y;
            }
        }

        private static (double, double, double) Grey(double t)
        {
            return (t, t, t);
        }

        private static (double, double, double) Jet(double t)
        {
            return (Ramp(1.5 - Math.Abs(4.0 * t - 3.0)), Ramp(1.5 - Math.Abs(4.0 * t - 2.0)), Ramp(1.5 - Math.Abs(4.0 * t - 1.0)));
        }

        private static (double, double, double) Diverging(double t)
        {
            return t < 0.5 ? (2.0 * t, 2.0 * t, 1.0) : (1.0, 2.0 - 2.0 * t, 2.0 - 2.0 * t);
        }

        private static (double, double, double) Cool(double t)
        {
            return (0.1 + 0.3 * t, 0.2 + 0.8 * t, 0.5 + 0.5 * t);
        }

        private static (double, double, double) Hot(double t)
        {
            return (Ramp(3.0 * t), Ramp(3.0 * t - 1.0), Ramp(3.0 * t - 2.0));
        }

        private static double Ramp(double v)
        {
            return Math.Clamp(v, 0.0, 1.0);
        }

        private static double Wrap(double angle)
        {
            return angle - 2.0 * Math.PI * Math.Round(angle / (2.0 * Math.PI));
        }

        private static double[] ColumnOf(double[] values, int x)
        {
            double[] column = new double[Panel];
            for (int y = 0; y < Panel; y++)
            {
                column[y] = values[y * Panel + x];
            }

            return column;
        }

        /// <summary>
        /// Writes pixels of the three panels into the RGB24 frame, brightness times the gain.
        /// </summary>
        private readonly struct Canvas
        {
            private readonly byte[] frame;
            private readonly double scale;

            public Canvas(byte[] frame, double scale)
            {
                this.frame = frame;
                this.scale = scale;
            }

            public void Set(int panel, int x, int y, double r, double g, double b)
            {
                if (x < 0 || x >= Panel || y < 0 || y >= Panel)
                {
                    return;
                }

                int offset = (y * Width + panel * Panel + x) * 3;
                frame[offset] = ToByte(r);
                frame[offset + 1] = ToByte(g);
                frame[offset + 2] = ToByte(b);
            }

            private byte ToByte(double v)
            {
                return (byte)Math.Clamp(Math.Round(255.0 * v * scale), 0.0, 255.0);
            }
        }
    }
}
