/*
 * Debug screen that shows CPU load, system and device power state, and power drain, using labels
 * left public so code outside this form can fill them; this form only sets placeholder text. It
 * keeps the main form passed to its constructor, arrow keys scroll the view by hand, and closing
 * by menu or F9 shows the main form again and hides this one.
 */
using System;
using OpenNETCF.Windows.Forms;

namespace TornadoPowerControl
{
	/// <summary>
	/// Summary description for DebugInfo.
	/// </summary>
	public class DebugInfo : System.Windows.Forms.Form
	{
		#region ComponentDesigner generated code
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label14;
		private System.Windows.Forms.Label label11;
		private System.Windows.Forms.Label label9;
		public System.Windows.Forms.Label CPULoadAverageLong;
		public System.Windows.Forms.Label CPULoadAverageShort;
		public System.Windows.Forms.Label LabelDevicePowerStateFlag;
		public System.Windows.Forms.Label LabelSystemPowerStateFlag;
		public System.Windows.Forms.Label LabelSystemPowerStateString;
		private System.Windows.Forms.MenuItem menuClose;
		public System.Windows.Forms.Label LabelSystemPowerDrain;
		private System.Windows.Forms.Label label3;


		/// <summary>
		/// Clean up any resources being used.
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
		#endregion


		/// <summary>
		/// Static, so every DebugInfo instance shares it and the most recently constructed one
		/// decides which form is shown on close.
		/// </summary>
		private static Form1 MainForm;

		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuClose = new System.Windows.Forms.MenuItem();
			this.CPULoadAverageLong = new System.Windows.Forms.Label();
			this.CPULoadAverageShort = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.LabelDevicePowerStateFlag = new System.Windows.Forms.Label();
			this.label14 = new System.Windows.Forms.Label();
			this.LabelSystemPowerStateFlag = new System.Windows.Forms.Label();
			this.label11 = new System.Windows.Forms.Label();
			this.LabelSystemPowerStateString = new System.Windows.Forms.Label();
			this.label9 = new System.Windows.Forms.Label();
			this.LabelSystemPowerDrain = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.menuClose);
			// 
			// menuClose
			// 
			this.menuClose.Text = "Close";
			this.menuClose.Click += new System.EventHandler(this.menuClose_Click);
			// 
			// CPULoadAverageLong
			// 
			this.CPULoadAverageLong.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Regular);
			this.CPULoadAverageLong.Location = new System.Drawing.Point(63, 20);
			this.CPULoadAverageLong.Name = "CPULoadAverageLong";
			this.CPULoadAverageLong.Size = new System.Drawing.Size(40, 20);
			this.CPULoadAverageLong.Text = "---%";
			this.CPULoadAverageLong.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// CPULoadAverageShort
			// 
			this.CPULoadAverageShort.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Regular);
			this.CPULoadAverageShort.Location = new System.Drawing.Point(3, 20);
			this.CPULoadAverageShort.Name = "CPULoadAverageShort";
			this.CPULoadAverageShort.Size = new System.Drawing.Size(40, 20);
			this.CPULoadAverageShort.Text = "---%";
			this.CPULoadAverageShort.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// label2
			// 
			this.label2.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Bold);
			this.label2.Location = new System.Drawing.Point(3, 0);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(234, 20);
			this.label2.Text = "CPU Load (Current / Average)";
			// 
			// label5
			// 
			this.label5.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Regular);
			this.label5.Location = new System.Drawing.Point(37, 20);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(20, 20);
			this.label5.Text = "/";
			this.label5.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// LabelDevicePowerStateFlag
			// 
			this.LabelDevicePowerStateFlag.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Regular);
			this.LabelDevicePowerStateFlag.Location = new System.Drawing.Point(3, 140);
			this.LabelDevicePowerStateFlag.Name = "LabelDevicePowerStateFlag";
			this.LabelDevicePowerStateFlag.Size = new System.Drawing.Size(234, 20);
			this.LabelDevicePowerStateFlag.Text = "-";
			// 
			// label14
			// 
			this.label14.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Bold);
			this.label14.Location = new System.Drawing.Point(3, 120);
			this.label14.Name = "label14";
			this.label14.Size = new System.Drawing.Size(234, 20);
			this.label14.Text = "Device Power State (Flag):";
			// 
			// LabelSystemPowerStateFlag
			// 
			this.LabelSystemPowerStateFlag.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Regular);
			this.LabelSystemPowerStateFlag.Location = new System.Drawing.Point(3, 100);
			this.LabelSystemPowerStateFlag.Name = "LabelSystemPowerStateFlag";
			this.LabelSystemPowerStateFlag.Size = new System.Drawing.Size(234, 20);
			this.LabelSystemPowerStateFlag.Text = "-";
			// 
			// label11
			// 
			this.label11.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Bold);
			this.label11.Location = new System.Drawing.Point(3, 80);
			this.label11.Name = "label11";
			this.label11.Size = new System.Drawing.Size(234, 20);
			this.label11.Text = "System Power State (Flag):";
			// 
			// LabelSystemPowerStateString
			// 
			this.LabelSystemPowerStateString.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Regular);
			this.LabelSystemPowerStateString.Location = new System.Drawing.Point(3, 60);
			this.LabelSystemPowerStateString.Name = "LabelSystemPowerStateString";
			this.LabelSystemPowerStateString.Size = new System.Drawing.Size(234, 20);
			this.LabelSystemPowerStateString.Text = "-";
			// 
			// label9
			// 
			this.label9.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Bold);
			this.label9.Location = new System.Drawing.Point(3, 40);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(234, 20);
			this.label9.Text = "System Power State (String):";
			// 
			// LabelSystemPowerDrain
			// 
			this.LabelSystemPowerDrain.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Regular);
			this.LabelSystemPowerDrain.Location = new System.Drawing.Point(3, 180);
			this.LabelSystemPowerDrain.Name = "LabelSystemPowerDrain";
			this.LabelSystemPowerDrain.Size = new System.Drawing.Size(224, 60);
			this.LabelSystemPowerDrain.Text = "- mA (Current)\r\n- mV (Current)\r\n-";
			// 
			// label3
			// 
			this.label3.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Bold);
			this.label3.Location = new System.Drawing.Point(3, 160);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(234, 20);
			this.label3.Text = "System Power Drain:";
			// 
			// DebugInfo
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(131F, 131F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 266);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.LabelSystemPowerDrain);
			this.Controls.Add(this.LabelDevicePowerStateFlag);
			this.Controls.Add(this.label14);
			this.Controls.Add(this.LabelSystemPowerStateFlag);
			this.Controls.Add(this.label11);
			this.Controls.Add(this.LabelSystemPowerStateString);
			this.Controls.Add(this.label9);
			this.Controls.Add(this.CPULoadAverageLong);
			this.Controls.Add(this.CPULoadAverageShort);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label5);
			this.KeyPreview = true;
			this.Menu = this.mainMenu1;
			this.Name = "DebugInfo";
			this.Text = "TPC Debug Info";
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.DebugInfo_KeyDown);
			this.Load += new System.EventHandler(this.DebugInfo_Load);
			this.ResumeLayout(false);

		}



		public DebugInfo(Form1 form1)
		{
			MainForm = form1;

			InitializeComponent();
		}



		private void DebugInfo_Load(object sender, System.EventArgs e)
		{
		}



		private void DebugInfo_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				case System.Windows.Forms.Keys.Up:
					// The getter returns negative offsets while the setter takes positive ones,
					// hence the negation; scrolled 84 down, the getter gives (0,-84) and Up sets
					// (0,42).
					this.AutoScrollPosition = new System.Drawing.Point(-this.AutoScrollPosition.X, -this.AutoScrollPosition.Y - 42);
					break;

				case System.Windows.Forms.Keys.Down:
					this.AutoScrollPosition = new System.Drawing.Point(-this.AutoScrollPosition.X, -this.AutoScrollPosition.Y + 42);
					break;

				// Scroll left half an action item
				case System.Windows.Forms.Keys.Left:
					this.AutoScrollPosition = new System.Drawing.Point(-this.AutoScrollPosition.X - 21, -this.AutoScrollPosition.Y);
					break;

				// Scroll right half an action item
				case System.Windows.Forms.Keys.Right:
					this.AutoScrollPosition = new System.Drawing.Point(-this.AutoScrollPosition.X + 21, -this.AutoScrollPosition.Y);
					break;

				case System.Windows.Forms.Keys.F9:
					// Passing nulls works because the handler never reads its arguments.
					menuClose_Click(null, null);
					break;

				default:
					break;
			}
		}

		private void menuClose_Click(object sender, System.EventArgs e)
		{
			MainForm.Show();
			// Hidden rather than closed, so the instance stays alive and can be shown again.
			this.Hide();
		}
	}
}
