/*
 * Extension methods that walk up the visual tree from an element, nearest ancestor first.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace TeldeLor
{

    static class TreeHelpers
    {
        public static IEnumerable<FrameworkElement> GetVisualAncestors(this FrameworkElement node)
        {
            var parent = node.GetVisualParent();

            while (parent != null)
            {
                yield return parent;
                parent = parent.GetVisualParent();
            }
        }
        public static FrameworkElement GetVisualParent(this FrameworkElement node)
        {
            // "as" yields null for a parent that is not a FrameworkElement, which also ends
            // GetVisualAncestors.
            return VisualTreeHelper.GetParent(node) as FrameworkElement;
        }
    }
}
