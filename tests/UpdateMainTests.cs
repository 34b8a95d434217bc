/*
 * Tests the updater end to end. One test runs AutoUpdate.exe under mono in a temp folder with its
 * own config and checks what it downloads, installs and writes. Other tests drive the UpdateMain
 * form in-process for offline login and the close link, and one checks StateBar.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace AutoUpdate.Tests
{
	public class UpdateMainTests
	{
		//如用户那样运行 AutoUpdate.exe，内网不通时从外网升级，安装后启动主程序并自行退出
		[Fact]
		public void UpdatesFromServerInstallsAndStartsMainApp()
		{
			string folder = TestSupport.NewFolder();
			File.Copy(Path.Combine(TestSupport.Output, "AutoUpdate.exe"), Path.Combine(folder, "AutoUpdate.exe"));
			File.Copy(Path.Combine(TestSupport.Output, "MainApp.exe"), Path.Combine(folder, "MainApp.exe"));
			TestSupport.ResetAppStart(folder);
			using (SiteServer server = new SiteServer(TestSupport.Site))
			{
				// InIP points at a free port, so the intranet check fails and the updater uses
				// OutIP, the test server.
				File.WriteAllText(Path.Combine(folder, "AutoUpdate.exe.config"), "<configuration><appSettings>"
					+ "<add key=\"MainApp\" value=\"MainApp\" /><add key=\"InIP\" value=\"127.0.0.1:" + SiteServer.FreePort() + "\" />"
					+ "<add key=\"OutIP\" value=\"" + server.Address + "\" /></appSettings></configuration>");
				RunUpdater(folder);
				// The list is requested first, then each file in list order.
				Assert.Equal(new string[] { "newfiles.xml", "readme.txt", "data.txt" }, server.Requests.ToArray());
				foreach (string name in server.Requests)
					Assert.Equal(File.ReadAllBytes(Path.Combine(TestSupport.Site, name)), File.ReadAllBytes(Path.Combine(folder, name)));
				// After installation, oldfiles.xml matches the downloaded newfiles.xml.
				Assert.Equal(File.ReadAllText(Path.Combine(folder, "newfiles.xml")), File.ReadAllText(Path.Combine(folder, "oldfiles.xml")));
				Assert.Equal("OK", TestSupport.AppStart(folder, "Value"));
				// The chosen server address must have been written into AppStart.xml.
				Assert.Equal(server.Address, TestSupport.AppStart(folder, "IP"));
				// The MainApp stub writes one log line per start.
				TestSupport.WaitForMainApp(folder, 1);

				//再次运行：没有变化的文件，不再下载，仍启动主程序
				server.Requests.Clear();
				RunUpdater(folder);
				// With oldfiles.xml now current, only the list is fetched; the main app still
				// starts a second time.
				Assert.Equal(new string[] { "newfiles.xml" }, server.Requests.ToArray());
				TestSupport.WaitForMainApp(folder, 2);
			}
		}

		private static void RunUpdater(string folder)
		{
			// mono runs the copied exe from the temp folder, so it reads that folder's config and
			// files.
			ProcessStartInfo info = new ProcessStartInfo("mono", "AutoUpdate.exe");
			info.WorkingDirectory = folder;
			info.UseShellExecute = false;
			Process process = Process.Start(info);
			// The updater must exit by itself within 60 s, with exit code 0.
			Assert.True(process.WaitForExit(60000), "升级程序没有自行退出");
			Assert.Equal(0, process.ExitCode);
		}

		//服务器不通时，“登录系统>>”出现在窗口内且不压住可见控件；点击后记下 OK、启动主程序并关闭
		[Fact]
		public void OfflineLoginShowsInsideWindowAndStartsMainApp()
		{
			// In-process, Application.StartupPath is the test output folder, so its AppStart.xml
			// is reset.
			TestSupport.ResetAppStart(TestSupport.Output);
			UpdateMain form = new UpdateMain();
			Button offline = (Button)TestSupport.Field(form, "OfflineLogin");
			bool inside = false;
			bool clear = true;
			DateTime end = DateTime.Now.AddSeconds(30);
			// A Windows Forms Timer ticks on the form thread, so bounds are read and the click is
			// made there. Polling starts only after Shown.
			Timer poll = new Timer();
			poll.Interval = 100;
			poll.Tick += delegate
			{
				if (offline.Visible)
				{
					poll.Stop();
					// The button must lie inside the client area, and no other visible control may
					// intersect it.
					inside = form.ClientRectangle.Contains(offline.Bounds);
					foreach (Control control in form.Controls)
						if (control != offline && control.Visible && control.Bounds.IntersectsWith(offline.Bounds))
							clear = false;
					// The click happens once, because polling was already stopped.
					offline.PerformClick();
				}
				else if (DateTime.Now > end)
					form.Close();
			};
			form.Shown += delegate { poll.Start(); };
			Application.Run(form);
			// The title carries the OutIP address, since nothing listens on the InIP port.
			Assert.Equal("系统升级 [127.0.0.1:47632]", form.Text);
			Assert.True(inside, "登录按钮不在窗口内");
			Assert.True(clear, "登录按钮压住了其他控件");
			Assert.True(form.IsDisposed);
			Assert.Equal("OK", TestSupport.AppStart(TestSupport.Output, "Value"));
			TestSupport.WaitForMainApp(TestSupport.Output, 1);
		}

		//点击“关闭”，升级程序退出
		[Fact]
		public void CloseLinkExits()
		{
			TestSupport.ResetAppStart(TestSupport.Output);
			UpdateMain form = new UpdateMain();
			LinkLabel link = (LinkLabel)TestSupport.Field(form, "linkLabel1");
			form.Shown += delegate
			{
				// This raises Click through the protected Control.OnClick, as a user click would.
				typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, new object[] { EventArgs.Empty });
			};
			Application.Run(form);
			Assert.False(form.Visible);
		}

		//状态窗口显示所给的提示
		[Fact]
		public void StateBarShowsMessage()
		{
			StateBar bar = new StateBar();
			// The message is expected as the text of the bar's first control.
			bar.Show("正在检测内外网环境");
			Assert.True(bar.Visible);
			Assert.Equal("正在检测内外网环境", bar.Controls[0].Text);
			bar.Show("正在安装", true);
			Assert.Equal("正在安装", bar.Controls[0].Text);
			bar.Close();
		}
	}
}
