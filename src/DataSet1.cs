/*
 * Defines a typed DataSet that carries the update file lists, with one table, FileInfo, whose
 * three columns are all strings. The table overrides GetRowType and NewRowFromBuilder, so NewRow
 * and rows loaded by ReadXml are FileInfoRow objects. Callers can therefore cast rows straight to
 * FileInfoRow and use its FileName, Version and DownFlag properties.
 */
using System;
using System.Data;

namespace AutoUpdate.Main
{
	/// <summary>
	/// 升级文件清单的强类型数据集（newfiles.xml、oldfiles.xml）
	/// </summary>
	public class DataSet1 : DataSet
	{
		private FileInfoDataTable tableFileInfo;

		public DataSet1()
		{
			this.DataSetName = "DataSet1";
			// The table is created once and added to Tables, so ReadXml and WriteXml on this
			// DataSet go through it.
			this.tableFileInfo = new FileInfoDataTable();
			this.Tables.Add(this.tableFileInfo);
		}

		public FileInfoDataTable FileInfo
		{
			get { return this.tableFileInfo; }
		}

		/// <summary>
		/// 文件信息表：文件名、版本、下载标志（"0" 未下载，"1" 已下载）
		/// </summary>
		public class FileInfoDataTable : DataTable
		{
			public FileInfoDataTable()
			{
				// ReadXml maps row elements to this table by this name.
				this.TableName = "FileInfo";
				this.Columns.Add("FileName", typeof(string));
				this.Columns.Add("Version", typeof(string));
				this.Columns.Add("DownFlag", typeof(string));
			}

			public FileInfoRow AddFileInfoRow(string FileName, string Version, string DownFlag)
			{
				// The cast is valid only because NewRowFromBuilder below builds FileInfoRow
				// instances.
				FileInfoRow row = (FileInfoRow)this.NewRow();
				row.FileName = FileName;
				row.Version = Version;
				row.DownFlag = DownFlag;
				this.Rows.Add(row);
				return row;
			}

			protected override Type GetRowType()
			{
				return typeof(FileInfoRow);
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
			{
				// Every row this table creates, including rows loaded from XML, comes from here.
				return new FileInfoRow(builder);
			}
		}

		public class FileInfoRow : DataRow
		{
			internal FileInfoRow(DataRowBuilder rb) : base(rb)
			{
			}

			public string FileName
			{
				// The "as string" cast turns DBNull into null. For example, a row added with
				// DownFlag null reads back null instead of throwing.
				get { return this["FileName"] as string; }
				set { this["FileName"] = value; }
			}

			public string Version
			{
				get { return this["Version"] as string; }
				set { this["Version"] = value; }
			}

			public string DownFlag
			{
				get { return this["DownFlag"] as string; }
				set { this["DownFlag"] = value; }
			}
		}
	}
}
