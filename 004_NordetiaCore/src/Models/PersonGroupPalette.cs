using System;

namespace Nordetia.Core.Models
{
    /// <summary>
    /// Predetermined palette for person groups (16 fixed slots), used instead of random assignment so
    /// each group gets a visibly distinct swatch. A group stores only an integer ColorIndex (0-15), and
    /// Hex[i] resolves it, so every view shows the same color for a given ColorIndex.
    /// </summary>
    public static class PersonGroupPalette
    {
        public const int Size = 16;

        // display order = ColorIndex order, so index N in this array is exactly the color a row shows
        // when its stored ColorIndex == N.
        public static readonly string[] Hex = new[]
        {
            "#E53935", // 0  red
            "#D81B60", // 1  magenta
            "#8E24AA", // 2  purple
            "#5E35B1", // 3  purple-blue
            "#3949AB", // 4  blue-purple / indigo
            "#1E88E5", // 5  blue
            "#039BE5", // 6  cyan
            "#00897B", // 7  teal
            "#43A047", // 8  green
            "#7CB342", // 9  yellow-green
            "#C0CA33", // 10 lime
            "#FDD835", // 11 yellow
            "#FB8C00", // 12 orange
            "#F4511E", // 13 burnt orange
            "#6D4C41", // 14 brown
            "#546E7A", // 15 desaturated slate
        };

        /// <summary>Normalizes any int into the valid 0-15 range (defensive against stale/out-of-range stored values).</summary>
        public static int Normalize(int index)
        {
            // In C#, % keeps the sign of the dividend, so negative values need the correction.
            // Example: -1 % 16 = -1, plus 16 gives 15; and 17 gives 1.
            var n = index % Size;
            return n < 0 ? n + Size : n;
        }

        /// <summary>
        /// The color index following the most recently used one, wrapping around after the last slot.
        /// </summary>
        public static int Next(int lastUsed)
        {
            return Normalize(lastUsed + 1);
        }

        public static string GetHex(int index)
        {
            return Hex[Normalize(index)];
        }

        /// <summary>
        /// Parses the hex string two characters per channel. Example: "#E53935" gives (229, 57,
        /// 53).
        /// </summary>
        public static (byte r, byte g, byte b) GetRgb(int index)
        {
            var hex = GetHex(index).TrimStart('#');
            return (Convert.ToByte(hex.Substring(0, 2), 16), Convert.ToByte(hex.Substring(2, 2), 16), Convert.ToByte(hex.Substring(4, 2), 16));
        }

        /// <summary>
        /// Whether white text reads better than black text on this palette color (standard
        /// perceptual-luminance weighted brightness formula).
        /// </summary>
        public static bool UseLightForeground(int index)
        {
            var rgb = GetRgb(index);
            double brightness = 0.299 * rgb.r + 0.587 * rgb.g + 0.114 * rgb.b;
            // The 160 threshold decides whether light or dark text is used. Example: red #E53935
            // gives a brightness of about 107, so it gets light text.
            return brightness < 160;
        }
    }
}
