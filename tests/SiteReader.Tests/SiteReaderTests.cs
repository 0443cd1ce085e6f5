/*
 * Drives the Site Reader main form through its own event handlers and checks what it shows and
 * what it writes to a temporary application-data folder. Each test points that folder at a fresh
 * temp directory, may write sites.xml first, then builds and shows Form1 and raises list-view
 * events or clicks menu items. Modal boxes the form opens are answered by a timer that Answer
 * starts before the action that opens them, since an unanswered box would block the test thread.
 * Pages to fetch come from a local HttpListener started by Serve, and Dispose tears all of this
 * down after each test. Tests run one at a time because the environment variable set here is
 * shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SiteReader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SiteReader.Tests
{
	/// <summary>
	/// Each test builds Form1 with its application-data folder in a new temp folder and reaches its
	/// handlers through the list view's events, as a user's keys, clicks and drops do.
	/// </summary>
	public class SiteReaderTests : IDisposable
	{
		/// <summary>
		/// Only the name is chosen here; the constructor creates the folder, and xUnit builds a new
		/// instance for each test, so no two tests share a folder.
		/// </summary>
		private string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		/// <summary>
		/// Every form a test opens, browser windows included, is added here so Dispose can close it
		/// even when an assertion fails first.
		/// </summary>
		private List<Form> _forms = new List<Form>();
		private HttpListener _server;
		/// <summary>
		/// Holds the timer of the latest Answer call so Dispose can stop it.
		/// </summary>
		private System.Windows.Forms.Timer _timer;

		private string OptPath { get { return Path.Combine(this._dir, "SiteReader"); } }
		private string SitesFile { get { return Path.Combine(this.OptPath, "sites.xml"); } }

		public SiteReaderTests()
		{
			// CreateDirectory also creates the temp root, so tests can write sites.xml and icon
			// files before any Form1 exists.
			Directory.CreateDirectory(this.OptPath);
			// Set before any Form1 is built; a form built earlier would not see this folder.
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", this._dir);
		}

		public void Dispose()
		{
			// Order matters: the timer and the windows go first, then the server, and the folder
			// is deleted last, recursively, with everything the test wrote into it.
			if (this._timer != null)
				this._timer.Dispose();
			foreach (Form f in this._forms)
				f.Dispose();
			if (this._server != null)
				this._server.Close();
			Directory.Delete(this._dir, true);
		}

		private Form1 Start()
		{
			Form1 form = new Form1();
			this._forms.Add(form);
			form.Show();
			return form;
		}

		private static ListView List(Form1 form)
		{
			// Relies on the list view being the form's first control; any other control makes this
			// cast throw.
			return (ListView)form.Controls[0];
		}

		private static SiteInfo Site(Form1 form, int row)
		{
			return (SiteInfo)List(form).Items[row].Tag;
		}

		private static void Raise(Control control, string onEvent, EventArgs e)
		{
			// Calls the control's protected On... method by name, so its handlers run as if real
			// input had raised the event.
			control.GetType().GetMethod(onEvent, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });
		}

		/// <summary>
		/// Clicks the named button of each modal box as it opens, in turn, and returns the boxes.
		/// A box beyond those named, or without that button, is closed, so no test hangs on it.
		/// </summary>
		private List<Form> Answer(params string[] buttons)
		{
			// Returned to the caller before any box opens; the timer fills it, so a test can count
			// and inspect the boxes afterwards.
			List<Form> answered = new List<Form>();
			this._timer = new System.Windows.Forms.Timer();
			this._timer.Interval = 50;
			// The tick runs on the UI thread and still fires while a modal box runs its own
			// message loop, which is how a box gets answered while the test's call is blocked
			// inside ShowDialog.
			this._timer.Tick += delegate {
				// Boxes already answered are skipped, so a box that is still closing is not
				// answered twice.
				Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible && !answered.Contains(f));
				if (box == null)
					return;
				answered.Add(box);
				// The nth box gets the nth name; the count check comes first, so a box beyond the
				// names never indexes past the array. Ampersands are stripped because they only
				// mark a mnemonic in the button text.
				Button button = All(box).OfType<Button>().FirstOrDefault(b => answered.Count <= buttons.Length && b.Text.Replace("&", "") == buttons[answered.Count - 1]);
				if (button == null)
					box.Close();
				else
					button.PerformClick();
			};
			this._timer.Start();
			return answered;
		}

		private static IEnumerable<Control> All(Control parent)
		{
			// Flattens the control tree depth first, each control listed before its children.
			return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
		}

		/// <summary>
		/// Serves a page with a title and an icon link, and the icon, on 127.0.0.1.
		/// </summary>
		private string Serve(byte[] icon)
		{
			// Port 0 lets the system pick a free port; the probe is stopped right away so
			// HttpListener can take that port.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			string url = String.Format("http://127.0.0.1:{0}/", ((IPEndPoint)probe.LocalEndpoint).Port);
			probe.Stop();
			this._server = new HttpListener();
			this._server.Prefixes.Add(url);
			this._server.Start();
			// The thread captures this local copy, not the field, so it keeps serving the listener
			// it was started with.
			HttpListener server = this._server;
			new Thread(() => {
				while (server.IsListening) {
					HttpListenerContext c;
					// GetContext throws once the listener is closed, which ends the thread.
					try { c = server.GetContext(); } catch (Exception) { return; }
					// Every path except /site.ico gets the same HTML page, whose title and icon
					// link the drop tests expect.
					byte[] body = c.Request.Url.AbsolutePath == "/site.ico" ? icon
						: Encoding.ASCII.GetBytes("<html><head><title>Test Page</title><link rel=\"shortcut icon\" href=\"/site.ico\"></head></html>");
					c.Response.OutputStream.Write(body, 0, body.Length);
					c.Response.Close();
				}
			}) { IsBackground = true }.Start();
			return url;
		}

		private static byte[] IconBytes()
		{
			MemoryStream ms = new MemoryStream();
			// A new Form's default icon gives the same bytes on each call, so a saved icon file
			// can be compared with a fresh call.
			new Form().Icon.Save(ms);
			return ms.ToArray();
		}

		private static DragEventArgs Drop(string format, object data)
		{
			DataObject d = new DataObject();
			d.SetData(format, data);
			// Key state and position are zero; the allowed effects are All and the starting effect
			// is None, so the Link checked after drag-enter was set by the handler.
			return new DragEventArgs(d, 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
		}

		private static MemoryStream UrlBytes(string url)
		{
			// The ASCII URL is followed by zero bytes, ending it as a zero-terminated string.
			return new MemoryStream(Encoding.ASCII.GetBytes(url + "\0\0"));
		}

		private void WriteSites(string sites)
		{
			// Wraps the given WebSite elements in the root element the form reads.
			File.WriteAllText(this.SitesFile, "<WebSites NextId=\"5\">" + sites + "</WebSites>");
		}

		[Fact]
		public void Start_ShowsTheSavedSitesWithTheirIconOrTheDefault()
		{
			// With no sites.xml yet, the list starts empty.
			Assert.Empty(List(this.Start()).Items);

			File.WriteAllBytes(Path.Combine(this.OptPath, "3.ico"), IconBytes());
			this.WriteSites("<WebSite ID=\"3\" URL=\"http://a.test/\" Description=\"A\" LastViewed=\"2026-01-02\" PagesViewed=\"7\" Icon=\"3.ico\" />"
				+ "<WebSite ID=\"4\" URL=\"http://b.test/\" Description=\"B\" LastViewed=\"2026-01-02\" PagesViewed=\"0\" />");
			Form1 form = this.Start();

			Assert.Equal("Site Reader", form.Text);
			ListView list = List(form);
			Assert.Equal(new[] { "A", new DateTime(2026, 1, 2).ToShortDateString(), "7" }, list.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
			// Image 1 is the saved 3.ico; site B has no Icon attribute and gets image 0, the
			// default.
			Assert.Equal(1, list.Items[0].ImageIndex);
			Assert.Equal("B", list.Items[1].Text);
			Assert.Equal(0, list.Items[1].ImageIndex);
		}

		[Fact]
		public void DroppingAUrl_AddsTheSiteWithThePageTitleAndIcon()
		{
			Form1 form = this.Start();
			string url = this.Serve(IconBytes());
			DragEventArgs e = Drop("UniformResourceLocator", UrlBytes(url));

			Raise(List(form), "OnDragEnter", e);
			Assert.Equal(DragDropEffects.Link, e.Effect);
			// Answered before the drop, because the drop handler blocks in its Yes/No box until
			// the timer clicks Yes.
			this.Answer("Yes");
			Raise(List(form), "OnDragDrop", e);

			Assert.Equal("Test Page", List(form).Items[0].Text);
			Assert.Equal(url, Site(form, 0).Url);
			Assert.Equal(IconBytes(), File.ReadAllBytes(Path.Combine(this.OptPath, "0.ico")));
			Assert.Equal(1, List(form).Items[0].ImageIndex);
			Assert.Contains("URL=\"" + url + "\" Description=\"Test Page\"", File.ReadAllText(this.SitesFile));
		}

		[Fact]
		public void DroppingAShortcut_AddsTheSiteNamedForTheFileAndCanRemoveTheFile()
		{
			Form1 form = this.Start();
			string url = this.Serve(IconBytes());
			string shortcut = Path.Combine(this._dir, "News.url");
			// The shortcut has two URL lines; the assertions show the later one is the one used.
			File.WriteAllText(shortcut, "[InternetShortcut]\r\nURL=http://old.test/\r\nURL=" + url + "\r\n");

			this.Answer("Yes", "Yes");
			Raise(List(form), "OnDragDrop", Drop(DataFormats.FileDrop, new[] { shortcut }));

			Assert.Equal("News", List(form).Items[0].Text);
			Assert.Equal(url, Site(form, 0).Url);
			Assert.Equal("0.ico", Site(form, 0).Icon);
			Assert.False(File.Exists(shortcut));
		}

		[Fact]
		public void ViewingASite_CountsEachNewPageOnItsHostUntilTheBrowserCloses()
		{
			this.WriteSites("<WebSite ID=\"0\" URL=\"http://news.test/a\" Description=\"News\" LastViewed=\"\" PagesViewed=\"0\" />");
			Form1 form = this.Start();
			ListView list = List(form);
			list.Items[0].Focused = true;
			// Deleting the loaded list lets the test see exactly when the form writes it again.
			File.Delete(this.SitesFile);

			Raise(list, "OnItemActivate", EventArgs.Empty);
			Form browser = Application.OpenForms.Cast<Form>().Single(f => f.Text == "http://news.test/a");
			this._forms.Add(browser);
			TextBox address = All(browser).OfType<TextBox>().Single();
			Assert.Same(browser.AcceptButton, All(browser).OfType<Button>().Single(b => b.Text == "Go"));
			// Clicking the accept button runs Navigate, which raises NavigateComplete2 for the
			// typed page.
			Action<string> go = page => { address.Text = page; ((Button)browser.AcceptButton).PerformClick(); };

			go("http://other.test/b");
			// Trace: other.test is another host and NEWS.test/A matches the site's URL ignoring
			// case, so neither is counted and the count stays 0.
			go("http://NEWS.test/A");
			Assert.Equal("0", list.Items[0].SubItems[2].Text);

			go("http://news.test/b");
			Assert.Equal("http://news.test/b", Site(form, 0).Url);
			Assert.Equal("1", list.Items[0].SubItems[2].Text);
			Assert.Equal(DateTime.Today.ToShortDateString(), list.Items[0].SubItems[1].Text);
			// Pages 2 to 9 raise the count to 9 with no file written; page 10 is the one that
			// saves, with PagesViewed="10".
			for (int page = 2; page < 10; page++)
				go("http://news.test/" + page);
			Assert.False(File.Exists(this.SitesFile));
			go("http://news.test/10");
			Assert.Contains("PagesViewed=\"10\"", File.ReadAllText(this.SitesFile));

			Assert.True(Site(form, 0).BrowserActive);
			// Closing the browser window raises OnQuit, which clears BrowserActive.
			browser.Close();
			Assert.False(Site(form, 0).BrowserActive);
		}

		[Fact]
		public void F2_RenamesTheFocusedSiteAndSavesTheList()
		{
			this.WriteSites("<WebSite ID=\"0\" URL=\"http://a.test/\" Description=\"Old\" />");
			Form1 form = this.Start();
			ListView list = List(form);
			list.Items[0].Focused = true;

			// F2 turns label editing on; the edit then sets the description, saves the list and
			// turns editing off again.
			Raise(list, "OnKeyDown", new KeyEventArgs(Keys.F2));
			Assert.True(list.LabelEdit);
			Raise(list, "OnAfterLabelEdit", new LabelEditEventArgs(0, "New"));

			Assert.Equal("New", Site(form, 0).Description);
			Assert.Contains("Description=\"New\"", File.ReadAllText(this.SitesFile));
			Assert.False(list.LabelEdit);
		}

		[Fact]
		public void Delete_RemovesEachConfirmedSiteAndItsIcon()
		{
			File.WriteAllBytes(Path.Combine(this.OptPath, "1.ico"), IconBytes());
			this.WriteSites("<WebSite ID=\"0\" URL=\"http://a.test/\" Description=\"A\" />"
				+ "<WebSite ID=\"1\" URL=\"http://b.test/\" Description=\"B\" Icon=\"1.ico\" />"
				+ "<WebSite ID=\"2\" URL=\"http://c.test/\" Description=\"C\" />");
			ListView list = List(this.Start());
			list.Items[1].Selected = true;
			list.Items[2].Selected = true;

			// Rows B and C are selected, so two boxes are expected: Yes removes B and its 1.ico,
			// No keeps C.
			List<Form> boxes = this.Answer("Yes", "No");
			Raise(list, "OnKeyDown", new KeyEventArgs(Keys.Delete));

			Assert.Equal(2, boxes.Count);
			Assert.Equal(new[] { "A", "C" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
			Assert.False(File.Exists(Path.Combine(this.OptPath, "1.ico")));
		}

		[Fact]
		public void FileExit_ClosesTheProgramAndSavesTheList()
		{
			this.WriteSites("<WebSite ID=\"0\" URL=\"http://a.test/\" Description=\"A\" />");
			// Run as Main runs it, on a thread of its own, so the quit that closing the main form
			// posts ends only this loop.
			Thread program = new Thread(() => {
				Form1 form = new Form1();
				System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
				// The timer is stopped before the click, so File > Exit is clicked once, after
				// Application.Run has started the loop.
				timer.Tick += delegate { timer.Stop(); form.Menu.MenuItems[0].MenuItems[0].PerformClick(); };
				timer.Start();
				Application.Run(form);
			});
			program.IsBackground = true;
			program.Start();

			// Bounds the wait so a form that never closes fails the test instead of hanging it.
			Assert.True(program.Join(20000));
			// The saved entry now has a LastViewed attribute, though the written one had none.
			Assert.Contains("Description=\"A\" LastViewed=", File.ReadAllText(this.SitesFile));
		}

		[Fact]
		public void HelpHowDoI_ShowsTheHelp()
		{
			Form1 form = this.Start();

			List<Form> boxes = this.Answer("OK");
			form.Menu.MenuItems[1].MenuItems[0].PerformClick();

			Assert.Equal("How Do I?", boxes.Single().Text);
		}

		[Fact]
		public void HelpAbout_ShowsNameAndVersionAndOkClosesIt()
		{
			Form1 form = this.Start();

			List<Form> boxes = this.Answer("OK");
			form.Menu.MenuItems[1].MenuItems[1].PerformClick();

			AboutForm about = (AboutForm)boxes.Single();
			Assert.Equal("About Site Reader", about.Text);
			Assert.Contains(All(about), c => c.Text == "Site Reader");
			Assert.Contains(All(about), c => c.Text.Contains(typeof(Form1).Assembly.GetName().Version.ToString()));
			Assert.Equal(DialogResult.OK, about.DialogResult);
		}

		[Fact]
		public void AFailedFetch_IsReportedAndTheSiteIsStillAdded()
		{
			Form1 form = this.Start();
			// Closing the listener makes the page fetch fail; no icon is needed.
			string url = this.Serve(null);
			this._server.Close();

			// Yes adds the site and OK dismisses the failure report, so exactly two boxes open.
			List<Form> boxes = this.Answer("Yes", "OK");
			Raise(List(form), "OnDragDrop", Drop("UniformResourceLocator", UrlBytes(url)));

			Assert.Equal(2, boxes.Count);
			Assert.Equal(url, Site(form, 0).Url);
			Assert.Null(Site(form, 0).Icon);
			Assert.Equal(0, List(form).Items[0].ImageIndex);
		}

		[Fact]
		public void AnEmptyOrCancelledLabel_KeepsTheDescription()
		{
			this.WriteSites("<WebSite ID=\"0\" URL=\"http://a.test/\" Description=\"Old\" />");
			Form1 form = this.Start();
			ListView list = List(form);

			Raise(list, "OnAfterLabelEdit", new LabelEditEventArgs(0, ""));
			// A null label is what a cancelled edit gives; neither it nor an empty one replaces
			// the description.
			Raise(list, "OnAfterLabelEdit", new LabelEditEventArgs(0, null));

			Assert.Equal("Old", Site(form, 0).Description);
		}

		[Fact]
		public void ASiteWithoutViewData_LoadsAsNeverViewed()
		{
			this.WriteSites("<WebSite ID=\"0\" URL=\"http://a.test/\" Description=\"A\" />");
			Form1 form = this.Start();

			Assert.Equal(DateTime.MinValue, Site(form, 0).LastViewed);
			// A site without LastViewed or PagesViewed loads with DateTime.MinValue and a count of
			// 0.
			Assert.Equal("0", List(form).Items[0].SubItems[2].Text);
		}

		[Fact]
		public void Closing_IsRefusedWhileABrowserIsOpen()
		{
			this.WriteSites("<WebSite ID=\"0\" URL=\"http://a.test/\" Description=\"A\" />");
			Form1 form = this.Start();
			Site(form, 0).StartBrowser();
			Form browser = Application.OpenForms.Cast<Form>().Single(f => f.Text == "http://a.test/");

			List<Form> boxes = this.Answer("OK");
			// With a browser open, closing shows one box and the form stays up; once the browser
			// is closed, Close goes through and disposes the shown form.
			form.Close();
			Assert.Single(boxes);
			Assert.True(form.Visible);

			browser.Close();
			form.Close();
			Assert.True(form.IsDisposed);
		}
	}
}
