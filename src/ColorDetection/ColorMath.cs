using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TeldeLor.ColorDetection
{
    /// <summary>
    /// Colour measures of a picture, used to tint text and icons over album art.
    /// </summary>
    public static class ColorMath
    {
        /// <summary>
        /// The most common colour of the image's pixels, each channel taken to 16 levels and the
        /// pixels of the winning level averaged. An image with no pixels yet gives black.
        /// </summary>
        public static Color getDominantColor(Image img)
        {
            BitmapSource source = img.Source as BitmapSource;
            if (source == null || source.PixelWidth == 0 || source.PixelHeight == 0)
            {
                return Color.FromArgb(255, 0, 0, 0);
            }
            int[] pixels = new WriteableBitmap(source).Pixels;
            Dictionary<int, long[]> buckets = new Dictionary<int, long[]>();
            long[] best = null;
            foreach (int pixel in pixels)
            {
                int key = (pixel >> 4) & 0x0F0F0F;
                long[] sums;
                if (!buckets.TryGetValue(key, out sums))
                {
                    sums = new long[4];
                    buckets[key] = sums;
                }
                sums[0] += (pixel >> 16) & 0xFF;
                sums[1] += (pixel >> 8) & 0xFF;
                sums[2] += pixel & 0xFF;
                sums[3]++;
                if (best == null || sums[3] > best[3])
                {
                    best = sums;
                }
            }
            return Color.FromArgb(255, (byte)(best[0] / best[3]), (byte)(best[1] / best[3]), (byte)(best[2] / best[3]));
        }

        /// <summary>
        /// True when the colour's perceived luminance is above the middle.
        /// </summary>
        public static bool IsLightColor(Color color)
        {
            return (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) > 127.5;
        }
    }
}
