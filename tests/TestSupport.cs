/*
 * Shared helpers for the tests. SiteServer serves a folder over HttpListener on a free loopback
 * port and records each requested path. TestSupport makes temp folders, resets and reads
 * AppStart.xml, waits for the main-app stub's log lines and reads private fields by reflection.
 * Tests run one at a time, as the assembly attribute requires.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;

// 这些测试共用程序目录下的文件和窗体消息循环，逐个运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoUpdate.Tests
{
	/// <summary>
	/// 测试用升级服务器：在 127.0.0.1 的空闲端口上提供一个文件夹，并记下被请求的文件
	/// </summary>
	public class SiteServer : IDisposable
	{
		/// <summary>
		/// Paths are added under a lock on the list, from the serving thread.
		/// </summary>
		public readonly List<string> Requests = new List<string>();
		/// <summary>
		/// This initializer runs before the constructor, so the prefix below uses this address.
		/// </summary>
		public readonly string Address = "127.0.0.1:" + FreePort();
		private HttpListener listener = new HttpListener();

		public SiteServer(string folder)
		{
			listener.Prefixes.Add("http://" + Address + "/");
			listener.Start();
			// The thread loops on GetContext until Dispose closes the listener. GetContext then
			// throws, and the empty catch ends the thread.
			Thread thread = new Thread(delegate()
			{
				try
				{
					while (true)
					{
						HttpListenerContext context = listener.GetContext();
						// For example, "/readme.txt" becomes "readme.txt" inside the served
						// folder. A missing file gets 404 with no body.
						string name = context.Request.Url.AbsolutePath.TrimStart('/');
						lock (Requests)
							Requests.Add(name);
						string path = Path.Combine(folder, name);
						if (File.Exists(path))
						{
							byte[] bytes = File.ReadAllBytes(path);
							// The full length is sent, so the downloader's completeness check can
							// pass.
							context.Response.ContentLength64 = bytes.Length;
							context.Response.OutputStream.Write(bytes, 0, bytes.Length);
						}
						else
							context.Response.StatusCode = 404;
						context.Response.Close();
					}
				}
				catch (Exception)
				{
				}
			});
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>
		/// 一个当前无人监听的回环端口
		/// </summary>
		public static int FreePort()
		{
			// Port 0 lets the system pick a free port. Stopping the listener right away frees it
			// for the caller, for example to get a refused connection.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		public void Dispose()
		{
			listener.Close();
		}
	}

	public static class TestSupport
	{
		/// <summary>
		/// 测试输出目录，也就是运行器所在、Application.StartupPath 指向的目录
		/// </summary>
		public static readonly string Output = Application.StartupPath;
		/// <summary>
		/// This folder holds the served files that the tests request, such as newfiles.xml,
		/// readme.txt and data.txt.
		/// </summary>
		public static readonly string Site = Path.Combine(Output, "site");

		public static string NewFolder()
		{
			// A GUID makes each folder unique under the temp path.
			string folder = Path.Combine(Path.GetTempPath(), "AutoUpdateTest" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		public static void ResetAppStart(string folder)
		{
			// IP and Value both start empty. Deleting MainApp.log makes WaitForMainApp count
			// starts from zero; a missing file is not an error.
			File.WriteAllText(Path.Combine(folder, "AppStart.xml"), "<AppStart><IP></IP><Value></Value></AppStart>");
			File.Delete(Path.Combine(folder, "MainApp.log"));
		}

		public static string AppStart(string folder, string name)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(Path.Combine(folder, "AppStart.xml"));
			return doc.DocumentElement.SelectSingleNode(name).InnerText;
		}

		/// <summary>
		/// 等主程序替身写下第 count 次启动记录
		/// </summary>
		public static void WaitForMainApp(string folder, int count)
		{
			string log = Path.Combine(folder, "MainApp.log");
			DateTime end = DateTime.Now.AddSeconds(15);
			// The loop polls every 100 ms for up to 15 s. The exact count is asserted afterwards,
			// so an extra start also fails.
			while (DateTime.Now < end && !(File.Exists(log) && File.ReadAllLines(log).Length >= count))
				Thread.Sleep(100);
			Assert.True(File.Exists(log), "主程序没有启动");
			Assert.Equal(count, File.ReadAllLines(log).Length);
		}

		public static object Field(object owner, string name)
		{
			// Reads a private instance field by name, such as a form's OfflineLogin button.
			return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
		}
	}
}
