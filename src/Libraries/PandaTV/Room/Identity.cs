namespace Pandan.PandaTV.Room
{
	
	/// <summary>
	/// 房间身份。
	/// </summary>
	public enum Identity
	{
		/// <summary>
		/// 未知。
		/// </summary>
		Unknown,
		/// <summary>
		/// 观众。
		/// </summary>
		Viewer,
		/// <summary>
		/// 管理。
		/// </summary>
		Manager,
		/// <summary>
		/// 主播。
		/// </summary>
		Host
	}
	
}
