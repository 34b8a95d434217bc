/*
 * Builds the list of files to download by comparing newfiles.xml, which is always read, with
 * oldfiles.xml, which is read only if present, both from the program folder. A new row is returned
 * unless some old row has the same FileName and the same Version.
 */
using System;
using System.IO;
using System.Windows.Forms;

using AutoUpdate.Main;

namespace AutoUpdate.MainLib
{
	/// <summary>
	/// 比较服务器清单（newfiles.xml）与已安装清单（oldfiles.xml），得出需要下载的文件
	/// </summary>
	public class FileCompare
	{
		/// <summary>
		/// dtFile 返回新增或版本不同的文件（DownFlag 为 "0"），fileCount 返回其个数
		/// </summary>
		public void Compare(ref DataSet1.FileInfoDataTable dtFile, ref int fileCount)
		{
			DataSet1 dsNew = new DataSet1();
			dsNew.ReadXml(Path.Combine(Application.StartupPath, "newfiles.xml"));
			DataSet1 dsOld = new DataSet1();
			string oldPath = Path.Combine(Application.StartupPath, "oldfiles.xml");
			// With no oldfiles.xml, dsOld stays empty and every listed file is returned.
			if (File.Exists(oldPath))
				dsOld.ReadXml(oldPath);

			// The caller's table is replaced, not filled.
			dtFile = new DataSet1.FileInfoDataTable();
			foreach (DataSet1.FileInfoRow newRow in dsNew.FileInfo.Rows)
			{
				bool same = false;
				foreach (DataSet1.FileInfoRow oldRow in dsOld.FileInfo.Rows)
				{
					// Both values must match exactly. For example, old a.txt 1 against new a.txt 2
					// is listed.
					if (oldRow.FileName == newRow.FileName && oldRow.Version == newRow.Version)
					{
						same = true;
						break;
					}
				}
				if (!same)
					dtFile.AddFileInfoRow(newRow.FileName, newRow.Version, "0");
			}
			fileCount = dtFile.Rows.Count;
		}
	}
}
