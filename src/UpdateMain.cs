/*
 * Runs an update session in a form. On load it builds a server address, starts downloading
 * newfiles.xml from it, and ends a running process whose name matches the configured MainApp. A
 * timer then polls the state that the downloader's status event stores. After a finished download
 * it hands dtFileNEW and fileCount by reference to FileCompare.Compare, then fetches each row
 * whose DownFlag is "0". When none remain, FileReplace installs the files, AppStart.xml gets Value
 * OK, and the main program starts before the form closes.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Configuration;

using AutoUpdate.Main;
using AutoUpdate.MainLib;
using AutoUpdate.DownLib;

namespace AutoUpdate
{
	public class UpdateMain : System.Windows.Forms.Form
	{
		private ProgressBar DownProgressBar;
		private Label label1;
		private Label label2;
		private Label label3;
		private Label label4;
		private Label lb_FileName;
		private Label lb_DownState;
		private Label lb_ElseTime;
		private Label lb_Speed;
		private HttpDownloaderCtl httpDownloader1;
		private Timer timerDown;
		private Label lb_DownCount;
		/// <summary>
		/// DownFlag "0" marks a file still to fetch; the status event sets "1" when that file's
		/// download is done. The table starts empty.
		/// </summary>
		private DataSet1.FileInfoDataTable dtFileNEW = new DataSet1.FileInfoDataTable();
		private Label label6;
		/// <summary>
		/// Set for the length of a tick so that a nested tick returns at once.
		/// </summary>
		private bool timerDownRunFlag = false;
        private Label lb_ConnectState;
		/// <summary>
		/// Last status from the downloader's event. It starts at idle, so the timer does nothing
		/// before the first report.
		/// </summary>
		private DStatus downState = DStatus.idle;
		/// <summary>
		/// Row key for the done handler, cleared once the row is marked.
		/// </summary>
		private string CurDownFileName = string.Empty;
		/// <summary>
		/// Shown as the total in lb_DownCount, e.g. "3/10".
		/// </summary>
		private int fileCount = 0;
		private int downedCount = 0;
		private string DownUrl=string.Empty;
		
        private LinkLabel linkLabel1;
        private IContainer components;
        private Button OfflineLogin;

        public UpdateMain()
		{
			//
			// Windows 窗体设计器支持所必需的
			//
			InitializeComponent();

		}

        /// <summary>
        /// The StateBar stays up while the address lookup and the process scan run on the UI
        /// thread, and is closed at the end.
        /// </summary>
        private void UpdateMain_Load(object sender, EventArgs e)
        {
            AutoUpdate.StateBar myStateBar = new StateBar();           
            myStateBar.Show("正在检测内外网环境，这可能需要一些时间，请耐心等待！\n\n提示：检测速度可能会受您的网速影响.");

            string  vIp = IP.getIP();
            DownUrl = "http://" + vIp + "/";
            this.Text = "系统升级 [" + vIp + "]";        
            // The first download is the list itself; its done status is what lets the timer call
            // FileCompare.
            httpDownloader1.URLDownload = "http://" + vIp + "/" + "newfiles.xml";
            httpDownloader1.SetLocalFolder(Application.StartupPath);                              //设置本地放置文件夹
            // Overrides the 20000 set in InitializeComponent.
            httpDownloader1.TimeOut =2;                                                    //超时时间
            httpDownloader1.Start();
            lb_FileName.Text = "newfiles.xml";

            timerDown.Enabled = true;

            IP.setValue(vIp);

            // Only the first process whose trimmed name equals MainApp is killed. The MainApp
            // setting must be present, or Trim fails.
            Process[] pro = Process.GetProcesses();
            foreach (Process item in pro)
            {
                if (item.ProcessName.Trim() == ConfigurationManager.AppSettings["MainApp"].Trim())
                {
                    item.Kill();
                    break;
                }
            }
           
           myStateBar.Close();
        }

        //当窗口被关闭
        private void UpdateMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Tells the downloader to abort when the form closes, including the close after
            // installing.
            httpDownloader1.Abort();
        }


		private void httpDownloader1_StatusUpdateEvent(string Message, DStatus Status, long FullSize, long CurrentBytes, TimeSpan EstimatedTimeLeft, double Speed)
		{
			lb_ElseTime.Text = BaseDownloader.TimeSpanToString(EstimatedTimeLeft);
            lb_Speed.Text = Speed.ToString("F1") + " KB/s";
            downState = Status;
			//下载完成
			if (Status == DStatus.done)
			{
				// Quotes are doubled so the filter stays a valid literal; e.g. a'b.dll gives
				// FileName='a''b.dll'. While newfiles.xml loads, the name is empty and no row
				// matches.
				string flt = "FileName='" + CurDownFileName.Replace("'", "''") + "'";
				DataRow[] rows = dtFileNEW.Select(flt);
				foreach(DataSet1.FileInfoRow  row in rows)
				{
					row.DownFlag = "1";
					break;
				}
				CurDownFileName = string.Empty;
			}

			// Restarts the same URL at once, without waiting for the timer.
			if (Status == DStatus.errorWithRetry)
			{
				httpDownloader1.Start();
			}

		}



		private void timerDown_Tick(object sender, System.EventArgs e)
        {
            if (timerDownRunFlag)
                return;
            timerDownRunFlag = true;
            // True only while the table is still empty after a finished download, which first
            // happens once newfiles.xml arrives.
            if ((dtFileNEW.Rows.Count <= 0) && (downState == DStatus.done))
            {
                FileCompare fmCompare = new AutoUpdate.MainLib.FileCompare();
                fmCompare.Compare(ref dtFileNEW,ref fileCount);
            }

            if (downState == DStatus.startingGetResponse && lb_ConnectState.Text != "连接中...")
            {
                lb_ConnectState.Text = "连接中...";
                lb_ConnectState.Refresh();
            }
            if (downState == DStatus.errorWithRetry && lb_ConnectState.Text != "连接服务器失败, 正在重试连接....")
            {
                lb_ConnectState.Text = "连接服务器失败, 正在重试连接....";
                lb_ConnectState.Refresh();

                // The offline button appears on the first retry and stays visible.
                OfflineLogin.Visible = true;
            }

            if (downState == DStatus.done && lb_ConnectState.Text != "已连接.")
            {
                lb_ConnectState.Text = "已连接.";
                lb_ConnectState.Refresh();
            }
			if (downState == DStatus.done)
			{
				string flt="DownFlag='0'";
				DataRow[] rows =dtFileNEW.Select(flt);
					
				downedCount ++;
				// If FileCompare added no rows, this branch runs on the same tick: nothing is
				// replaced and the main program starts.
				if (rows.Length == 0)
				{
					timerDown.Enabled = false;
					DownProgressBar.Value = 100;
					label6.BringToFront();
					label6.Visible =true;
					label3.Visible = false;
					label2.Visible = false;
					lb_Speed.Visible = false;
					lb_FileName.Visible = false;
                    lb_ConnectState.Visible = false;
					DownProgressBar.Visible = false;
					lb_DownCount.Visible = false;
					label6.Text="正在安装升级文件...请稍候！";
                    label6.Refresh();
					FileReplace fr=new FileReplace();
					fr.Replace(dtFileNEW,ref label6);

                    // The same flag is written by OfflineLogin_Click.
                    XmlManager XmlAuto = new XmlManager(Application.StartupPath + "\\AppStart.xml");
                    XmlAuto.SetNode("Value", "OK");

                    Process.Start(Application.StartupPath + "\\" + System.Configuration.ConfigurationManager.AppSettings["MainApp"].Trim() + ".exe");
                    this.Close();

				}
				// Starts only the first pending row; the next waits for a later tick after this
				// download's done event.
				foreach(DataSet1.FileInfoRow row in rows)
				{
					if (downState == DStatus.done)
					{
						// The name is trimmed for the lookup in the status event, while the URL
						// uses it untrimmed.
						CurDownFileName = row.FileName.Trim();
						httpDownloader1.URLDownload=DownUrl+row.FileName;

						httpDownloader1.SetLocalFolder(Application.StartupPath); 
						httpDownloader1.Start();
						lb_FileName.Text = CurDownFileName;
						lb_DownCount.Text = downedCount.ToString() + "/" + fileCount;
					}

					break;
				}
			}
			timerDownRunFlag = false;
		}

        /// <summary>
        /// Exits the whole application without starting the main program.
        /// </summary>
        private void linkLabel1_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        /// <summary>
        /// Takes the finishing steps of the timer, writing the AppStart.xml flag and starting
        /// MainApp, without downloading or replacing any file.
        /// </summary>
        private void OfflineLogin_Click(object sender, EventArgs e)
        {
            XmlManager XmlAuto = new XmlManager(Application.StartupPath + "\\AppStart.xml");
            XmlAuto.SetNode("Value", "OK");

            Process.Start(Application.StartupPath + "\\" + System.Configuration.ConfigurationManager.AppSettings["MainApp"].Trim() + ".exe");
            this.Close();
        }


		#region Windows 窗体设计器生成的代码
        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// 设计器支持所需的方法 - 不要使用代码编辑器修改
        /// 此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdateMain));
            this.DownProgressBar = new System.Windows.Forms.ProgressBar();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.lb_FileName = new System.Windows.Forms.Label();
            this.lb_DownState = new System.Windows.Forms.Label();
            this.lb_ElseTime = new System.Windows.Forms.Label();
            this.lb_Speed = new System.Windows.Forms.Label();
            this.timerDown = new System.Windows.Forms.Timer(this.components);
            this.lb_DownCount = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.lb_ConnectState = new System.Windows.Forms.Label();
            this.linkLabel1 = new System.Windows.Forms.LinkLabel();
            this.httpDownloader1 = new AutoUpdate.DownLib.HttpDownloaderCtl();
            this.OfflineLogin = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // DownProgressBar
            // 
            this.DownProgressBar.Location = new System.Drawing.Point(10, 251);
            this.DownProgressBar.Name = "DownProgressBar";
            this.DownProgressBar.Size = new System.Drawing.Size(481, 12);
            this.DownProgressBar.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.BackColor = System.Drawing.Color.Transparent;
            this.label1.Location = new System.Drawing.Point(147, 286);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(65, 12);
            this.label1.TabIndex = 2;
            this.label1.Text = "剩余时间：";
            this.label1.Visible = false;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.BackColor = System.Drawing.Color.Transparent;
            this.label2.Location = new System.Drawing.Point(8, 236);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(41, 12);
            this.label2.TabIndex = 3;
            this.label2.Text = "文件：";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.BackColor = System.Drawing.Color.Transparent;
            this.label3.Location = new System.Drawing.Point(8, 217);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(41, 12);
            this.label3.TabIndex = 4;
            this.label3.Text = "速度：";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.BackColor = System.Drawing.Color.Transparent;
            this.label4.Location = new System.Drawing.Point(12, 286);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(65, 12);
            this.label4.TabIndex = 5;
            this.label4.Text = "完成状态：";
            this.label4.Visible = false;
            // 
            // lb_FileName
            // 
            this.lb_FileName.AutoSize = true;
            this.lb_FileName.BackColor = System.Drawing.Color.Transparent;
            this.lb_FileName.Location = new System.Drawing.Point(45, 236);
            this.lb_FileName.Name = "lb_FileName";
            this.lb_FileName.Size = new System.Drawing.Size(29, 12);
            this.lb_FileName.TabIndex = 6;
            this.lb_FileName.Text = "    ";
            // 
            // lb_DownState
            // 
            this.lb_DownState.AutoSize = true;
            this.lb_DownState.BackColor = System.Drawing.Color.Transparent;
            this.lb_DownState.Location = new System.Drawing.Point(205, 98);
            this.lb_DownState.Name = "lb_DownState";
            this.lb_DownState.Size = new System.Drawing.Size(29, 12);
            this.lb_DownState.TabIndex = 7;
            this.lb_DownState.Text = "    ";
            this.lb_DownState.Visible = false;
            // 
            // lb_ElseTime
            // 
            this.lb_ElseTime.AutoSize = true;
            this.lb_ElseTime.BackColor = System.Drawing.Color.Transparent;
            this.lb_ElseTime.Location = new System.Drawing.Point(311, 98);
            this.lb_ElseTime.Name = "lb_ElseTime";
            this.lb_ElseTime.Size = new System.Drawing.Size(29, 12);
            this.lb_ElseTime.TabIndex = 8;
            this.lb_ElseTime.Text = "    ";
            this.lb_ElseTime.Visible = false;
            // 
            // lb_Speed
            // 
            this.lb_Speed.AutoSize = true;
            this.lb_Speed.BackColor = System.Drawing.Color.Transparent;
            this.lb_Speed.Location = new System.Drawing.Point(45, 217);
            this.lb_Speed.Name = "lb_Speed";
            this.lb_Speed.Size = new System.Drawing.Size(29, 12);
            this.lb_Speed.TabIndex = 9;
            this.lb_Speed.Text = "    ";
            // 
            // timerDown
            // 
            this.timerDown.Tick += new System.EventHandler(this.timerDown_Tick);
            // 
            // lb_DownCount
            // 
            this.lb_DownCount.BackColor = System.Drawing.Color.Transparent;
            this.lb_DownCount.Location = new System.Drawing.Point(416, 236);
            this.lb_DownCount.Name = "lb_DownCount";
            this.lb_DownCount.Size = new System.Drawing.Size(73, 12);
            this.lb_DownCount.TabIndex = 11;
            this.lb_DownCount.Text = "    ";
            this.lb_DownCount.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // label6
            // 
            this.label6.BackColor = System.Drawing.Color.Transparent;
            this.label6.Font = new System.Drawing.Font("宋体", 10F);
            this.label6.Location = new System.Drawing.Point(12, 236);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(479, 26);
            this.label6.TabIndex = 14;
            this.label6.Text = "正在安装升级文件...请稍候！";
            this.label6.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.label6.Visible = false;
            // 
            // lb_ConnectState
            // 
            this.lb_ConnectState.AutoSize = true;
            this.lb_ConnectState.BackColor = System.Drawing.Color.Transparent;
            this.lb_ConnectState.ForeColor = System.Drawing.Color.Green;
            this.lb_ConnectState.Location = new System.Drawing.Point(8, 196);
            this.lb_ConnectState.Name = "lb_ConnectState";
            this.lb_ConnectState.Size = new System.Drawing.Size(143, 12);
            this.lb_ConnectState.TabIndex = 15;
            this.lb_ConnectState.Text = "                       ";
            this.lb_ConnectState.Visible = false;
            // 
            // linkLabel1
            // 
            this.linkLabel1.AutoSize = true;
            this.linkLabel1.BackColor = System.Drawing.Color.Transparent;
            this.linkLabel1.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.linkLabel1.LinkColor = System.Drawing.Color.Silver;
            this.linkLabel1.Location = new System.Drawing.Point(450, 21);
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.Size = new System.Drawing.Size(41, 12);
            this.linkLabel1.TabIndex = 17;
            this.linkLabel1.TabStop = true;
            this.linkLabel1.Text = " 关闭 ";
            this.linkLabel1.Click += new System.EventHandler(this.linkLabel1_Click);
            // 
            // httpDownloader1
            // 
            this.httpDownloader1.BackColor = System.Drawing.SystemColors.Info;
            this.httpDownloader1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.httpDownloader1.FtpToolStripProgressBar = null;
            this.httpDownloader1.Location = new System.Drawing.Point(285, 280);
            this.httpDownloader1.MaximumSize = new System.Drawing.Size(117, 30);
            this.httpDownloader1.MinimumSize = new System.Drawing.Size(117, 30);
            this.httpDownloader1.Name = "httpDownloader1";
            this.httpDownloader1.ProgrBar = this.DownProgressBar;
            this.httpDownloader1.ProgressLabel = this.lb_DownState;
            this.httpDownloader1.ProxyToUse = AutoUpdate.DownLib.UseProxy.DEFAULT;
            this.httpDownloader1.Size = new System.Drawing.Size(117, 30);
            this.httpDownloader1.TabIndex = 10;
            this.httpDownloader1.TimeOut = 20000;
            this.httpDownloader1.URLDownload = null;
            this.httpDownloader1.Visible = false;
            this.httpDownloader1.StatusUpdateEvent += new AutoUpdate.DownLib.UpdateDelegate(this.httpDownloader1_StatusUpdateEvent);
            // 
            // OfflineLogin
            // 
            this.OfflineLogin.BackColor = System.Drawing.Color.Transparent;
            this.OfflineLogin.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.OfflineLogin.Location = new System.Drawing.Point(408, 196);
            this.OfflineLogin.Name = "OfflineLogin";
            this.OfflineLogin.Size = new System.Drawing.Size(83, 32);
            this.OfflineLogin.TabIndex = 18;
            this.OfflineLogin.Text = "登录系统>>";
            this.OfflineLogin.UseVisualStyleBackColor = false;
            this.OfflineLogin.Visible = false;
            this.OfflineLogin.Click += new System.EventHandler(this.OfflineLogin_Click);
            // 
            // UpdateMain
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.BackColor = System.Drawing.Color.White;
            this.BackgroundImage = global::AutoUpdate.Main.Properties.Resources.ShengJi;
            this.ClientSize = new System.Drawing.Size(503, 275);
            this.Controls.Add(this.OfflineLogin);
            this.Controls.Add(this.linkLabel1);
            this.Controls.Add(this.lb_FileName);
            this.Controls.Add(this.lb_Speed);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.lb_ConnectState);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.lb_DownCount);
            this.Controls.Add(this.httpDownloader1);
            this.Controls.Add(this.lb_ElseTime);
            this.Controls.Add(this.DownProgressBar);
            this.Controls.Add(this.lb_DownState);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "UpdateMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "系统升级";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.UpdateMain_FormClosing);
            this.Load += new System.EventHandler(this.UpdateMain_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
		#endregion

	}
}
