/*
 * Text and image helpers. Regex filters strip input down to hex digits, decimal digits or
 * signed-number characters, StringToHex turns hex text into one byte, and BitmapToImageSource
 * re-encodes a GDI+ bitmap as a WPF image.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;

namespace _2006_ToFLiDAR
{
    class RenvitraConversion
    {
        // HexToByteConverter
        public static byte StringToHex(string Data)
        {
            // Parses to int and then narrows: "1A" gives 26, while "1FF" gives 511, which the
            // unchecked cast truncates to 255. Empty or non-hex text throws FormatException.
            return (byte)int.Parse(Data, System.Globalization.NumberStyles.HexNumber);
        }

        public static string IDFiltering(string Data)
        {
            string StrFilter = @"[^0-9a-fA-F]+";

            // Removes every run of non-hex characters, so "0x1G" becomes "01".
            string result = Regex.Replace(Data, StrFilter, "");

            return result;
        }

        public static string ValueFiltering(string Data)
        {
            string StrFilter = @"[^0-9]+";

            string result = Regex.Replace(Data, StrFilter, "");

            return result;
        }

        public static string NumCharFiltering(string Data)
        {
            // Keeps digits and signs wherever they appear, so "a-1b2" becomes "-12".
            string StrFilter = @"[^0-9\+\-]+";

            string result = Regex.Replace(Data, StrFilter, "");

            return result;
        }
        
        // BitmapToBitmapImageConverter
        public static BitmapImage BitmapToImageSource(System.Drawing.Bitmap bitmap)
        {
            using (System.IO.MemoryStream memory = new System.IO.MemoryStream())
            {
                bitmap.Save(memory, ImageFormat.Bmp);
                memory.Position = 0;
                BitmapImage bitmapimage = new BitmapImage();
                bitmapimage.BeginInit();
                bitmapimage.StreamSource = memory;
                // OnLoad makes EndInit decode the whole stream now. This is needed because the
                // using block disposes the stream when the method returns.
                bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapimage.EndInit();

                return bitmapimage;
            }
        }
    }
}
