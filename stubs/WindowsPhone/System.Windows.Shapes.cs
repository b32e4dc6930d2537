// Stand-in for Silverlight's System.Windows.Shapes, System.Windows.Documents and System.Windows.Ink.
using System.Windows.Media;

namespace System.Windows.Shapes
{
    public abstract class Shape : FrameworkElement
    {
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
        /// <summary>
        /// Starts at 0 here; Silverlight's StrokeThickness defaults to 1.
        /// </summary>
        public double StrokeThickness { get; set; }
        public Stretch Stretch { get; set; }
    }

    public sealed class Rectangle : Shape
    {
    }

    public sealed class Ellipse : Shape
    {
    }

    public sealed class Path : Shape
    {
        public Geometry Data { get; set; }
    }
}

namespace System.Windows.Documents
{
    public abstract class TextElement : DependencyObject
    {
    }
}

namespace System.Windows.Ink
{
    public class Stroke : DependencyObject
    {
    }
}
