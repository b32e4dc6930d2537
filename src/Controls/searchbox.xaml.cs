/*
 * A search box control. Pressing Enter in a non-empty field shows a message box and runs no
 * search.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace TeldeLor.Controls
{
    public partial class searchbox : UserControl
    {
        public searchbox()
        {
            InitializeComponent();
        }

        private void _SearchFor_KeyUp(object sender, KeyEventArgs e)
        {
            // Enter on an empty field does nothing.
            if(e.Key == Key.Enter && SearchField.Text != string.Empty)
            {
                MessageBox.Show("Not yet implemented");
            }
        }
    }
}
