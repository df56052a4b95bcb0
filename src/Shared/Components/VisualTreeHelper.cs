/*
 * Collects every element of one exact type from a WPF visual tree, depth first, starting with the
 * given element itself. The public overload creates the collection, and the private one recurses
 * into each child. Child lookups use the framework's VisualTreeHelper, written out in full because
 * this class has the same name.
 */
using System.Collections.ObjectModel;
using System.Windows;

namespace MediaPlayer.Shared.Components
{
    public static class VisualTreeHelper
    {
        private static void GetVisualChildren<T>(DependencyObject current, Collection<T> children) where T : DependencyObject
        {
            if (current != null)
            {
                // The match is on the exact type, so an element whose type derives from T is not
                // collected.
                if (current.GetType() == typeof(T))
                {
                    children.Add((T)current);
                }

                var childrenCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(current);
                for (var i = 0; i < childrenCount; i++)
                {
                    GetVisualChildren(
                    System.Windows.Media.VisualTreeHelper.GetChild(current, i),
                     children);
                }
            }
        }

        public static Collection<T> GetVisualChildren<T>(DependencyObject current) where T : DependencyObject
        {
            // A null root returns null, not an empty collection.
            if (current == null)
            {
                return null;
            }

            var children = new Collection<T>();
            GetVisualChildren(current, children);
            return children;
        }
    }
}
