using System;

namespace AutoUpdate.DownLib
{
	/// <summary>
	/// 下载器公用方法
	/// </summary>
	public class BaseDownloader
	{
		/// <summary>
		/// 把剩余时间转成 "时:分:秒" 文本
		/// </summary>
		public static string TimeSpanToString(TimeSpan time)
		{
			return string.Format("{0:00}:{1:00}:{2:00}", (int)time.TotalHours, time.Minutes, time.Seconds);
		}
	}
}
