/*
 * Keeps a list of bookmarked sites, both in memory and in an XML file, and stores each site's icon
 * as a file named by its id in the options folder. LoadSites fills the list from the file.
 * AddNewSite, called directly or from a drop of a URL or shortcut file, fetches the page to find
 * an icon and a title, then rewrites the whole file through SaveSiteList. Each site loaded or
 * added is announced through SiteAddedToList. SiteInfo holds one site's details and can open it in
 * Internet Explorer, where navigation within the same host updates the stored URL, page count and
 * last-viewed time.
 */
using System;
using System.Collections;
using System.Xml;
using System.IO;

using SHDocVw;


namespace SiteReader {
	public class SiteReaderInfo {
		/// <summary>
		/// Folder where icon files are written and deleted.
		/// </summary>
		private string _optPath;
		private string _siteFileName;
		public ArrayList Sites {
			get { return _sites; }
			set { _sites = value; }
		}

		/// <summary>
		/// Id for the next added site. It is read from the root NextId attribute and written back
		/// on save, so ids stay distinct across runs when the file is saved after each add.
		/// </summary>
		private int _nextId = 0;
		private ArrayList _sites = new ArrayList();

		public SiteReaderInfo(string OptionsPath, string SiteFileName) {
			_siteFileName = SiteFileName;
			_optPath = OptionsPath;
		}

		/// <summary>
		/// Does nothing when the file is absent. The document's first node is taken as the root,
		/// and each child element becomes a SiteInfo. ID, Description and URL must be present. A
		/// missing LastViewed or PagesViewed is passed as an empty string, which SiteInfo turns
		/// into DateTime.MinValue or 0. A missing Icon leaves Icon null.
		/// </summary>
		public void LoadSites() {
			FileInfo optFile = new FileInfo(_siteFileName);
			if (optFile.Exists) {

				XmlDocument xmldoc = new XmlDocument();
				xmldoc.Load(_siteFileName);
				XmlNode parent = xmldoc.ChildNodes[0];
				this._nextId = Convert.ToInt32(parent.Attributes["NextId"].Value);
				XmlNodeList nl = xmldoc.ChildNodes[0].ChildNodes;
				foreach (XmlElement x in nl) {
					string id = x.Attributes["ID"].Value;
					string desc = x.Attributes["Description"].Value;
					string url = x.Attributes["URL"].Value;
					string lv = "";
					if (x.Attributes["LastViewed"] != null) {
						lv = x.Attributes["LastViewed"].Value;
					}
					string pv = "";
					if (x.Attributes["PagesViewed"] != null) {
						pv = x.Attributes["PagesViewed"].Value;
					}

					SiteInfo si = new SiteInfo(id,desc,url,lv,pv);
					if(x.Attributes["Icon"] != null){
						si.Icon = x.Attributes["Icon"].Value;
					}
					_sites.Add(si);
					this.OnSiteAddedToList(si);
		
				}
				
			}
		}

		/// <summary>
		/// The new site gets the current _nextId, today's short date as LastViewed and zero pages,
		/// and the counter moves on. For example, NextId 5 gives id "5" and leaves 6 for the next
		/// add.
		/// </summary>
		public void AddNewSite(string Description, string Url){
			SiteInfo si = new SiteInfo(this._nextId.ToString(),Description,Url,DateTime.Now.ToShortDateString(),"0");
			this._nextId++;
			// The site is added before the check, whose save then writes it with its icon and title.
			_sites.Add(si);
			this.checkSiteForIconAndTitle(si);
			this.OnSiteAddedToList(si);
		}
		/// <summary>
		/// Also deletes the site's icon file from the options folder. A site with no Icon is only
		/// taken off the list.
		/// </summary>
		public void RemoveSite(SiteInfo Site){
			this._sites.Remove(Site);
			if(Site.Icon != null){
				string iconPath = Path.Combine(_optPath,Site.Icon);
				File.Delete(iconPath);
			}
		}

		/// <summary>
		/// Runs on the calling thread while a ProgressForm shows steps 0 to 3. The page body is
		/// read whole and decoded as ASCII, then each link tag whose href ends in ico is tried in
		/// turn. Each successful download overwrites the same {Id}.ico file, so the last working
		/// match wins. A failure on one icon is only traced, and a failure loading the page shows a
		/// message box. Either way the form is disposed and the list is saved.
		/// </summary>
		private void checkSiteForIconAndTitle(SiteInfo si){
			ProgressForm p;
			p = new ProgressForm("Checking Site","Progress");
			try{
				p.Show();
				p.Label1Text = si.Url;
				p.ProgressBarMaximum = 3;
				p.Label2Text = "Loading Site";
				p.ProgressBarValue = 0;

				Uri siteUri = new Uri(si.Url);
				System.Net.HttpWebRequest httpRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(siteUri);
				System.Net.HttpWebResponse httpResponse = (System.Net.HttpWebResponse)httpRequest.GetResponse();
				p.Label2Text = "Scanning for Icon";
				p.ProgressBarValue = 1;

				Stream inStream = httpResponse.GetResponseStream();
				MemoryStream ms = new MemoryStream();
				int b;
				while( ( b = inStream.ReadByte() ) != -1 ){
					ms.WriteByte((byte)b);
				}
				httpResponse.Close();
				string html = System.Text.Encoding.ASCII.GetString(ms.ToArray());
				System.Text.RegularExpressions.Regex r;
				System.Text.RegularExpressions.MatchCollection matches;
				r = new System.Text.RegularExpressions.Regex("<link[^>]*icon[^>]*href=\"([^\"]*.ico)\"[^>]*>",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
				matches = r.Matches(html);
				foreach(System.Text.RegularExpressions.Match m in matches){
					try{
						string pt = m.Groups[1].Value;
						Uri iconUri = null;
						if(pt.StartsWith("http://")){
							iconUri = new Uri(pt);
						}else{
							iconUri = new Uri(siteUri,pt);
						}
						p.Label2Text = "Loading Icon";
						p.ProgressBarValue = 2;
						this.GetIcon(si.Id, iconUri);
						si.Icon = si.Id + ".ico";
					}catch(Exception ex){
						System.Diagnostics.Trace.WriteLine("EX:" + ex);
					}
				}

				p.ProgressBarValue = 3;
				p.Label2Text = "Loading Complete";
			

				// Only a blank description is replaced, which is the case for dropped URLs. The
				// text between the first title tags is used as it stands.
				if(si.Description == ""){
					r = new System.Text.RegularExpressions.Regex("<title>([^<]*)</title>",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
					System.Text.RegularExpressions.Match m;
					m = r.Match(html);
					if(m.Success){
						si.Description = m.Groups[1].Value;
					}
				}
			}catch(Exception e){
				System.Windows.Forms.MessageBox.Show("EX:" + e);
			}finally{
				p.Hide();
				p.Dispose();
			}
			this.SaveSiteList();
		}
		/// <summary>
		/// Rebuilds the whole file from _sites: a WebSites root carrying NextId, and one WebSite
		/// element per site. Icon is written only when set. This is the same shape LoadSites reads.
		/// </summary>
		public void SaveSiteList(){
			XmlDocument xmldoc = new XmlDocument();
			XmlNode ele = xmldoc.CreateElement("WebSites");
			xmldoc.AppendChild(ele);
			XmlAttribute xa = xmldoc.CreateAttribute("NextId");
			xa.Value = this._nextId.ToString();
			ele.Attributes.Append(xa);
			foreach (SiteInfo si in this._sites) {
				XmlNode ele2 = xmldoc.CreateElement("WebSite");
				XmlAttribute ele2a = xmldoc.CreateAttribute("ID");
				ele2a.Value = si.Id;
				ele2.Attributes.Append(ele2a);
				ele2a = xmldoc.CreateAttribute("URL");
				ele2a.Value = si.Url;
				ele2.Attributes.Append(ele2a);
				ele2a = xmldoc.CreateAttribute("Description");
				ele2a.Value = si.Description;
				ele2.Attributes.Append(ele2a);
				ele2a = xmldoc.CreateAttribute("LastViewed");
				ele2a.Value = si.LastViewed.ToString();
				ele2.Attributes.Append(ele2a);
				ele2a = xmldoc.CreateAttribute("PagesViewed");
				ele2a.Value = si.PagesViewed.ToString();
				ele2.Attributes.Append(ele2a);
				if(si.Icon != null){
					ele2a = xmldoc.CreateAttribute("Icon");
					ele2a.Value = si.Icon;
					ele2.Attributes.Append(ele2a);
				}
				ele.AppendChild(ele2);
			}
			
			FileInfo fi = new FileInfo(_siteFileName);
			// The parent folder is created when the file does not exist yet, so Save has a
			// directory to write into.
			if(!fi.Exists){// Create new Directory
				if(!fi.Directory.Exists){
					fi.Directory.Create();
				}
				
			}
			xmldoc.Save(_siteFileName);
		}

		/// <summary>
		/// Downloads the icon bytes and writes them to {id}.ico in the options folder, replacing
		/// any earlier file. Errors go to the caller, which catches them per icon.
		/// </summary>
		private void GetIcon(string id, Uri iconUri){
				System.Net.HttpWebRequest httpRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(iconUri);
				System.Net.HttpWebResponse httpResponse = (System.Net.HttpWebResponse)httpRequest.GetResponse();
				Stream inStream = httpResponse.GetResponseStream();
				MemoryStream ms = new MemoryStream();
				int b;
				while( ( b = inStream.ReadByte() ) != -1 ){
					ms.WriteByte((byte)b);
				}
				httpResponse.Close();
				byte[] icondata = ms.ToArray();
				FileStream outFile = new FileStream(Path.Combine(this._optPath,String.Format("{0}.ico",id)), FileMode.Create);
				try{
					outFile.Write(icondata,0,icondata.Length);
				}finally{
					outFile.Close();
				}

					
		}

		#region SiteAddedtoListEvent
		public event SiteAddedToListHandler SiteAddedToList;
		protected void OnSiteAddedToList(SiteInfo site) {
			if (SiteAddedToList != null) {
				SiteAddedToList(this,site);
			}
		}
		#endregion

		/// <summary>
		/// Offers a Link effect when the data carries a URL or dropped files, and sets None
		/// otherwise.
		/// </summary>
		public void HandleDragEnter(System.Windows.Forms.DragEventArgs e){
			string[] fmts = e.Data.GetFormats();
			foreach(string fmt in fmts){
				if(fmt == "UniformResourceLocator"){
					e.Effect = System.Windows.Forms.DragDropEffects.Link;
					return;
				} else if(fmt == "FileDrop"){
					e.Effect = System.Windows.Forms.DragDropEffects.Link;
					return;
				}
			}
			e.Effect = System.Windows.Forms.DragDropEffects.None;
		}
		/// <summary>
		/// Each format in the drop's list is checked in turn. A URL is added only after the user
		/// confirms, and dropped files are read as shortcut files.
		/// </summary>
		public void HandleDragDrop(System.Windows.Forms.DragEventArgs e){
			string[] fmts = e.Data.GetFormats();
			foreach(string fmt in fmts){
				if(fmt == "UniformResourceLocator"){
					MemoryStream ms = e.Data.GetData(fmt) as MemoryStream;
					byte[] buf = new byte[ms.Length];
					ms.Read(buf,0,buf.Length);
					string url = System.Text.Encoding.ASCII.GetString(buf).Trim();
					int nullIndex = url.IndexOf("\0");
					if(nullIndex != -1){
						url = url.Substring(0,nullIndex);
					}
					
					System.Windows.Forms.DialogResult r = System.Windows.Forms.MessageBox.Show(String.Format("Do you wish to add this URL?\n{0}",url),"Confirm Add", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);
					if(r == System.Windows.Forms.DialogResult.Yes){
						this.AddNewSite("", url);
					}
				} else if(fmt == "FileDrop"){
					string[] files = (string[]) e.Data.GetData(fmt);
					foreach(string file in files){

						FileInfo fi = new FileInfo(file);
						string url = "";
						// Description is the file name without its extension, so News.url gives
						// News. The value after the last line starting with URL= is used, and Trim
						// removes the carriage return left by splitting on newline only. A file
						// without such a line gives an empty URL.
						string Description = fi.Name.Substring(0,fi.Name.Length - fi.Extension.Length);
						StreamReader sr = fi.OpenText();
						string fs = sr.ReadToEnd();
						sr.Close();
				
						string[] lines = fs.Split('\n');
						foreach(string s in lines){
							if(s.StartsWith("URL=")){
								url = s.Substring(4).Trim();
							}
						}
						System.Windows.Forms.DialogResult r = System.Windows.Forms.MessageBox.Show(String.Format("Do you wish to add this URL?\n{0}\n{1}",Description,url),"Confirm Add", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);
						if(r == System.Windows.Forms.DialogResult.Yes){
							this.AddNewSite(Description, url);
							// Deleting the shortcut is offered only after the site has been added.
							r = System.Windows.Forms.MessageBox.Show("Remove Shortcut?","Remove?",System.Windows.Forms.MessageBoxButtons.YesNo,System.Windows.Forms.MessageBoxIcon.Question);
							if(r == System.Windows.Forms.DialogResult.Yes){
								fi.Delete();
								fi.Refresh();
							}
						}
					}
				}
			}
		}
	}


	/// <summary>
	/// The site data is serialized, but the two browser references are marked NonSerialized and
	/// left out.
	/// </summary>
	[Serializable]
	public class SiteInfo{
		private string _id;
		private string _description;
		private string _url;
		private DateTime _lastViewed;
		private int _pagesViewed;
		private string _icon;
		[NonSerialized]
		private InternetExplorer m_IExplorer;
		[NonSerialized]
		private IWebBrowserApp m_webBrowser;

		public string Id{
			get{return this._id;}
		}
		public string Description{
			get{return this._description;}
			set{this._description = value;}
		}
		public string Url{
			get{return this._url;}
			set{this._url = value;}
		}
		public DateTime LastViewed{
			get{return this._lastViewed;}
			set{this._lastViewed = value;}
		}
		public int PagesViewed{
			get{return this._pagesViewed;}
			set{this._pagesViewed = value;}}
		public string Icon{
			get{return this._icon;}
			set{this._icon = value;}}

		/// <summary>
		/// Empty strings stand for absent values: LastViewed becomes DateTime.MinValue and
		/// PagesViewed becomes 0. Any other text must parse, or Convert throws.
		/// </summary>
		public SiteInfo(string Id, string Description, string Url, string LastViewed, string PagesViewed){
			this._id = Id;
			this._description = Description;
			this._url = Url;
			if(LastViewed == ""){
				this._lastViewed = DateTime.MinValue;
			}else{
				this._lastViewed = Convert.ToDateTime(LastViewed);
			}
			if(PagesViewed == ""){
				this._pagesViewed = 0;
			}else{
				this._pagesViewed = Convert.ToInt32(PagesViewed);
			}
		}
		#region SiteInfoUpdatedEvent
		public event System.EventHandler SiteInfoUpdated;
		protected void OnSiteInfoUpdated() {
			if (SiteInfoUpdated != null) {
				SiteInfoUpdated(this,System.EventArgs.Empty);
			}
		}
		#endregion
		/// <summary>
		/// Opens the browser once and joins its events, then shows it at the stored URL, the last
		/// page viewed.
		/// </summary>
		public void StartBrowser(){
			if(m_IExplorer == null){
				m_IExplorer = new InternetExplorer();
				m_IExplorer.NavigateComplete2 += new DWebBrowserEvents2_NavigateComplete2EventHandler(m_IExplorer_NavigateComplete2);
				m_IExplorer.OnQuit += new DWebBrowserEvents2_OnQuitEventHandler(m_IExplorer_OnQuit);
				m_webBrowser = m_IExplorer;
			}
			m_webBrowser.Visible = true;
			object o = null;
			m_webBrowser.Navigate(this._url, ref o, ref o, ref o, ref o);
		}
		/// <summary>
		/// Clearing both references makes BrowserActive report false and makes the next
		/// StartBrowser create a new browser.
		/// </summary>
		private void m_IExplorer_OnQuit() {
			m_IExplorer = null;
			m_webBrowser = null;
		}
		private void m_IExplorer_NavigateComplete2(System.Object pDisp, ref System.Object URL) {

			Uri currentSite = new Uri(URL.ToString());
			Uri storedSite = new Uri(this._url);
			if(currentSite.Host != storedSite.Host)
				return;
			if(this._url.ToLower() == URL.ToString().ToLower())
				return;

			this._url = URL.ToString();
			this._pagesViewed++;
			this._lastViewed = DateTime.Now;
			this.OnSiteInfoUpdated();
		}
		public bool BrowserActive{
			get{
				return (m_IExplorer == null) ? false : true;}
		}
	}
}
