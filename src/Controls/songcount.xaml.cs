/*
 * Builds a user control whose content comes entirely from its XAML, loaded by InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;


namespace TeldeLor.Controls
{
    public partial class songcount : UserControl
    {
        public songcount()
        {
            InitializeComponent();
        }
    }
}
