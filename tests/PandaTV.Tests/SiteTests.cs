using System.Threading;
using Newtonsoft.Json.Linq;
using Pandan.PandaTV.Auth;
using Pandan.PandaTV.Room;
using Xunit;

namespace Pandan.PandaTV.Tests
{
    [Collection("stand-in")]
    public class SiteTests
    {
        private StandIn standIn;

        private Member viewer = Member.Load(JObject.Parse("{'rid':'1002','nickName':'观众'}"));

        public SiteTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        private static User Login(string account)
        {
            // Every test account uses its own name plus "-pass" as the password.
            return User.Login(account, account + "-pass");
        }

        private static Room.Room Connect(User user, out Events events, string id = "10001")
        {
            Room.Room room = Room.Room.Load(user, id);
            // Events is attached before Connect, so the connected event cannot be missed.
            events = new Events(room);
            room.Connect();
            events.Wait("connected");
            return room;
        }

        [Fact]
        public void LogInAndAWrongPasswordFails()
        {
            User user = Login("host");
            Assert.Equal("1001", user.ID);
            Assert.Equal("主播", user.NickName);
            Assert.Equal("host@example.com", user.Email);
            Assert.NotEmpty(user.Token);
            // The host name with another account's password gives null rather than throwing.
            Assert.Null(User.Login("host", "viewer-pass"));
        }

        [Fact]
        public void IsLoginAsksTheSite()
        {
            Assert.True(Login("viewer").IsLogin());
        }

        [Fact]
        public void LoadRoomLoggedInOfflineAndUnknown()
        {
            Room.Room room = Room.Room.Load(Login("host"), "10001");
            Assert.Equal(Identity.Host, room.Identity);
            Assert.Equal("熊猫房间", room.Name);
            Assert.Equal(1234, room.Fans);
            Assert.Equal("http://s0.pdim.gs/static/af5c8e8a059749fd.swf?plflag=2_3&videoId=a1b2c3", room.ViewURL);
            // Without a login the room still loads, with Unknown identity, while an unknown room
            // id gives null.
            Assert.Equal(Identity.Unknown, Room.Room.Load(null, "10001").Identity);
            Assert.Null(Room.Room.Load(null, "99999"));
        }

        [Fact]
        public void ConnectCountsTheViewers()
        {
            Events events;
            // Room 10002 is used only in this test, so this connection is its one viewer.
            Room.Room room = Connect(null, out events, "10002");
            events.Wait("viewers 1");
            room.End();
        }

        [Fact]
        public void ChatTextArrivesWithItsSender()
        {
            Events events;
            Room.Room room = Connect(Login("host"), out events);
            Room.Room.Load(Login("viewer"), "10001").SendMessage("你好 panda");
            Assert.Equal("danmu 观众 Viewer 你好 panda", events.Wait("danmu"));
            room.End();
        }

        [Fact]
        public void GiftBringsTheNewBambooTotal()
        {
            Events events;
            Room.Room room = Connect(null, out events);
            int bamboos = room.Bamboos;
            // The gift event carries the giver's nickname and the amount. A later event carries
            // the total, 50 above the value read at load.
            standIn.Gift("10001", "viewer", 50);
            Assert.Equal("gift 观众 50", events.Wait("gift"));
            events.Wait("bamboos " + (bamboos + 50));
            room.End();
        }

        [Fact]
        public void OPAndDeopChangeTheManagers()
        {
            Events events;
            Room.Room room = Connect(Login("host"), out events);
            // A viewer's session may not make managers; the host's may.
            Assert.False(Room.Room.Load(Login("viewer"), "10001").OP(viewer));
            Assert.True(room.OP(viewer));
            events.Wait("op 观众 True");
            Assert.True(room.ManagerList.Has(viewer));
            Assert.True(room.Deop(viewer));
            events.Wait("op 观众 False");
            Assert.False(room.ManagerList.Has(viewer));
            room.End();
        }

        [Fact]
        public void BanAndUnbanChangeTheListAndWhoMaySpeak()
        {
            Events events;
            Room.Room room = Connect(Login("host"), out events);
            Room.Room speaker = Room.Room.Load(Login("viewer"), "10001");
            Assert.True(room.Ban(viewer));
            room.TryUpdateList();
            events.Wait("list True");
            Assert.True(room.BlackList.Has(viewer));
            // The banned message must not arrive. After the pause, the next danmu seen has to be
            // the one sent after Unban.
            speaker.SendMessage("禁言中");
            Thread.Sleep(1000);

            Assert.True(room.Unban(viewer));
            room.TryUpdateList();
            events.Wait("list True");
            Assert.False(room.BlackList.Has(viewer));
            speaker.SendMessage("解除了");
            Assert.Equal("danmu 观众 Viewer 解除了", events.Wait("danmu"));
            room.End();
        }

        [Fact]
        public void UpdateListFillsBothListsForTheHostOnly()
        {
            Room.Room room = Room.Room.Load(Login("host"), "10001");
            Events events = new Events(room);
            room.TryUpdateList();
            events.Wait("list True");
            // Both lists are looked up by nickname, and 房管 and 捣乱 are the accounts already in
            // them.
            Assert.Equal("1003", room.ManagerList["房管"].ID);
            Assert.Equal("1004", room.BlackList["捣乱"].ID);

            Room.Room offline = Room.Room.Load(null, "10001");
            events = new Events(offline);
            offline.TryUpdateList();
            // Without a login the update reports False instead of filling the lists.
            events.Wait("list False");
        }

        [Fact]
        public void TryUpdateReadsTheRoomAgain()
        {
            // The offline room was loaded before anyone joined room 10003, so TryUpdate must read
            // it again to see one viewer.
            Room.Room offline = Room.Room.Load(null, "10003");
            Events events = new Events(offline);
            Events connectedEvents;
            Room.Room connected = Connect(null, out connectedEvents, "10003");
            offline.TryUpdate();
            events.Wait("viewers 1");
            connected.End();
        }

        [Fact]
        public void ConnectAndEndWithNoHandlers()
        {
            Room.Room room = Room.Room.Load(null, "10001");
            room.Connect();
            // With no handlers attached, the connection can only be seen by polling IsConnected.
            Assert.True(SpinWait.SpinUntil(() => room.IsConnected, 10000));
            room.End();
        }

        [Fact]
        public void EndRaisesDisconnectBeforeItReturns()
        {
            Events events;
            Room.Room room = Connect(null, out events);
            room.End();
            // End must raise disconnect before it returns, so this is checked at once without
            // waiting.
            Assert.True(events.Has("disconnect"));
            Assert.True(room.IsEnd);
            Assert.False(room.IsConnected);
        }
    }
}
