using System;
using System.Drawing;

namespace DriverSetup.App
{
    /// <summary>Screen scaling: the screen's DPI and the factor that fits the window on a small screen.</summary>
    internal static class UiFit
    {
        private static readonly Lazy<float> ScreenDpi = new Lazy<float>(() =>
        {
            try
            {
                using (var g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX;
            }
            catch (Exception) { return 96f; }
        });

        public static float Dpi { get { return ScreenDpi.Value; } }

        /// <summary>1 at design size; below 1 when the window is shrunk to fit.</summary>
        public static float Factor { get; set; } = 1f;

        /// <summary>A font size in points, scaled by the fit factor.</summary>
        public static float Pt(float points)
        {
            return points * Factor;
        }
    }
}
