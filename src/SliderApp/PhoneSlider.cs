/*
 * Slider that, on each size change, takes its margin from its own resources and clips its drawing
 * to its bounds widened by 12 pixels at each end along its orientation axis.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SliderApp
{
    public class PhoneSlider : Slider
    {
        public PhoneSlider()
        {
            this.SizeChanged += new SizeChangedEventHandler(PhoneSlider_SizeChanged);
        }

        /// <summary>
        /// Zero-size layouts are skipped. For example, a horizontal slider 200 wide and 40 high
        /// gets clip X -12 and width 224, spanning -12 to 212 across and 0 to 40 down.
        /// </summary>
        void PhoneSlider_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.NewSize.Width > 0 && e.NewSize.Height > 0)
            {
                Rect r = new Rect(0, 0, e.NewSize.Width, e.NewSize.Height);

                if (Orientation == Orientation.Horizontal)
                {
                    r.X -= 12;
                    r.Width += 24;
                    object margin = Resources["PhoneHorizontalMargin"];
                    if (margin != null)
                        Margin = (Thickness)margin;
                }
                else
                {
                    r.Y -= 12;
                    r.Height += 24;
                    object margin = Resources["PhoneVerticalMargin"];
                    if (margin != null)
                        Margin = (Thickness)margin;
                }

                Clip = new RectangleGeometry() { Rect = r };
            }
        }
    }
}
