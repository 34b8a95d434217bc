/*
 * Shows a small dialog, centred on screen with no close box, whose single label fills the form and
 * displays a status message. Callers pass the text to Show, which sets it, shows the form and
 * pumps pending window messages so the dialog paints before the caller goes on with blocking work.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
namespace AutoUpdate
{
	public class StateBar : Form
	{
        #region 设计器生成的代码
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.Container components = null;
        private System.Windows.Forms.Label myLabel1;

        public StateBar()
		{
			//
			// Windows 窗体设计器支持所必需的
			//
			InitializeComponent();
		}

		/// <summary>
		/// The label text is set before Show so the first paint already carries the message.
		/// DoEvents then lets that paint happen on the caller's thread, and any exception it raises
		/// is discarded.
		/// </summary>
		public void Show(string Message)
		{
            this.myLabel1.Text = Message;
            this.Show();
            try
            {
                Application.DoEvents();
            }
            catch
            { }
		}
        /// <summary>
        /// Lets exceptions from DoEvents reach the caller.
        /// </summary>
        public void Show(string Message,bool flag)
        {
			this.myLabel1.Text = Message;
			this.Show();
			Application.DoEvents();
		}
		/// <summary>
		/// 清理所有正在使用的资源。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#region Windows 窗体设计器生成的代码
        /// <summary>
        /// 设计器支持所需的方法 - 不要使用代码编辑器修改
        /// 此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.myLabel1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // myLabel1
            // 
            this.myLabel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.myLabel1.Location = new System.Drawing.Point(0, 0);
            this.myLabel1.Name = "myLabel1";
            this.myLabel1.Size = new System.Drawing.Size(384, 111);
            this.myLabel1.TabIndex = 13;
            this.myLabel1.Text = "系统正在处理中...请稍候！";
            this.myLabel1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // StateBar
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(384, 111);
            this.ControlBox = false;
            this.Controls.Add(this.myLabel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "StateBar";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ResumeLayout(false);

        }
		#endregion
		#endregion

	}
}
