/*
 * Builds a fixed-size about dialog; Enter or Escape both close it with DialogResult.OK, and the
 * version label is filled after layout.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

namespace SiteReader {
	/// <summary>
	/// Shows the program's name and the assembly's version.
	/// </summary>
	public class AboutForm : Form {
		private Label labelName;
		private Label labelVersion;
		private Button buttonOK;

		private Container components = null;
		public AboutForm() {
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			labelVersion.Text = "Version " + typeof(AboutForm).Assembly.GetName().Version.ToString();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Only an explicit Dispose releases the designer container, not a finalizer call.
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.labelName = new System.Windows.Forms.Label();
			this.labelVersion = new System.Windows.Forms.Label();
			this.buttonOK = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// labelName
			// 
			this.labelName.Location = new System.Drawing.Point(9, 9);
			this.labelName.Name = "labelName";
			this.labelName.Size = new System.Drawing.Size(200, 23);
			this.labelName.TabIndex = 0;
			this.labelName.Text = "Site Reader";
			// 
			// labelVersion
			// 
			this.labelVersion.Location = new System.Drawing.Point(9, 37);
			this.labelVersion.Name = "labelVersion";
			this.labelVersion.Size = new System.Drawing.Size(200, 23);
			this.labelVersion.TabIndex = 1;
			// 
			// buttonOK
			// 
			this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOK.Location = new System.Drawing.Point(134, 68);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.TabIndex = 2;
			this.buttonOK.Text = "OK";
			// 
			// AboutForm
			// 
			this.AcceptButton = this.buttonOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.buttonOK;
			this.ClientSize = new System.Drawing.Size(218, 100);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.labelVersion);
			this.Controls.Add(this.labelName);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AboutForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "About Site Reader";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
