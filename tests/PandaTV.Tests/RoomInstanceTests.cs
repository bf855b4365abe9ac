/*
 * Plays the chat server on a loopback listener against one RoomInstance. It checks the handshake
 * packet, then answers with a heartbeat reply, a connect packet and a two-entry message packet. It
 * then drops the socket and expects the events in order. It also checks that a later Close raises
 * nothing more, and that constructing against a stopped listener throws.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Pandan.PandaTV.Room;
using Pandan.Utils;
using Xunit;

namespace Pandan.PandaTV.Tests
{
    public class RoomInstanceTests
    {
        private static byte[] Int(int value)
        {
            byte[] bytes = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(bytes, value);
            return bytes;
        }

        /// <summary>
        /// Builds one entry as RoomInstance reads it: an 8-byte big-endian double id, a 4-byte aid,
        /// a 4-byte length, then the UTF-8 JSON.
        /// </summary>
        private static byte[] Entry(double id, int aid, string json)
        {
            byte[] bytes = new byte[8];
            BinaryPrimitives.WriteDoubleBigEndian(bytes, id);
            byte[] text = Encoding.UTF8.GetBytes(json);
            return bytes.Concat(Int(aid)).Concat(Int(text.Length)).Concat(text).ToArray();
        }

        [Fact]
        public void SpeaksTheChatProtocol()
        {
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            string address = "127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port;
            RoomInstance instance = new RoomInstance(null, new RoomArgs(new[] { address }, "1001", "10001", "sign", "1700000000", 4));
            BlockingCollection<string> seen = new BlockingCollection<string>();
            instance.ConnectedEvent += () => seen.Add("connected " + instance.IsConnected);
            instance.MessageEvent += (id, aid, message) => seen.Add(id + " " + aid + " " + message["type"]);
            // Adding the closed handler starts the reader, so the other two handlers are already
            // attached before any packet is read.
            instance.ClosedEvent += () => seen.Add("closed " + instance.IsConnected);

            using (TcpClient client = server.AcceptTcpClient())
            {
                FlashStream stream = new FlashStream(client.GetStream());
                Assert.Equal(6, stream.ReadShort());
                Assert.Equal(2, stream.ReadShort());
                Assert.Equal("u:1001@10001\nk:1\nt:300\nts:1700000000\nsign:sign\nauthtype:4", stream.ReadString());
                stream.Send((short)6);
                // Type 1 is read and skipped, so no event may come before "connected".
                stream.Send((short)1); //心跳回应，之前还没有连线。
                stream.Send((short)6);
                stream.Send((short)6);
                stream.Send("rid:1001\nroom:10001");
                // 8000000000 is beyond the int range and must still come out whole in the event.
                byte[] body = Entry(7, 10001, "{'type':'1'}").Concat(Entry(8000000000, 10001, "{'type':'207'}")).ToArray();
                stream.Send((short)6);
                stream.Send((short)3);
                stream.Send("ack:0");
                stream.Send(Int(body.Length));
                stream.Send(body);
                stream.Flush();
                Assert.Equal("connected True", Take(seen));
                Assert.Equal("7 10001 1", Take(seen));
                Assert.Equal("8000000000 10001 207", Take(seen));
            }
            // Disposing the client ends the reader's read, which closes the instance; IsConnected
            // is already false when the handler runs.
            Assert.Equal("closed False", Take(seen));
            instance.Close();
            // The reader has already closed, so this Close returns at the exchange and adds no
            // second "closed" entry.
            Assert.Empty(seen);

            server.Stop();
            Assert.ThrowsAny<SocketException>(() => new RoomInstance(null, new RoomArgs(new[] { address }, "1001", "10001", "sign", "1", 4)));
        }

        private static string Take(BlockingCollection<string> seen)
        {
            string item;
            Assert.True(seen.TryTake(out item, TimeSpan.FromSeconds(10)));
            return item;
        }
    }
}
