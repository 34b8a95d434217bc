/*
 * Checks FileCompare, FileReplace, IP and XmlManager against real files. The lists are written
 * into TestSupport.Output, which is Application.StartupPath, where FileCompare reads them.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using AutoUpdate.Main;
using AutoUpdate.MainLib;
using Xunit;

namespace AutoUpdate.Tests
{
	public class MainLibTests
	{
		private static void WriteList(string name, params string[] files)
		{
			DataSet1 ds = new DataSet1();
			for (int i = 0; i < files.Length; i += 2)
				ds.FileInfo.AddFileInfoRow(files[i], files[i + 1], null);
			ds.WriteXml(Path.Combine(TestSupport.Output, name));
		}

		private static DataSet1.FileInfoDataTable Compare(ref int count)
		{
			DataSet1.FileInfoDataTable table = new DataSet1.FileInfoDataTable();
			// Compare replaces the table passed in and returns its own.
			new FileCompare().Compare(ref table, ref count);
			return table;
		}

		//新文件、版本变了的文件要下载，没变的不下载；没有 oldfiles.xml 时全部下载
		[Fact]
		public void CompareListsNewAndChangedFiles()
		{
			WriteList("newfiles.xml", "a.txt", "2", "b.txt", "1", "c.txt", "1");
			File.Delete(Path.Combine(TestSupport.Output, "oldfiles.xml"));
			int count = 0;
			Assert.Equal(3, Compare(ref count).Rows.Count);
			Assert.Equal(3, count);

			// a.txt changed from 1 to 2, b.txt is unchanged and c.txt is new, so 2 rows result, in
			// newfiles.xml order.
			WriteList("oldfiles.xml", "a.txt", "1", "b.txt", "1");
			DataRow[] rows = Compare(ref count).Select("DownFlag='0'");
			Assert.Equal(2, count);
			Assert.Equal("a.txt", ((DataSet1.FileInfoRow)rows[0]).FileName);
			Assert.Equal("c.txt", ((DataSet1.FileInfoRow)rows[1]).FileName);
		}

		//安装后，同一清单不再有要下载的文件
		[Fact]
		public void ReplaceThenCompareListsNothing()
		{
			WriteList("newfiles.xml", "a.txt", "2");
			File.Delete(Path.Combine(TestSupport.Output, "oldfiles.xml"));
			int count = 0;
			DataSet1.FileInfoDataTable table = Compare(ref count);
			Label label = new Label();
			// Replace copies newfiles.xml over oldfiles.xml, so the next Compare finds nothing.
			new FileReplace().Replace(table, ref label);
			Assert.Contains("a.txt", label.Text);
			Assert.Equal(0, Compare(ref count).Rows.Count);
			Assert.Equal(0, count);
		}

		//内网端口不通时用外网地址，内网应答时用内网地址
		[Fact]
		public void GetIPPrefersAnsweringIntranet()
		{
			Assert.Equal("127.0.0.1:47632", IP.getIP());
			TcpListener intranet = new TcpListener(IPAddress.Loopback, 47631);
			intranet.Start();
			try
			{
				Assert.Equal("127.0.0.1:47631", IP.getIP());
			}
			finally
			{
				intranet.Stop();
			}
		}

		[Fact]
		public void SetNodeChangesNodeInFile()
		{
			string folder = TestSupport.NewFolder();
			TestSupport.ResetAppStart(folder);
			// Only Value changes; the IP node must stay empty.
			new XmlManager(Path.Combine(folder, "AppStart.xml")).SetNode("Value", "OK");
			Assert.Equal("OK", TestSupport.AppStart(folder, "Value"));
			Assert.Equal("", TestSupport.AppStart(folder, "IP"));
		}
	}
}
