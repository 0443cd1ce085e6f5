/*
 * Implements the main window, which shows a list of sites with their last-viewed date and page
 * count. The constructor builds paths under the user's application data folder, creates the
 * SiteReaderInfo, and subscribes to its SiteAddedToList event before calling LoadSites. Each site
 * reported through that event gets a row tagged with its SiteInfo, and the form then listens to
 * that site's SiteInfoUpdated event to refresh the row. Drag and drop is passed to SiteReaderInfo,
 * while Delete and F2 remove or rename sites. Closing is refused while a site's browser is active,
 * and the list is saved once the form has closed.
 */
namespace SiteReader
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.IO;

	
	/// <summary>
	/// Signature of the event that SiteReaderInfo raises for each site added to its list; this form
	/// handles it by building a list row.
	/// </summary>
	public delegate void SiteAddedToListHandler(object Sender, SiteInfo Site);

	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;

		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.ListView siteList;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuFileExit;
		private System.Windows.Forms.MenuItem menuFile;
		private SiteReaderInfo sri;
		/// <summary>
		/// Counts row refreshes across all sites and is never reset, so the list is saved at the
		/// 10th, 20th, 30th update and so on.
		/// </summary>
		private int updateCount = 0;
		private System.Windows.Forms.ImageList siteImages;
		private string siteFileName = null;
		private System.Windows.Forms.MenuItem menuHelp;
		private System.Windows.Forms.MenuItem menuHelpAbout;
		private System.Windows.Forms.MenuItem menuHelpHowDoI;
		/// <summary>
		/// Folder that holds both sites.xml and the icon files named by SiteInfo.Icon.
		/// </summary>
		private string optPath = "";
		
		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			optPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SiteReader");
			siteFileName = Path.Combine(optPath, "sites.xml");
			sri = new SiteReaderInfo(optPath, siteFileName);
			// Subscribing before LoadSites lets any sites that loading reports through the event
			// show up in the list.
			sri.SiteAddedToList += new SiteAddedToListHandler(sri_SiteAddedToList);
			sri.LoadSites();
		}

		/// <summary>
		/// Stops at the first site whose browser is still active, then warns the user and cancels
		/// the close.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			foreach(SiteInfo si in sri.Sites)
			{
				if (si.BrowserActive)
				{
					MessageBox.Show( String.Format("Browser for {0} is still active. Not Quitting!", si.Description) );
					e.Cancel = true;
					return;
				}
			}
		}
		
		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed (e);
			sri.SaveSiteList();
		}

		private void addSiteToListView(SiteInfo si)
		{
			// The subitem order follows the columns Description, Dt Viewed and # Vwd;
			// si_SiteInfoUpdated rewrites subitems 1 and 2.
			ListViewItem lvi = new ListViewItem(new string[] {si.Description, si.LastViewed.ToShortDateString(), si.PagesViewed.ToString()});
			// The Tag links the row back to its SiteInfo for the activate, update, delete and
			// rename handlers.
			lvi.Tag = si;

			// Image 0 is the first image loaded from the form's resource stream and serves as the
			// default icon.
			if (si.Icon == null)
				lvi.ImageIndex = 0;
			else
			{
				string fn = Path.Combine(optPath, si.Icon);
				FileStream fs = new FileStream(fn, FileMode.Open);
				byte []b = new byte[fs.Length];
				fs.Read(b, 0, b.Length);
				fs.Close();
				// The bytes are copied into memory first, so the file is closed before the image
				// is decoded.
				MemoryStream fms = new MemoryStream(b);				
				Image i = Image.FromStream(fms);
				siteImages.Images.Add(i);
				// The new image is appended last, so its index is Count-1; if the list already
				// holds 3 images, this row uses index 3.
				lvi.ImageIndex = siteImages.Images.Count-1;
			}				

			siteList.Items.Add(lvi);
		}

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
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
			this.siteList = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.siteImages = new System.Windows.Forms.ImageList(this.components);
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuFile = new System.Windows.Forms.MenuItem();
			this.menuFileExit = new System.Windows.Forms.MenuItem();
			this.menuHelp = new System.Windows.Forms.MenuItem();
			this.menuHelpAbout = new System.Windows.Forms.MenuItem();
			this.menuHelpHowDoI = new System.Windows.Forms.MenuItem();
			this.SuspendLayout();
			// 
			// siteList
			// 
			this.siteList.AllowDrop = true;
			this.siteList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																					   this.columnHeader1,
																					   this.columnHeader2,
																					   this.columnHeader3});
			this.siteList.Dock = System.Windows.Forms.DockStyle.Fill;
			this.siteList.FullRowSelect = true;
			this.siteList.LargeImageList = this.siteImages;
			this.siteList.Location = new System.Drawing.Point(0, 0);
			this.siteList.Name = "siteList";
			this.siteList.Size = new System.Drawing.Size(288, 470);
			this.siteList.SmallImageList = this.siteImages;
			this.siteList.TabIndex = 0;
			this.siteList.View = System.Windows.Forms.View.Details;
			this.siteList.KeyDown += new System.Windows.Forms.KeyEventHandler(this.siteList_KeyDown);
			this.siteList.ItemActivate += new System.EventHandler(this.siteList_ItemActivate);
			this.siteList.DragDrop += new System.Windows.Forms.DragEventHandler(this.siteList_DragDrop);
			this.siteList.AfterLabelEdit += new System.Windows.Forms.LabelEditEventHandler(this.siteList_AfterLabelEdit);
			this.siteList.DragEnter += new System.Windows.Forms.DragEventHandler(this.siteList_DragEnter);
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "Description";
			this.columnHeader1.Width = 156;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "Dt Viewed";
			this.columnHeader2.Width = 71;
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "# Vwd";
			this.columnHeader3.Width = 50;
			// 
			// siteImages
			// 
			this.siteImages.ImageSize = new System.Drawing.Size(16, 16);
			this.siteImages.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("siteImages.ImageStream")));
			this.siteImages.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuFile,
																					  this.menuHelp});
			// 
			// menuFile
			// 
			this.menuFile.Index = 0;
			this.menuFile.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.menuFileExit});
			this.menuFile.Text = "&File";
			// 
			// menuFileExit
			// 
			this.menuFileExit.Index = 0;
			this.menuFileExit.Text = "E&xit";
			this.menuFileExit.Click += new System.EventHandler(this.menuFileExit_Click);
			// 
			// menuHelp
			// 
			this.menuHelp.Index = 1;
			this.menuHelp.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuHelpHowDoI,
																					  this.menuHelpAbout});
			this.menuHelp.Text = "&Help";
			// 
			// menuHelpAbout
			// 
			this.menuHelpAbout.Index = 1;
			this.menuHelpAbout.Text = "&About";
			this.menuHelpAbout.Click += new System.EventHandler(this.menuHelpAbout_Click);
			// 
			// menuHelpHowDoI
			// 
			this.menuHelpHowDoI.Index = 0;
			this.menuHelpHowDoI.Text = "How Do I?";
			this.menuHelpHowDoI.Click += new System.EventHandler(this.menuHelpHowDoI_Click);
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(288, 470);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.siteList});
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Menu = this.mainMenu1;
			this.Name = "Form1";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Site Reader";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new Form1());
		}

		private void siteList_ItemActivate(object sender, System.EventArgs e)
		{
			// Activation acts on the focused row, using the SiteInfo stored in its Tag.
			SiteInfo si = siteList.FocusedItem.Tag as SiteInfo;

			si.StartBrowser();
		}

		private void menuFileExit_Click(object sender, System.EventArgs e)
		{
			// Closing the main form ends Application.Run; Mono's Application.Exit skips OnClosed,
			// which saves the list.
			this.Close();
		}

		private void si_SiteInfoUpdated(object sender, EventArgs e)
		{
			SiteInfo si = sender as SiteInfo;

			foreach(ListViewItem lvi in siteList.Items)
			{
				// Rows are matched by reference against the SiteInfo that raised the event.
				if (lvi.Tag == sender)
				{
					lvi.SubItems[1].Text = si.LastViewed.ToShortDateString();
					lvi.SubItems[2].Text = si.PagesViewed.ToString();

					updateCount++;

					if (updateCount % 10 == 0)
					{
						sri.SaveSiteList();
					}
				}
			}
		}

		private void siteList_DragEnter(object sender, System.Windows.Forms.DragEventArgs e)
		{
			this.sri.HandleDragEnter(e);
		}

		private void siteList_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
		{
			this.sri.HandleDragDrop(e);
		}

		private void siteList_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Delete && siteList.SelectedItems.Count > 0)
			{
				// Each selected site is confirmed separately, and answering No skips only that
				// one.
				foreach(ListViewItem lvi in siteList.SelectedItems)
				{
					SiteInfo si = lvi.Tag as SiteInfo;

					if (MessageBox.Show( String.Format("Are you sure you wish to delete '{0}'?", si.Description), "Confirm?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
					{
						sri.RemoveSite(si);
						siteList.Items.Remove(lvi);
						// After a removal, focus moves to the first remaining row so the keyboard
						// still has a target.
						if (siteList.Items.Count > 0)
						{
							siteList.Items[0].Focused = true;
							siteList.Items[0].EnsureVisible();
						}
					}
				}
			}
			else if (e.KeyCode == Keys.F2 && siteList.FocusedItem!= null)
			{
				ListViewItem lvi = siteList.FocusedItem;
				// Label editing is switched on only for this edit; AfterLabelEdit switches it off
				// again.
				siteList.LabelEdit = true;

				lvi.BeginEdit();
			}
		}

		private void siteList_AfterLabelEdit(object sender, System.Windows.Forms.LabelEditEventArgs e)
		{
			// e.Item is the index of the edited row in the list.
			ListViewItem lvi = siteList.Items[e.Item];
			SiteInfo si = lvi.Tag as SiteInfo;

			// A cancelled edit gives a null label and an empty one is cancelled here; in both
			// cases the old description is kept and nothing is saved.
			if (e.Label != null && e.Label != "")
			{
				si.Description = e.Label;
				sri.SaveSiteList();
			}
			else
			{
				e.CancelEdit = true;
			}

			siteList.LabelEdit = false;
		}

		private void menuHelpAbout_Click(object sender, System.EventArgs e)
		{
			AboutForm af = new AboutForm();

			af.ShowDialog(this);
		}

		private void menuHelpHowDoI_Click(object sender, System.EventArgs e)
		{
			MessageBox.Show(this, @"
To add a site to Site Reader, simply drag a URL or a shortcut into the list.

To view a site in the list, double-click on the site. As you view different pages, on the site, the last site will be track, and you will visit that site, the next time you use SiteReader.

To edit the description of a site, hit F2 on the highlighted site.

To remove a site, simply highlight and delete that item in SiteReader.

That's it!", "How Do I?", MessageBoxButtons.OK, MessageBoxIcon.Question);
		}

		private void sri_SiteAddedToList(object Sender, SiteInfo Site)
		{
			// Add Site to Listview Here :-)
			addSiteToListView(Site);
			// The handler is attached after the row exists, so the first update finds a matching
			// row.
			Site.SiteInfoUpdated += new EventHandler(si_SiteInfoUpdated);
		}

	}
}
