// Stand-in for SHDocVw, Internet Explorer's COM interop, which can't be had here: there is no COM
// and no Internet Explorer. It renders no page. It shows a small window titled with the current
// URL, with an address box and a Go button, and raises the events that Site Reader joins.
using System;
using System.Windows.Forms;

namespace SHDocVw {
	public delegate void DWebBrowserEvents2_NavigateComplete2EventHandler(object pDisp, ref object URL);
	public delegate void DWebBrowserEvents2_OnQuitEventHandler();

	public interface IWebBrowserApp {
		void Navigate(string URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers);
		bool Visible { get; set; }
	}

	public class InternetExplorer : IWebBrowserApp {
		private Form _window = new Form();
		private TextBox _address = new TextBox();
		private Button _go = new Button();

		public event DWebBrowserEvents2_NavigateComplete2EventHandler NavigateComplete2;
		public event DWebBrowserEvents2_OnQuitEventHandler OnQuit;

		public InternetExplorer() {
			this._address.Dock = DockStyle.Fill;
			this._go.Dock = DockStyle.Right;
			this._go.Text = "Go";
			this._go.Click += new EventHandler(this._go_Click);
			this._window.ClientSize = new System.Drawing.Size(400, 22);
			this._window.Controls.Add(this._address);
			this._window.Controls.Add(this._go);
			this._window.AcceptButton = this._go;
			this._window.Closed += new EventHandler(this._window_Closed);
		}

		public bool Visible {
			get { return this._window.Visible; }
			set { this._window.Visible = value; }
		}

		public void Navigate(string URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers) {
			this._address.Text = URL;
			this._window.Text = URL;
			object url = URL;
			if (this.NavigateComplete2 != null) {
				this.NavigateComplete2(this, ref url);
			}
		}

		private void _go_Click(object sender, EventArgs e) {
			object o = null;
			this.Navigate(this._address.Text, ref o, ref o, ref o, ref o);
		}

		private void _window_Closed(object sender, EventArgs e) {
			if (this.OnQuit != null) {
				this.OnQuit();
			}
		}
	}
}
