/*
 * Runs the main control window. It loads a live room from the id the user types, relays that
 * room's chat and gift events to a separate DanmuWindow overlay, and, when the account is the room
 * host, manages a member list of managers and blacklisted users. Room loading runs on a worker
 * thread, and its result is posted back to the dispatcher into CheckLoad, which subscribes the
 * handlers and calls Connect. Connection progress is shown through SetStatus codes 0 (connecting),
 * 1 (connected) and 2 (given up). The show* flags are set by the option handlers that Load
 * registers, and the room event handlers read them to filter what reaches the overlay.
 */
using Pandan.PandaTV.Auth;
using Pandan.PandaTV.Room;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Pandan
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Overlay that shows chat, gifts and tips. Every display option handler below changes it,
        /// and it is closed together with this window.
        /// </summary>
        private DanmuWindow window = new DanmuWindow();

        /// <summary>
        /// Null means offline mode. It is passed as-is to Room.Load.
        /// </summary>
        private User user = null;

        /// <summary>
        /// Null when no room is loaded, after a manual disconnect, and after retries run out.
        /// RoomButton_Click uses this to choose between toggling the connection and loading a new
        /// room.
        /// </summary>
        private Room room = null;

        /// <summary>
        /// Holds members from the blacklist, the manager list, and anyone seen in chat or gifts. It
        /// stays null until the room first reaches status 1, and AddMember ignores every member
        /// until then.
        /// </summary>
        private MemberList list = null;

        /// <summary>
        /// Member currently picked in MemberListBox, found through its nickname. Null when nothing
        /// valid is selected.
        /// </summary>
        private Member selected = null;

        /// <summary>
        /// Mirror the option checkboxes and are changed only by the Event*Option handlers. OnDanmu,
        /// OnGift and AddTip read them.
        /// </summary>
        private bool showDanmu = false, showHost = false, showManager = false, showViewer = false, showGift = false, showInfo = false;

        public MainWindow(User user)
        {
            InitializeComponent();
            this.user = user;
            IDLabel.Content = user == null ? "离线" : user.ID;
            NameLabel.Content = user == null ? "离线用户" : user.NickName;
            Title += " - " + App.Version;

            // Restores the saved room id and registers the option handlers before either window is
            // shown.
            Load();
            
            Show();
            window.Show();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // The overlay has its own window, so it must be closed explicitly. Otherwise it would
            // stay open after the main window closes.
            window.Close();

            if (room != null)
                room.End();
        }

        /// <summary>
        /// With a room present, the button toggles the connection. It does nothing while
        /// connecting, ends the room when connected, and reconnects otherwise. With no room, it
        /// validates and saves the id, then loads the room on a worker thread.
        /// </summary>
        private void RoomButton_Click(object sender, RoutedEventArgs e)
        {
            if (room != null)
            {
                if (room.IsConnecting)
                    return;
                
                if (room.IsConnected) //断开房间
                {
                    room.End();
                    room = null;
                }
                else //重新连接房间
                {
                    room.ResetRetry();
                    room.Connect();
                }
                
                return;
            }

            string id = RoomBox.Text.Trim();
            if (id.Length < 1)
            {
                MessageBox.Show("请填写房间编号……", "错误：", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // GetID returns null for input it rejects. Otherwise the normalized id replaces the
            // typed text and is saved for the next start.
            id = Room.GetID(id);
            if (id == null)
            {
                MessageBox.Show("填写的房间号无效……", "错误：", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            RoomBox.Text = id;
            App.Config.Set("RoomID", id);

            // These controls stay disabled until CheckLoad restores them on failure or SetStatus
            // takes over. While RoomButton is disabled, Window_Closing also refuses to close the
            // window.
            RoomBox.IsEnabled = false;
            RoomButton.IsEnabled = false;
            RoomButton.Content = "载入房间中";

            // Room.Load runs off the UI thread so the window stays responsive. The id is passed as
            // the thread's start argument.
            new System.Threading.Thread(LoadRoom).Start(id);
        }

        private delegate void LoadDone(Room room);

        /// <summary>
        /// Runs on the worker thread. Room.Load's result, which may be null, is handed to CheckLoad
        /// through BeginInvoke so it is handled on the UI thread.
        /// </summary>
        private void LoadRoom(object data)
        {
            this.Dispatcher.BeginInvoke(new LoadDone(CheckLoad), Room.Load(user, (string)data));
        }

        /// <summary>
        /// A null room means loading failed, so the input controls and the button label are
        /// restored. Otherwise the handlers are attached before Connect, so events raised during
        /// the first connection are not missed.
        /// </summary>
        private void CheckLoad(Room room)
        {
            if (room == null)
            {
                RoomBox.IsEnabled = true;
                RoomButton.IsEnabled = true;
                RoomButton.Content = "连接房间";
                MessageBox.Show("无法载入指定房间，请重试……", "错误：", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            this.room = room;
            this.room.ConnectingEvent += OnConnecting;
            this.room.ConnectedEvent += OnConnected;
            this.room.DisconnectEvent += OnDisconnect;
            this.room.UpdatedEvent += OnUpdate;
            this.room.DanmuEvent += OnDanmu;
            this.room.GiftEvent += OnGift;
            window.Clear();
            this.room.Connect();
        }

        /// <summary>
        /// Shared by UpdateData and ListUpdateData. The flag means something different to each one.
        /// </summary>
        private delegate void UpdateDone(bool button);

        private void OnUpdate(Room room, bool button)
        {
            this.Dispatcher.BeginInvoke(new UpdateDone(UpdateData), button);
        }

        private void OnListUpdate(Room room, bool ok)
        {
            this.Dispatcher.BeginInvoke(new UpdateDone(ListUpdateData), ok);
        }

        /// <summary>
        /// Passes false, so ListUpdateData only refreshes the action buttons for the selected
        /// member. The list is not rebuilt.
        /// </summary>
        private void OnOpEvent(Room room, Member sender, bool add)
        {
            this.Dispatcher.BeginInvoke(new UpdateDone(ListUpdateData), false);
        }

        /// <summary>
        /// A true flag re-enables UpdateButton, which UpdateButton_Click disabled. SetStatus also
        /// passes true once connected.
        /// </summary>
        private void UpdateData(bool button)
        {
            if (room == null)
                return;

            ViewersLabel.Content = room.Viewers + " 人";
            GiftLabel.Content = room.Bamboos.ToString();
            FansLabel.Content = room.Fans + " 人";

            if (button)
                UpdateButton.IsEnabled = true;
        }

        /// <summary>
        /// When ok is false, only the selected member's buttons and UpdateListButton are refreshed.
        /// When ok is true, the list is rebuilt from the blacklist and the manager list, so members
        /// collected earlier from chat are dropped until they appear again.
        /// </summary>
        private void ListUpdateData(bool ok)
        {
            if (room == null)
                return;
            
            if (!ok)
            {
                UpdateSelectedStatus();
                UpdateListButton.IsEnabled = true;
                return;
            }

            // Selection is cleared before the items, so SelectionChanged sees index -1 instead of
            // a stale index.
            MemberListBox.SelectedIndex = -1;
            MemberListBox.Items.Clear();
            list = new MemberList();
            list.Update(room.BlackList);
            list.Update(room.ManagerList);

            // Enumerates under a lock on Members. Any code that changes the collection under the
            // same lock has to wait until all items have been copied into the ListBox.
            lock (list.Members)
            {
                foreach (Member member in list.Members)
                    MemberListBox.Items.Add(
                        new ListBoxItem
                        {
                            Content = member.NickName
                        } 
                    );
            }

            // Reapplies the current filter text and selection state to the freshly built items.
            MemberBox_TextChanged(null, null);
            MemberListBox_SelectionChanged(null, null);
            UpdateListButton.IsEnabled = true;
        }

        /// <summary>
        /// The sender is recorded even when the message is hidden. The message shows only if
        /// showDanmu is on and the flag for the sender's identity is on. For example, with
        /// showDanmu on and showViewer off, a viewer's message is dropped. Identities outside these
        /// three cases are always shown once showDanmu is on.
        /// </summary>
        private void OnDanmu(Room room, Member sender, string content)
        {
            AddMember(sender);

            if (!showDanmu)
                return;

            switch (sender.Identity)
            {
                case Identity.Host:
                    if (!showHost) return;
                    break;
                case Identity.Viewer:
                    if (!showViewer) return;
                    break;
                case Identity.Manager:
                    if (!showManager) return;
                    break;
            }

            window.AddDanmu(sender, content);
        }

        /// <summary>
        /// Like OnDanmu, the sender is added to the member list before showGift decides whether the
        /// gift reaches the overlay.
        /// </summary>
        private void OnGift(Room room, Member sender, int gift)
        {
            AddMember(sender);

            if (!showGift)
                return;

            window.AddGift(sender, gift);
        }

        /// <summary>
        /// Status codes handled by SetStatus: 0 connecting, 1 connected, 2 given up.
        /// </summary>
        private delegate void UpdateStatus(int status);

        private void OnConnecting(Room room)
        {
            // The cast matters because a literal 0 converts implicitly to any enum. Without it,
            // the call would bind to the BeginInvoke overload that takes a DispatcherPriority. The
            // call with 1 below has no such conversion.
            this.Dispatcher.BeginInvoke(new UpdateStatus(SetStatus), (object)0);
        }

        private void OnConnected(Room room)
        {
            AddTip("房间连接成功！");
            this.Dispatcher.BeginInvoke(new UpdateStatus(SetStatus), 1);
        }

        /// <summary>
        /// Works on the field, not on the parameter. When retries are exhausted, the room is ended
        /// and dropped, then status 2 is posted. Otherwise the handler shows a tip and reconnects
        /// the same room.
        /// </summary>
        private void OnDisconnect(Room room)
        {
            if (this.room.IsOutOfRetry)
            {
                this.room.End();
                this.room = null;
            }

            if (this.room == null || this.room.IsEnd)
            {
                AddTip("与房间断开连接且已超过重试总数，请手动重新连接房间！");
                this.Dispatcher.BeginInvoke(new UpdateStatus(SetStatus), 2);
                return;
            }

            AddTip("与房间断开连接，正在尝试重连……");
            this.room.Connect();
        }

        /// <summary>
        /// Status 0 locks the room controls and the info tab. Status 1 resets the member list and
        /// enables member management for hosts. Status 2 drops the room so the next click loads it
        /// again.
        /// </summary>
        private void SetStatus(int status)
        {
            if (status == 0) //正在载入
            {
                RoomBox.IsEnabled = false;
                RoomButton.IsEnabled = false;
                InfoTab.IsEnabled = false;
                // Moves back to RoomTab if the currently shown tab has just been disabled.
                CheckDisabled();
                RoomButton.Content = "连接房间中";
            }
            else if (status == 1) //载入完毕，可以继续
            {
                RoomBox.IsEnabled = false;
                RoomButton.IsEnabled = true;
                // The selection is reset before the items are cleared. A new empty list lets
                // AddMember start collecting members for this connection.
                MemberListBox.SelectedIndex = -1;
                MemberListBox_SelectionChanged(null, null);
                MemberListBox.Items.Clear();
                list = new MemberList();
                InfoTab.IsEnabled = true;
                // Member management is available only when this account is the room's host. For a
                // host, the list events are hooked and a list request is sent right away.
                MemberListGroup.IsEnabled = room.Identity == Identity.Host;
                if (MemberListGroup.IsEnabled)
                {
                    room.UpdatedListEvent += OnListUpdate;
                    room.OPEvent += OnOpEvent;
                    UpdateListButton_Click(null, null);
                }
                UpdateData(true);
                RoomButton.Content = "断开连接";
            }
            else if (status == 2) //重连失败
            {
                RoomBox.IsEnabled = true;
                RoomButton.IsEnabled = true;
                InfoTab.IsEnabled = false;
                CheckDisabled();
                // Drops the room, so the next RoomButton click goes through the full load path.
                room = null;
                RoomButton.Content = "重新连接";
            }
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // Stays disabled until an UpdatedEvent arrives with button set to true.
            UpdateButton.IsEnabled = false;
            room.TryUpdate();
        }

        private void UpdateListButton_Click(object sender, RoutedEventArgs e)
        {
            // Re-enabled by ListUpdateData once the room reports the list result.
            UpdateListButton.IsEnabled = false;
            room.TryUpdateList();
        }

        private void URLLabel_MouseDown(object sender, MouseButtonEventArgs args)
        {
            // A left click copies the room URL. Any other button opens it through Process.Start
            // with the system's default handler.
            if (args.LeftButton == MouseButtonState.Pressed)
            {
                Clipboard.SetDataObject(room.ViewURL);
                MessageBox.Show("已复制到剪切板，鼠标右键点击可以直接打开！", "提示：", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            else
                System.Diagnostics.Process.Start(room.ViewURL);
        }

        private void CheckDisabled()
        {
            // The selected item is cast to TabItem, so every page of MainControl has to be a
            // TabItem.
            if (!((TabItem)MainControl.SelectedItem).IsEnabled)
                MainControl.SelectedItem = RoomTab;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A disabled RoomButton means a load or connection attempt is in progress, so closing
            // is refused until it finishes.
            if (!RoomButton.IsEnabled)
                e.Cancel = true;
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            window.Clear();
        }

        private void DanmuBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                DanmuButton_Click(null, null);
        }

        private void DanmuButton_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only input is ignored. The box is cleared before the message is sent.
            string text = DanmuBox.Text.Trim();
            if (text.Length < 1)
                return;

            DanmuBox.Text = "";

            room.SendMessage(text);
        }

        /// <summary>
        /// Reveals the email on the first double-click, or a placeholder when offline. The handler
        /// then detaches itself, so this runs only once.
        /// </summary>
        private void EmailLabel_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (user == null)
                EmailLabel.Content = "无邮箱";
            else
            {
                EmailLabel.Content = user.Email;
                EmailLabel.Foreground = new SolidColorBrush(Color.FromRgb(0, 174, 255));
            }
            EmailLabel.Cursor = null;
            EmailLabel.MouseDoubleClick -= EmailLabel_MouseDoubleClick;
        }

        private delegate void OnNewMember(Member member);

        /// <summary>
        /// May be called from room event handlers. The ListBox item is added through the dispatcher
        /// only when list.Update returns true.
        /// </summary>
        private void AddMember(Member member)
        {
            if (list == null)
                return;
            
            if (list.Update(member))
                this.Dispatcher.BeginInvoke(new OnNewMember(AddNewMember), member);
        }

        private void AddNewMember(Member member)
        {
            MemberListBox.Items.Add(
                new ListBoxItem
                {
                    Content = member.NickName
                }
            );
            
            // Reapplies the filter, so the new item is hidden when it does not match MemberBox.
            MemberBox_TextChanged(null, null);
        }

        /// <summary>
        /// Maps the selected ListBox item back to a member through the list indexer, using its
        /// nickname. If no member is found, the action group is disabled just as when nothing is
        /// selected.
        /// </summary>
        private void MemberListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = MemberListBox.SelectedIndex;

            if (index >= 0)
                selected = list[(string)((ListBoxItem)MemberListBox.Items[index]).Content];
            else
                selected = null;

            if (index < 0)
            {
                selected = null;
                MemberGroup.IsEnabled = false;
                MemberGroup.Header = "操作 [未选择]";
                return;
            }

            if (selected == null)
            {
                MemberGroup.IsEnabled = false;
                MemberGroup.Header = "操作 [未选择]";
                return;
            }

            MemberGroup.IsEnabled = true;
            MemberGroup.Header = "操作 [" + selected.NickName + "]";
            UpdateSelectedStatus();
        }

        private void ActionSetManagerButton_Click(object sender, RoutedEventArgs e)
        {
            // The lists are not changed here. The refresh arrives later through OPEvent and
            // OnOpEvent.
            room.OP(selected);
        }

        private void ActionRemoveManagerButton_Click(object sender, RoutedEventArgs e)
        {
            room.Deop(selected);
        }

        private void ActionSetBanButton_Click(object sender, RoutedEventArgs e)
        {
            // The local blacklist and the buttons change only if Ban reports success.
            if (!room.Ban(selected))
                return;
            room.BlackList.Update(selected);
            UpdateSelectedStatus();
        }

        private void ActionRemoveBanButton_Click(object sender, RoutedEventArgs e)
        {
            if (!room.Unban(selected))
                return;
            room.BlackList.Remove(selected);
            UpdateSelectedStatus();
        }

        /// <summary>
        /// Managers are checked first, so a member in both lists gets the manager button set. Plain
        /// members can be made managers or banned. Banned members can only be unbanned.
        /// </summary>
        private void UpdateSelectedStatus()
        {
            if (room.ManagerList.Has(selected))
            {
                ActionSetManagerButton.IsEnabled = false;
                ActionRemoveManagerButton.IsEnabled = true;
                ActionSetBanButton.IsEnabled = false;
                ActionRemoveBanButton.IsEnabled = false;
            }
            else if (room.BlackList.Has(selected))
            {
                ActionSetManagerButton.IsEnabled = false;
                ActionRemoveManagerButton.IsEnabled = false;
                ActionSetBanButton.IsEnabled = false;
                ActionRemoveBanButton.IsEnabled = true;
            }
            else
            {
                ActionSetManagerButton.IsEnabled = true;
                ActionRemoveManagerButton.IsEnabled = false;
                ActionSetBanButton.IsEnabled = true;
                ActionRemoveBanButton.IsEnabled = false;
            }
        }

        private void AddTip(string tip)
        {
            // Tips are dropped when the info option is off. Test tips sent by InfoTestButton go
            // straight to the overlay and skip this check.
            if (!showInfo)
                return;

            window.AddTip(tip);
        }

        private void HostTestButton_Click(object sender, RoutedEventArgs e)
        {
            // The test buttons call the overlay directly and bypass every show* flag, so they work
            // without a room.
            window.AddDanmu(Member.Create(Identity.Host, "测试用户"), "这是一行测试弹幕！");
        }

        private void ManagerTestButton_Click(object sender, RoutedEventArgs e)
        {
            window.AddDanmu(Member.Create(Identity.Manager, "测试用户"), "这是一行测试弹幕！");
        }

        private void ViewerTestButton_Click(object sender, RoutedEventArgs e)
        {
            window.AddDanmu(Member.Create(Identity.Viewer, "测试用户"), "这是一行测试弹幕！");
        }

        private void GiftTestButton_Click(object sender, RoutedEventArgs e)
        {
            window.AddGift(Member.Create(Identity.Viewer, "测试用户"), 666666);
        }

        private void InfoTestButton_Click(object sender, RoutedEventArgs e)
        {
            window.AddTip("这是一行测试信息！");
        }

        private void Load()
        {
            // Restores the room id saved by RoomButton_Click.
            RoomBox.Text = App.Config.Get("RoomID");

            // Each Register ties a control to a config key and to the handler that applies its
            // value.
            Pandan.UI.UIUtils.Register(BorderOption, "InfoWindow.Border", EventBorderOption);
            Pandan.UI.UIUtils.Register(BorderRadiusOption, "InfoWindow.Border.Radius", EventBorderRadiusOption);
            Pandan.UI.UIUtils.Register(BorderEffectOption, "InfoWindow.Border.Effect", EventBorderEffectOption);
            Pandan.UI.UIUtils.Register(BackgroundOption, "InfoWindow.Background", EventBackgroundOption);
            Pandan.UI.UIUtils.Register(BackgroundTransparencyOption, "InfoWindow.Background.Transparency", EventBackgroundTransparencyOption);
            Pandan.UI.UIUtils.Register(NoAnimationOption, "InfoWindow.NoAnimation", EventNoAnimationOption);
            Pandan.UI.UIUtils.Register(ClickableOption, "InfoWindow.NotClickable", EventClickableOption);
            Pandan.UI.UIUtils.Register(FontEffectOption, "InfoWindow.FontEffect", EventFontEffectOption);
            Pandan.UI.UIUtils.Register(DanmuOption, "Info.Danmu", EventDanmuOption);
            Pandan.UI.UIUtils.Register(HostDanmuOption, "Info.Danmu.Host", EventHostDanmuOption);
            Pandan.UI.UIUtils.Register(ManagerDanmuOption, "Info.Danmu.Manager", EventManagerDanmuOption);
            Pandan.UI.UIUtils.Register(ViewerDanmuOption, "Info.Danmu.Viewer", EventViewerDanmuOption);
            Pandan.UI.UIUtils.Register(GiftOption, "Info.Gift", EventGiftOption);
            Pandan.UI.UIUtils.Register(InfoOption, "Info.Info", EventInfoOption);
            // These registrations pair a text box with a slider and pass an int to their handlers.
            Pandan.UI.UIUtils.Register(MaxInfoBox, MaxInfoBar, "Info.Max", EventInfoMaxOption);
            Pandan.UI.UIUtils.Register(WidthBox, WidthBar, "Info.Width", EventWidthOption);
        }

        private void EventBorderOption(object box, bool check)
        {
            window.Border.BorderThickness = new Thickness(check ? 1 : 0);
        }

        private void EventBorderRadiusOption(object box, bool check)
        {
            window.Border.CornerRadius = new CornerRadius(check ? 6 : 0);
        }

        private void EventBorderEffectOption(object box, bool check)
        {
            window.Border.Effect = check ? new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 2,
                ShadowDepth = 0,
                Color = System.Windows.Media.Colors.Black
            } : null;
        }

        private void EventBackgroundOption(object box, bool check)
        {
            // Black is drawn at alpha 80 when transparency is checked and opaque at 255 otherwise.
            // An unchecked option removes the background.
            window.Border.Background = check ? new SolidColorBrush(
                Color.FromArgb((byte)(BackgroundTransparencyOption.IsChecked.Value ? 80 : 255), 0, 0, 0)) : null;
        }

        private void EventBackgroundTransparencyOption(object box, bool check)
        {
            // Recomputes the background from BackgroundOption's current state, because the alpha
            // is read only when the background is built.
            EventBackgroundOption(BackgroundOption, BackgroundOption.IsChecked.Value);
        }

        private void EventNoAnimationOption(object box, bool check)
        {
            // 1 ms makes the overlay's animations effectively instant, against 200 ms normally.
            window.Time = check ? TimeSpan.FromMilliseconds(1) : TimeSpan.FromMilliseconds(200);
        }

        private void EventClickableOption(object box, bool check)
        {
            // The option is stored under InfoWindow.NotClickable, so its value is inverted here.
            window.Clickable.IsClickable = !check;
        }

        private void EventFontEffectOption(object box, bool check)
        {
            // Set on the DanmuWindow type rather than the window instance.
            DanmuWindow.FontEffect = check;
        }

        private void EventDanmuOption(object box, bool check)
        {
            showDanmu = check;
        }

        private void EventHostDanmuOption(object box, bool check)
        {
            showHost = check;
        }

        private void EventManagerDanmuOption(object box, bool check)
        {
            showManager = check;
        }

        private void EventViewerDanmuOption(object box, bool check)
        {
            showViewer = check;
        }

        private void EventGiftOption(object box, bool check)
        {
            showGift = check;
        }

        private void EventInfoOption(object box, bool check)
        {
            showInfo = check;
        }

        private void EventInfoMaxOption(object slider, int value)
        {
            window.SetMaxInfo(value);
        }

        private void EventWidthOption(object slider, int value)
        {
            window.Width = value;
        }

        /// <summary>
        /// Case-insensitive substring filter on nicknames. For example, the text "ab" keeps "XAbc"
        /// visible and collapses "Xyz". Empty text shows every item.
        /// </summary>
        private void MemberBox_TextChanged(object sender, TextChangedEventArgs args)
        {
            string text = MemberBox.Text.Trim().ToLower();
            if (text.Length < 1)
            {
                foreach (ListBoxItem item in MemberListBox.Items)
                    item.Visibility = Visibility.Visible;
            }
            else
            {
                foreach (ListBoxItem item in MemberListBox.Items)
                    item.Visibility = ((string)item.Content).ToLower().IndexOf(text) == -1 ?
                        Visibility.Collapsed : Visibility.Visible;
            }
        }
    }
}
