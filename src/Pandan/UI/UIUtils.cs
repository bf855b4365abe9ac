/*
 * Collects WPF helpers: a call to SetWindowPos on a window's native handle, two binders that keep
 * a check box, or a text box with a slider, in step with a value stored under a key in App.Config,
 * and a callback that removes an element from a collection when an animation completes. Each
 * binder loads the stored value, pushes it into the controls and reports it once to the action
 * before it subscribes to change events. It then writes every later change back to the config and
 * reports it again; Unregister detaches the events.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Pandan.UI
{
    public class UIUtils
    {

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern int SetWindowPos(
            IntPtr hWnd, // 窗口句柄
            IntPtr hWndInsertAfter, // 指定在哪个窗口之后进行定位
            int x,  // X位置
            int y,  // Y位置
            int Width,  // 宽度
            int Height, // 高度
            uint flags // 位置对齐等方式
            );

        private UIUtils()
        {
            
        }

        public static void GoTopmost(Window window)
        {
            // Position and size arguments are all zero; the handle comes from WindowInteropHelper,
            // which gives zero before the window's native window exists.
            SetWindowPos(new System.Windows.Interop.WindowInteropHelper(window).Handle, new IntPtr(0), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010 | 0x0040);
        }


        public static UIUtils.CheckBoxAction Register(CheckBox box, String key, Action<UIUtils.CheckBoxAction, bool> action)
        {
            return new CheckBoxAction(box, key, action);
        }

        public static SliderAction Register(TextBox box, Slider slider, String key, Action<UIUtils.SliderAction, int> action)
        {
            return new SliderAction(box, slider, key, action);
        }

        public static RemoveCallback Remove(Grid grid, UIElement ui)
        {
            return new RemoveCallback(grid.Children, ui);
        }

        public static RemoveCallback Remove(UIElementCollection collection, UIElement ui)
        {
            return new RemoveCallback(collection, ui);
        }

        public class CheckBoxAction
        {
            private Action<UIUtils.CheckBoxAction, bool> action;

            public String Key { get; private set; }
            public CheckBox Box { get; private set; }

            public CheckBoxAction(CheckBox box, String key, Action<UIUtils.CheckBoxAction, bool> action)
            {
                this.Box = box;
                this.Key = key;
                this.action = action;
                Register();
            }

            private void OnChecked(object sender, RoutedEventArgs args)
            {
                this.action(this, true);
                App.Config.Set(this.Key, true);
            }

            private void OnUnchecked(object sender, RoutedEventArgs args)
            {
                this.action(this, false);
                App.Config.Set(this.Key, false);
            }

            private void Register()
            {
                // The box's current state is the default when the key is not stored; handlers are
                // attached only after IsChecked is set, so restoring the value does not write it
                // back.
                bool value = App.Config.GetBoolean(Key, (bool)this.Box.IsChecked);
                this.Box.IsChecked = value;
                this.action(this, value);
                this.Box.Checked += OnChecked;
                this.Box.Unchecked += OnUnchecked;
            }

            public void Unregister()
            {
                this.Box.Checked -= OnChecked;
                this.Box.Unchecked -= OnUnchecked;
            }
        }

        public class SliderAction
        {

            private Action<UIUtils.SliderAction, int> action;
            

            public String Key { get; private set; }
            public TextBox Box { get; private set; }
            public Slider Slider { get; private set; }

            /// <summary>
            /// Last accepted value, shared by both handlers to detect unchanged input.
            /// </summary>
            public int Value { get; private set; }

            public SliderAction(TextBox box, Slider slider, String key, Action<UIUtils.SliderAction, int> action)
            {
                this.Box = box;
                this.Slider = slider;
                this.Key = key;
                this.action = action;
                Register();
            }

            private void OnTextChanged(object sender, TextChangedEventArgs args)
            {
                try
                {
                    // Input that is not an integer, such as empty text, throws and is caught
                    // below, which restores the last accepted value.
                    int value = int.Parse(this.Box.Text);
                    if(value == this.Value)
                    {
                        return;
                    }
                    // Out-of-range numbers are rejected against the slider's own limits; for
                    // example, 12 with a maximum of 10 puts back the previous text. That
                    // reassignment raises TextChanged again, which parses to Value and returns at
                    // the equality check.
                    if (value < Slider.Minimum || value > Slider.Maximum)
                    {
                        this.Box.Text = this.Value.ToString();
                        return;
                    }
                    this.Value = value;
                    App.Config.Set(this.Key, this.Value);
                    // The slider handler is detached while the slider is set, so this change does
                    // not re-enter as a slider event.
                    this.Slider.ValueChanged -= OnSliderChanged;
                    this.Slider.Value = this.Value;
                    this.Slider.ValueChanged += OnSliderChanged;
                    this.action(this, this.Value);
                }
                catch
                {
                    this.Box.Text = this.Value.ToString();
                }
            }

            private void OnSliderChanged(object sender, RoutedEventArgs args)
            {
                // The slider's double is truncated (3.7 becomes 3), so moves that stay within the
                // same integer leave Value unchanged and are ignored.
                int value = (int)this.Slider.Value;
                if (value == this.Value)
                {
                    return;
                }
                this.Value = value;
                App.Config.Set(this.Key, this.Value);
                this.Box.TextChanged -= OnTextChanged;
                this.Box.Text = value.ToString();
                this.Box.TextChanged += OnTextChanged;
                this.action(this, this.Value);
            }

            private void Register()
            {
                // The slider's current position is the default for a missing key; events are
                // hooked only after the controls are set, so restoring does not trigger them.
                this.Value = App.Config.GetInt(Key, (int)this.Slider.Value);
                this.Box.Text = this.Value.ToString();
                this.Slider.Value = this.Value;
                this.action(this, this.Value);
                this.Box.TextChanged += OnTextChanged;
                this.Slider.ValueChanged += OnSliderChanged;
            }

            public void Unregister()
            {
                this.Box.TextChanged -= OnTextChanged;
                this.Slider.ValueChanged -= OnSliderChanged;
            }

        }

        public class RemoveCallback
        {

            public UIElementCollection Collection { get; private set; }
            public UIElement UI { get; private set; }

            public RemoveCallback(UIElementCollection collection, UIElement ui)
            {
                this.Collection = collection;
                this.UI = ui;
            }

            public void Callback(object sender, EventArgs args)
            {
                // After the removal both references are cleared, so the handler keeps neither the
                // collection nor the element.
                this.Collection.Remove(UI);
                Collection = null;
                UI = null;
            }

        }

    }
}
