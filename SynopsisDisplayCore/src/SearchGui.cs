using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using Synopsis.Globals;
using Synopsis.SearchCore;

namespace Synopsis.DisplayCore
{
    /// <summary>
    /// The search window: a strip with back, forward, the search box, the detail level and the
    /// breadcrumbs above the result page, a menu with the other actions of the UIController, and
    /// the context menus the page asks for. StartSynopsis runs it; CSynServer drives it by COM.
    /// </summary>
    public class SearchGui : Form, INavigateButton, IEntrypanel, IBreadcrumb, IContextMenu
    {
        // pause after the last key before the search as you type runs
        private const int typingDelayMs = 300;

        private Button btnBack = new Button();
        private Button btnFwd = new Button();
        private TextBox txtEntry = new TextBox();
        private Button btnSearch = new Button();
        private ComboBox cboDetail = new ComboBox();
        private Label lblCrumbs = new Label();
        private HtmlDisplayer displayer = new HtmlDisplayer();
        private Timer typingTimer = new Timer();
        private ContextMenu fileMenu = new ContextMenu();
        private ContextMenu emailAdrMenu = new ContextMenu();
        private MenuItem openWithItem;

        private UIController controller;
        private SearchAggregator aggregator;
        private bool loaded;
        // set while the controller sets the box or the combo, so that no search or render follows
        private bool suppressEvents;
        // text set through EditBoxText, applied once the window is loaded
        private string pendingText;

        // what the open context menu is about
        private GenericAddress menuAdr;
        private GenericAddress menuContainer;
        private string menuEmailAdr;
        private ArrayList launchWith;

        /// <summary>
        /// Only builds the controls: CSynServer creates the window early and shows it later. The
        /// libraries and the controller are set up in OnLoad.
        /// </summary>
        public SearchGui()
        {
            Text = "Search";
            Size = new Size(900, 650);

            btnBack.Text = "<";
            btnBack.Width = 30;
            btnBack.Enabled = false;
            btnBack.Click += delegate { controller.goBack(); };
            btnFwd.Text = ">";
            btnFwd.Width = 30;
            btnFwd.Enabled = false;
            btnFwd.Click += delegate { controller.goFwd(); };
            txtEntry.Width = 300;
            txtEntry.TextChanged += delegate { if (loaded && !suppressEvents) { typingTimer.Stop(); typingTimer.Start(); } };
            txtEntry.KeyDown += txtEntry_KeyDown;
            btnSearch.Text = "Search";
            btnSearch.Click += delegate { searchWord(); };
            cboDetail.DropDownStyle = ComboBoxStyle.DropDownList;
            // the index is the DetailLevel value
            cboDetail.Items.AddRange(new object[] { "Compressed", "Normal", "Detail" });
            cboDetail.SelectedIndex = (int)DetailLevel.STANDARD;
            cboDetail.SelectedIndexChanged += delegate { if (loaded && !suppressEvents) controller.SetDetailLevel((DetailLevel)cboDetail.SelectedIndex); };
            lblCrumbs.AutoSize = true;
            lblCrumbs.Padding = new Padding(0, 6, 0, 0);

            FlowLayoutPanel strip = new FlowLayoutPanel();
            strip.Dock = DockStyle.Top;
            strip.AutoSize = true;
            strip.Controls.AddRange(new Control[] { btnBack, btnFwd, txtEntry, btnSearch, cboDetail, lblCrumbs });
            displayer.Dock = DockStyle.Fill;
            Controls.Add(displayer);
            Controls.Add(strip);

            typingTimer.Interval = typingDelayMs;
            typingTimer.Tick += delegate { typingTimer.Stop(); controller.SearchNgram(txtEntry.Text); };

            Menu = new MainMenu(new MenuItem[] {
                new MenuItem("&File", new MenuItem[] {
                    new MenuItem("&Preferences...", delegate { FileUtils.startPrefs(); }),
                    new MenuItem("Library &administration...", delegate { FileUtils.startAdmin(); }),
                    new MenuItem("-"),
                    new MenuItem("E&xit", delegate { Close(); }) }),
                new MenuItem("&View", new MenuItem[] {
                    new MenuItem("&Small font", delegate { controller.ChangeFontSmall(); }),
                    new MenuItem("&Medium font", delegate { controller.ChangeFontMedium(); }),
                    new MenuItem("&Large font", delegate { controller.ChangeFontLarge(); }),
                    new MenuItem("-"),
                    new MenuItem("More &detail", delegate { controller.ShowMoreDetail(); }),
                    new MenuItem("Less d&etail", delegate { controller.ShowLessDetail(); }),
                    new MenuItem("-"),
                    new MenuItem("M&ore items", delegate { controller.ShowMoreItems(); }),
                    new MenuItem("&Fewer items", delegate { controller.ShowFewerItems(); }),
                    new MenuItem("10 items", delegate { controller.ShowNumItems(10); }),
                    new MenuItem("20 items", delegate { controller.ShowNumItems(20); }),
                    new MenuItem("50 items", delegate { controller.ShowNumItems(50); }) }) });

            openWithItem = new MenuItem("Open &with");
            fileMenu.MenuItems.AddRange(new MenuItem[] {
                new MenuItem("&Open", delegate { controller.OpenAddress(menuAdr); }),
                openWithItem,
                new MenuItem("&Choose program...", delegate { controller.OpenAddressChooseProgram(menuAdr); }),
                new MenuItem("&Show in folder", delegate { controller.ShowOriginalAddress(menuAdr); }),
                new MenuItem("Open &folder", delegate { controller.OpenAddress(menuContainer); }),
                new MenuItem("Co&py", delegate { controller.CopyAddress(menuAdr); }),
                new MenuItem("Copy p&ath", delegate { controller.CopyText(menuAdr is AddressFileSystem ? ((AddressFileSystem)menuAdr).filepath : RenderUtils.extractLocationString(menuAdr)); }) });
            emailAdrMenu.MenuItems.AddRange(new MenuItem[] {
                new MenuItem("&New mail", delegate { controller.CreateMail(menuEmailAdr); }),
                new MenuItem("Co&py", delegate { controller.CopyText(menuEmailAdr); }) });
        }

        /// <summary>
        /// Opens the libraries and joins the page to a new UIController, which renders the start
        /// page at once.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // init sets the program folder (icons) and the logger
            ConfigMgr.init();
            // the display folder with the page styles; files already there are kept
            ConfigMgr.copyUserFiles();
            FileUtils.clearTempAbstractPictures();

            aggregator = new SearchAggregator();
            // taken before loading, so that the first poll does not find the config changed
            ConfigMgr.setUserConfigCheckpoint();
            aggregator.loadSearchMgrs(ConfigMgr.activeLibPaths());

            displayer.MainParentForm = this;
            // deferred, so that no page is navigated from inside the browser's BeforeNavigate
            displayer.UICommand += delegate(string guid) { BeginInvoke(new MethodInvoker(delegate { controller.ClickCmd(guid); })); };
            controller = new UIController(displayer, this, this, this, this, aggregator);
            loaded = true;
            applyPendingText();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            typingTimer.Stop();
            displayer.OnClosing();
            if (aggregator != null) aggregator.shutdown();
            base.OnFormClosed(e);
        }

        private void txtEntry_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            searchWord();
        }

        private void searchWord()
        {
            typingTimer.Stop();
            if (loaded) controller.SearchWord(txtEntry.Text);
        }

        /// <summary>
        /// Puts the text set through EditBoxText into the box; the box then searches as if typed.
        /// </summary>
        private void applyPendingText()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(applyPendingText));
                return;
            }
            if (pendingText == null) return;
            txtEntry.Text = pendingText;
            pendingText = null;
        }

        #region members CSynServer calls

        public string EditBoxText
        {
            get { return txtEntry.Text; }
            set
            {
                pendingText = value;
                if (loaded) applyPendingText();
            }
        }

        public bool hasLoaded()
        {
            return loaded && controller != null;
        }

        public void ensureVisible()
        {
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(ensureVisible));
                return;
            }
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Called from a worker thread a second after a text was set before the window had loaded.
        /// </summary>
        public void resendInputContent()
        {
            if (loaded) applyPendingText();
        }

        public void MoreDetail()
        {
            if (InvokeRequired) Invoke(new MethodInvoker(MoreDetail));
            else if (loaded) controller.ShowMoreDetail();
        }

        public void LessDetail()
        {
            if (InvokeRequired) Invoke(new MethodInvoker(LessDetail));
            else if (loaded) controller.ShowLessDetail();
        }

        #endregion

        #region interfaces the UIController calls

        public void setStateFwd(bool isEnabled)
        {
            btnFwd.Enabled = isEnabled;
        }

        public void setStateRev(bool isEnabled)
        {
            btnBack.Enabled = isEnabled;
        }

        public void setEntryText(string text)
        {
            suppressEvents = true;
            txtEntry.Text = text;
            suppressEvents = false;
        }

        public void setDetailLevel(DetailLevel level)
        {
            suppressEvents = true;
            cboDetail.SelectedIndex = (int)level;
            suppressEvents = false;
        }

        public void setBreadcrumb(Breadcrumbs crumbs)
        {
            string text = string.Empty;
            foreach (BreadcrumbEntry entry in crumbs.crumbs)
                text += (text.Length > 0 ? " > " : string.Empty) + entry.description;
            lblCrumbs.Text = text;
        }

        public void showContextMenuForFile(GenericAddress file, GenericAddress container)
        {
            menuAdr = file;
            menuContainer = container;
            // the programs registered for the extension; a menu index is the index into launchWith
            MenuItem[] apps = ShellUtils.getLaunchWithMenu(Path.GetExtension(RenderUtils.extractLocationString(file)),
                delegate(object sender, EventArgs e) { controller.OpenAddress(menuAdr, ((ShellUtils.LaunchWith)launchWith[((MenuItem)sender).Index]).appExePath); },
                out launchWith);
            openWithItem.MenuItems.Clear();
            if (apps != null) openWithItem.MenuItems.AddRange(apps);
            openWithItem.Enabled = openWithItem.MenuItems.Count > 0;
            fileMenu.Show(this, PointToClient(Cursor.Position));
        }

        public void showContextMenuForEmailAdr(string emailadr)
        {
            menuEmailAdr = emailadr;
            emailAdrMenu.Show(this, PointToClient(Cursor.Position));
        }

        #endregion
    }
}
