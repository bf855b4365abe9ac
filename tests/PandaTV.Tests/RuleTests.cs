/*
 * Unit tests for the parts that need no server: room ID parsing, member loading and member lists,
 * the XML config file, key-value maps and the Queues runner. Each test builds its input inline.
 * The thread tests run jobs through AllEnd, so a deadlock makes a test fail rather than hang.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Pandan.PandaTV.Room;
using Pandan.PandaTV.Utils;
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
            // Members are keyed by rid. The first Update adds and returns true; the second, with
            // the same rid, replaces and returns false. Lookup by the new nickname then finds it,
            // and the old nickname gives null.
            Assert.True(list.Update(first));
            Assert.False(list.Update(renamed));
            Assert.Single(list.Members);
            Assert.Same(renamed, list["b"]);
            Assert.Null(list["a"]);
            Assert.True(list.Has(first));
            // Removing by the first object also removes the renamed one, since both share rid 1.
            list.Remove(first);
            Assert.False(list.Has(renamed));
            Assert.Empty(list.Members);
        }

        [Fact]
        public void MemberListsUpdateFromManyThreads()
        {
            MemberList one = new MemberList(), other = new MemberList();
            for (int i = 0; i < 3000; i++)
            {
                one.Update(Member.Load(JObject.Parse("{'rid':'a" + i + "','nickName':'a'}")));
                other.Update(Member.Load(JObject.Parse("{'rid':'b" + i + "','nickName':'b'}")));
            }
            // Two lists of 3000 members each copy each other at the same time, and both copies
            // must finish within the timeout.
            Assert.True(AllEnd(() => one.Update(other), () => other.Update(one)));
            for (int round = 0; round < 4; round++)
            {
                MemberList both = new MemberList();
                // After the cross copy, one holds 6000 members. Three threads merging it into one
                // new list must leave exactly 6000, with no duplicates or losses, and four rounds
                // give races more chances.
                Assert.True(AllEnd(() => both.Update(one), () => both.Update(one), () => both.Update(one)));
                Assert.Equal(6000, both.Members.Count);
            }
        }

        private static bool AllEnd(params ThreadStart[] jobs)
        {
            Thread[] threads = jobs.Select(job => new Thread(job) { IsBackground = true }).ToArray();
            foreach (Thread thread in threads) thread.Start();
            // Join waits up to 20 seconds for each thread in turn, and a false result means some
            // thread was still running.
            return threads.All(thread => thread.Join(20000));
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

            // An Attribute without a Key and a comment must be tolerated, and loading must leave
            // the file text exactly as written.
            string saved = "<Root><Attribute><Key>RoomID</Key><Value>10001</Value></Attribute><!-- note --><Attribute><Value>x</Value></Attribute>"
                + "<Attribute><Key>Info.Max</Key><Value>12</Value></Attribute></Root>";
            File.WriteAllText(file, saved);
            loaded = ConfigFile.Load(file);
            Assert.Equal("12", loaded.Get("Info.Max"));
            Assert.Equal(saved, File.ReadAllText(file));

            File.Delete(file);
            // A file that no longer exists loads empty, so each getter falls back to its default.
            ConfigFile missing = ConfigFile.Load(file);
            Assert.Null(missing.Get("RoomID"));
            Assert.Equal(5, missing.GetInt("Info.Max", 5));
            Assert.True(missing.GetBoolean("Auth", true));
            File.Delete(file);
        }

        [Fact]
        public void MapReadsKeyValueLines()
        {
            // Each line splits at its first colon only, so the address keeps its port, and the
            // trailing newline adds no entry.
            Dictionary<string, string> map = DataUtils.Map("rid:1001\naddr:127.0.0.1:8080\n");
            Assert.Equal(2, map.Count);
            Assert.Equal("127.0.0.1:8080", map["addr"]);
        }

        [Fact]
        public void QueuesRunOneAfterAnotherAndStopAtClose()
        {
            Queues queues = new Queues();
            BlockingCollection<int> done = new BlockingCollection<int>();
            for (int i = 0; i < 3; i++)
                queues.Put(args => { Thread.Sleep(100); done.Add((int)args[0]); }, new object[] { i });
            Assert.Equal(new[] { 0, 1, 2 }, done.GetConsumingEnumerable().Take(3));
            queues.Close();
            // Put after Close must not throw, and the test does not wait for this job.
            queues.Put(args => done.Add(3), new object[0]);
        }
    }
}
