/*
 * A settings screen that offers the same six speeds in three drop-down lists, plus an indicator
 * check box. Its Close menu copies each choice into the main form's setting fields and writes them
 * to the registry. It then applies the current speed again and brings the main form back. The main
 * form is held in a static field, so whichever form was passed to the latest constructor receives
 * the results.
 */
using System;

namespace TornadoPowerControl
{
	/// <summary>
	/// The speeds that automatic CPU speed moves between, and the speed indicator.
	/// </summary>
	public class CPUSettings : System.Windows.Forms.Form
	{
		#region ComponentDesigner generated code
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuClose;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		/// <summary>
		/// Public so that code outside the form can preselect and read the speeds;
		/// InitializeComponent fills the lists but selects nothing.
		/// </summary>
		public System.Windows.Forms.ComboBox speedSlow;
		public System.Windows.Forms.ComboBox speedNormal;
		public System.Windows.Forms.ComboBox speedFast;
		public System.Windows.Forms.CheckBox CPUSpeedIndicator;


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
		/// Static, as in DebugInfo: the last form passed to the constructor gets the settings
		/// and is shown again on close.
		/// </summary>
		private static Form1 MainForm;

		private void InitializeComponent()
		{
			// The speeds RunOMAPClock has icons for.
			object[] speeds = new object[] { "116", "132", "180", "204", "228", "240" };
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuClose = new System.Windows.Forms.MenuItem();
			this.label1 = new System.Windows.Forms.Label();
			this.speedSlow = new System.Windows.Forms.ComboBox();
			this.label2 = new System.Windows.Forms.Label();
			this.speedNormal = new System.Windows.Forms.ComboBox();
			this.label3 = new System.Windows.Forms.Label();
			this.speedFast = new System.Windows.Forms.ComboBox();
			this.CPUSpeedIndicator = new System.Windows.Forms.CheckBox();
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
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Bold);
			this.label1.Location = new System.Drawing.Point(3, 0);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(234, 20);
			this.label1.Text = "Slow Speed (Low Load):";
			// 
			// speedSlow
			// 
			this.speedSlow.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.speedSlow.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Regular);
			this.speedSlow.Items.AddRange(speeds);
			this.speedSlow.Location = new System.Drawing.Point(3, 20);
			this.speedSlow.Name = "speedSlow";
			this.speedSlow.Size = new System.Drawing.Size(100, 22);
			// 
			// label2
			// 
			this.label2.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Bold);
			this.label2.Location = new System.Drawing.Point(3, 46);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(234, 20);
			this.label2.Text = "Normal Speed:";
			// 
			// speedNormal
			// 
			this.speedNormal.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.speedNormal.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Regular);
			this.speedNormal.Items.AddRange(speeds);
			this.speedNormal.Location = new System.Drawing.Point(3, 66);
			this.speedNormal.Name = "speedNormal";
			this.speedNormal.Size = new System.Drawing.Size(100, 22);
			// 
			// label3
			// 
			this.label3.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Bold);
			this.label3.Location = new System.Drawing.Point(3, 92);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(234, 20);
			this.label3.Text = "Fast Speed (High Load):";
			// 
			// speedFast
			// 
			this.speedFast.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.speedFast.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Regular);
			this.speedFast.Items.AddRange(speeds);
			this.speedFast.Location = new System.Drawing.Point(3, 112);
			this.speedFast.Name = "speedFast";
			this.speedFast.Size = new System.Drawing.Size(100, 22);
			// 
			// CPUSpeedIndicator
			// 
			this.CPUSpeedIndicator.Font = new System.Drawing.Font("Segoe Condensed", 9F, System.Drawing.FontStyle.Regular);
			this.CPUSpeedIndicator.Location = new System.Drawing.Point(3, 146);
			this.CPUSpeedIndicator.Name = "CPUSpeedIndicator";
			this.CPUSpeedIndicator.Size = new System.Drawing.Size(234, 20);
			this.CPUSpeedIndicator.Text = "Show CPU Speed Indicator";
			// 
			// CPUSettings
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(131F, 131F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 266);
			this.Controls.Add(this.CPUSpeedIndicator);
			this.Controls.Add(this.speedFast);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.speedNormal);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.speedSlow);
			this.Controls.Add(this.label1);
			this.Menu = this.mainMenu1;
			this.Name = "CPUSettings";
			this.Text = "TPC CPU Settings";
			this.ResumeLayout(false);

		}



		public CPUSettings(Form1 form1)
		{
			// Assigned before InitializeComponent on every construction, so a second CPUSettings
			// retargets the close handler of every instance.
			MainForm = form1;

			InitializeComponent();
		}



		private void menuClose_Click(object sender, System.EventArgs e)
		{
			// A list left without a selection keeps the speed it had.
			MainForm.settingCPUAuto1 = (string)speedSlow.SelectedItem ?? MainForm.settingCPUAuto1;
			MainForm.settingCPUAuto2 = (string)speedNormal.SelectedItem ?? MainForm.settingCPUAuto2;
			MainForm.settingCPUAuto3 = (string)speedFast.SelectedItem ?? MainForm.settingCPUAuto3;
			// Stored as the strings "true" or "false", the same form the registry value takes
			// below.
			MainForm.settingCPUSpeedIndicator = CPUSpeedIndicator.Checked ? "true" : "false";
			// Each of the four keys is written even when its value did not change, so the registry
			// always matches the fields just set.
			MainForm.RegistrySetValue("CPUAuto1", MainForm.settingCPUAuto1);
			MainForm.RegistrySetValue("CPUAuto2", MainForm.settingCPUAuto2);
			MainForm.RegistrySetValue("CPUAuto3", MainForm.settingCPUAuto3);
			MainForm.RegistrySetValue("CPUSpeedIndicator", MainForm.settingCPUSpeedIndicator);
			// Setting the current speed again shows or hides the speed indicator at once.
			MainForm.RunOMAPClock(MainForm.settingCPUSpeed);
			MainForm.Show();
			// Hides rather than closes, so the form is reused the next time it is opened.
			this.Hide();
		}
	}
}
