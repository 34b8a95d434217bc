using System;

namespace AutoUpdate.DownLib
{
	/// <summary>
	/// 下载状态
	/// </summary>
	public enum DStatus
	{
		idle,
		startingGetResponse,
		receivingData,
		done,
		errorWithRetry
	}

	/// <summary>
	/// 使用的代理：DEFAULT 为系统默认代理
	/// </summary>
	public enum UseProxy
	{
		DEFAULT
	}

	/// <summary>
	/// 下载状态更新事件
	/// </summary>
	public delegate void UpdateDelegate(string Message, DStatus Status, long FullSize, long CurrentBytes, TimeSpan EstimatedTimeLeft, double Speed);
}
