/*
 * Holds one TCP connection to a room chat server. The constructor connects at once to the next
 * address from the room arguments. Adding the first ClosedEvent handler starts a background
 * reader, which sends the handshake and turns incoming packets into ConnectedEvent and
 * MessageEvent calls. Once connected, a timer sends type 0 heartbeats, and the reader and the
 * timer share the stream under the lock in Send. A read error or an unknown packet type ends in
 * Close, which runs its body once and raises ClosedEvent last.
 */
using System;
using System.Net.Sockets;
using System.Threading;

using Newtonsoft.Json.Linq;

using Pandan.Utils;
using Pandan.PandaTV.Utils;

namespace Pandan.PandaTV.Room
{
	
	/// <summary>
	/// 房间消息传送实例。
	/// </summary>
	public class RoomInstance
	{
		
		/// <summary>
		/// 连线状态改变时执行方法代理。
		/// </summary>
		public delegate void EventDone();
		/// <summary>
		/// 收到消息时执行方法代理。
		/// </summary>
		public delegate void EventMessage(long id, int aid, JObject message);
		
		//连线。
		private TcpClient client;
		
		//数据流。
		private FlashStream stream;
		
		//参数。
		private RoomArgs args;
		
		//心跳计时器。
		private Timer heartbeat;
		
		//读取线程。
		private Thread reader;
		
		//关闭事件。
		private EventDone closedEvent;
		
		//是否已经关闭。
		private int closed;
		
		/// <summary>
		/// 是否已经连线。
		/// </summary>
		public bool IsConnected { get; private set; }
		
		/// <summary>
		/// 连线好了时发出事件。
		/// </summary>
		public event EventDone ConnectedEvent;
		/// <summary>
		/// 收到消息时发出事件。
		/// </summary>
		public event EventMessage MessageEvent;
		/// <summary>
		/// 连线关闭时发出事件。加上它以后读取线程才开始，所以在它之前加上的事件都不会错过。
		/// </summary>
		public event EventDone ClosedEvent
		{
			add
			{
				closedEvent += value;
				// Only the first handler starts the reader, and with no ClosedEvent handler no
				// handshake is ever sent.
				if(reader != null) return;
				reader = new Thread(new ThreadStart(Read)) { IsBackground = true };
				reader.Start();
			}
			remove { closedEvent -= value; }
		}
		
		/// <summary>
		/// 连线到房间服务器。
		/// </summary>
		/// <param name="room">房间。</param>
		/// <param name="args">房间连线数据。</param>
		public RoomInstance(Room room, RoomArgs args)
		{
			this.args = args;
			RoomIP ip = args.NextIP();
			client = new TcpClient(ip.IP, ip.Port);
			stream = new FlashStream(client.GetStream());
		}
		
		/// <summary>
		/// 关闭连线。
		/// </summary>
		public void Close()
		{
			// The reader thread and outside callers may both close, and the exchange lets only the
			// first one through, so ClosedEvent fires once.
			if(Interlocked.Exchange(ref closed, 1) == 1) return;
			IsConnected = false;
			if(heartbeat != null) heartbeat.Dispose();
			client.Close();
			if(closedEvent != null) closedEvent();
		}
		
		//发送数据包。
		private void Send(short type, string data)
		{
			// The lock keeps heartbeat packets from the timer thread from interleaving with
			// packets sent by the reader.
			lock(stream)
			{
				stream.Send((short)args.Version);
				stream.Send(type);
				if(data != null) stream.Send(data);
				stream.Flush();
			}
		}
		
		//发送心跳。
		private void Heartbeat(object state)
		{
			try { Send(0, null); }
			catch {}
		}
		
		//读取线程。
		private void Read()
		{
			try
			{
				//发送握手数据。
				Send(2, "u:" + args.UserID + "@" + args.AppID + "\nk:1\nt:" + args.Heartbeat + "\nts:" + args.Timestamp + "\nsign:" + args.Sign + "\nauthtype:" + args.AuthType);
				while(true)
				{
					stream.ReadShort(); //版本。
					short type = stream.ReadShort();
					
					//连线成功。
					if(type == 6)
					{
						DataUtils.Map(stream.ReadString());
						IsConnected = true;
						heartbeat = new Timer(Heartbeat, null, args.Heartbeat * 1000, args.Heartbeat * 1000);
						if(ConnectedEvent != null) ConnectedEvent();
					}
					
					//收到消息。
					else if(type == 3)
					{
						// This string is skipped; the tests send "ack:0" in its place.
						stream.ReadString();
						FlashStream body = new FlashStream(stream.ReadMemory());
						// The body holds message entries back to back, and they are read until it
						// is used up.
						while(body.Length > 0)
						{
							long id = body.ReadDouble();
							int aid = body.ReadInt();
							JObject message = JObject.Parse(body.ReadFullString());
							if(MessageEvent != null) MessageEvent(id, aid, message);
						}
					}
					
					//未知数据无法继续读取。
					else if(type != 1) break;
				}
			}
			catch {}
			Close();
		}
		
	}
	
}
