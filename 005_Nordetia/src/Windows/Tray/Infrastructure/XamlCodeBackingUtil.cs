namespace Nordetia.Windows.Tray.Infrastructure {
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Media;

    public static class XamlCodeBackingUtil {
        /// <summary>
        /// Depth-first and pre-order: each matching child is yielded before its own descendants,
        /// and a match's descendants are searched too.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj)where T: DependencyObject {
            if ( depObj != null ) {
                for ( int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++ ) {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if ( child != null && child is T ) {
                        yield return ( T ) child;
                    }

                    foreach ( T childOfChild in FindVisualChildren<T>(child) ) {
                        yield return childOfChild;
                    }
                }
            }
        }

        /// <summary>This extremely usefull method searches a child object according to it's name,
        /// if the search is limited locally to an element than this method must be called with that element as the 'parent' argument;
        /// This method is i.e. usefull to get access (programmatically) of components within DataTemplates or Styles.</summary>
        /// <typeparam name="T">Specifies the type of the object we are searching.</typeparam>
        /// <param name="parent">The parent element whom is hosting / containing the searched element.</param>
        /// <param name="childName">The name of the searched element.</param>
        /// <returns>A element of type T (wlikn should be set be the caller of this method) or null if the element couldn't be found.</returns>
        public static T FindChild<T>(DependencyObject parent, string childName)where T: DependencyObject {
            if ( parent == null ) return null;
            T foundChild = null; // traverse element tree to find element
            // Depth-first; the first match found ends the search, and children that are not T are
            // searched into before their later siblings.
            for ( int i = 0, count = VisualTreeHelper.GetChildrenCount(parent); i < count; i++ ) {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                // A child of type T is never searched into, even when its name does not match.
                if ( child is T == false ) {
                    foundChild = FindChild<T>(child, childName);
                    if ( foundChild != null ) break;
                    continue;
                }

                // With a null or empty name the first element of type T is returned.
                if ( !string.IsNullOrEmpty(childName) ) {
                    var frameworkElement = child as FrameworkElement;
                    if ( frameworkElement == null || frameworkElement.Name != childName ) continue;
                    foundChild = ( T ) child;
                    break;
                }

                foundChild = ( T ) child;
                break;
            }

            return foundChild;
        }

        public static T FindParent<T>(DependencyObject child)where T: DependencyObject {
            return FindParent<T>(child, none => true);
        }

        /// <summary>
        /// The start element itself is never tested; only its ancestors are.
        /// </summary>
        public static T FindParent<T>(DependencyObject child, Predicate<T> predicate)where T: DependencyObject {
            DependencyObject parent = GetDependencyParent(child);
            if ( parent == null ) return null;
            var parentT = parent as T;
            if ( parentT != null && predicate(parentT) ) {
                return parent as T;
            }
            else {
                // Recursion depth grows with the height of the tree above the child.
                return FindParent<T>(parent, predicate);
            }
        }

        private static DependencyObject GetDependencyParent(DependencyObject a) {
            DependencyObject parent = null;
            // VisualTreeHelper.GetParent accepts only Visual or Visual3D, so other elements, and
            // visuals without a visual parent, fall back to the logical tree.
            if ( a is Visual || a is System.Windows.Media.Media3D.Visual3D ) {
                parent = VisualTreeHelper.GetParent(a);
            }

            return parent ?? LogicalTreeHelper.GetParent(a);
        }
    }
}
