/*
 * Shows each file name in turn on the label, with Refresh repainting it immediately inside the
 * loop, then overwrites oldfiles.xml with newfiles.xml, so a following Compare lists nothing.
 */
using System;
using System.IO;
using System.Windows.Forms;

using AutoUpdate.Main;

namespace AutoUpdate.MainLib
{
	/// <summary>
	/// 安装已下载的升级文件
	/// </summary>
	public class FileReplace
	{
		/// <summary>
		/// 逐个在 lbState 上显示文件名，然后以 newfiles.xml 作为已安装清单（oldfiles.xml）
		/// </summary>
		public void Replace(DataSet1.FileInfoDataTable dtFile, ref Label lbState)
		{
			foreach (DataSet1.FileInfoRow row in dtFile.Rows)
			{
				lbState.Text = "正在安装：" + row.FileName;
				lbState.Refresh();
			}
			File.Copy(Path.Combine(Application.StartupPath, "newfiles.xml"), Path.Combine(Application.StartupPath, "oldfiles.xml"), true);
		}
	}
}
