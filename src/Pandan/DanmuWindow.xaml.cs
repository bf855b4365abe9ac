/*
 * Shows chat lines, gift notices and tips as rows 18 pixels high in a grid that scrolls upward, up
 * to max rows. Callers on any thread post items through the dispatcher; each item becomes a
 * control that either plays at once or waits in a first-in, first-out queue while an animation is
 * running. Play fades a control into a free row, or, when the grid is full, slides every row up
 * and fades out the top one. After each play, Next takes the following queued control, either at
 * once or when a chosen animation completes. A clear request joins the same chain: Next fades the
 * whole grid out, empties it and then resumes the queue.
 */
using Pandan.PandaTV.Room;
using Pandan.UI;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace Pandan
{
    /// <summary>
    /// DanmuWindow.xaml 的交互逻辑
    /// </summary>
    public partial class DanmuWindow : Window
    {

        /// <summary>
        /// When true, AddFontEffect gives a grid a black drop shadow with blur 4 and no offset;
        /// when false, the grid is left unchanged.
        /// </summary>
        public static bool FontEffect;

        public Clickable Clickable { get; private set; }

        /// <summary>
        /// Duration given to every animation this window starts.
        /// </summary>
        public TimeSpan Time = TimeSpan.FromMilliseconds(200);

        private List<UserControl> list;

        /// <summary>
        /// True while an animation whose completion will call Next is running; new content is
        /// queued instead of played while it is set.
        /// </summary>
        private bool animation = false;

        private int max;

        /// <summary>
        /// Set by ToClear and consumed by the next call to Next, which then runs the fade-out
        /// instead of playing content.
        /// </summary>
        private bool clear = false;

        public DanmuWindow()
        {
            this.InitializeComponent();
            // Position is restored from the saved configuration, defaulting to 100,100; OnMoved
            // writes it back.
            Left = App.Config.GetInt("InfoWindow.X", 100);
            Top = App.Config.GetInt("InfoWindow.Y", 100);
            this.list = new List<UserControl>();
            new Draggable(this);
            this.Clickable = new Clickable(this);
            this.LocationChanged += OnMoved;
        }

        public static void AddFontEffect(Grid ui)
        {
            if (FontEffect)
            {
                ui.Effect = new DropShadowEffect()
                {
                    BlurRadius = 4,
                    ShadowDepth = 0,
                    Color = Colors.Black
                };
            }
        }

        public void SetMaxInfo(int max)
        {
            if (max == this.max)
            {
                return;
            }
            this.max = max;
            // Each row is 18 pixels, plus 8 pixels of padding; for example, max 5 gives a height
            // of 98.
            Height = 18 * max + 8;
            // Rows beyond the new maximum are removed from the end of the children; for example, 7
            // rows with max 3 drops the last 4 added.
            int remove = this.DanmuGrid.Children.Count - max;
            if (remove > 0)
            {
                for (int i = 0; i < remove; i++)
                {
                    this.DanmuGrid.Children.RemoveAt(this.DanmuGrid.Children.Count - 1);
                }
            }
        }

        private delegate void AddContent(int type, object[] args);
        
        public void AddDanmu(Member member, string danmu)
        {
            // BeginInvoke queues SetupContent on the window's dispatcher, so these methods can be
            // called from other threads; the int is the kind code SetupContent switches on (1
            // chat, 2 gift, 3 tip).
            Dispatcher.BeginInvoke(new AddContent(SetupContent), 1, new object[] { member, danmu });
        }


        public void AddGift(Member member, int gift)
        {
            Dispatcher.BeginInvoke(new AddContent(SetupContent), 2, new object[] { member, gift });
        }

        public void AddTip(string tips)
        {
            Dispatcher.BeginInvoke(new AddContent(SetupContent), 3, new object[] { tips });
        }

        private delegate void NeedClear();

        public void Clear()
        {
            Dispatcher.BeginInvoke(new NeedClear(ToClear));
        }

        private void ToClear()
        {
            // Queued content is discarded; the flag makes the next call to Next fade the grid,
            // either right away below or when the running animation finishes.
            this.clear = true;
            lock (this.list)
            {
                this.list.Clear();
            }
            if (!this.animation)
            {
                Next();
            }
        }

        private void SetupContent(int type, object[] args)
        {
            if (type == 1)
            {
                OnContent(new DanmuGrid((Member)args[0], (string)args[1]));
            }
            else if (type == 2)
            {
                OnContent(new GiftGrid((Member)args[0], (int)args[1]));
            }
            else if (type == 3)
            {
                OnContent(new TipsGrid((string)args[0]));
            }
        }

        private void OnContent(UserControl control)
        {
            // Content is queued while animating, and also while earlier items still wait, so items
            // display in arrival order.
            if (this.animation)
            {
                lock (this.list)
                {
                    this.list.Add(control);
                }
                return;
            }
            lock (this.list)
            {
                if (this.list.Count > 0)
                {
                    this.list.Add(control);
                    return;
                }
            }
            Play(control);
        }

        private void Play(UserControl control)
        {
            int children = DanmuGrid.Children.Count;
            if (children < this.max)
            {
                DanmuGrid.Children.Add(control);
                control.Opacity = 0;
                control.Margin = new Thickness(0, children * 18, 0, 0);
                // Only the fade that fills the last row holds the queue until it ends; earlier
                // rows call Check at once. So with max 5 and an empty grid, items for rows 0 to 4
                // start back to back, and a sixth waits until row 4 has faded in.
                if (children == this.max - 1)
                {
                    control.BeginAnimation(UserControl.OpacityProperty, CallbackNext(new DoubleAnimation()
                    {
                        From = 0,
                        To = 1
                    }));
                }
                else
                {
                    control.BeginAnimation(UserControl.OpacityProperty, Setup(new DoubleAnimation()
                    {
                        From = 0,
                        To = 1
                    }));
                    Check();
                }
            }
            else
            {
                // Full grid: every row slides up 18 pixels; the one leaving the top (new top below
                // 0) also fades out and is removed from the grid when that fade ends.
                foreach (UserControl i in DanmuGrid.Children)
                {
                    Thickness thickness = new Thickness(0, i.Margin.Top - 18, 0, 0);

                    if (thickness.Top < 0)
                    {
                        i.BeginAnimation(UserControl.MarginProperty, Setup(new ThicknessAnimation()
                        {
                            From = i.Margin,
                            To = thickness
                        }));
                        i.BeginAnimation(UserControl.OpacityProperty, CallbackRemove(i, new DoubleAnimation()
                        {
                            From = 1,
                            To = 0
                        }));
                    }
                    else
                    {
                        i.BeginAnimation(UserControl.MarginProperty, Setup(new ThicknessAnimation()
                        {
                            From = i.Margin,
                            To = thickness
                        }));
                    }
                }
                DanmuGrid.Children.Add(control);
                control.Opacity = 0;
                // The new control starts one row below the last (children * 18, e.g. 90 with max
                // 5) and slides to the last row at 72; that slide's completion calls Next.
                control.Margin = new Thickness(0, children * 18, 0, 0);
                control.BeginAnimation(UserControl.OpacityProperty, Setup(new DoubleAnimation()
                {
                    From = 0,
                    To = 1
                }));
                control.BeginAnimation(UserControl.MarginProperty, CallbackNext(new ThicknessAnimation()
                {
                    From = control.Margin,
                    To = new Thickness(0, control.Margin.Top - 18, 0, 0)
                }));
            }
                
        }

        private void ClearEvent(object sender, EventArgs args)
        {
            DanmuGrid.Children.Clear();
            DanmuGrid.Opacity = 1;
            // A held animation value outranks the local Opacity just set, so a zero-length
            // animation ending at 1 replaces the finished fade-out and makes the grid visible
            // again.
            DanmuGrid.BeginAnimation(Grid.OpacityProperty, new DoubleAnimation()
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(0)
            });
            // Resumes with anything queued during the fade-out.
            Next();
        }

        private void ClearAll()
        {
            AnimationTimeline timeline = new DoubleAnimation()
            {
                From = 1,
                To = 0
            };
            timeline.Completed += ClearEvent;
            DanmuGrid.BeginAnimation(Grid.OpacityProperty, Setup(timeline));
        }

        private void Check()
        {
            bool start = false;
            lock (this.list)
            {
                if (this.list.Count > 0)
                {
                    start = true;
                }
            }
            if (start)
            {
                Next();
            }
        }

        private void NextEvent(object sender, EventArgs args)
        {
            Next();
        }

        private void Next()
        {
            // A pending clear takes precedence over queued content; animation stays true, so items
            // arriving during the fade-out are queued.
            if (clear)
            {
                clear = false;
                animation = true;
                ClearAll();
                return;
            }
            UserControl next = null;
            lock (this.list)
            {
                if (this.list.Count > 0)
                {
                    next = this.list[0];
                    this.list.RemoveAt(0);
                }
            }
            // Cleared before Play, which sets it again if it starts an animation that calls back
            // into Next.
            animation = false;
            if (next == null)
            {
                return;
            }
            Play(next);
        }

        private AnimationTimeline Setup(AnimationTimeline timeline)
        {
            timeline.Duration = this.Time;
            return timeline;
        }

        private AnimationTimeline CallbackNext(AnimationTimeline timeline)
        {
            this.animation = true;
            timeline.Duration = this.Time;
            timeline.Completed += NextEvent;
            return timeline;
        }

        private AnimationTimeline CallbackRemove(UIElement ui, AnimationTimeline timeline)
        {
            timeline.Duration = this.Time;
            // The completed fade removes ui from DanmuGrid's children.
            timeline.Completed += UIUtils.Remove(DanmuGrid, ui).Callback;
            return timeline;
        }

        private void OnMoved(object sender, EventArgs e)
        {
            // Coordinates are truncated to whole pixels and saved on every move.
            App.Config.Set("InfoWindow.X", (int)Left);
            App.Config.Set("InfoWindow.Y", (int)Top);
        }
    }
}
