/*
 * Toggles bit 0x20 of a window's style value read at index -20 through user32 GetWindowLong and
 * SetWindowLong, keeping every other bit. IsClickable false sets the bit and true clears it.
 * Because the native handle is needed, a change made before the window has loaded is held in the
 * field and applied from the Loaded handler. Remove detaches that handler and, on a loaded window,
 * restores the clickable state.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace Pandan.UI
{
    public class Clickable
    {

        [System.Runtime.InteropServices.DllImport("user32", EntryPoint = "SetWindowLong")]
        extern static int SetWindowLong(IntPtr hwnd, int nIndex, int dwNewLong);
        [System.Runtime.InteropServices.DllImport("user32", EntryPoint = "GetWindowLong")]
        extern static int GetWindowLong(IntPtr hwnd, int nIndex);

        /// <summary>
        /// Starts false, so a new instance sets the bit once the window loads.
        /// </summary>
        private bool clickable;

        public bool IsClickable
        {
            get
            {
                return this.clickable;
            }
            set
            {
                if (this.clickable == value)
                {
                    return;
                }
                this.clickable = value;
                if (this.Window.IsLoaded)
                {
                    Apply();
                }
            }
        }

        public Window Window { get; private set; }

        public Clickable(Window window)
        {
            this.Window = window;
            Add();
        }

        public void Remove()
        {
            this.Window.Loaded -= WindowLoaded;
            if (this.Window.IsLoaded)
            {
                this.clickable = true;
                Apply();
            }
        }

        private void Add()
        {
            if (!this.Window.IsLoaded)
            {
                this.Window.Loaded += WindowLoaded;
                return;
            }
            Apply();
        }

        private void Apply()
        {
            IntPtr hwnd = new WindowInteropHelper(this.Window).Handle;
            int style = GetWindowLong(hwnd, -20);
            if (this.clickable)
            {
                SetWindowLong(hwnd, -20, style & ~0x20);
            }
            else
            {
                SetWindowLong(hwnd, -20, style | 0x20);
            }
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes first, so the handler runs once.
            this.Window.Loaded -= WindowLoaded;
            Apply();
        }
    }
}
