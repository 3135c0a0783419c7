/*
 * Accumulates the frame times passed to Sample and formats them into one summary line on Report.
 * Report then resets the counters, so each line covers only the frames since the previous report.
 */
using System.Globalization;

namespace Disguise
{
    /// <summary>
    /// Frame-time samples, reported as one line of statistics.
    /// </summary>
    internal static class FrameMeter
    {
        private static int s_frames;
        private static double s_seconds;
        /// <summary>
        /// Starts at float.MaxValue so the first sample always becomes the minimum.
        /// </summary>
        private static float s_min = float.MaxValue;
        private static float s_max;

        internal static void Sample(float unscaledDeltaTime)
        {
            // Zero or negative times are dropped.
            if (unscaledDeltaTime <= 0f)
            {
                return;
            }

            s_frames++;
            s_seconds += unscaledDeltaTime;
            if (unscaledDeltaTime < s_min)
            {
                s_min = unscaledDeltaTime;
            }
            if (unscaledDeltaTime > s_max)
            {
                s_max = unscaledDeltaTime;
            }
        }

        internal static string Report()
        {
            // With no samples, null is returned instead of a line.
            if (s_frames == 0 || s_seconds <= 0d)
            {
                Reset();
                return null;
            }

            // For example, 120 frames over 2 s give an average of 16.67 ms and 60.0 FPS.
            double avgMs = s_seconds / s_frames * 1000d;
            double fps = s_frames / s_seconds;
            // The invariant culture keeps the decimal point a dot on every system locale.
            string line = string.Format(
                CultureInfo.InvariantCulture,
                "{0} frames in {1:0.00} s - avg {2:0.00} ms, min {3:0.00} ms, max {4:0.00} ms ({5:0.0} FPS)",
                s_frames, s_seconds, avgMs, s_min * 1000f, s_max * 1000f, fps);

            Reset();
            return line;
        }

        private static void Reset()
        {
            s_frames = 0;
            s_seconds = 0d;
            s_min = float.MaxValue;
            s_max = 0f;
        }
    }
}
