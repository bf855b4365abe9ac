using System;
using System.Collections.Generic;
using System.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Pandan.Utils;

namespace Pandan.PandaTV
{
	/// <summary>
	/// PandaTV 全局类。
	/// </summary>
	public class PandaTV
	{
		
		//PandaTV 根 URL。
		public static string URL { get{ return "https://www.panda.tv/"; } }

		public PandaTV() {}

	}
	
	namespace Room
	{
		
		/// <summary>
		/// 房间成员。
		/// </summary>
		public class Member
		{
			
			/// <summary>
			/// 获取房间身份。
			/// </summary>
			/// <param name="identity">ID。</param>
			public static Identity GetIdentity(int identity)
			{
				//根据ID返回身份。
				switch(identity)
				{
					case 30: return Identity.Viewer;  //观众。
					case 60: return Identity.Manager; //管理。
					case 90: return Identity.Host;    //主播。
					default: return Identity.Unknown; //未知。
				}
			}
			
			/// <summary>
			/// 创建新成员。
			/// </summary>
			/// <param name="identity">身份。</param>
			/// <param name="name">昵称。</param>
			/// <returns>成员。</returns>
			public static Member Create(Identity identity, string name)
			{
				Member member = new Member();
				member.Identity = identity;
				member.NickName = name;
				return member;
			}
			
			/// <summary>
			/// 读取成员对象。
			/// </summary>
			/// <param name="target">成员对象。</param>
			/// <returns>成员数据。</returns>
			public static Member Load(JObject target)
			{
				Member member = new Member();
				member.ID = (string)target["rid"];
				member.NickName = (string)target["nickName"];
				if(target["identity"] != null)
				{
					if(target["identity"] is JObject)
						member.Identity = GetIdentity(int.Parse((string)target["identity"]["identity"]));
					else
						member.Identity = GetIdentity(int.Parse((string)target["identity"]));
				}
				if(target["userName"] != null)
					member.UserName = (string)target["userName"];
				return member;
			}

			/// <summary>
			/// 成员 ID。
			/// </summary>
			public string ID { get; private set; }
			/// <summary>
			/// 身份。
			/// </summary>
			public Identity Identity { get; private set; }
			/// <summary>
			/// 用户名。
			/// </summary>
			public string UserName { get; private set; }
			/// <summary>
			/// 昵称。
			/// </summary>
			public string NickName { get; private set; }
			
			private Member() {}
			
		}
		
		/// <summary>
		/// 房间。
		/// </summary>
		public class Room
		{
			
			/// <summary>
			/// 房间完成时执行方法代理。
			/// </summary>
			public delegate void EventDone(Room room);
			/// <summary>
			/// 房间收到弹幕时执行方法代理。
			/// </summary>
			public delegate void EventDanmu(Room room, Member sender, string content);
			/// <summary>
			/// 房间收到礼物时执行方法代理。
			/// </summary>
			public delegate void EventGift(Room room, Member sender, int amount);
			/// <summary>
			/// 房间成员数据改变时执行方法代理。
			/// </summary>
			public delegate void EventUpdated(Room room, bool button);
			/// <summary>
			/// 房间管理员成员改变时执行方法代理。
			/// </summary>
			public delegate void EventOP(Room room, Member member, bool up);
			
			private static char[] IDArray = new char[] {
				'0', '1', '2', '3', '4', 
				'5', '6', '7', '8', '9'
			};
			
			private static string URLRoom = PandaTV.URL + "room/%id%";
			
			private static string URLMessage = PandaTV.URL + "ajax_send_group_msg?token=%token%&roomid=%id%&type=1&content=%message%";
			
			private static string URLBan = PandaTV.URL + "ajax_forbid_speak";
			private static string URLUnban = PandaTV.URL + "ajax_forbid_speak_del";
			private static string URLBanArgs = "token=%token%&roomid=%id%&person_id=%uid%";
			
			private static string URLOP = PandaTV.URL + "ajax_user_role_allocate";
			private static string URLDeop = PandaTV.URL + "ajax_user_role_del";
			private static string URLOPArgs = "token=%token%&roomid=%id%&person_id=%uid%&identity=60";
			
			private static string URLView = "http://s0.pdim.gs/static/af5c8e8a059749fd.swf?plflag=%flag%&videoId=%key%";
			
			private static string URLListArgs = "token=%token%&roomid=%id%&pageno=1&pagenum=1000";
			private static string URLBlackList = PandaTV.URL + "ajax_forbid_speak_list";
			private static string URLManagerList = PandaTV.URL + "ajax_room_admin_list?" + URLListArgs;

			//消息循环。
			private Queues messages;
			
			//重连次数。
			private int disconnect;
			
			//消息传送实例。
			private RoomInstance instance;
			
			//参数。
			private RoomArgs args;
			
			/// <summary>
			/// 获取房间 ID。
			/// </summary>
			/// <param name="text">文本。</param>
			/// <returns>ID 或者空。</returns>
			public static string GetID(string text)
			{
				text = text.Replace("#", "").Trim();
				int start = text.LastIndexOf('/');
				if(start == text.Length - 1) //移除网页后缀。
				{
					text = text.Substring(0, start); //移除网页后缀。
					start = text.LastIndexOf('/', start - 1) + 1; //重新计算开始位置。
				}
				else if(start != -1) start++;
				if(start != -1)
					text = text.Substring(start, text.Length - start).Trim(); //移除地址前缀。
				foreach(char c in text.ToCharArray())
					if(Array.IndexOf(IDArray, c) == -1) return null;
				return text;
			}
			
			private static JObject FoundData(string data)
			{
				//寻找开始位置。
				string format = "var ROOM = ";
				int start = data.IndexOf(format) + format.Length;
				
				//寻找结束位置。
				int end = data.LastIndexOf(";", data.IndexOf("var INFO = ", start));

				//截取字符串。
				return JObject.Parse(data.Substring(start, end - start));
			}
			
			/// <summary>
			/// 读取房间数据。
			/// </summary>
			/// <param name="user">用户。</param>
			/// <param name="id">房间 ID。</param>
			/// <returns>成功时读取的房间，失败时为空。</returns>
			public static Room Load(Auth.User user, string id)
			{
				try
				{
					//获取房间网页。
					string data = HttpUtils.Get(HttpUtils.URL(URLRoom, "id", id), user == null ? null : user.Cookies);

					//读取房间数据。
					JObject obj = FoundData(data);
					JObject json = (JObject)obj["room"];
					
					//读取通讯数据。
					JObject chat = (JObject)json["chatinfo"];
					List<string> list = new List<string>();
					foreach(string ip in (JArray)chat["chat_addr_list"]){ list.Add(ip); }
					RoomArgs args = new RoomArgs(
						list.ToArray(),
						(string)chat["rid"], 
						(string)chat["appid"],
						(string)chat["sign"],
						(string)chat["ts"],
						int.Parse((string)chat["authtype"])
					);

					//返回房间实例。
					Room room = new Room(user, args);
					room.Update(json, (JObject)obj["user"]);
					return room;
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex);
					return null;
				}
			}

			/// <summary>
			/// 获取用户对象。
			/// </summary>
			public Auth.User User { get; private set; }
			
			/// <summary>
			/// 获取房间 ID。
			/// </summary>
			public string ID { get; private set; }
			/// <summary>
			/// 获取房间状态。
			/// </summary>
			public int Type { get; private set; }
			
			/// <summary>
			/// 获取视频密钥。
			/// </summary>
			public string VideoKey { get; private set; }
			/// <summary>
			/// 获取视频标识。
			/// </summary>
			public string VideoFlag { get; private set; }
			
			/// <summary>
			/// 获取房间名称。
			/// </summary>
			public string Name { get; private set; }
			/// <summary>
			/// 获取房间观众数。
			/// </summary>
			public int Viewers { get; private set; }
			/// <summary>
			/// 获取主播粉丝数。
			/// </summary>
			public int Fans { get; private set; }
			/// <summary>
			/// 获取主播身份。
			/// </summary>
			public Identity Identity { get; private set; }
			/// <summary>
			/// 获取主播竹子数。
			/// </summary>
			public int Bamboos { get; private set; }
			
			/// <summary>
			/// 黑名单。
			/// </summary>
			public MemberList BlackList { get; private set; }
			/// <summary>
			/// 管理员名单。
			/// </summary>
			public MemberList ManagerList { get; private set; }
			
			/// <summary>
			/// 直播地址。
			/// </summary>
			public string ViewURL
			{
				get{
					return HttpUtils.URL(
						URLView,
						"flag", VideoFlag,
						"key", VideoKey
					);
				}
			}
			
			/// <summary>
			/// 是否正在连线中。
			/// </summary>
			public bool IsConnecting { get; private set; }
			
			/// <summary>
			/// 是否已经连线。
			/// </summary>
			public bool IsConnected
			{
				get{ return instance != null && instance.IsConnected; }
			}

			/// <summary>
			/// 是否已经完全结束。
			/// </summary>
			public bool IsEnd
			{
				get{ return messages == null; }
			}
			
			/// <summary>
			/// 是否已经没有重连次数。
			/// </summary>
			public bool IsOutOfRetry
			{
				get{ return disconnect > args.Reconnect; }
			}
			
			/// <summary>
			/// 房间开始连线时发出事件。
			/// </summary>
			public event EventDone ConnectingEvent;
			/// <summary>
			/// 房间连线好了时发出事件。
			/// </summary>
			public event EventDone ConnectedEvent;
			/// <summary>
			/// 房间弹线时发出事件。
			/// </summary>
			public event EventDone DisconnectEvent;
			/// <summary>
			/// 房间弹幕时发出事件。
			/// </summary>
			public event EventDanmu DanmuEvent;
			/// <summary>
			/// 房间礼物时发出事件。
			/// </summary>
			public event EventGift GiftEvent;
			/// <summary>
			/// 房间数据更新时发出事件。
			/// </summary>
			public event EventUpdated UpdatedEvent;
			/// <summary>
			/// 房间名单更新时发出事件。
			/// </summary>
			public event EventUpdated UpdatedListEvent;
			/// <summary>
			/// 房间管理员更新时发出事件。
			/// </summary>
			public event EventOP OPEvent;
			
			private Room(Auth.User user, RoomArgs args)
			{
				User = user;
				this.args = args;
				messages = new Queues();
				BlackList = new MemberList();
				ManagerList = new MemberList();
			}
			
			/// <summary>
			/// 重置重试次数。
			/// </summary>
			public void ResetRetry()
			{
				disconnect = 0;
			}
			
			/// <summary>
			/// 启动房间连线。
			/// </summary>
			public void Connect()
			{
				if(IsEnd || IsConnecting) return;
				IsConnecting = true;
				Close(); //先关闭线路。
				new Thread(new ThreadStart(TryConnect)).Start();
			}
			
			//尝试连线。
			private void TryConnect()
			{
				try
				{
					if(ConnectingEvent != null) ConnectingEvent(this); //发出事件。
					instance = new RoomInstance(this, args);
					instance.ConnectedEvent += OnOK;
					instance.MessageEvent += OnMessage;
					instance.ClosedEvent += OnEnd;
				}
				catch { OnEnd(); }
			}

			/// <summary>
			/// 关闭房间连线。 
			/// </summary>
			public void Close()
			{
				if(instance == null) return;
				instance.Close();
				instance = null;
			}
			
			/// <summary>
			/// 房间完全结束。
			/// </summary>
			public void End()
			{
				if(messages == null) return;
				messages.Close();
				messages = null;
				Close(); //关闭线路。
			}
			
			/// <summary>
			/// 尝试更新名单。
			/// </summary>
			public void TryUpdateList()
			{
				new Thread(new ThreadStart(UpdateList)).Start();
			}
			
			//更新名单。
			private void UpdateList()
			{
				//读取管理员名单。
				MemberList list = new MemberList();
				try
				{
					string data = HttpUtils.Get(
						HttpUtils.URL(URLManagerList, "token", User.Token, "id", ID),
						User.Cookies
					);
					//读取列表。
					JObject info = JObject.Parse(data);
					foreach(JObject member in (JArray)info["data"]["items"])
						list.Update(Member.Load(member));
				}
				catch { list = null; }
				
				//读取黑名单。
				MemberList black = new MemberList();
				if(list != null)
				{
					try
					{
						string data = HttpUtils.Post(
							URLBlackList,
							User.Cookies,
							HttpUtils.URL(URLListArgs, "token", User.Token, "id", ID)
						);
						//读取列表。
						JObject info = JObject.Parse(data);
						foreach(JObject member in (JArray)info["data"]["items"])
							black.Update(Member.Load(member));
					}
					catch { black = null; }
				}
				
				//通知管理员状态。
				if(list == null || black == null)
				{
					if(UpdatedListEvent != null) UpdatedListEvent(this, false);
				}
				else
				{
					ManagerList = list;
					BlackList = black;
					if(UpdatedListEvent != null) UpdatedListEvent(this, true);
				}
			}

			/// <summary>
			/// 尝试更新房间。
			/// </summary>
			public void TryUpdate()
			{
				new Thread(new ThreadStart(Update)).Start();
			}
			
			//更新房间。
			private void Update()
			{
				try
				{
					string data = HttpUtils.Get(HttpUtils.URL(URLRoom, "id", ID), User == null ? null : User.Cookies);
					
					//读取房间数据。
					JObject obj = FoundData(data);
					Update((JObject)obj["room"], (JObject)obj["user"]);
				}
				catch {}

				if(UpdatedEvent != null) UpdatedEvent(this, true);
			}
			
			private void Update(JObject room, JObject user)
			{
				//读取房间基本信息。
				JObject roomInfo = (JObject)room["roominfo"];
				ID = (string)roomInfo["id"];
				Name = (string)roomInfo["name"];
				Type = int.Parse((string)roomInfo["type"]);
				Viewers = int.Parse((string)roomInfo["person_num"]);
				Fans = int.Parse(((string)roomInfo["fans"]).Replace(",", ""));
				
				//获取自己身份。
				if(user["identity"] != null)
					Identity = Member.GetIdentity(int.Parse((string)user["identity"]));
				else
					Identity = Identity.Unknown;
				
				//读取主播信息。
				JObject hostInfo = (JObject)room["hostinfo"];
				Bamboos = int.Parse((string)hostInfo["bamboos"]);
				
				//读取视频信息。
				JObject videoInfo = (JObject)room["videoinfo"];
				VideoKey = (string)videoInfo["room_key"];
				VideoFlag = (string)videoInfo["plflag"];
			}
			
			/// <summary>
			/// 封禁成员。
			/// </summary>
			/// <param name="member">成员。</param>
			/// <returns>是否封禁成功。</returns>
			public bool Ban(Member member)
			{
				try
				{
					//进行请求 URL。
					string data = HttpUtils.Post(
						URLBan,
						User.Cookies,
						HttpUtils.URL(
							URLBanArgs,
							"token", User.Token,
							"id", ID,
							"uid", member.ID
						)
					);

					//读取返回数据。
					JObject json = JObject.Parse(data);
					return (int)json["errno"] == 0;
				}
				catch { return false; }
			}
			
			/// <summary>
			/// 解封成员。
			/// </summary>
			/// <param name="member">成员。</param>
			/// <returns>是否解封成功。</returns>
			public bool Unban(Member member)
			{
				try
				{
					//进行请求 URL。
					string data = HttpUtils.Post(
						URLUnban,
						User.Cookies,
						HttpUtils.URL(
							URLBanArgs,
							"token", User.Token,
							"id", ID,
							"uid", member.ID
						)
					);

					//读取返回数据。
					JObject json = JObject.Parse(data);
					return (int)json["errno"] == 0;
				}
				catch { return false; }
			}
			
			/// <summary>
			/// 成员变成管理。
			/// </summary>
			/// <param name="member">成员。</param>
			/// <returns>是否操作成功。</returns>
			public bool OP(Member member)
			{
				try
				{
					//进行请求 URL。
					string data = HttpUtils.Post(
						URLOP,
						User.Cookies,
						HttpUtils.URL(
							URLOPArgs,
							"token", User.Token,
							"id", ID,
							"uid", member.ID
						)
					);

					//读取返回数据。
					JObject json = JObject.Parse(data);
					return (int)json["errno"] == 0;
				}
				catch { return false; }
			}
			
			/// <summary>
			/// 撤销成员管理。
			/// </summary>
			/// <param name="member">成员。</param>
			/// <returns>是否操作成功。</returns>
			public bool Deop(Member member)
			{
				try
				{
					//进行请求 URL。
					string data = HttpUtils.Post(
						URLDeop,
						User.Cookies,
						HttpUtils.URL(
							URLOPArgs,
							"token", User.Token,
							"id", ID,
							"uid", member.ID
						)
					);

					//读取返回数据。
					JObject json = JObject.Parse(data);
					return (int)json["errno"] == 0;
				}
				catch { return false; }
			}
			
			/// <summary>
			/// 发送消息。
			/// </summary>
			/// <param name="message">消息内容。</param>
			public void SendMessage(string message)
			{
				messages.Put(new Action<object[]>(SendMessage), new object[] { message });
			}
			
			//发送消息。
			private void SendMessage(object[] args)
			{
				try
				{
					HttpUtils.Post(
						HttpUtils.URL(
							URLMessage,
							"token", User.Token,
							"id", ID,
							"message", args[0]
						),
						User.Cookies
					);
					Thread.Sleep(3000);
				}
				catch {}
			}
			
			private void OnMessage(long id, int aid, JObject message)
			{
				try
				{
					string type = (string)message["type"];
					
					//解析聊天数据。
					if(type == "1")
					{
						JObject data = (JObject)message["data"];
						Member sender = Member.Load((JObject)data["from"]);
						string text = (string)data["content"];
						//触发聊天事件。
						DanmuEvent(this, sender, text);
					}
					
					//解析礼物数据。
					else if(type == "206")
					{
						JObject data = (JObject)message["data"];
						Member sender = Member.Load((JObject)data["from"]);
						int amount = int.Parse((string)data["content"]);
						//触发礼物事件。
						GiftEvent(this, sender, amount);
					}
					
					//解析人数变化。
					else if(type == "207")
					{
						JObject data = (JObject)message["data"];
						Viewers = int.Parse((string)data["content"]);
						//触发人数变化事件。
						UpdatedEvent(this, false);
					}
					
					//解析竹子数量。
					else if(type == "208")
					{
						JObject data = (JObject)message["data"];
						Bamboos = int.Parse((string)data["content"]);
						//触发竹子变化事件。
						UpdatedEvent(this, false);
					}
					
					//解析房间管理员增加。
					else if(type == "209")
					{
						JObject data = (JObject)message["data"];
						Member member = Member.Load((JObject)data["to"]);
						ManagerList.Update(member);
						OPEvent(this, member, true);
					}
					
					//解析房间管理员减少。
					else if(type == "210")
					{
						JObject data = (JObject)message["data"];
						Member member = Member.Load((JObject)data["to"]);
						ManagerList.Remove(member);
						OPEvent(this, member, false);
					}
					
					else
					{
						Console.WriteLine("[收到未知数据] ID: " + id + ", AID: " + aid + ", 数据内容:");
						Console.WriteLine(message);
					}
				}
				catch(Exception e)
				{
					Console.Write("[处理数据时遇到错误] ");
					Console.WriteLine(e);
				}
			}
			
			private void OnOK()
			{
				IsConnecting = false;
				disconnect = 0;
				if(ConnectedEvent != null) ConnectedEvent(this);
			}
			
			private void OnEnd()
			{
				IsConnecting = false;
				instance = null;
				disconnect++;
				if(DisconnectEvent != null) DisconnectEvent(this);
			}
			
		}
		
		/// <summary>
		/// 房间内部连线数据。
		/// </summary>
		public class RoomArgs
		{
			
			/// <summary>
			/// 房主 ID。
			/// </summary>
			public string UserID;
			/// <summary>
			/// 应用 ID。
			/// </summary>
			public string AppID;
			/// <summary>
			/// 签名。
			/// </summary>
			public string Sign;
			/// <summary>
			/// 时间戳。
			/// </summary>
			public string Timestamp;
			/// <summary>
			/// 授权类型。
			/// </summary>
			public int AuthType;

			//服务器列表。
			public string[] Servers;
			
			/// <summary>
			/// 版本。
			/// </summary>
			public int Version
			{
				get{ return 6; }
			}

			/// <summary>
			/// 心跳时间（秒）。
			/// </summary>
			public int Heartbeat
			{
				get{ return 300; }
			}
			
			/// <summary>
			/// 重连次数。
			/// </summary>
			public int Reconnect
			{
				get{ return 2; }
			}

			//上次连线的服务器 IP。
			private int ip;
			
			/// <summary>
			/// 房间连线数据。
			/// </summary>
			/// <param name="list">服务器列表。</param>
			/// <param name="uid">房主 ID。</param>
			/// <param name="aid">应用 ID。</param>
			/// <param name="sign">签名。</param>
			/// <param name="ts">时间戳。</param>
			/// <param name="type">授权类型。</param>
			public RoomArgs(string[] list, string uid, string aid, string sign, string ts, int type)
			{
				Servers = list;
				UserID = uid;
				AppID = aid;
				Sign = sign;
				Timestamp = ts;
				AuthType = type;
			}
			
			/// <summary>
			/// 让获取序号的下一个 IP。
			/// </summary>
			public RoomIP NextIP()
			{
				int index = ip++;
				if(index >= Servers.Length){ ip = 0; index = 0; }
				return new RoomIP(Servers[index]);
			}

			/// <summary>
			/// 重新获取新 IP。
			/// </summary>
			public void Reset()
			{
				ip = 0;
			}
			
		}
		
	}
	
}
