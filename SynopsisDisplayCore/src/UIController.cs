using System;
using System.Collections;
using System.IO;

using Synopsis.Globals;
using Synopsis.SearchCore;

namespace Synopsis.DisplayCore
{
    /// <summary>
    /// controls the display of the html data
    /// </summary>
    public class UIController
    {
        // max number of items that we allow to be in our back/forward stack
        private const int maxStackSize = 30;

        // model of data driving the current page
        private UIModel curModel;
        // contain the past and upcoming models
        private ExtendedStack modelStack;

        // object that knows how to actually display the html on screen
        private HtmlDisplayer displayer;

        // object controlling the navigation buttons
        private INavigateButton navigateButton;

        // object handling the entry panel
        private IEntrypanel entryPanel;

        // knows how to build the args menu
        private IBreadcrumb breadCrumb;

        // knows how to build the context menu
        private IContextMenu contextMenuDisplayer;

        // aggregator in use
        private SearchAggregator aggregator;

        // wrapper to outlook
        private EmailWrapper outlookWrapper;

        // size of output
        private int renderSize = 1;

        public UIController(HtmlDisplayer aContentDisplay, INavigateButton aNavigateButton, IEntrypanel aEntryPanel, IBreadcrumb aBreadCrumb, IContextMenu aContextDisplayer, SearchAggregator searchAggregator)
        {
            // The controller keeps no reference to the displayer's lifetime; all collaborators
            // must be non-null because render uses them at once.
            displayer = aContentDisplay;
            navigateButton = aNavigateButton;
            entryPanel = aEntryPanel;
            breadCrumb = aBreadCrumb;
            aggregator = searchAggregator;
            contextMenuDisplayer = aContextDisplayer;

            // The start model must exist before the stack is built and rendered, since render
            // reads its layout, results and breadcrumbs.
            this.curModel = UIModel.StartModel();
            this.modelStack = new ExtendedStack(maxStackSize);

            // Renders the empty start page so the browser and navigation buttons have a defined
            // state from construction on.
            render(false, false);
        }

        public void ChangeFontLarge()
        {
            // Sizes run 0 small, 1 medium, 2 large; the value is passed straight to the render
            // engine.
            this.renderSize = 2;
            render(false, curModel.isNgramSearch);
        }
        public void ChangeFontSmall()
        {
            this.renderSize = 0;
            render(false, curModel.isNgramSearch);
        }
        public void ChangeFontMedium()
        {
            this.renderSize = 1;
            render(false, curModel.isNgramSearch);
        }

        public void DrillDate(DateTime from, DateTime to, byte contentType)
        {
            // Read before pushLastModel, which replaces curModel with a fresh empty model.
            bool renderIsNgram = this.curModel.isNgramSearch;

            // Clearing the flag makes pushLastModel keep the current page on the back stack, even
            // after an ngram search.
            this.curModel.isIntermediate = false;
            string searchTerm = this.curModel.originalEntryPanelText;

            // search for new term from historic layout as we might have already done detail stuff
            PageLayout layoutNew = this.curModel.layout.getCopy();
            // Pruning is forced so a drill always discards any forward history past the current
            // position.
            pushLastModel(true);
            // Paging restarts at the first item because the date range changes the result set.
            layoutNew.displayFromItemInternal = UIUtils.getDisplayFromDefault();
            layoutNew.displayFromItemUser = UIUtils.getDisplayFromDefault();

            // The date and content type filters are both switched on for a drill.
            searchText(searchTerm, renderIsNgram, true, from, to, true, contentType, layoutNew);
        }

        /// <summary>
        /// respond to clicks in the page
        /// </summary>
        public void ClickCmd(String guid)
        {
            // Page clicks may arrive while a search or render runs, so commands are handled under
            // the same lock.
            lock (this)
            {
                try
                {
                    // Each guard only logs and returns, so a stale click from an older page is
                    // ignored rather than thrown.
                    if (this.curModel == null)
                    {
                        Logging.errMsg("Model empty", null);
                        return;
                    }

                    if (this.curModel.commands == null || this.curModel.commands.Count == 0)
                    {
                        Logging.errMsg("Command list empty", null);
                        return;
                    }

                    // The command table is rebuilt on each render, so a guid from a previous page
                    // is not found here.
                    if (!this.curModel.commands.ContainsKey(guid))
                    {
                        Logging.errMsg("Command list not empty, but guid not contained", null);
                        return;
                    }

                    Cmd cmd = (Cmd)this.curModel.commands[guid];
                    handleCmd(cmd);
                }
                catch (Exception e)
                {
                    Logging.errMsg("could not handle click event", e);
                }
            }
        }

        /// <summary>
        /// show more detail of this results set
        /// </summary>
        public void ShowMoreDetail()
        {
            lock (this)
            {
                // we have to have a model to make sense
                if (this.curModel == null || this.curModel.layout == null) return;

                // increase detail level
                this.curModel.layout.IncreaseDetailLevel();

                // Detail changes re-render the same results without a new search or a history
                // entry.
                render(false, curModel.isNgramSearch);
            }
        }
        
        /// <summary>
        /// show a particular detail level
        /// </summary>
        public void SetDetailLevel(DetailLevel level)
        {
            lock (this)
            {
                // we have to have a model to make sense
                if (this.curModel == null || this.curModel.layout == null) return;

                // set detail level
                this.curModel.layout.SetDetailLevel(level);

                render(false, curModel.isNgramSearch);
            }
        }

        /// <summary>
        /// show less detail of this results set
        /// </summary>
        public void ShowLessDetail()
        {
            lock (this)
            {
                // we have to have a model to make sense
                if (this.curModel == null || this.curModel.layout == null) return;

                // decrease detail level
                this.curModel.layout.DecreaseDetailLevel();

                render(false, curModel.isNgramSearch);
            }
        }

        public void ShowFewerItems()
        {
            lock (this)
            {
                // we have to have a model to make sense
                if (this.curModel == null || this.curModel.layout == null) return;

                // decrease limits of items shown
                this.curModel.layout.DecreaseNumberItemsShown();

                render(false, curModel.isNgramSearch);
            }
        }

        public void ShowNumItems(int itemcount)
        {
            lock (this)
            {
                // we have to have a model to make sense
                if (this.curModel == null || this.curModel.layout == null) return;

                // set limits of items shown
                this.curModel.layout.SetNumberItemsShown(itemcount);

                render(false, curModel.isNgramSearch);
            }
        }

        /// <summary>
        /// next part of this results set
        /// </summary>
        public void ShowMoreItems()
        {
            lock (this)
            {
                // we have to have a model to make sense
                if (this.curModel == null || this.curModel.layout == null) return;

                // increase limits of items shown
                this.curModel.layout.IncreaseNumberItemsShown();

                render(false, curModel.isNgramSearch);
            }
        }

        /// <summary>
        /// next part of this results set of this category
        /// </summary>
        private void ShowMoreItems(int contentType)
        {
            // Called from handleCmd, which already holds the lock from ClickCmd; the monitor is
            // reentrant so this does not block.
            lock (this)
            {
                // we have to have a model to make sense
                if (this.curModel == null || this.curModel.layout == null) return;

                // increase limits of items shown
                this.curModel.layout.IncreaseNumberItemsShown(contentType);

                render(false, curModel.isNgramSearch);
            }
        }

        /// <summary>
        /// make this more or less detailed
        /// </summary>
        private void ShowDetailLevel(int contentType, DetailLevel level)
        {
            lock (this)
            {
                // we have to have a model to make sense
                if (this.curModel == null || this.curModel.layout == null) return;

                // copy values from old search
                PageLayout layoutNew = this.curModel.layout.getCopy();
                // All values are read before pushLastModel, since that call replaces curModel.
                bool isngram = this.curModel.isNgramSearch;
                this.curModel.isIntermediate = false;
                string newSearchTerm = this.curModel.originalEntryPanelText;
                bool restrictDate = this.curModel.filterByDate;
                DateTime from = this.curModel.filterFromDate;
                DateTime to = this.curModel.filterToDate;

                // The copied layout survives the push while curModel becomes a new empty model.
                pushLastModel(true);

                layoutNew.SetDetailLevel(contentType, level);

                // The content type is narrowed to a byte; the command's int must fit in 0 to 255.
                searchText(newSearchTerm, isngram, restrictDate, from, to, true, (byte)contentType, layoutNew);
            }
        }

        /// <summary>
        /// show results from a different point on
        /// </summary>
        private void ShowFromItem(int contentType, int fromDisplay, int fromInternal)
        {
            lock (this)
            {
                // we have to have a model to make sense
                if (this.curModel == null || this.curModel.layout == null) return;

                // copy values from old search
                PageLayout layoutNew = this.curModel.layout.getCopy();
                bool isngram = this.curModel.isNgramSearch;
                this.curModel.isIntermediate = false;
                string newSearchTerm = this.curModel.originalEntryPanelText;
                bool restrictDate = this.curModel.filterByDate;
                DateTime from = this.curModel.filterFromDate;
                DateTime to = this.curModel.filterToDate;

                // Forced pruning drops forward history, as with a drill.
                pushLastModel(true);

                // set level
                layoutNew.SetNumberItemsShownFrom(contentType, fromDisplay, fromInternal);

                // search again
                searchText(newSearchTerm, isngram, restrictDate, from, to, true, (byte)contentType, layoutNew);
            }
        }

        /// <summary>
        /// copy file address
        /// </summary>
        public void CopyAddress(GenericAddress adr)
        {
            copyAddress(adr);
        }
        /// <summary>
        /// copy the given text
        /// </summary>
        public void CopyText(string text)
        {
            copyText(text);
        }
        /// <summary>
        /// show original address as explorer window
        /// </summary>
        public void ShowOriginalAddress(GenericAddress adr)
        {
            showOriginalAddress(adr);
        }

        /// <summary>
        /// opens the given address in file system (case of emails can be parent dir)
        /// </summary>
        public void OpenAddress(GenericAddress adr, String appPath)
        {
            launchAddress(adr, appPath);
        }

        /// <summary>
        /// opens the given address choosing the program
        /// </summary>
        public void OpenAddressChooseProgram(GenericAddress adr)
        {
            launchAddressChooseProgram(adr);
        }

        /// <summary>
        /// opens the given address in file system (case of emails can be parent dir)
        /// </summary>
        public void OpenAddress(GenericAddress adr)
        {
            launchAddress(adr, null);
        }

        /// <summary>
        /// create a new email msg
        /// </summary>
        public void CreateMail(string emailAdr)
        {
            createEmailMsg(emailAdr);
        }

        /// <summary>
        /// search for string as filename/ngram string
        /// </summary>
        /// <param name="searchterms"></param>
        public void SearchNgram(string searchterms)
        {
            lock (this)
            {
                searchText(searchterms, true);
            }
        }


        /// <summary>
        /// handle a simple search consisting
        /// </summary>
        /// <param name="searchterms"></param>
        public void SearchWord(string searchterms)
        {
            lock (this)
            {
                searchText(searchterms, false);
            }
        }

        private void searchText(string searchterms, bool isngram)
        {
            // The layout is copied before the push, because pushLastModel replaces curModel.
            PageLayout layoutNew = this.curModel.layout.getCopy();

            // Without forced pruning the stack itself decides whether forward history is dropped.
            pushLastModel(false);

            // A new search starts paging at the first item.
            layoutNew.displayFromItemUser = UIUtils.getDisplayFromDefault();
            layoutNew.displayFromItemInternal = UIUtils.getDisplayFromDefault();

            // No date or content type filter applies; the default dates are stored but unused
            // while filterByDate is false.
            searchText(searchterms, isngram, false, default(DateTime), default(DateTime), false, 0, layoutNew);
        }

        private void searchText(string searchterms, bool isngram, bool restrictDate, DateTime from, DateTime to, bool restrictContentType, byte contentType, PageLayout layoutNew)
        {
            // remember unmodified search terms
            string ogSearchterms = searchterms;

            // extract filters/phrase flag from search text
            bool isPhrase;
            SearchFilter filter;
            // Filter words are removed from searchterms here, so later steps see only
            // the plain terms.
            Jcl.analyzeQuery(ref searchterms, isngram, out isPhrase, out filter); // only searchterms should stay, phrase flag and filter as out parameters
            
            // set corresponding filter
            if (restrictDate)
            {
                // A filter object is created only when one is needed; a null filter means no
                // filtering.
                if (filter == null) filter = new SearchFilter();
                filter.activateFilterDate(from, to);
            }
            if (restrictContentType)
            {
                if (filter == null) filter = new SearchFilter();
                filter.activateFilterContentType();
                filter.setValidContentType(contentType);
            }

            // ngram searches are intermediate
            this.curModel.isIntermediate = isngram;

            // switch models
            this.curModel.isNgramSearch = isngram;
            this.curModel.layout = layoutNew;
            this.curModel.originalEntryPanelText = ogSearchterms;

            // parse search terms
            ArrayList searchWords; // the words kept for the search
            byte[] seedId;

            // if we restrict to filter extension, we need to get the right content type of this restriction
            if (filter != null && filter.isFilterExtension) seedId = SearchUtils.parseSearchText(searchterms, isngram, out searchWords, filter.getRestrictId());
            else seedId = SearchUtils.parseSearchText(searchterms, isngram, out searchWords, null);

            // set a new model
            this.curModel.filterByDate = restrictDate;
            this.curModel.filterFromDate = from;
            this.curModel.filterToDate = to;
            // A new search starts a fresh trail; a drill, paging or detail switch (restricted to
            // one content type) adds its entry to the trail of the page it came from.
            this.curModel.breadcrumbs = restrictContentType ? this.curModel.breadcrumbs.getClone() : new Breadcrumbs();

            if (isngram) this.curModel.breadcrumbs.Add(BreadcrumbEntry.getNgramSearchCrumb(this.curModel.modelID, searchWords, filter));
            else this.curModel.breadcrumbs.Add(BreadcrumbEntry.getWordSearchCrumb(this.curModel.modelID, searchWords, isPhrase, filter));

            // results and searchStats are filled in place through ref; numResults is the count
            // reported.
            this.curModel.numResults = this.aggregator.search(seedId, filter, isPhrase, ref this.curModel.results, ref this.curModel.searchStats);
            this.curModel.wordList = SearchUtils.convertToWordList(searchterms);
            this.curModel.entryPanelText = searchterms;
            // The table is emptied here and filled by the render engine with the commands of the
            // new page.
            this.curModel.commands = new Hashtable();

            render(false, curModel.isNgramSearch);
        }

        /// <summary>
        /// go back one state
        /// </summary>
        public void goBack()
        {
            // check if we have previous item
            if (!modelStack.hasPreviousItem())
            {
                Logging.errMsg("Able to press back, but no previous item on stack", null);
                return;
            }

            // we switch to a new model
            this.curModel.isIntermediate = false;
            // The current page is saved so that forward can return to it.
            pushLastModel(false);

            // The model before the one just saved becomes current.
            this.curModel = (UIModel)modelStack.prePreviousItem();

            // Going back restores the old search text into the entry panel.
            render(true, curModel.isNgramSearch);
        }

        /// <summary>
        /// go fwd on state
        /// </summary>
        public void goFwd()
        {
            // check if we have prior item
            if (!modelStack.hasNextItem())
            {
                Logging.errMsg("Able to press fwd, but no next item on stack", null);
                return;
            }

            // The current page is saved before moving, as in goBack.
            pushLastModel(false);
            // After the push the stack's current entry is the next page.
            this.curModel = (UIModel)modelStack.getCurrent();
            
            render(true, curModel.isNgramSearch);
        }

        /// <summary>
        /// push last model
        /// </summary>
        private void pushLastModel(bool forcePrune)
        {
            // first prune stack at current position
            this.modelStack.preparePush(this.curModel.modelID, forcePrune);

            // current model becomes intermediate model (should not switch back and forth only for increasing model depth)
            if (!this.curModel.isIntermediate) this.modelStack.addItem(this.curModel, this.curModel.modelID);
            // Callers must fill the new model before render, which reads its layout and results.
            // The trail is handed on for searchText to extend.
            this.curModel = new UIModel() { breadcrumbs = this.curModel.breadcrumbs };
        }

        /// <summary>
        /// render the current page
        /// </summary>
        private void render(bool setEntryPanelText, bool renderTimeSlots)
        {
            // write generated html to disk
            String filename = Path.Combine(ConfigMgr.pathDisplayUser(), "main.html");
            // The page is always written to one file, main.html, overwriting the previous page.
            StreamWriter sw = new StreamWriter(filename, false /* OVERWRITE */ , System.Text.Encoding.UTF8 /* UTF8 */ );

            try
            {
                // do the actual rendering
                RenderEngine.render(sw, renderSize, ref this.curModel.commands, this.curModel.layout, this.curModel.results, this.curModel.numResults, this.curModel.searchStats, this.curModel.wordList, aggregator, this.curModel.breadcrumbs, this.curModel.isNgramSearch, renderTimeSlots);
            }
            finally
            {
                // The writer must be closed before navigation so the browser reads the complete file.
                sw.Close();
            }

           displayer.navigateToFile(filename);

            // Button states follow the stack after every render, including changes of font and
            // detail.
            this.navigateButton.setStateFwd(this.modelStack.hasNextItem());
            this.navigateButton.setStateRev(this.modelStack.hasPreviousItem());

            // Only back and forward reset the entry text; other renders keep what the user typed.
            if (setEntryPanelText) this.entryPanel.setEntryText(this.curModel.entryPanelText);
            this.breadCrumb.setBreadcrumb(this.curModel.breadcrumbs);
        }

        /// <summary>
        /// launch the given address letting the user choose the program
        /// </summary>
        private void launchAddressChooseProgram(GenericAddress adr)
        {
            // sanity check on valid input
            if (adr == null) return;

            try
            {
                switch (adr.getAddressType())
                {
                    case AddressType.addr_file_system:
                        string fileOrDir = ((AddressFileSystem)adr).filepath;
                        ShellUtils.launchFileAndSelectApp(fileOrDir);
                        break;
                    case AddressType.addr_emailAttachment:

                        // init mail wrapper if null
                        if (this.outlookWrapper == null) this.outlookWrapper = new Synopsis.Email.OutlookWrapper();

                        // extract attachment
                        AddressEmailAttachment attAdr = (AddressEmailAttachment)adr;
                        // An attachment is first saved to the launch directory, because only a
                        // file on disk can be opened.
                        String attachmentPath = this.outlookWrapper.extractAttachment(attAdr, ConfigMgr.launchDir);

                        // now launch extracted file
                        this.outlookWrapper.logoff();
                        if (attachmentPath != null) ShellUtils.launchFileAndSelectApp(attachmentPath);
                        else Logging.errMsg("extractor did not return a path for file", null);
                        break;
                    case AddressType.addr_url:
                        // URLs cannot be opened with a chosen program, so they are ignored.
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                Logging.errMsg("could not copy address", e);
            }
        }

        /// <summary>
        /// copy the given text to the clipboard
        /// </summary>
        private void copyText(string text)
        {
            ShellUtils.copyTextToClipboard(text);
        }

        /// <summary>
        /// copy the given address to the clipboard
        /// </summary>
        private void copyAddress(GenericAddress adr)
        {
            // sanity check on valid input
            if (adr == null) return;

            try
            {
                switch (adr.getAddressType())
                {
                    case AddressType.addr_url:
                        string url = ((AddressUrl)adr).url;
                        ShellUtils.copyFileToClipboard(url);
                        break;
                    case AddressType.addr_file_system:
                        string fileOrDir = ((AddressFileSystem)adr).filepath;
                        ShellUtils.copyFileToClipboard(fileOrDir);
                        break;
                    case AddressType.addr_dir:
                        ShellUtils.copyFileToClipboard(((AddressFileDir)adr).dir);
                        break;
                    case AddressType.addr_email:
                        // init mail wrapper if null
                        if (this.outlookWrapper == null) this.outlookWrapper = new Synopsis.Email.OutlookWrapper();


                        // save email to temp file and copy it
                        string tempFileName = Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + ".msg";
                        string tempPath = Path.Combine(Path.GetTempPath(), tempFileName);
                        // The file is copied only if the save succeeded.
                        if (this.outlookWrapper.saveAsObject((AddressEmail)adr, tempPath))
                        {
                            ShellUtils.copyFileToClipboard(tempPath);
                        }
                        break;
                    case AddressType.addr_emailAttachment:

                        // init mail wrapper if null
                        if (this.outlookWrapper == null) this.outlookWrapper = new Synopsis.Email.OutlookWrapper();

                        // extract attachment
                        AddressEmailAttachment attAdr = (AddressEmailAttachment)adr;
                        String attachmentPath = this.outlookWrapper.extractAttachment(attAdr, ConfigMgr.launchDir);

                        // now copy extracted file
                        this.outlookWrapper.logoff();
                        if (attachmentPath != null) ShellUtils.copyFileToClipboard(attachmentPath);
                        else Logging.errMsg("extractor did not return a path for file", null);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                Logging.errMsg("could not copy address", e);
            }
        }

        /// <summary>
        /// shows original file location in explorer
        /// </summary>
        private void showOriginalAddress(GenericAddress adr)
        {
            // sanity check on valid input
            if (adr == null) return;

            try
            {
                switch (adr.getAddressType())
                {
                    case AddressType.addr_file_system:
                        string fileOrDir = ((AddressFileSystem)adr).filepath;
                        ShellUtils.showExplorerOriginal(fileOrDir);
                        break;
                    case AddressType.addr_dir:
                        ShellUtils.showExplorerOriginal(((AddressFileDir)adr).dir);
                        break;
                    case AddressType.addr_email:
                    case AddressType.addr_emailAttachment:
                        // Mails and attachments have no location that can be shown in Explorer.
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                Logging.errMsg("could not launch dir", e);
            }
        }

        /// <summary>
        /// launch the given address using the given application
        /// </summary>
        private void launchAddress(GenericAddress adr, String appPath)
        {
            // sanity check on valid input
            if (adr == null) return;

            try
            {
                switch (adr.getAddressType())
                {
                    case AddressType.addr_url:
                        string url = ((AddressUrl)adr).url;
                        // A null appPath leaves the choice of program to the shell.
                        ShellUtils.launchFileOrDir(url, appPath);
                        break;
                    case AddressType.addr_file_system:
                        string fileOrDir = ((AddressFileSystem)adr).filepath;
                        ShellUtils.launchFileOrDir(fileOrDir, appPath);
                        break;
                    case AddressType.addr_dir:
                        ShellUtils.launchFileOrDir(((AddressFileDir)adr).dir, appPath);
                        break;
                    case AddressType.addr_folder:

                        // init mail wrapper if null
                        if (this.outlookWrapper == null) this.outlookWrapper = new Synopsis.Email.OutlookWrapper();

                        // launch folder in outlook
                        AddressFolder addr = (AddressFolder)adr;
                        this.outlookWrapper.launchFolder(addr);

                        // Each mail action logs off again after use.
                        this.outlookWrapper.logoff();
                        break;
                    case AddressType.addr_email:

                        // init mail wrapper if null
                        if (this.outlookWrapper == null) this.outlookWrapper = new Synopsis.Email.OutlookWrapper();

                        // launch emailwindow
                        AddressEmail msgAdr = (AddressEmail)adr;
                        this.outlookWrapper.launchObject(msgAdr);

                        this.outlookWrapper.logoff();
                        break;
                    case AddressType.addr_emailAttachment:

                        // init mail wrapper if null
                        if (this.outlookWrapper == null) this.outlookWrapper = new Synopsis.Email.OutlookWrapper();

                        // extract attachment
                        AddressEmailAttachment attAdr = (AddressEmailAttachment)adr;
                        String attachmentPath = this.outlookWrapper.extractAttachment(attAdr, ConfigMgr.launchDir);

                        // now launch extracted file
                        this.outlookWrapper.logoff();
                        if (attachmentPath != null) ShellUtils.launchFileOrDir(attachmentPath, appPath);
                        else Logging.errMsg("extractor did not return a path for file", null);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                Logging.errMsg("could not launch dir", e);
            }
        }

        /// <summary>
        /// handle the given cmd of some kind
        /// </summary>
        /// <param name="cmd"></param>
        private void handleCmd(Cmd cmd)
        {
            try
            {
                switch (cmd.getID())
                {
                    case CommandID.CREATE_NEW_MAIL:
                        this.createEmailMsg(((CmdCreateNewMail)cmd).MailAddress);
                        break;

                    case CommandID.LAUNCH_CONTEXT_MENU:
                        GenericAddress adrFile = ((CmdLaunchContextMenu)cmd).adr;
                        GenericAddress adrContainer = ((CmdLaunchContextMenu)cmd).container;
                        this.contextMenuDisplayer.showContextMenuForFile(adrFile, adrContainer);
                        break;

                    case CommandID.LAUNCH_CONTEXT_EMAILADR:
                        String emailAdr = ((CmdLaunchContextEmailAdr)cmd).adr;
                        this.contextMenuDisplayer.showContextMenuForEmailAdr(emailAdr);
                        break;

                    case CommandID.LAUNCH_ADDRESS:

                        GenericAddress adr = ((CmdLaunchAddress)cmd).adr;
                        this.launchAddress(adr, null);
                        break;

                    case CommandID.SHOW_MORE:

                        CmdShowMoreItems cmdShowMore = (CmdShowMoreItems)cmd;
                        this.ShowMoreItems(cmdShowMore.getContentType());
                        break;

                    case CommandID.SHOW_FROM_TO:

                        // get show from and pos from command
                        this.ShowFromItem(((CmdShowItemsFrom)cmd).getContentType(), ((CmdShowItemsFrom)cmd).getShowFrom(), ((CmdShowItemsFrom)cmd).showFromArrayPos);
                        break;

                    case CommandID.SWITCH_DETAILLEVEL:

                        // set new display level
                        this.ShowDetailLevel(((CmdShowDetailLevel)cmd).getContentType(), ((CmdShowDetailLevel)cmd).getDetailLevel());

                        // also set this number into the entry panel
                        this.entryPanel.setDetailLevel(((CmdShowDetailLevel)cmd).getDetailLevel());
                        break;
                    case CommandID.DRILL_DATE:
                        // DrillDate pushes history and searches again under the lock already held
                        // here.
                        this.DrillDate(((CmdDrillByDate)cmd).FromDate, ((CmdDrillByDate)cmd).ToDate, ((CmdDrillByDate)cmd).ContentType);
                        break;
                    case CommandID.POP_MODEL:
                        // Steps back through the history, as goBack does, until the crumb's page
                        // is current; the crumb of the current page shows it again.
                        string popID = ((CmdPopStackModel)cmd).getModelID();
                        while (this.curModel.modelID != popID && this.modelStack.hasItem(popID) && this.modelStack.hasPreviousItem())
                        {
                            this.curModel.isIntermediate = false;
                            pushLastModel(false);
                            this.curModel = (UIModel)modelStack.prePreviousItem();
                        }
                        render(true, curModel.isNgramSearch);
                        break;
                }
            }
            catch (Exception e)
            {
                Logging.errMsg("severe error in handle command", e);
            }
        }

        /// <summary>
        /// create a new email addressed to the given address
        /// </summary>
        /// <param name="emailAdr"></param>
        private void createEmailMsg(string emailAdr)
        {
            try
            {
                // init mail wrapper if null
                if (this.outlookWrapper == null) this.outlookWrapper = new Synopsis.Email.OutlookWrapper();

                // open new mail in outlook
                this.outlookWrapper.newMailMsg(emailAdr);
            }
            catch (Exception e)
            {
                Logging.errMsg("could not launch new mail", e);
            }
            finally
            {
                // Log off even after an error; the check skips this if creating the wrapper
                // failed.
                if (this.outlookWrapper != null) this.outlookWrapper.logoff();
            }
        }
    }
}
