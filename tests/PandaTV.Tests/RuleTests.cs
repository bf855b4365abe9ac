using System.IO;
using Newtonsoft.Json.Linq;
using Pandan.PandaTV.Room;
using Pandan.Utils;
using Xunit;

namespace Pandan.PandaTV.Tests
{
    public class RuleTests
    {
        [Theory]
        [InlineData("10001", "10001")]
        [InlineData("http://www.panda.tv/10001", "10001")]
        [InlineData("http://www.panda.tv/10001/", "10001")]
        [InlineData(" www.panda.tv/10001# ", "10001")]
        [InlineData("http://www.panda.tv/abc", null)]
        public void GetIDTakesTheRoomNumber(string text, string id)
        {
            Assert.Equal(id, Room.Room.GetID(text));
        }

        [Theory]
        [InlineData("{'rid':'1','nickName':'a','identity':'60'}", Identity.Manager)]
        [InlineData("{'rid':'1','nickName':'a','identity':{'identity':'90'}}", Identity.Host)]
        [InlineData("{'rid':'1','nickName':'a'}", Identity.Unknown)]
        public void MemberLoadReadsTheIdentity(string json, Identity identity)
        {
            Member member = Member.Load(JObject.Parse(json));
            Assert.Equal(identity, member.Identity);
            Assert.Equal("1", member.ID);
            Assert.Equal("a", member.NickName);
        }

        [Fact]
        public void MemberListUpdatesFindsAndRemoves()
        {
            MemberList list = new MemberList();
            Member first = Member.Load(JObject.Parse("{'rid':'1','nickName':'a','identity':'30'}"));
            Member renamed = Member.Load(JObject.Parse("{'rid':'1','nickName':'b','identity':'60'}"));
            Assert.True(list.Update(first));
            Assert.False(list.Update(renamed));
            Assert.Single(list.Members);
            Assert.Same(renamed, list["b"]);
            Assert.Null(list["a"]);
            Assert.True(list.Has(first));
            list.Remove(first);
            Assert.False(list.Has(renamed));
            Assert.Empty(list.Members);
        }

        [Fact]
        public void ConfigFileKeepsValuesAndGivesDefaults()
        {
            string file = Path.GetTempFileName();
            ConfigFile config = ConfigFile.Load(file);
            config.Set("RoomID", "10001");
            config.Set("Info.Max", 12);
            config.Set("Auth", false);

            ConfigFile loaded = ConfigFile.Load(file);
            Assert.Equal("10001", loaded.Get("RoomID"));
            Assert.Equal(12, loaded.GetInt("Info.Max", 5));
            Assert.False(loaded.GetBoolean("Auth", true));

            File.Delete(file);
            ConfigFile missing = ConfigFile.Load(file);
            Assert.Null(missing.Get("RoomID"));
            Assert.Equal(5, missing.GetInt("Info.Max", 5));
            Assert.True(missing.GetBoolean("Auth", true));
            File.Delete(file);
        }
    }
}
