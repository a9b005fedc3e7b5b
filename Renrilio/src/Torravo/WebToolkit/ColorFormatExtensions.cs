/*
 * Converts image color formats between the interface enum PixColorFormat, PixTools.ColorFormat and
 * the toolkit's own ColorFormat class. The two enum conversions cover only bilevel, 4-bit gray,
 * 8-bit gray and RGB, and anything else maps to Empty or Unknown.
 */
using PixTools;
using Renrilio.Torravo.WebCaptureInterfaces;

namespace Renrilio.Torravo.WebToolkit
{
  public static class ColorFormatExtensions
  {
    public static PixTools.ColorFormat ToColorFormat(this PixColorFormat color)
    {
      // Enum values not listed here, such as Unknown, fall through the switch to Empty.
      switch (color)
      {
        case PixColorFormat.BlackWhite :
          return PixTools.ColorFormat.BlackWhite0;

        case PixColorFormat.Gray4 :
          return PixTools.ColorFormat.Gray4White0;

        case PixColorFormat.Gray8 :
          return PixTools.ColorFormat.Gray8White0;

        case PixColorFormat.Rgb :
          return PixTools.ColorFormat.Rgb;
      }

      return PixTools.ColorFormat.Empty;
    }

    public static PixColorFormat ToPixColorFormatEnum(this PixTools.ColorFormat format)
    {
      // Three 8-bit samples count as RGB whatever the photometric value. Single-sample formats
      // also need MinIsBlack or MinIsWhite, and both give the same enum value, so polarity is
      // lost.
      if ((format.SamplesPerPixel == 3) && (format.BitsPerSample == 8))
      {
        return PixColorFormat.Rgb;
      }
      else if (format.SamplesPerPixel == 1)
      {
        if (format.BitsPerSample == 1)
        {
          if ((format.Photometric == PixTools.PixPhotometric.MinIsBlack) || (format.Photometric == PixTools.PixPhotometric.MinIsWhite))
          {
            return PixColorFormat.BlackWhite;
          }
        }
        if (format.BitsPerSample == 4)
        {
          if ((format.Photometric == PixTools.PixPhotometric.MinIsBlack) || (format.Photometric == PixTools.PixPhotometric.MinIsWhite))
          {
            return PixColorFormat.Gray4;
          }
        }
        if (format.BitsPerSample == 8)
        {
          if ((format.Photometric == PixTools.PixPhotometric.MinIsBlack) || (format.Photometric == PixTools.PixPhotometric.MinIsWhite))
          {
            return PixColorFormat.Gray8;
          }
        }
      }
      return PixColorFormat.Unknown;
    }

    public static ColorFormat ToPixColorFormat(this PixTools.ColorFormat format)
    {
      ColorFormat colorFormat = new Renrilio.Torravo.WebToolkit.ColorFormat();
      colorFormat.BitsPerSample = format.BitsPerSample;
      // The cast carries the numeric photometric value across to the other enum type without
      // checking that it is defined there.
      colorFormat.Photometric = (PixPhotometric)format.Photometric;
      colorFormat.SamplesPerPixel = format.SamplesPerPixel;

      return colorFormat;
    }
  }
}
