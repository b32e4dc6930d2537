// Stand-in for Silverlight's System.Windows.Media, .Media.Imaging and .Media.Animation, the phone's SaveJpeg
// extension and the WriteableBitmapEx extension methods. Pictures are decoded and encoded (JPEG, PNG) with
// SixLabors.ImageSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Media.Animation;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace System.Windows.Media
{
    public enum AlignmentX
    {
        Left,
        Center,
        Right
    }

    public enum AlignmentY
    {
        Top,
        Center,
        Bottom
    }

    public enum Stretch
    {
        None,
        Fill,
        Uniform,
        UniformToFill
    }

    public enum MediaElementState
    {
        Closed,
        Opening,
        Buffering,
        Playing,
        Paused,
        Stopped,
        Individualizing,
        AcquiringLicense
    }

    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }

        public override string ToString()
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
        }
    }

    public static class Colors
    {
        public static Color Black { get { return Color.FromArgb(255, 0, 0, 0); } }
        public static Color White { get { return Color.FromArgb(255, 255, 255, 255); } }
        public static Color Transparent { get { return Color.FromArgb(0, 255, 255, 255); } }
    }

    public class FontFamily
    {
        public FontFamily(string familyName)
        {
            Source = familyName;
        }

        public string Source { get; private set; }

        public override string ToString()
        {
            return Source;
        }
    }

    public abstract class Brush : DependencyObject
    {
        public double Opacity { get; set; } = 1;
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush()
        {
        }

        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }
    }

    public abstract class TileBrush : Brush
    {
        public AlignmentX AlignmentX { get; set; } = AlignmentX.Center;
        public AlignmentY AlignmentY { get; set; } = AlignmentY.Center;
        public Stretch Stretch { get; set; } = Stretch.Fill;
    }

    public sealed class ImageBrush : TileBrush
    {
        private ImageSource m_ImageSource;

        // Raises ImageOpened when its picture opens (through the dispatcher when it is open already).
        public ImageSource ImageSource
        {
            get { return m_ImageSource; }
            set
            {
                m_ImageSource = value;
                if (value is Imaging.BitmapImage bitmap)
                {
                    bitmap.ImageOpened += (s, e) => Opened(bitmap);
                    if (bitmap.IsOpened)
                    {
                        Dispatcher.BeginInvoke(() => Opened(bitmap));
                    }
                }
            }
        }

        private void Opened(ImageSource bitmap)
        {
            if (m_ImageSource == bitmap)
            {
                ImageOpened?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
            }
        }

        public event EventHandler<RoutedEventArgs> ImageOpened;
    }

    public abstract class ImageSource : DependencyObject
    {
    }

    public abstract class Geometry : DependencyObject
    {
    }

    public sealed class RectangleGeometry : Geometry
    {
        public Rect Rect { get; set; }
    }

    public abstract class GeneralTransform : DependencyObject
    {
    }

    public abstract class Transform : GeneralTransform
    {
    }

    public sealed class TranslateTransform : Transform
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public sealed class ScaleTransform : Transform
    {
        public double ScaleX { get; set; } = 1;
        public double ScaleY { get; set; } = 1;
        public double CenterX { get; set; }
        public double CenterY { get; set; }
    }

    public sealed class CompositeTransform : Transform
    {
        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public double ScaleX { get; set; } = 1;
        public double ScaleY { get; set; } = 1;
        public double Rotation { get; set; }
        public double TranslateX { get; set; }
        public double TranslateY { get; set; }
    }

    public static class VisualTreeHelper
    {
        public static DependencyObject GetParent(DependencyObject reference)
        {
            FrameworkElement element = reference as FrameworkElement;
            return element == null ? null : element.Parent;
        }
    }
}

namespace System.Windows.Media.Imaging
{
    [Flags]
    public enum BitmapCreateOptions
    {
        None = 0,
        DelayCreation = 2,
        IgnoreImageCache = 8,
        BackgroundCreation = 16
    }

    public class DownloadProgressEventArgs : EventArgs
    {
        public int Progress { get; internal set; }
    }

    public abstract class BitmapSource : ImageSource
    {
        // ARGB pixels, premultiplied as on the phone; null until the image is decoded
        internal int[] m_Pixels;

        public int PixelWidth { get; internal set; }
        public int PixelHeight { get; internal set; }

        // Decodes the JPEG or PNG at once; a BitmapImage then raises ImageOpened (or ImageFailed).
        public void SetSource(Stream streamSource)
        {
            MemoryStream copy = new MemoryStream();
            streamSource.CopyTo(copy);
            Exception error = Decode(copy.ToArray());
            Dispatcher.BeginInvoke(() => Decoded(error));
        }

        internal virtual void Decoded(Exception error)
        {
        }

        // null when the bytes are a picture, else why not
        internal Exception Decode(byte[] encoded)
        {
            try
            {
                using (SixLabors.ImageSharp.Image<Rgba32> image = SixLabors.ImageSharp.Image.Load<Rgba32>(encoded))
                {
                    int[] pixels = new int[image.Width * image.Height];
                    for (int y = 0; y < image.Height; y++)
                    {
                        for (int x = 0; x < image.Width; x++)
                        {
                            Rgba32 p = image[x, y];
                            pixels[y * image.Width + x] = (p.A << 24) | (p.R * p.A / 255 << 16) | (p.G * p.A / 255 << 8) | (p.B * p.A / 255);
                        }
                    }
                    PixelWidth = image.Width;
                    PixelHeight = image.Height;
                    m_Pixels = pixels;
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }
    }

    public sealed class BitmapImage : BitmapSource
    {
        private static readonly HttpClient m_Http = new HttpClient();
        private Uri m_UriSource;

        public BitmapImage()
        {
        }

        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }

        // An http(s) address is downloaded off the UI thread, then decoded on it; the app's own
        // files (relative addresses) are not shipped, so they load nothing.
        public Uri UriSource
        {
            get { return m_UriSource; }
            set
            {
                m_UriSource = value;
                if (value != null && value.IsAbsoluteUri && (value.Scheme == Uri.UriSchemeHttp || value.Scheme == Uri.UriSchemeHttps))
                {
                    System.Windows.Threading.Dispatcher dispatcher = Dispatcher;
                    m_Http.GetByteArrayAsync(value).ContinueWith(download => dispatcher.BeginInvoke(() =>
                    {
                        if (m_UriSource == value)
                        {
                            Decoded(download.IsFaulted ? download.Exception.InnerException : download.IsCanceled ? new TaskCanceledException() : Decode(download.Result));
                        }
                    }));
                }
            }
        }

        /// <summary>
        /// CreateOptions is only stored and never read. Decoding starts as soon as UriSource or
        /// SetSource is set, even with DelayCreation, and runs on the dispatcher even with
        /// BackgroundCreation. In Silverlight, BackgroundCreation decodes on a background thread.
        /// </summary>
        public BitmapCreateOptions CreateOptions { get; set; } = BitmapCreateOptions.DelayCreation;

        // true once ImageOpened has been raised
        internal bool IsOpened { get; private set; }

        public event EventHandler<RoutedEventArgs> ImageOpened;
        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;
        /// <summary>
        /// DownloadProgress is never raised here. In Silverlight it reports the percentage
        /// downloaded while an address is fetched.
        /// </summary>
        public event EventHandler<DownloadProgressEventArgs> DownloadProgress;

        internal override void Decoded(Exception error)
        {
            if (error == null)
            {
                IsOpened = true;
                ImageOpened?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
            }
            else
            {
                ImageFailed?.Invoke(this, new ExceptionRoutedEventArgs(error));
            }
        }
    }

    public sealed class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            m_Pixels = new int[pixelWidth * pixelHeight];
        }

        public WriteableBitmap(BitmapSource source)
        {
            PixelWidth = source.PixelWidth;
            PixelHeight = source.PixelHeight;
            m_Pixels = source.m_Pixels != null ? (int[])source.m_Pixels.Clone() : new int[PixelWidth * PixelHeight];
        }

        public int[] Pixels
        {
            get { return m_Pixels; }
        }

        /// <summary>
        /// This body is empty, so nothing is redrawn. In Silverlight, Invalidate makes the bitmap
        /// repaint on screen with whatever has been written to Pixels.
        /// </summary>
        public void Invalidate()
        {
        }

        // Draws only an Image showing a decoded picture, at the top left, sized by its Width/Height
        // (else this bitmap's), the picture placed in it by its Stretch, nearest pixel; anything else
        // draws nothing.
        public void Render(UIElement element, Transform transform)
        {
            // The transform argument is never read here, so the image is not moved, scaled or
            // rotated. Silverlight applies the transform to the element before drawing it into the
            // bitmap.
            System.Windows.Controls.Image image = element as System.Windows.Controls.Image;
            BitmapSource source = image?.Source as BitmapSource;
            if (source?.m_Pixels == null || source.PixelWidth == 0 || source.PixelHeight == 0)
            {
                return;
            }
            int w = double.IsNaN(image.Width) ? PixelWidth : (int)image.Width;
            int h = double.IsNaN(image.Height) ? PixelHeight : (int)image.Height;
            double sx = (double)w / source.PixelWidth, sy = (double)h / source.PixelHeight;
            Stretch stretch = image.Stretch;
            if (stretch != Stretch.Fill)
            {
                sx = sy = stretch == Stretch.None ? 1 : stretch == Stretch.Uniform ? Math.Min(sx, sy) : Math.Max(sx, sy);
            }
            // the picture is centred in the element, and cut to it
            double left = (w - source.PixelWidth * sx) / 2, top = (h - source.PixelHeight * sy) / 2;
            for (int y = 0; y < Math.Min(h, PixelHeight); y++)
            {
                for (int x = 0; x < Math.Min(w, PixelWidth); x++)
                {
                    int px = (int)Math.Floor((x - left) / sx), py = (int)Math.Floor((y - top) / sy);
                    if (px >= 0 && py >= 0 && px < source.PixelWidth && py < source.PixelHeight)
                    {
                        m_Pixels[y * PixelWidth + x] = source.m_Pixels[py * source.PixelWidth + px];
                    }
                }
            }
        }
    }

    // The phone's JPEG extension (Microsoft.Phone.dll).
    public static class Extensions
    {
        // Writes the pixels as a JPEG, scaled to the target size; orientation is not applied.
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            using (SixLabors.ImageSharp.Image<Rgba32> image = new SixLabors.ImageSharp.Image<Rgba32>(bitmap.PixelWidth, bitmap.PixelHeight))
            {
                for (int i = 0; i < bitmap.Pixels.Length; i++)
                {
                    int p = bitmap.Pixels[i];
                    int a = (p >> 24) & 0xFF;
                    Func<int, byte> straight = shift => (byte)(a == 0 ? 0 : Math.Min(255, ((p >> shift) & 0xFF) * 255 / a));
                    image[i % bitmap.PixelWidth, i / bitmap.PixelWidth] = new Rgba32(straight(16), straight(8), straight(0), (byte)a);
                }
                if (targetWidth != image.Width || targetHeight != image.Height)
                {
                    image.Mutate(c => c.Resize(targetWidth, targetHeight));
                }
                image.SaveAsJpeg(targetStream, new JpegEncoder { Quality = quality });
            }
        }
    }

    // The WriteableBitmapEx extensions the app uses, working on Pixels.
    public static class WriteableBitmapExtensions
    {
        public static void FillRectangle(this WriteableBitmap bmp, int x1, int y1, int x2, int y2, Color color)
        {
            int w = bmp.PixelWidth;
            int h = bmp.PixelHeight;
            if ((x1 < 0 && x2 < 0) || (y1 < 0 && y2 < 0) || (x1 >= w && x2 >= w) || (y1 >= h && y2 >= h))
            {
                return;
            }
            x1 = Math.Clamp(x1, 0, w - 1);
            y1 = Math.Clamp(y1, 0, h - 1);
            x2 = Math.Clamp(x2, 0, w - 1);
            y2 = Math.Clamp(y2, 0, h - 1);
            int argb = Premultiply(color);
            int[] pixels = bmp.Pixels;
            for (int y = y1; y <= y2; y++)
            {
                for (int x = x1; x <= x2; x++)
                {
                    pixels[y * w + x] = argb;
                }
            }
        }

        // Copies sourceRect of source onto destRect of bmp, scaled (nearest pixel), alpha-blended.
        public static void Blit(this WriteableBitmap bmp, Rect destRect, WriteableBitmap source, Rect sourceRect)
        {
            int dw = (int)destRect.Width;
            int dh = (int)destRect.Height;
            if (dw <= 0 || dh <= 0)
            {
                return;
            }
            int[] dest = bmp.Pixels;
            int[] src = source.Pixels;
            for (int j = 0; j < dh; j++)
            {
                int y = (int)destRect.Y + j;
                int sy = (int)(sourceRect.Y + j * sourceRect.Height / dh);
                if (y < 0 || y >= bmp.PixelHeight || sy < 0 || sy >= source.PixelHeight)
                {
                    continue;
                }
                for (int i = 0; i < dw; i++)
                {
                    int x = (int)destRect.X + i;
                    int sx = (int)(sourceRect.X + i * sourceRect.Width / dw);
                    if (x < 0 || x >= bmp.PixelWidth || sx < 0 || sx >= source.PixelWidth)
                    {
                        continue;
                    }
                    int s = src[sy * source.PixelWidth + sx];
                    int sa = (s >> 24) & 0xFF;
                    if (sa == 255)
                    {
                        dest[y * bmp.PixelWidth + x] = s;
                    }
                    else if (sa != 0)
                    {
                        dest[y * bmp.PixelWidth + x] = Over(s, dest[y * bmp.PixelWidth + x], sa);
                    }
                }
            }
        }

        // The raw ARGB ints, four bytes each in memory order.
        public static byte[] ToByteArray(this WriteableBitmap bmp)
        {
            byte[] result = new byte[bmp.Pixels.Length * 4];
            Buffer.BlockCopy(bmp.Pixels, 0, result, 0, result.Length);
            return result;
        }

        private static int Premultiply(Color color)
        {
            int a = color.A + 1;
            return (color.A << 24) | (((color.R * a) >> 8) << 16) | (((color.G * a) >> 8) << 8) | ((color.B * a) >> 8);
        }

        // Premultiplied source-over.
        private static int Over(int s, int d, int sa)
        {
            int result = 0;
            for (int shift = 0; shift <= 24; shift += 8)
            {
                int sc = (s >> shift) & 0xFF;
                int dc = (d >> shift) & 0xFF;
                result |= Math.Min(255, sc + dc * (255 - sa) / 255) << shift;
            }
            return result;
        }
    }
}

namespace System.Windows.Media.Animation
{
    public struct KeyTime
    {
        public TimeSpan TimeSpan { get; private set; }

        public static KeyTime FromTimeSpan(TimeSpan timeSpan)
        {
            return new KeyTime { TimeSpan = timeSpan };
        }

        public static implicit operator KeyTime(TimeSpan timeSpan)
        {
            return FromTimeSpan(timeSpan);
        }
    }

    public struct RepeatBehavior
    {
        private bool m_Forever;

        public RepeatBehavior(double count)
        {
            m_Forever = false;
            Count = count;
        }

        public static RepeatBehavior Forever
        {
            get { return new RepeatBehavior { m_Forever = true }; }
        }

        public double Count { get; private set; }

        public bool HasCount
        {
            get { return !m_Forever && Count > 0; }
        }

        internal bool IsForever
        {
            get { return m_Forever; }
        }
    }

    public enum EasingMode
    {
        EaseOut,
        EaseIn,
        EaseInOut
    }

    public interface IEasingFunction
    {
        double Ease(double normalizedTime);
    }

    public abstract class EasingFunctionBase : DependencyObject, IEasingFunction
    {
        public EasingMode EasingMode { get; set; }

        public double Ease(double normalizedTime)
        {
            double t = normalizedTime;
            switch (EasingMode)
            {
                case EasingMode.EaseIn:
                    return EaseInCore(t);
                case EasingMode.EaseOut:
                    return 1 - EaseInCore(1 - t);
                default:
                    return t < 0.5 ? EaseInCore(2 * t) / 2 : (1 - EaseInCore(2 - 2 * t)) / 2 + 0.5;
            }
        }

        protected abstract double EaseInCore(double normalizedTime);
    }

    public class QuadraticEase : EasingFunctionBase
    {
        protected override double EaseInCore(double t)
        {
            return t * t;
        }
    }

    public class CubicEase : EasingFunctionBase
    {
        protected override double EaseInCore(double t)
        {
            return t * t * t;
        }
    }

    public class ExponentialEase : EasingFunctionBase
    {
        public double Exponent { get; set; } = 2;

        protected override double EaseInCore(double t)
        {
            return Exponent == 0 ? t : (Math.Exp(Exponent * t) - 1) / (Math.Exp(Exponent) - 1);
        }
    }

    public abstract class Timeline : DependencyObject
    {
        public Duration Duration { get; set; }
        public TimeSpan? BeginTime { get; set; } = TimeSpan.Zero;
        public bool AutoReverse { get; set; }
        public RepeatBehavior RepeatBehavior { get; set; } = new RepeatBehavior(1);

        public event EventHandler Completed;

        // The value the animation leaves on its target; null when it sets none.
        internal virtual object EndValue
        {
            get { return null; }
        }

        internal void RaiseCompleted()
        {
            if (Completed != null)
            {
                Completed(this, EventArgs.Empty);
            }
        }
    }

    public sealed class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
        public double? By { get; set; }
        public IEasingFunction EasingFunction { get; set; }

        internal override object EndValue
        {
            // Here a By without From gives null, so Begin leaves the property untouched.
            // Silverlight instead animates from the property's current value to that value plus
            // By.
            get { return To.HasValue ? (object)To.Value : (From.HasValue && By.HasValue ? (object)(From.Value + By.Value) : null); }
        }
    }

    public abstract class DoubleKeyFrame : DependencyObject
    {
        public KeyTime KeyTime { get; set; }
        public double Value { get; set; }
    }

    public sealed class DiscreteDoubleKeyFrame : DoubleKeyFrame
    {
    }

    public sealed class LinearDoubleKeyFrame : DoubleKeyFrame
    {
    }

    public sealed class EasingDoubleKeyFrame : DoubleKeyFrame
    {
        public IEasingFunction EasingFunction { get; set; }
    }

    public sealed class DoubleAnimationUsingKeyFrames : Timeline
    {
        public List<DoubleKeyFrame> KeyFrames { get; } = new List<DoubleKeyFrame>();

        // The last frame in XAML order is taken as the final one.
        internal override object EndValue
        {
            get { return KeyFrames.Count == 0 ? null : (object)KeyFrames[KeyFrames.Count - 1].Value; }
        }
    }

    public abstract class ObjectKeyFrame : DependencyObject
    {
        public KeyTime KeyTime { get; set; }
        public object Value { get; set; }
    }

    public sealed class DiscreteObjectKeyFrame : ObjectKeyFrame
    {
    }

    public sealed class ObjectAnimationUsingKeyFrames : Timeline
    {
        public List<ObjectKeyFrame> KeyFrames { get; } = new List<ObjectKeyFrame>();

        internal override object EndValue
        {
            get { return KeyFrames.Count == 0 ? null : KeyFrames[KeyFrames.Count - 1].Value; }
        }
    }

    public sealed class Storyboard : Timeline
    {
        public static readonly DependencyProperty TargetNameProperty = DependencyProperty.RegisterAttached("TargetName", typeof(string), typeof(Storyboard));
        public static readonly DependencyProperty TargetPropertyProperty = DependencyProperty.RegisterAttached("TargetProperty", typeof(PropertyPath), typeof(Storyboard));
        private static readonly DependencyProperty TargetProperty = DependencyProperty.RegisterAttached("Target", typeof(DependencyObject), typeof(Storyboard));

        private int m_Run;
        private bool m_Active;
        private bool m_Paused;

        public List<Timeline> Children { get; } = new List<Timeline>();

        // The element whose names TargetName refers to; the XAML loader sets it.
        internal FrameworkElement NameScope { get; set; }

        public static void SetTargetName(Timeline element, string name)
        {
            element.SetValue(TargetNameProperty, name);
        }

        public static string GetTargetName(Timeline element)
        {
            return (string)element.GetValue(TargetNameProperty);
        }

        public static void SetTargetProperty(Timeline element, PropertyPath path)
        {
            element.SetValue(TargetPropertyProperty, path);
        }

        public static PropertyPath GetTargetProperty(Timeline element)
        {
            return (PropertyPath)element.GetValue(TargetPropertyProperty);
        }

        public static void SetTarget(Timeline timeline, DependencyObject target)
        {
            timeline.SetValue(TargetProperty, target);
        }

        // No timing: each animation's end value is set at once, Completed follows through the dispatcher.
        public void Begin()
        {
            foreach (Timeline child in Children)
            {
                object target = child.GetValue(TargetProperty) ?? GetValue(TargetProperty);
                string name = GetTargetName(child) ?? GetTargetName(this);
                if (target == null && name != null && NameScope != null)
                {
                    target = NameScope.FindName(name);
                }
                PropertyPath path = GetTargetProperty(child) ?? GetTargetProperty(this);
                object value = child.EndValue;
                if (target != null && path != null && value != null)
                {
                    SetPath(target, path.Path, value);
                }
            }
            m_Active = true;
            m_Paused = false;
            QueueCompleted();
        }

        /// <summary>
        /// Stop leaves the values that Begin wrote on the targets, and only cancels the queued
        /// Completed by bumping m_Run. In Silverlight, Stop removes the animated values, so each
        /// property returns to its value from before the storyboard began.
        /// </summary>
        public void Stop()
        {
            m_Active = false;
            m_Paused = false;
            m_Run++;
        }

        public void Pause()
        {
            // Pause only holds back Completed, because Begin has already written the end values.
            // In Silverlight, Pause freezes the animated properties at their current in-between
            // values.
            m_Paused = true;
        }

        public void Resume()
        {
            if (m_Paused)
            {
                m_Paused = false;
                QueueCompleted();
            }
        }

        private void QueueCompleted()
        {
            if (!m_Active || RepeatBehavior.IsForever)
            {
                return;
            }
            int run = ++m_Run;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (run == m_Run && m_Active && !m_Paused)
                {
                    m_Active = false;
                    foreach (Timeline child in Children)
                    {
                        child.RaiseCompleted();
                    }
                    RaiseCompleted();
                }
            }));
        }

        // A path such as "Opacity" or "(UIElement.RenderTransform).(CompositeTransform.TranslateX)":
        // owner type names are skipped, properties are followed, the last one is set.
        private static void SetPath(object target, string path, object value)
        {
            string[] parts = path.Replace("(", "").Replace(")", "").Split('.');
            object current = target;
            for (int i = 0; i < parts.Length && current != null; i++)
            {
                PropertyInfo property = null;
                for (Type type = current.GetType(); type != null && property == null; type = type.BaseType)
                {
                    property = type.GetProperty(parts[i], BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                }
                if (property == null)
                {
                    continue;
                }
                if (i < parts.Length - 1)
                {
                    current = property.GetValue(current);
                }
                else if (property.CanWrite)
                {
                    Type propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    property.SetValue(current, propertyType.IsInstanceOfType(value) ? value : Convert.ChangeType(value, propertyType));
                }
            }
        }
    }
}
