namespace Pandan.PandaTV.Room
{
	
	/// <summary>
	/// 房间服务器地址。
	/// </summary>
	public class RoomIP
	{
		
		/// <summary>
		/// 服务器 IP。
		/// </summary>
		public string IP { get; private set; }
		/// <summary>
		/// 服务器端口。
		/// </summary>
		public int Port { get; private set; }
		
		/// <summary>
		/// 读取服务器地址。
		/// </summary>
		/// <param name="address">“IP:端口”格式的地址。</param>
		public RoomIP(string address)
		{
			int index = address.LastIndexOf(':');
			IP = address.Substring(0, index);
			Port = int.Parse(address.Substring(index + 1));
		}
		
	}
	
}
