/*
 * Chooses the update server address. The InIP setting is used if a TCP connection to it opens
 * within 3 seconds; otherwise OutIP is used. setValue stores the chosen address in the IP node of
 * AppStart.xml.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;

namespace AutoUpdate.MainLib
{
	/// <summary>
	/// 升级服务器地址：内网可连通时用内网地址，否则用外网地址
	/// </summary>
	public class IP
	{
		/// <summary>
		/// 取得升级服务器地址 host[:port]
		/// </summary>
		public static string getIP()
		{
			// The InIP key must exist, or Trim throws. OutIP is read only when the intranet check
			// fails.
			string inIP = ConfigurationManager.AppSettings["InIP"].Trim();
			if (CanConnect(inIP))
				return inIP;
			return ConfigurationManager.AppSettings["OutIP"].Trim();
		}

		/// <summary>
		/// 把选用的地址记入程序目录下 AppStart.xml 的 IP 节点，供主程序使用
		/// </summary>
		public static void setValue(string vIp)
		{
			XmlManager xml = new XmlManager(Path.Combine(Application.StartupPath, "AppStart.xml"));
			xml.SetNode("IP", vIp);
		}

		//在几秒内能否建立 TCP 连接（未写端口时为 80）
		private static bool CanConnect(string address)
		{
			string[] parts = address.Split(':');
			int port = parts.Length > 1 ? int.Parse(parts[1]) : 80;
			TcpClient client = new TcpClient();
			try
			{
				IAsyncResult result = client.BeginConnect(parts[0], port, null, null);
				// After 3000 ms without a connection, the address counts as unreachable.
				if (!result.AsyncWaitHandle.WaitOne(3000, false))
					return false;
				// EndConnect throws SocketException for a refused connection, which the catch
				// turns into false.
				client.EndConnect(result);
				return true;
			}
			catch (SocketException)
			{
				return false;
			}
			finally
			{
				// The client is closed on every path, including the timeout return.
				client.Close();
			}
		}
	}
}
