/*
 * A TabItem that exposes a bindable IsLeftMouseDown flag, which is true from a left-button press
 * on the tab until that button is released, so styles and triggers can react to a press in
 * progress.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dormerio.Controls
{
	public class CustomTabItem : TabItem
	{
        #region Yay mouse-overiness!
        /// <summary>
        /// Read and written through the dependency property so XAML triggers and bindings see every
        /// change; defaults to false.
        /// </summary>
        public bool IsLeftMouseDown
        {
            get { return (bool)GetValue(IsLeftMouseDownProperty); }
            set { SetValue(IsLeftMouseDownProperty, value); }
        }
        // Using a DependencyProperty as the backing store for IsLeftMouseDown.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty IsLeftMouseDownProperty =
            DependencyProperty.Register("IsLeftMouseDown", typeof(bool), typeof(CustomTabItem), new PropertyMetadata(false));

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            IsLeftMouseDown = true;
            // Capturing the mouse routes the button-up event to this tab even if the pointer has
            // left it, so the flag is reliably cleared.
            CaptureMouse();
            base.OnMouseLeftButtonDown(e);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // Capture is released before the flag is cleared.
            ReleaseMouseCapture();
            IsLeftMouseDown = false;
            base.OnMouseLeftButtonUp(e);
        }
        #endregion
	}
}
