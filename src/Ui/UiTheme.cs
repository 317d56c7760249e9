/*
 * Holds the app's shared colours, fonts and button factories. Screens read them instead of
 * building their own, for example the result rows use Ok and Error, and the question panel uses
 * Canvas and Ink. Every member is static and built once, so all screens share the same values.
 */
using System.Drawing;

namespace SupportAgent.App
{
    /// <summary>The app's look: a light canvas, one brand colour, soft tinted chips.</summary>
    public static class UiTheme
    {
        /// <summary>
        /// Get-only static properties, so a screen can read these colours but never replace them
        /// for the others.
        /// </summary>
        public static Color Canvas { get; } = Color.FromArgb(246, 248, 251);
        public static Color CardSurface { get; } = Color.White;
        public static Color Line { get; } = Color.FromArgb(222, 227, 234);
        public static Color Ink { get; } = Color.FromArgb(30, 41, 59);
        public static Color Muted { get; } = Color.FromArgb(100, 116, 139);
        public static Color Idle { get; } = Color.FromArgb(148, 163, 184);
        public static Color Brand { get; } = Color.FromArgb(37, 99, 235);
        public static Color BrandSoft { get; } = Color.FromArgb(226, 236, 254);
        public static Color Ok { get; } = Color.FromArgb(22, 163, 74);
        public static Color OkSoft { get; } = Color.FromArgb(220, 246, 229);
        public static Color Warn { get; } = Color.FromArgb(217, 119, 6);
        public static Color WarnSoft { get; } = Color.FromArgb(254, 243, 219);
        public static Color WarnLine { get; } = Color.FromArgb(251, 211, 141);
        public static Color Error { get; } = Color.FromArgb(220, 38, 38);
        public static Color ErrorSoft { get; } = Color.FromArgb(254, 226, 226);
        public static Color ErrorLine { get; } = Color.FromArgb(252, 165, 165);

        /// <summary>
        /// The same Font objects are handed to every caller; disposing one would break every
        /// control that uses it.
        /// </summary>
        public static Font Body { get; } = new Font("Segoe UI", 9.5f);
        public static Font Strong { get; } = new Font("Segoe UI Semibold", 10.5f);

        /// <summary>The filled button of the main action.</summary>
        public static RoundButton NewPrimary(string text)
        {
            // Primary = true is the only difference from NewGhost; Ask uses it for the first
            // option and NewGhost for the rest.
            return new RoundButton { Text = text, Primary = true };
        }

        /// <summary>An outlined button for the other actions.</summary>
        public static RoundButton NewGhost(string text)
        {
            return new RoundButton { Text = text };
        }
    }
}
