/*
 * Parses color strings into System.Drawing colors. FromName accepts color names or '#' hex values,
 * each with an optional '%' suffix giving opacity as a percentage, which GetAlphaFromName strips
 * before parsing.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace Renrilio.Torravo.WebToolkit
{
    static class ColorHelper
    {
        public static double Percent(this byte value, int percent)
        {
            // Multiplies as integers, then divides as a double, so 255 at 50 percent gives 127.5,
            // which GetAlphaFromName truncates to 127.
            return value * percent / 100.0;
        }

        public static int Clamp(this int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }
            else if (value > max)
            {
                return max;
            }
            return value;
        }

        public static Color FromName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                name = "Black";
            }

            int alpha = GetAlphaFromName(ref name);

            if (name.Length > 0 && name[0] == '#')
            {
                // Keeps at most 8 hex digits after the '#'; the alpha suffix is already cut off
                // by GetAlphaFromName.
                name = name.Substring(1, Math.Min(8, name.Length - 1));

                // Pads short hex on the left with the opaque-black prefix, so "#336699" becomes
                // "ff336699" and "#fff" becomes "ff000fff".
                string header = "ff000000".Substring(0, 8 - name.Length);

                name = name.Insert(0, header);
            }

            Color color;

            int value;
            // Text without '#' that still reads as hex, such as "00ff00", is also taken as an ARGB
            // number, so its alpha byte is zero.
            if (int.TryParse(name, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
            {
                color = Color.FromArgb(Convert.ToInt32(name, 16));
            }
            else
            {
                color = Color.FromName(name);
            }

            // A value of -1 means there was no usable suffix, so the alpha that came from parsing
            // is kept.
            if (alpha >= 0)
            {
                color = Color.FromArgb(alpha, color.R, color.G, color.B);
            }

            return color;
        }

        private static int GetAlphaFromName(ref string name)
        {
            int alpha = -1;

            int index = name.IndexOf('%');

            if (index >= 0)
            {
                string alphaString = name.Substring(index + 1);

                name = name.Substring(0, index);

                int intAlpha;
                if (!string.IsNullOrWhiteSpace(alphaString) && int.TryParse(alphaString, NumberStyles.Number, CultureInfo.InvariantCulture, out intAlpha))
                {
                    // The percentage is clamped to 0..100, so "Red%150" gives 255 and "Red%-5"
                    // gives 0.
                    alpha = (int)Percent(255, intAlpha.Clamp(0, 100));
                }
            }

            return alpha;
        }
    }
}
