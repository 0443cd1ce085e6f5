/*
 * Shows a fixed, always-on-top dialog centred on screen, with two caption and value label pairs
 * above a progress bar, for reporting work done on the UI thread. The caller sets the range, value
 * and texts through the internal properties. Showing the form, setting the value and setting the
 * second value label each call Application.DoEvents, so the form repaints between the caller's
 * blocking steps.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

namespace SiteReader {
	public class ProgressForm : Form {
		private ProgressBar progressBar1;
		private Label label1Desc;
		private Label label2Desc;
		private Label label1Text;
		private Label label2Text;

		private Container components = null;
		private System.Text.StringBuilder sb = new System.Text.StringBuilder();
		/// <summary>
		/// The two arguments become the captions of the left-hand labels. The value labels start
		/// empty.
		/// </summary>
		public ProgressForm(string Label1Desc, string Label2Desc) {
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			label1Desc.Text = Label1Desc;
			label2Desc.Text = Label2Desc;
		}

		/// <summary>
		/// Clean up any resources being used.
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
			base.Dispose( disposing );
		}
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.label1Desc = new System.Windows.Forms.Label();
			this.label2Desc = new System.Windows.Forms.Label();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.label1Text = new System.Windows.Forms.Label();
			this.label2Text = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// label1Desc
			// 
			this.label1Desc.Location = new System.Drawing.Point(9, 9);
			this.label1Desc.Name = "label1Desc";
			this.label1Desc.TabIndex = 0;
			// 
			// label2Desc
			// 
			this.label2Desc.Location = new System.Drawing.Point(9, 37);
			this.label2Desc.Name = "label2Desc";
			this.label2Desc.TabIndex = 1;
			// 
			// progressBar1
			// 
			this.progressBar1.Location = new System.Drawing.Point(9, 72);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(537, 23);
			this.progressBar1.TabIndex = 2;
			// 
			// label1Text
			// 
			this.label1Text.Location = new System.Drawing.Point(124, 9);
			this.label1Text.Name = "label1Text";
			this.label1Text.Size = new System.Drawing.Size(419, 23);
			this.label1Text.TabIndex = 3;
			// 
			// label2Text
			// 
			this.label2Text.Location = new System.Drawing.Point(124, 37);
			this.label2Text.Name = "label2Text";
			this.label2Text.Size = new System.Drawing.Size(419, 23);
			this.label2Text.TabIndex = 4;
			// 
			// ProgressForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(558, 103);
			this.Controls.Add(this.label2Text);
			this.Controls.Add(this.label1Text);
			this.Controls.Add(this.progressBar1);
			this.Controls.Add(this.label2Desc);
			this.Controls.Add(this.label1Desc);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "ProgressForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "ProgressForm";
			this.TopMost = true;
			this.ResumeLayout(false);

		}
		#endregion


		/// <summary>
		/// Pumping messages once the form becomes visible lets it paint before the caller's first
		/// blocking step.
		/// </summary>
		protected override void OnVisibleChanged(EventArgs e) {
			base.OnVisibleChanged (e);
			Application.DoEvents();
		}

		internal int ProgressBarMinimum{
			get{return this.progressBar1.Minimum;}
			set{this.progressBar1.Minimum = value;}}
		internal int ProgressBarMaximum{
			get{return this.progressBar1.Maximum;}
			set{this.progressBar1.Maximum = value;}
		}
		/// <summary>
		/// ProgressBar rejects a value outside Minimum..Maximum with ArgumentOutOfRangeException,
		/// so set the range first.
		/// </summary>
		internal int ProgressBarValue{
			get{return this.progressBar1.Value;}
			set{
				this.progressBar1.Value = value;
				Application.DoEvents();
			}
		}
		
		internal string Label1Desc{
			
			get{return this.label1Desc.Text;}
			set{this.label1Desc.Text = value;} }
		internal string Label1Text{
			get{return this.label1Text.Text;}
			set{this.label1Text.Text = value;}}
		internal string Label2Desc{
			get{return this.label2Desc.Text;}
			set{this.label2Desc.Text = value;}}
		/// <summary>
		/// Each value is also appended to sb with a CRLF, which keeps a running record of every
		/// step shown.
		/// </summary>
		internal string Label2Text{
			get{return this.label2Text.Text;}
			set{this.label2Text.Text = value;
				this.sb.AppendFormat("{0}\r\n",value);
				Application.DoEvents();}}		
	}
}
