/*
 * Downloads one URL on a background thread into a local folder and reports progress back on the
 * thread that called Start. Start captures that thread's SynchronizationContext. Download then
 * streams the response to disk, and Report posts each status to the captured context, where
 * Deliver updates the optional progress controls and raises StatusUpdateEvent. runId is a run
 * counter: Start and Abort both increment it, and each step compares its own id against it, so a
 * superseded run stops reading and its reports are dropped. lastStatus, which only Deliver writes,
 * decides whether the next Start waits TimeOut seconds before connecting.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace AutoUpdate.DownLib
{
	/// <summary>
	/// HTTP 下载控件：在后台线程把 URLDownload 下载到本地文件夹，
	/// 并在窗体线程上通过 StatusUpdateEvent 报告状态
	/// </summary>
	public class HttpDownloaderCtl : UserControl
	{
		private string urlDownload;
		private string localFolder = string.Empty;
		/// <summary>
		/// Seconds. The same value is used for the connect timeout, the per-read timeout and the
		/// wait before a retry; for example, 20 becomes 20000 ms.
		/// </summary>
		private int timeOut = 20;
		private ProgressBar progrBar;
		private Label progressLabel;
		private ToolStripProgressBar ftpToolStripProgressBar;
		private UseProxy proxyToUse = UseProxy.DEFAULT;
		private DStatus lastStatus = DStatus.idle;
		/// <summary>
		/// Volatile because the worker thread reads it while the caller's thread writes it.
		/// </summary>
		private volatile int runId = 0;
		/// <summary>
		/// This is null when Start runs on a thread without a context; Report then calls Deliver
		/// directly on the worker thread.
		/// </summary>
		private SynchronizationContext context;

		public event UpdateDelegate StatusUpdateEvent;

		/// <summary>
		/// 要下载的地址
		/// </summary>
		public string URLDownload
		{
			get { return urlDownload; }
			set { urlDownload = value; }
		}

		/// <summary>
		/// 连接及每次读取的超时时间（秒）
		/// </summary>
		public int TimeOut
		{
			get { return timeOut; }
			set { timeOut = value; }
		}

		public ProgressBar ProgrBar
		{
			get { return progrBar; }
			set { progrBar = value; }
		}

		public Label ProgressLabel
		{
			get { return progressLabel; }
			set { progressLabel = value; }
		}

		public ToolStripProgressBar FtpToolStripProgressBar
		{
			get { return ftpToolStripProgressBar; }
			set { ftpToolStripProgressBar = value; }
		}

		public UseProxy ProxyToUse
		{
			get { return proxyToUse; }
			set { proxyToUse = value; }
		}

		/// <summary>
		/// 设置本地放置文件夹
		/// </summary>
		public void SetLocalFolder(string folder)
		{
			localFolder = folder;
		}

		/// <summary>
		/// 开始下载；出错后的重试先在后台等待 TimeOut 秒再连接
		/// </summary>
		public void Start()
		{
			// Only the last delivered status counts here. A Start after errorWithRetry therefore
			// sleeps before connecting.
			bool retry = (lastStatus == DStatus.errorWithRetry);
			// Incrementing the counter retires any earlier run that is still in progress.
			int id = ++runId;
			// The URL is copied now, so setting URLDownload later does not change this run.
			string url = urlDownload;
			context = SynchronizationContext.Current;
			// The first status is delivered synchronously, so lastStatus leaves done before Start
			// returns. A retry reports this status only after its wait, from the worker.
			if (!retry)
				Deliver(id, "连接中...", DStatus.startingGetResponse, 0, 0, TimeSpan.Zero, 0);
			Thread thread = new Thread(delegate() { Download(id, url, retry); });
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>
		/// 停止正在进行的下载或等待中的重试，此后不再报告状态
		/// </summary>
		public void Abort()
		{
			// Abort cannot interrupt a blocked GetResponse or Read. The worker returns at its next
			// id check, and Deliver discards anything it still posts.
			runId++;
		}

		private void Download(int id, string url, bool retry)
		{
			try
			{
				if (retry)
				{
					// For example, TimeOut 20 waits 20 s. An Abort or a new Start during the wait
					// is caught by the check that follows.
					Thread.Sleep(timeOut * 1000);
					if (id != runId)
						return;
					Report(id, "连接中...", DStatus.startingGetResponse, 0, 0, TimeSpan.Zero, 0);
				}
				string[] segments = new Uri(url).Segments;
				string fileName = Path.Combine(localFolder, Uri.UnescapeDataString(segments[segments.Length - 1]));
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
				// Timeout bounds GetResponse, and ReadWriteTimeout bounds each Read on the stream.
				request.Timeout = timeOut * 1000;
				request.ReadWriteTimeout = timeOut * 1000;
				if (proxyToUse == UseProxy.DEFAULT)
					request.Proxy = WebRequest.DefaultWebProxy;
				using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
				using (Stream input = response.GetResponseStream())
				using (FileStream output = new FileStream(fileName, FileMode.Create))
				{
					// ContentLength is -1 when the server sends no length. Progress controls are
					// then skipped in Deliver, the time left stays zero, and the completeness
					// check below cannot fail.
					long fullSize = response.ContentLength;
					long current = 0;
					DateTime begin = DateTime.Now;
					byte[] buffer = new byte[8192];
					int count;
					while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
					{
						// The check comes before the write, so a superseded run writes nothing
						// more.
						if (id != runId)
							return;
						output.Write(buffer, 0, count);
						current += count;
						// A floor of 1 ms keeps the first chunk from dividing by zero.
						double seconds = Math.Max((DateTime.Now - begin).TotalSeconds, 0.001);
						double speed = current / 1024.0 / seconds;
						// Speed is in KB/s. For example, with 5000 of 100000 bytes after 0.5 s,
						// speed is about 9.77 and left is 95000/1024/9.77, about 9.5 s.
						TimeSpan left = fullSize > current ? TimeSpan.FromSeconds((fullSize - current) / 1024.0 / speed) : TimeSpan.Zero;
						Report(id, "正在下载...", DStatus.receivingData, fullSize, current, left, speed);
					}
					//连接在收完 ContentLength 之前断开时不算完成，重试下载
					if (current < fullSize)
						throw new IOException("连接已断开，文件未下载完整");
				}
				// done is reported only after the using blocks have closed the file.
				Report(id, "下载完成", DStatus.done, 0, 0, TimeSpan.Zero, 0);
			}
			catch (Exception ex)
			{
				// Every failure, from a bad URL to a timeout or the truncation IOException,
				// becomes errorWithRetry, so the next Start waits first.
				Report(id, ex.Message, DStatus.errorWithRetry, 0, 0, TimeSpan.Zero, 0);
			}
		}

		//在窗体线程上报告状态
		private void Report(int id, string message, DStatus status, long fullSize, long current, TimeSpan left, double speed)
		{
			// Post does not block, so the worker never waits for the form thread. Each call
			// captures its own values.
			if (context == null)
				Deliver(id, message, status, fullSize, current, left, speed);
			else
				context.Post(delegate(object state) { Deliver(id, message, status, fullSize, current, left, speed); }, null);
		}

		private void Deliver(int id, string message, DStatus status, long fullSize, long current, TimeSpan left, double speed)
		{
			// This check runs on the delivering thread. It drops posts queued by a run that Abort
			// or Start has since retired.
			if (id != runId)
				return;
			lastStatus = status;
			if (fullSize > 0)
			{
				// This is integer percent in long arithmetic; for example, 5000*100/100000 = 5.
				int percent = (int)(current * 100 / fullSize);
				if (progrBar != null)
					progrBar.Value = percent;
				if (ftpToolStripProgressBar != null)
					ftpToolStripProgressBar.Value = percent;
				if (progressLabel != null)
					progressLabel.Text = percent + "%";
			}
			// Handlers run after the progress controls show the new value.
			if (StatusUpdateEvent != null)
				StatusUpdateEvent(message, status, fullSize, current, left, speed);
		}
	}
}
