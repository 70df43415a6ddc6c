using Dormerio.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dormerio.Helper
{
    /// <summary>
    /// Treeview Keyboard navigation helper
    /// </summary>
    public static class TreeviewKeyboardNavigationHelper
    {
        /// <summary>
        /// The property to check whether the keyboard navigation is enabled for tree view
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
            name: "IsEnabled",
            propertyType: typeof(bool),
            ownerType: typeof(TreeviewKeyboardNavigationHelper),
            defaultMetadata: new PropertyMetadata(defaultValue: false, propertyChangedCallback: HandleIsEnabledChanged));

        /// <summary>
        /// Sets the value of keyboard navigation is enabled element 
        /// </summary>
        /// <param name="element">The Dependency object</param>
        /// <param name="value">The value to set</param>
        public static void SetIsEnabled(DependencyObject element, bool value)
        {
            element.SetValue(IsEnabledProperty, value);
        }

        /// <summary>
        /// Gets the value of keyboard navigation is enabled element
        /// </summary>
        /// <param name="element">The Dependency object</param>
        /// <returns>Return true or false</returns>
        public static bool GetIsEnabled(DependencyObject element)
        {
            return (bool)element.GetValue(IsEnabledProperty);
        }

        /// <summary>
        /// Handle if the keyboard navigation is enabled
        /// </summary>
        /// <param name="d">The Dependency object</param>
        /// <param name="e">Property changed event args</param>
        private static void HandleIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement uiElement = d as UIElement;
            if (uiElement is null)
            {
                return;
            }

            // Removing before adding keeps repeated true settings from attaching the handlers
            // twice; a false setting leaves them removed.
            WeakEventManager<UIElement, MouseButtonEventArgs>.RemoveHandler(uiElement, "PreviewMouseLeftButtonUp", TreeViewItemPreviewMouseLeftButtonUp);
            WeakEventManager<UIElement, KeyboardFocusChangedEventArgs>.RemoveHandler(uiElement, "GotKeyboardFocus", TreeViewItemGotKeyboardFocus);
            if (GetIsEnabled(d))
            {
                // Weak events keep this static helper from holding the element alive.
                WeakEventManager<UIElement, MouseButtonEventArgs>.AddHandler(uiElement, "PreviewMouseLeftButtonUp", TreeViewItemPreviewMouseLeftButtonUp);
                WeakEventManager<UIElement, KeyboardFocusChangedEventArgs>.AddHandler(uiElement, "GotKeyboardFocus", TreeViewItemGotKeyboardFocus);
            }
        }

        /// <summary>
        /// Event to handle mouse up event
        /// </summary>
        /// <param name="sender">The Sender object</param>
        /// <param name="e">Mouse button event args</param>
        private static void TreeViewItemPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only the first click of a sequence toggles; a double click leaves the selection as
            // it is.
            if (e.ClickCount != 1)
            {
                return;
            }

            // Select and focus the clicked item
            TreeViewItem item = sender as TreeViewItem;
            // The sender is the element the property was set on, so it has to be set on each
            // TreeViewItem, e.g. through the item style.
            if (item is null)
            {
                return;
            }

            StringViewModel model = item.DataContext as StringViewModel;
            // Items without a StringViewModel, or whose model disallows changes, keep the default
            // click behaviour.
            if (model is null || !model.CanChangeSelection)
            {
                return;
            }

            // Marked handled so the following bubbling MouseLeftButtonUp is not processed again.
            e.Handled = true;
            // Focusing and selecting before the toggle makes the clicked item the current one; the
            // toggle then flips its model's selection.
            item.Focus();
            item.IsSelected = true;
            model.Selection = !model.Selection;
        }

        /// <summary>
        /// Event to handle focus event by keyboard
        /// </summary>
        /// <param name="sender">The Sender object</param>
        /// <param name="e">Keyboard focus changed event args</param>
        private static void TreeViewItemGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;

            if (element is null)
            {
                return;
            }

            // Focus landing on the item while the left button is up comes from the keyboard, not a
            // click; it is then moved right into the item's content, e.g. a check box in its
            // template.
            if (element.IsKeyboardFocused && Mouse.LeftButton == MouseButtonState.Released)
            {
                element.MoveFocus(new TraversalRequest(FocusNavigationDirection.Right));
            }
        }
    }
}
