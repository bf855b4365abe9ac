/*
 * Lets the user move a window by dragging with the left mouse button anywhere on it.
 */
using System.Windows;
using System.Windows.Input;

namespace Pandan.UI 
{
    public class Draggable
    {
        public Window Window { get; private set; }

        public Draggable(Window window)
        {
            Window = window;
            Add();
        }

        /// <summary>
        /// Detaches the handler and clears Window, so a second call does nothing.
        /// </summary>
        public void Remove()
        {
            if (Window == null) return;
            Window.MouseDown -= MouseDown;
            Window = null;
        }

        private void Add()
        {
            Window.MouseDown += MouseDown;
        }

        private void MouseDown(object sender, MouseEventArgs args)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (args.LeftButton == MouseButtonState.Pressed) Window.DragMove();
        }
    }
}
