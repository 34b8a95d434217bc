// 替身：主程序（不属于本项目）。升级程序会关闭并启动它；它只说明自己已启动。
using System;
using System.IO;
using System.Reflection;

class MainApp
{
	static void Main()
	{
		string text = DateTime.Now.ToString() + " MainApp 已启动";
		Console.WriteLine(text);
		File.AppendAllText(Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".log"), text + Environment.NewLine);
	}
}
