/*
 * Attached boolean property that, when set to true on a tree view item, makes one left click
 * toggle the bound StringViewModel's Selection and passes keyboard focus from the item to its
 * content. Setting the property runs the change handler, which subscribes two weak handlers on the
 * element. The click handler focuses and selects the item, then flips the model's Selection, while
 * the focus handler moves focus on when it arrives by keyboard. Nothing happens until the property
 * is set to true.
 */
namespace Dormerio.Helper
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    using Dormerio.Models;

    /// <summary>
    /// Treeview keyboard navigation helper.
    /// Allows using the spacebar to toggle the IsChecked property of checkboxes in treeview items.
    /// From https://stackoverflow.com/a/69403362.
    /// </summary>
    public static class TreeviewKeyboardNavigationHelper
    {
        /// <summary>Set is enabled.</summary>
        /// <param name="element">Element to operate on.</param>
        /// <param name="value">Value to set.</param>
        public static void SetIsEnabled(DependencyObject element, bool value)
        {
            element.SetValue(IsEnabledProperty, value);
        }

        /// <summary>Get is enabled.</summary>
        /// <param name="element">Element to operate on.</param>
        /// <returns>Whether it is enabled.</returns>
        public static bool GetIsEnabled(DependencyObject element)
        {
            return (bool)element.GetValue(IsEnabledProperty);
        }

        /// <summary>
        /// Handlers are removed before being added again, so setting true twice leaves one
        /// subscription and setting false leaves none; weak subscriptions keep the static handlers
        /// from holding the element alive.
        /// </summary>
        private static void HandleIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Elements that are not UIElements lack these events, so the property has no effect on
            // them.
            if (!(d is UIElement element))
            {
                return;
            }

            WeakEventManager<UIElement, MouseButtonEventArgs>.RemoveHandler(
                element,
                nameof(element.PreviewMouseLeftButtonUp),
                TreeViewItemPreviewMouseLeftButtonUp);
            WeakEventManager<UIElement, KeyboardFocusChangedEventArgs>.RemoveHandler(
                element,
                nameof(element.GotKeyboardFocus),
                TreeViewItemGotKeyboardFocus);
            if (GetIsEnabled(d))
            {
                WeakEventManager<UIElement, MouseButtonEventArgs>.AddHandler(
                    element,
                    nameof(element.PreviewMouseLeftButtonUp),
                    TreeViewItemPreviewMouseLeftButtonUp);
                WeakEventManager<UIElement, KeyboardFocusChangedEventArgs>.AddHandler(
                    element,
                    nameof(element.GotKeyboardFocus),
                    TreeViewItemGotKeyboardFocus);
            }
        }

        private static void TreeViewItemPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only a single click toggles; a double click reaches here with ClickCount 2 and
            // passes through untouched.
            if (e.ClickCount != 1)
            {
                return;
            }

            if (!(sender is TreeViewItem tvi))
            {
                return;
            }

            // Items bound to another model type, or whose model forbids changing selection, keep
            // the default click handling.
            if (!(tvi.DataContext is StringViewModel m) || !m.CanChangeSelection)
            {
                return;
            }

            // Marking the event handled ends its routing here, so the default click handling does
            // not also run.
            e.Handled = true;
            tvi.Focus();
            tvi.IsSelected = true;
            m.Selection = !m.Selection;
        }

        private static void TreeViewItemGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (!(sender is FrameworkElement tvi))
            {
                return;
            }

            // Acts only when this element itself, not a child, holds keyboard focus and the left
            // button is up, so focus that came by keyboard is moved on.
            if (!tvi.IsKeyboardFocused || Mouse.LeftButton != MouseButtonState.Released)
            {
                return;
            }

            // Moves focus one step to the right from the item container, so a following spacebar
            // press goes to that element instead of the item.
            tvi.MoveFocus(new TraversalRequest(FocusNavigationDirection.Right));
        }

        /// <summary>Is enabled property.</summary>
        public static readonly DependencyProperty IsEnabledProperty
            = DependencyProperty.RegisterAttached(
                "IsEnabled",
                typeof(bool),
                typeof(TreeviewKeyboardNavigationHelper),
                new PropertyMetadata(
                    false,
                    HandleIsEnabledChanged));
    }
}
