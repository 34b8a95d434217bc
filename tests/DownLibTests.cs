/*
 * Tests HttpDownloaderCtl the way a form uses it. A WindowsFormsSynchronizationContext is
 * installed and messages are pumped until done or errorWithRetry arrives, while each handler
 * asserts that it runs on the form thread. One test downloads from SiteServer and compares the
 * bytes; the other expects a refused port and a truncated response both to end in errorWithRetry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AutoUpdate.DownLib;
using Xunit;

namespace AutoUpdate.Tests
{
	public class DownLibTests
	{
		//如窗体那样使用下载控件：创建句柄、处理消息，直到完成或出错
		private static List<DStatus> Download(string url, string folder)
		{
			// Start captures this context, so Report posts back to this thread.
			SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
			int formThread = Thread.CurrentThread.ManagedThreadId;
			HttpDownloaderCtl downloader = new HttpDownloaderCtl();
			downloader.CreateControl();
			downloader.URLDownload = url;
			downloader.SetLocalFolder(folder);
			// A 2-second timeout keeps a failing connection within the 10-second pumping window.
			downloader.TimeOut = 2;
			List<DStatus> seen = new List<DStatus>();
			downloader.StatusUpdateEvent += delegate(string Message, DStatus Status, long FullSize, long CurrentBytes, TimeSpan EstimatedTimeLeft, double Speed)
			{
				Assert.Equal(formThread, Thread.CurrentThread.ManagedThreadId);
				seen.Add(Status);
			};
			downloader.Start();
			//Start 返回前已离开 done，窗体的计时器不会再次开始同一文件
			Assert.Equal(new DStatus[] { DStatus.startingGetResponse }, seen.ToArray());
			DateTime end = DateTime.Now.AddSeconds(10);
			while (DateTime.Now < end && !seen.Contains(DStatus.done) && !seen.Contains(DStatus.errorWithRetry))
			{
				// DoEvents runs the Deliver calls posted by the worker.
				Application.DoEvents();
				Thread.Sleep(10);
			}
			// Abort retires the run, so late posts cannot reach the next test.
			downloader.Abort();
			return seen;
		}

		[Fact]
		public void DownloadsFileIntoFolder()
		{
			string folder = TestSupport.NewFolder();
			using (SiteServer server = new SiteServer(TestSupport.Site))
			{
				List<DStatus> seen = Download("http://" + server.Address + "/readme.txt", folder);
				Assert.Equal(DStatus.done, seen[seen.Count - 1]);
			}
			Assert.Equal(File.ReadAllBytes(Path.Combine(TestSupport.Site, "readme.txt")), File.ReadAllBytes(Path.Combine(folder, "readme.txt")));
		}

		//端口不通，或连接在文件收完之前断开，都要重试而不是完成
		[Fact]
		public void ClosedPortOrCutConnectionGivesErrorWithRetry()
		{
			// No one listens on this port, so the connection is refused.
			List<DStatus> seen = Download("http://127.0.0.1:" + SiteServer.FreePort() + "/readme.txt", TestSupport.NewFolder());
			Assert.Equal(DStatus.errorWithRetry, seen[seen.Count - 1]);

			TcpListener cut = new TcpListener(IPAddress.Loopback, 0);
			cut.Start();
			// A fake server reads the request, announces 100000 bytes, sends only 5000 and closes.
			// The read loop ends with current 5000 < 100000, so Download throws IOException.
			cut.BeginAcceptSocket(delegate(IAsyncResult result)
			{
				Socket socket = cut.EndAcceptSocket(result);
				socket.Receive(new byte[4096]);
				socket.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100000\r\nConnection: close\r\n\r\n" + new string('x', 5000)));
				socket.Close();
			}, null);
			seen = Download("http://" + cut.LocalEndpoint + "/readme.txt", TestSupport.NewFolder());
			cut.Stop();
			Assert.Equal(DStatus.errorWithRetry, seen[seen.Count - 1]);
		}
	}
}
