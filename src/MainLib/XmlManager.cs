using System;
using System.Xml;

namespace AutoUpdate.MainLib
{
	/// <summary>
	/// XML 配置文件（如 AppStart.xml）的读写
	/// </summary>
	public class XmlManager
	{
		private string xmlPath;

		public XmlManager(string path)
		{
			xmlPath = path;
		}

		/// <summary>
		/// 设置根节点下名为 name 的节点的值，并保存文件
		/// </summary>
		public void SetNode(string name, string value)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(xmlPath);
			doc.DocumentElement.SelectSingleNode(name).InnerText = value;
			doc.Save(xmlPath);
		}
	}
}
