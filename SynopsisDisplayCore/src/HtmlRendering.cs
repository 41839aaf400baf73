/*
 * Builds the HTML page of search results by writing markup straight to a caller's StreamWriter.
 * renderPageStart opens the document, head, stylesheet and content div, the section, breadcrumb
 * and per-item methods write tables in between, and renderPageEnd closes the page and flushes.
 * Every clickable element is an anchor whose href is encode_AppCommand followed by a GUID from
 * MathUtils.generateGUID. The command object for that click is added to the shared cmds Hashtable
 * under the same GUID, so the page and the table belong together. Item renderers vary their rows
 * by DetailLevel, pick icons from the configured icon folder, encode or highlight text, and wrap
 * long strings with breakLines. Most render methods catch and log exceptions, so a failure leaves
 * the markup written so far rather than stopping the page.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;
using System.Net;
using Synopsis.Globals;

namespace Synopsis.DisplayCore   
{
	/// <summary>
	/// responsible for converting objects to html
	/// </summary>
	public class HtmlRendering
	{	
		// HTML tags for the layout
		private const string html_section_col1		= "<td width=\"80%\" valign=\"top\">";
		private const string html_section_col2		= "<td width=\"20%\" valign=\"top\"><p align=\"right\">";

		/// <summary>
		/// Cell openers for the result tables, which are laid out as full-width rows of three or
		/// four columns: a 10% icon column, a centre column and a 20% right-aligned date column.
		/// When the centre needs two cells, it is split either by the col2a/col2b pair (10% + 60%)
		/// or by the col2aLong/col2bLong pair (40% + 30%). Either way each row still sums to 100%.
		/// </summary>
		private const string html_head_col1			= "<td width=\"10%\" valign=\"top\">";
		private const string html_head_col2			= "<td valign=\"top\">";
		private const string html_head_col2a		= "<td width=\"10%\" valign=\"top\">";
		private const string html_head_col2b		= "<td width=\"60%\" valign=\"top\">";
		private const string html_head_col2aLong	= "<td width=\"40%\" valign=\"top\">";
		private const string html_head_col2bLong	= "<td width=\"30%\" valign=\"top\">";
		private const string html_head_col3		= "<td width=\"20%\" valign=\"top\"><p align=\"right\">";

		/// <summary>
		/// Prefix of every command link href; encodeCmd appends the GUID key under which the
		/// matching command object was added to cmds.
		/// </summary>
		public const string encode_AppCommand = "intern://synopsiscmd/";
		
		// general html-tags
		private const string html_top				= @"<!DOCTYPE html PUBLIC ""-//W3C//DTD XHTML 1.0 Transitional//EN"" ""DTD/xhtml1-transitional.dtd"" > ";
		private const string html_start				= "<html>";
		private const string html_end				= "</html>";
		/// <summary>
		/// Declares UTF-8 in the page head; the bytes only match this if the caller's StreamWriter
		/// uses that encoding.
		/// </summary>
		private const string html_head_start		= "<head><meta HTTP-EQUIV=\"content-type\" CONTENT=\"text/html; charset=UTF-8\">";
		private const string html_head_end			= "</head>";
		private const string html_title				= "<title>Calrarex Enterprise Search</title>";
		private const string ctrlIdentifier			= "?ctrlkey";

		private const string html_style_start		= "<style type=\"text/css\">";
		private const string html_style_end			= "</style>";

		private const string html_body_start		= "<body>";
		private const string html_body_end			= "</body>";

		private const string html_center_start	= "<div class=\"maincontent\">";
		private const string html_center_end = "</div>";
		private const string html_newLine = "<br>";
		/// <summary>
		/// Opening tag of the row tables each item renderer writes; the matching &lt;/table&gt; is
		/// written by the same method.
		/// </summary>
		private const string html_tablelayout = "<table border=\"0\" cellpadding=\"0\" cellspacing=\"0\" style=\"border-collapse: collapse\" bordercolor=\"#111111\" width=\"100%\" id=\"AutoNumber1\" height=\"13\">";
		/// <summary>
		/// Horizontal rules written as table cells between items: the normal divider follows Normal
		/// and Detail mails, files and history entries, and the small one follows Detail pictures.
		/// </summary>
		private const string html_content_divider = "<td width=\"100%\" height=\"6\" colspan=\"3\"><hr noshade color=\"#EFEFEF\" size=\"1\" style=\"border-top-style: solid; padding-top: 1; padding-bottom: 1\"></td>";
		private const string html_content_divider_small = "<td width=\"100%\" height=\"2\" colspan=\"3\"><hr noshade color=\"#F2F2F2\" size=\"1\" style=\"border-top-style: solid; padding-top: 0; padding-bottom: 0\"></td>";
		
		private const string html_java_disableContextMenu = " ";

		/// <summary>
		/// Separator between breadcrumb links, already written as an entity.
		/// </summary>
		private const string html_crumbseparator	= "&gt;";

		/// <summary>
		/// Public span pair for highlighting. Within this class html_highlightEndYellow also closes
		/// every other span, since it is just &lt;/span&gt;.
		/// </summary>
		public const string html_highlightStartYellow = "<span style=\"color:black;background-color:#ffff80\">";
		public const string html_highlightEndYellow = "</span>";


		// icon names
		private const string iconTxt		= "iconTxt.bmp";
		private const string iconDoc		= "iconDoc.bmp";
		private const string iconXls		= "iconXls.bmp";
		private const string iconPpt		= "iconPpt.bmp";
		private const string iconMp3		= "iconMp3.bmp";
		private const string iconUrl		= "iconUrl.bmp";
		private const string iconHtm		= "iconHtm.bmp";
		private const string iconMsg		= "iconMsg.bmp";
		private const string iconPdf		= "iconPdf.bmp";
		private const string iconFileName	= "iconFilename.bmp";
		private const string iconContact	= "iconContact.bmp";
		private const string iconNote		= "iconNote.bmp";
		private const string iconTask		= "iconTask.bmp";
		private const string iconNewMail	= "newmail.bmp";
		private const string iconDelimiter	= "spaceDelim.bmp";
		private const string iconPrevEnabled = "iconPrevEnabled.bmp";
		private const string iconNextEnabled = "iconNextEnabled.bmp";

		/// <summary>
		/// Icons for browser history entries, chosen through convertSiteToSiteType from the site
		/// abstract of the host.
		/// </summary>
		private const string iconSurfGoogle	= "history_google.bmp";
		private const string iconSurfYahoo	= "history_yahoo.bmp";
		private const string iconSurfGeneric = "history_generic.bmp";

		/// <summary>
		/// Icons shown next to container links; getFolderLightPath and getRelatedFolderLightPath
		/// map address types onto them.
		/// </summary>
		private const string iconFolderLight = "folderlight.bmp";
		private const string iconRelatedFolderLight = "relatedfolder.bmp";
		private const string iconRelatedEmailLight = "relatedemail.bmp";
		private const string iconRelatedUrl = "relatedUrl.bmp";
		private const string iconRelatedTimeSlot = "relatedtime.bmp";
		private const string iconUnknownPreview 	= "unknownPreview.bmp";

		/// <summary>
		/// Detail-level switch icons: getShowDetailIcon maps s, m and l to Min, Normal and Detail,
		/// with e for a clickable level and d for the level already shown.
		/// </summary>
		private const string iconDetail_s_d = "detail_s_d.bmp";
		private const string iconDetail_m_d = "detail_m_d.bmp";
		private const string iconDetail_l_d = "detail_l_d.bmp";
		private const string iconDetail_s_e = "detail_s_e.bmp";
		private const string iconDetail_m_e = "detail_m_e.bmp";
		private const string iconDetail_l_e = "detail_l_e.bmp";

		private const string iconEmailLight		= "emaillight.bmp";
		private const string iconEmailFolderLight	= "emailfolderlight.bmp";
		
		/// <summary>
		/// Attachment icons: the singular one is used for exactly one attachment, the plural one
		/// for any other count.
		/// </summary>
		private const string iconHasAttachment 	= "attachment.bmp";
		private const string iconHasAttachments 	= "attachments.bmp";

		/// <summary>
		/// Chunk width used by breakLine and breakLines for headlines and paths. A run longer than
		/// this gets a space inserted, after its last punctuation mark if it has one.
		/// </summary>
		private const int maxCharCenterInLineUntilBreak = 30;
		/// <summary>
		/// Snippet lengths passed to RenderUtils.getSnipplet: 700 characters at Detail level and
		/// 350 at Normal; Min shows no snippet.
		/// </summary>
		private const int num_chr_subtitle_detail = 700;
		private const int num_chr_subtitle_normal = 350;
		/// <summary>
		/// Length limit for the full URL shown under a Normal or Detail history entry, applied
		/// through shortenStringInMiddle.
		/// </summary>
		private const int maxLenUrl = 80;
		/// <summary>
		/// Length limit for the short folder link of files and file names, applied with
		/// cutStringMiddle before the lines are broken.
		/// </summary>
		private const int maxLenDirShort = 40;


		/// <summary>
		/// All members are static; an instance carries no state.
		/// </summary>
		public HtmlRendering() {}

		/// <summary>
		/// Writes the doctype, head, title, stylesheet import and the opening body and content div.
		/// renderPageEnd must be called later to close the div, body and html.
		/// </summary>
		public static void renderPageStart(StreamWriter myWriter, ref System.Collections.Hashtable cmds, int size)
		{
			try
			{
				// start header
				myWriter.WriteLine(html_top);
				myWriter.WriteLine(html_start);
				myWriter.WriteLine(html_head_start);
				myWriter.WriteLine(html_title);
				myWriter.WriteLine(" ");

				myWriter.WriteLine(html_style_start);
				// Becomes an @import inside the style element. For example, size 2 imports
				// synopsis2.css, while size 7 falls back to synopsis1.css.
				myWriter.WriteLine(html_style_import(size));
				myWriter.WriteLine(html_style_end);

				myWriter.WriteLine(html_head_end);
	    
				// start body
				myWriter.WriteLine(html_body_start);

				// start center page start
				myWriter.WriteLine(html_center_start);
			}
			catch(Exception ex)
			{
				Synopsis.Globals.Logging.errMsg("error in render start page ", ex);
			}

			// The flush runs in its own try, so it is attempted even when a write above failed,
			// and a failing flush is logged on its own.
			try
			{
				myWriter.Flush();
			}
			catch(Exception ex)
			{
				Synopsis.Globals.Logging.errMsg("error in flushing after start ", ex);
			}
		}

		/// <summary>
		/// Closes the content div, body and html opened by renderPageStart, then flushes. The flush
		/// shares the try, so it is skipped if a closing tag cannot be written.
		/// </summary>
		public static void renderPageEnd(StreamWriter myWriter, ref System.Collections.Hashtable cmds)
		{
			try
			{
				//close center page start
				myWriter.WriteLine(html_center_end);

				// end body
				myWriter.WriteLine(html_body_end);

				// end html
				myWriter.WriteLine(html_end);

				myWriter.Flush();
			}
			catch(Exception ex)
			{
				Synopsis.Globals.Logging.errMsg("could not write end", ex);
			}
		}



		/// <summary>
		/// Writes a section header: the content type title with its total count, the range shown,
		/// an optional next link and the detail-level switch. For picture sections below Detail
		/// level it also opens a table, row and centre cell that stay open for the thumbnails.
		/// renderSectionEnd must be called with the same type and level to close them. launchIdNext
		/// returns the GUID of the next-page command, or an empty string when there is no next
		/// page.
		/// </summary>
		public static void renderSectionStart(StreamWriter myWriter, DetailLevel detailLevel, int contentType, 
			int numResults, int displayFromUser, int displayFromInternal, int displayNum, int defaultNumDisplay,
			ref System.Collections.Hashtable cmds, out string launchIdNext)
		{
			myWriter.WriteLine("<table border=\"0\" cellpadding=\"0\" cellspacing=\"0\" style=\"border-collapse: collapse\" bordercolor=\"#111111\" width=\"100%\">");
			myWriter.WriteLine(html_head_col1);

			myWriter.WriteLine("<span class = \"synHeader\">");
			myWriter.WriteLine("<br><b>");
			// Title for the content type followed by the total, e.g. numResults 25 prints (25).
			myWriter.WriteLine(ContentUtils.getHeaderFromContentType(contentType));
			myWriter.WriteLine("(" + numResults.ToString().Trim() + ")");
			myWriter.WriteLine("</b></span>");
			
			myWriter.WriteLine("</td>");

			myWriter.WriteLine(html_head_col2);
			myWriter.WriteLine(html_newLine);
			myWriter.WriteLine("<span class = \"synHeaderLight\">");
			// The shown range is 1-based: displayFromUser 10 with displayNum 10 prints 11 - 20.
			myWriter.WriteLine(ContentAccess.getString("results") + " " + 
				Convert.ToString(displayFromUser+1) + " - " + Convert.ToString(displayFromUser + displayNum));
			myWriter.WriteLine(html_highlightEndYellow);

			// Registers the next-page command in cmds and writes its link inside this centre cell,
			// or writes nothing if no further results exist.
			HtmlRendering.renderPrevNext(myWriter, contentType, numResults, displayFromUser, displayFromInternal, displayNum, defaultNumDisplay, ref cmds, out launchIdNext);
				
			myWriter.WriteLine("</td>");
			myWriter.WriteLine("<td width=\"20%\" valign=\"top\"><p align=\"right\">");
			myWriter.WriteLine(html_newLine);

			// Right-aligned cell with the three detail-level icons; only the levels not currently
			// shown become links.
			HtmlRendering.renderDetailLevel(myWriter, contentType, detailLevel, cmds);
			
			myWriter.WriteLine("</td>");
			myWriter.WriteLine("</table>");

			myWriter.WriteLine(@"<hr noshade color=""#A0A0A0"" size=""1"" style=""border-top-style: solid; padding-top: 1; padding-bottom: 1"">");
	
	        // normal tbl_section
			if(contentType == (int)ContentType.PIC_FILE)
			{
				// Non-Detail thumbnails are written without tables of their own, so they flow side
				// by side inside this cell until renderSectionEnd closes it.
				if(detailLevel != DetailLevel.Detail)
				{
					myWriter.WriteLine(html_tablelayout);
					myWriter.WriteLine("<tr>");
					myWriter.WriteLine(html_head_col1);
					myWriter.WriteLine("</td>");
					myWriter.WriteLine(html_head_col2);
				}
			}
		}

		/// <summary>
		/// Writes one icon per detail level. The level already shown gets a disabled icon and no
		/// command. Each other level gets a CmdShowDetailLevel stored in cmds under a new GUID and
		/// a link to it. For example, at Normal the Min and Detail icons become links and the
		/// Normal icon stays plain.
		/// </summary>
		private static void renderDetailLevel(StreamWriter myWriter, int contentType, DetailLevel detailLevel, System.Collections.Hashtable cmds)
		{
			// Email address and file-name-only sections have no detail switch, so nothing is
			// written for them.
			if(contentType == (int)ContentType.EMAIL_ADR || 
				contentType == (int)ContentType.FILENAME_ONLY)
				return;

			// determine what is the next detail
			CmdShowDetailLevel cmdMin = null;
			CmdShowDetailLevel cmdMed = null;
			CmdShowDetailLevel cmdMax = null;

			if(detailLevel != DetailLevel.Min)
				cmdMin = new CmdShowDetailLevel(contentType, DetailLevel.Min);
			if(detailLevel != DetailLevel.Normal)
				cmdMed = new CmdShowDetailLevel(contentType, DetailLevel.Normal);
			if(detailLevel != DetailLevel.Detail)
				cmdMax = new CmdShowDetailLevel(contentType, DetailLevel.Detail);

			// render links
			myWriter.WriteLine("<span class = \"synHeaderLight\">");
			if(cmdMin != null)
			{
				// Hashtable.Add throws ArgumentException if the key is already present, and
				// nothing on this path catches it, so the exception reaches the caller of
				// renderSectionStart.
				string guid = Synopsis.Globals.MathUtils.generateGUID();
				cmds.Add(guid, cmdMin);
				myWriter.WriteLine(HtmlRendering.getCmdStart(guid, "synHeaderLight", ContentAccess.getString("click_for_compressed")));
				myWriter.WriteLine(HtmlRendering.getImageShowDetail(DetailLevel.Min, true));
				myWriter.WriteLine(HtmlRendering.getLinkLaunchEnd());
			} 
			else
				myWriter.WriteLine(HtmlRendering.getImageShowDetail(DetailLevel.Min, false));

			if(cmdMed != null)
			{
				string guid = Synopsis.Globals.MathUtils.generateGUID();
				cmds.Add(guid, cmdMed);
				myWriter.WriteLine(HtmlRendering.getCmdStart(guid, "synHeaderLight", ContentAccess.getString("click_for_normal")));
				myWriter.WriteLine(HtmlRendering.getImageShowDetail(DetailLevel.Normal , true));
				myWriter.WriteLine(HtmlRendering.getLinkLaunchEnd());
			} 
			else 
				myWriter.WriteLine(HtmlRendering.getImageShowDetail(DetailLevel.Normal, false));
                            
			if(cmdMax != null)
			{
				string guid = Synopsis.Globals.MathUtils.generateGUID();
				cmds.Add(guid, cmdMax);
				myWriter.WriteLine(HtmlRendering.getCmdStart(guid, "synHeaderLight", ContentAccess.getString("click_for_detail")));
				myWriter.WriteLine(HtmlRendering.getImageShowDetail(DetailLevel.Detail, true));
				myWriter.WriteLine(HtmlRendering.getLinkLaunchEnd());
			} 
			else 
				myWriter.WriteLine(HtmlRendering.getImageShowDetail(DetailLevel.Detail, false));
			// Closes the synHeaderLight span opened above.
			myWriter.WriteLine(html_highlightEndYellow);
		}

		/// <summary>
		/// Decides whether a next page exists and, if so, registers a CmdShowItemsFrom for it and
		/// writes a link. launchIDNext carries the command's GUID back to the caller and stays
		/// empty when there is no next page.
		/// </summary>
		private static void renderPrevNext(StreamWriter myWriter, int contentType, int numResults, int displayFromUser, int displayFromInternal, int displayNum, int defaultNumDisplay,
			ref System.Collections.Hashtable cmds, out string launchIDNext)
		{
			launchIDNext = string.Empty;

			//check if next from request is allowed
			bool allowNext = displayFromInternal + displayNum < numResults;
			// Next is allowed while the internal position plus the number shown stays below the
			// total. From 0 showing 10 of 25 gives 10 < 25, so a link is made; from 20 showing 5
			// of 25 gives 25, so none is made.
			if(!allowNext)
				return;
				
			// The next start is the user-facing offset plus the default page size, not plus
			// displayNum: from 10 with a default of 10, the next page starts at 20.
			int nextFrom = displayFromUser + defaultNumDisplay;

			launchIDNext = Synopsis.Globals.MathUtils.generateGUID();
			CmdShowItemsFrom cmdNext = new CmdShowItemsFrom(contentType, nextFrom);
			cmds.Add(launchIDNext, cmdNext);

			myWriter.WriteLine("<span class = \"synHeaderLight\">");
			
				
			// The link uses the synHeaderLight class and carries no tooltip; the localized
			// show_next text and the next icon form its content.
			myWriter.WriteLine(HtmlRendering.getCmdStart(launchIDNext, "synHeaderLight"));
			myWriter.WriteLine(ContentAccess.getString("show_next"));
			myWriter.WriteLine(HtmlRendering.getImageNextEnabled());
			myWriter.WriteLine(HtmlRendering.getLinkLaunchEnd());
			myWriter.WriteLine(html_highlightEndYellow);
		}

		/// <summary>
		/// Closes what renderSectionStart opened for picture sections below Detail level, using the
		/// same condition. It then adds a remark row when items were skipped.
		/// </summary>
		public static void renderSectionEnd(StreamWriter myWriter, DetailLevel detailLevel, int curType, 
			int numItemsSkipped, int numItemsMore,
			ref System.Collections.Hashtable cmds)
		{
			if(curType == (int)ContentType.PIC_FILE)
			{
				if(detailLevel != DetailLevel.Detail)
				{
					myWriter.WriteLine("</td>");
					myWriter.WriteLine("<td width=\"20%\" valign=\"top\"><p align=\"right\">");
					myWriter.WriteLine("</td>");
					myWriter.WriteLine("</tr>");
					myWriter.WriteLine("</table>");
				}
			}

			// The skipped-items row is only written for a positive count; its text comes from
			// ContentUtils.getTextItemsSkipped and a full-width divider follows it.
			if(numItemsSkipped > 0)
			{
				myWriter.WriteLine("<table border=\"0\" cellpadding=\"0\" cellspacing=\"0\" style=\"border-collapse: collapse\" bordercolor=\"#111111\" width=\"100%\" >");
				myWriter.WriteLine("<tr>");
				myWriter.WriteLine(html_head_col1);
				myWriter.WriteLine("</td>");
				myWriter.WriteLine(html_head_col2);
				myWriter.WriteLine("<span class = \"remarks\">");
				myWriter.WriteLine(ContentUtils.getTextItemsSkipped(numItemsSkipped));
				myWriter.WriteLine(html_highlightEndYellow);
				myWriter.WriteLine("</td>");
				myWriter.WriteLine("</tr>");
				myWriter.WriteLine("</table>");
				myWriter.WriteLine(html_content_divider);
			}
		}
		
		/// <summary>
		/// Writes the breadcrumb trail as links separated by &amp;gt;. Each crumb gets a
		/// CmdPopStackModel for its model GUID, stored in cmds under a new GUID. A null or empty
		/// trail writes nothing, not even the span.
		/// </summary>
		public static void renderBreadcrumbs(StreamWriter aWriter, Breadcrumbs crumbs, ref System.Collections.Hashtable cmds)
		{
			if(crumbs == null || crumbs.numberCrumbs == 0)
				return;

			aWriter.WriteLine("<span class = \"synCrumb\">");
            
			foreach(BreadcrumbEntry entry in crumbs.crumbs)
			{
				// the back command to make these crumbs active
				string guid = MathUtils.generateGUID();
				// entry.modelGuid names the model this crumb leads back to; the link key is a
				// separate, newly generated GUID.
				CmdPopStackModel cmd = new CmdPopStackModel(entry.modelGuid);
				cmds.Add(guid, cmd);
                
				aWriter.WriteLine(HtmlRendering.getCmdStart(guid, "synCrumb"));
				// Crumb descriptions are encoded here, so callers pass plain text.
				aWriter.WriteLine(WebUtility.HtmlEncode(entry.description));
				aWriter.WriteLine(HtmlRendering.getLinkLaunchEnd());
                
				// Comparing with the last element keeps the separator off the end, so three crumbs
				// read A &gt; B &gt; C.
				if(entry != crumbs.crumbs[crumbs.numberCrumbs - 1])
					aWriter.WriteLine(html_crumbseparator);
			}

			aWriter.WriteLine(html_highlightEndYellow);
			aWriter.WriteLine(html_newLine);
		}

		/// <summary>
		/// Writes one picture result. The thumbnail is a link to the context menu command. At
		/// Normal and Detail a folder link follows, and at Detail the item gets its own table with
		/// a name row, a thumbnail row and a folder row. Below Detail nothing here opens a table,
		/// so the markup lands in the cell renderSectionStart left open.
		/// </summary>
		public static void renderContentPic(StreamWriter aWriter, GenericAddress adr, GenericAddress container, string thumbnailPath, System.Collections.ArrayList wordList,
			DetailLevel detailLevel, ref System.Collections.Hashtable cmds)
		{
			try
			{
                // renew the links - to make this stuff work we need to generate new guids each time we create html code.               
                string guid;
                CmdLaunchAddress cmd;
				
				// Three commands are stored per picture: launch the file, launch its container and
				// open the context menu. The first is only linked at Detail level, from the name.
				guid = Synopsis.Globals.MathUtils.generateGUID();
				cmd = new CmdLaunchAddress(adr);
				cmds.Add(guid, cmd);

				string containerGuid = Synopsis.Globals.MathUtils.generateGUID();
				CmdLaunchAddress containerCmd = new CmdLaunchAddress(container);
				cmds.Add(containerGuid, containerCmd);
				
				string contextGuid = Synopsis.Globals.MathUtils.generateGUID();
				CmdLaunchContextMenu contextCmd = new CmdLaunchContextMenu(adr, container);
				cmds.Add(contextGuid, contextCmd);

				// A null or empty thumbnail path falls back to the unknown-preview icon, so an img
				// with a source is always written.
				if(thumbnailPath == string.Empty || thumbnailPath == null)
					thumbnailPath = getUnknownPreviewPath();
				
				string fileName = RenderUtils.extractLocationString(adr);
				string folderName = RenderUtils.extractLocationString(container);

				if(detailLevel == DetailLevel.Detail)
				{
					aWriter.WriteLine(html_tablelayout);
					aWriter.WriteLine("<tr>");
					aWriter.WriteLine(html_head_col1);
					aWriter.WriteLine("</td>");
					aWriter.WriteLine(html_head_col2);

					aWriter.WriteLine("<span class = \"synSubtitle\">");
					aWriter.WriteLine(getCmdStart(guid, "synSubtitle"));
					// highlightWordsWithin encodes the name itself, after tagging, so the
					// highlight spans that get inserted are not escaped.
					aWriter.WriteLine(RenderUtils.highlightWordsWithin(fileName, wordList));
					aWriter.WriteLine(html_highlightEndYellow);
					aWriter.WriteLine(getLinkLaunchEnd());
				
					aWriter.WriteLine("</td>");
					aWriter.WriteLine("<td width=\"20%\" valign=\"top\"><p align=\"right\">");
					aWriter.WriteLine("</td>");
					aWriter.WriteLine("</tr>");
					aWriter.WriteLine("<tr>");
					aWriter.WriteLine(html_head_col1);
					aWriter.WriteLine("</td>");
					aWriter.WriteLine(html_head_col2);
				}
				
				// The link title names the context command followed by the folder and file name;
				// getCmdStart encodes it for the attribute.
				aWriter.WriteLine(getCmdStart(contextGuid, "synPath", 
					ContentAccess.getString("show_context") + " " +
					folderName + " " + fileName));
                            
				aWriter.WriteLine(getImageThumbnail(thumbnailPath));
				aWriter.WriteLine(getLinkLaunchEnd());
    
				if(detailLevel == DetailLevel.Detail)
				{
					aWriter.WriteLine("</td>");
					aWriter.WriteLine("<td width=\"20%\" valign=\"top\"><p align=\"right\">");
					aWriter.WriteLine("</td>");
					aWriter.WriteLine("</tr>");
					aWriter.WriteLine("<tr>");
					aWriter.WriteLine(html_head_col1);
					aWriter.WriteLine("</td>");
					aWriter.WriteLine(html_head_col2);
				}

				// Min shows the thumbnail only. Normal adds a folder link that holds just the
				// folder icon, and Detail also writes the folder name, wrapped by breakLine.
				if(detailLevel != DetailLevel.Min)
				{
					aWriter.WriteLine(getCmdStart(containerGuid, "synPath"));
					// The icon needs the container's address type, so it is only written when a
					// container exists; getFolderLightPath gives an empty source for types it does
					// not map.
					if(container != null)
						aWriter.WriteLine("  <img border=\"0\" src=\"" + getFolderLightPath(container.getAddressType()) + "\" >");
					if(detailLevel == DetailLevel.Detail)
						aWriter.WriteLine(HtmlRendering.breakLine(folderName));
					aWriter.WriteLine(getLinkLaunchEnd());
				}

				if(detailLevel == DetailLevel.Detail)
				{
					aWriter.WriteLine("</td>");
					aWriter.WriteLine("<td width=\"20%\" valign=\"top\"><p align=\"right\">");
					aWriter.WriteLine("</td>");
					aWriter.WriteLine("</tr>");
					aWriter.WriteLine("</table>");
					aWriter.WriteLine(html_content_divider_small);
				}
			}
			catch(Exception ex)
			{
				Synopsis.Globals.Logging.errMsg("could not render pic", ex);
			}
		}

		/// <summary>
		/// Writes an email address result in one row: a context link with the new-mail icon, the
		/// address highlighted as a link that opens a new mail to it, and the date.
		/// </summary>
		public static void renderContentEmailAdr(StreamWriter aWriter, string headline, System.DateTime date, System.Collections.ArrayList wordList,
			DetailLevel detailLevel, bool isNgram, ref System.Collections.Hashtable cmds)
		{
			try
			{
				string guid;
				CmdCreateNewMail cmd;
				
				// The headline is the address itself; it seeds both the new-mail command and the
				// address context command.
				guid = Synopsis.Globals.MathUtils.generateGUID();
				cmd = new CmdCreateNewMail(headline);
				cmds.Add(guid, cmd);

				// This context command receives the address text instead of an address object.
				string contextGuid = Synopsis.Globals.MathUtils.generateGUID();
				CmdLaunchContextEmailAdr contextCmd = new CmdLaunchContextEmailAdr(headline);
				cmds.Add(contextGuid, contextCmd);

				aWriter.WriteLine(html_tablelayout);
				aWriter.WriteLine("<tr>");
				aWriter.WriteLine(html_head_col1);

				// The icon cell links to the address context command, with the localized
				// show_context text as tooltip.
				aWriter.WriteLine(getCmdStart(contextGuid, "synPath", ContentAccess.getString("show_context")));
				aWriter.WriteLine(getImageNewMail());
				aWriter.WriteLine(getDelimiterTag());
				aWriter.WriteLine(getLinkLaunchEnd());

				aWriter.WriteLine("</td>");
				aWriter.WriteLine(html_head_col2);

				aWriter.WriteLine("<span class = \"synTop\">");
				aWriter.WriteLine(getCmdStart(guid, "synTop", ContentAccess.getString("click_for_new_mail")));
				aWriter.WriteLine(RenderUtils.highlightWordsWithin(headline, wordList));
				aWriter.WriteLine(getLinkLaunchEnd());
				aWriter.WriteLine(html_highlightEndYellow);

				aWriter.WriteLine("</td>");
				aWriter.WriteLine("<td width=\"20%\" valign=\"top\"><p align=\"right\">");
				aWriter.WriteLine("<span class = \"synDate\">");
				aWriter.WriteLine(date.ToShortDateString());
			
				aWriter.WriteLine(html_highlightEndYellow);
				aWriter.WriteLine("</td>");
				aWriter.WriteLine("</tr>");
				
				aWriter.WriteLine("</table>");
				
			}
			catch(Exception ex)
			{
				Synopsis.Globals.Logging.errMsg("error while rendering filename", ex);
			}
		}

		/// <summary>
		/// Writes one row of date-slot links after the time-slot icon. Each element of commands
		/// must be a CmdDrillByDate; it is stored in cmds under a new GUID and shown with its
		/// display string and item count. Another element type throws InvalidCastException, which
		/// is logged after part of the row has been written.
		/// </summary>
		public static void renderContentTimeSlots(StreamWriter aWriter, System.Collections.ArrayList commands, ref System.Collections.Hashtable cmds)
		{
			try
			{
				aWriter.WriteLine(html_tablelayout);
				aWriter.WriteLine(html_head_col1);
				aWriter.WriteLine("</td>");
				aWriter.WriteLine(html_head_col2);

				aWriter.WriteLine("  <img border=\"0\" src=\"" + getRelatedTimeSlotPath() + "\" >");

				for(int i = 0; i < commands.Count; i++)
				{
					CmdDrillByDate cmd = (CmdDrillByDate) commands[i];
					string guid = Synopsis.Globals.MathUtils.generateGUID();
					cmds.Add(guid, cmd);

					aWriter.WriteLine(getCmdStart(guid, "synPath"));
					// The separator is written inside the link before every slot but the first, so
					// three slots read A | B | C.
					if(i > 0)
						aWriter.Write(" | ");
					aWriter.WriteLine(cmd.DisplayString);
					// No more dates than numElemConsiderForSlots are counted, so a slot at that
					// count may hold more; the count in brackets is left out for it.
					if(cmd.NumberItems != RenderUtils.numElemConsiderForSlots)
					{
						aWriter.WriteLine("<span class = \"synPathLight\">");
						aWriter.WriteLine("(" + cmd.NumberItems.ToString() + ") ");
						aWriter.WriteLine(html_highlightEndYellow);
					}
					aWriter.WriteLine(getLinkLaunchEnd());
				}

				aWriter.WriteLine("</td>");
				aWriter.WriteLine("<td width=\"20%\" valign=\"top\"><p align=\"right\">");
				aWriter.WriteLine("</td>");
				aWriter.WriteLine("</tr>");
				aWriter.WriteLine("</table>");
			}
			catch(Exception ex)
			{
				Synopsis.Globals.Logging.errMsg("error while rendering time slots", ex);
			}
		}

		/// <summary>
		/// Writes a single related-container row: a link to the container with an icon for its
		/// address type and its name wrapped by breakLine.
		/// </summary>
		public static void renderContentContainer(StreamWriter aWriter, GenericAddress container, ref System.Collections.Hashtable cmds)
		{
			try
			{
                // renew the links - to make this stuff work we need to generate new guids each time we create html code.               
                string guid;
                CmdLaunchAddress cmd;

				guid = Synopsis.Globals.MathUtils.generateGUID();
				cmd = new CmdLaunchAddress(container);
				cmds.Add(guid, cmd);

				string folderName = RenderUtils.extractLocationString(container);
					

				aWriter.WriteLine(html_tablelayout);
				aWriter.WriteLine(html_head_col1);
				aWriter.WriteLine("</td>");
				aWriter.WriteLine(html_head_col2);
				
				aWriter.WriteLine(getCmdStart(guid, "synPath"));
					
				// getRelatedFolderLightPath covers FileDirectory, OutlookFolder and Url and gives
				// an empty source for any other type.
				if(container != null)
					aWriter.WriteLine("  <img border=\"0\" src=\"" + getRelatedFolderLightPath(container.getAddressType()) + "\" >");
					
				aWriter.WriteLine(HtmlRendering.breakLine(folderName));
				aWriter.WriteLine(getLinkLaunchEnd());

				aWriter.WriteLine("</td>");
				aWriter.WriteLine("<td width=\"20%\" valign=\"top\"><p align=\"right\">");
				aWriter.WriteLine("</td>");
				aWriter.WriteLine("</tr>");
				aWriter.WriteLine("</table>");
			}
			catch(Exception ex)
			{
				Synopsis.Globals.Logging.errMsg("error while rendering filename", ex);
			}
		}
		
		/// <summary>
		/// Writes a file-name-only result as one row: context icon, name link, shortened folder
		/// link and date.
		/// </summary>
		public static void renderContentFileName(StreamWriter aWriter, GenericAddress adr, GenericAddress container, 
			System.DateTime date, System.Collections.ArrayList wordList,
			DetailLevel detailLevel, bool isNgram, ref System.Collections.Hashtable cmds)
		{
            detailLevel = DetailLevel.Min;
			try
			{
				// renew the links - to make this stuff work we need to generate new guids each time we create html code.               
				string guid;
				CmdLaunchAddress cmd;
				
				guid = Synopsis.Globals.MathUtils.generateGUID();
				cmd = new CmdLaunchAddress(adr);
				cmds.Add(guid, cmd);

				string containerGuid = Synopsis.Globals.MathUtils.generateGUID();
				CmdLaunchAddress containerCmd = new CmdLaunchAddress(container);
				cmds.Add(containerGuid, containerCmd);
				
				string contextGuid = Synopsis.Globals.MathUtils.generateGUID();
				CmdLaunchContextMenu contextCmd = new CmdLaunchContextMenu(adr, container);
				cmds.Add(contextGuid, contextCmd);

				string fileName = RenderUtils.extractLocationString(adr);
				string folderName = RenderUtils.extractLocationString(container);

				aWriter.WriteLine(html_tablelayout);
				aWriter.WriteLine("<tr>");
				aWriter.WriteLine(html_head_col1);

				aWriter.WriteLine("<span class = \"synTop\">");
				aWriter.WriteLine(getCmdStart(contextGuid, "synTop", ContentAccess.getString("show_context")));
				aWriter.WriteLine(getFileNameImage());
				aWriter.WriteLine(getDelimiterTag());
				aWriter.WriteLine(getLinkLaunchEnd());
				aWriter.WriteLine(html_highlightEndYellow);
				aWriter.WriteLine("</td>");

				// At Min the centre is split 40/30, so the name and the folder sit in separate
				// columns beside the 10% icon cell and the 20% date cell.
				if(detailLevel == DetailLevel.Min)
					aWriter.WriteLine(html_head_col2aLong);
				else
					aWriter.WriteLine(html_head_col2);

				aWriter.WriteLine("<span class = \"synTop\">");
				aWriter.WriteLine(getCmdStart(guid, "synTop", folderName + " " + fileName));
				aWriter.WriteLine(RenderUtils.highlightWordsWithin(fileName, wordList));
				aWriter.WriteLine(html_highlightEndYellow);
				aWriter.WriteLine(getLinkLaunchEnd());
				aWriter.WriteLine("</td>");

				if(detailLevel == DetailLevel.Min)
				{
					aWriter.WriteLine(html_head_col2bLong);
					aWriter.WriteLine("<span class = \"synPath\">");
					aWriter.WriteLine(getCmdStart(containerGuid, "synPath", folderName));
					// The folder is first cut in the middle to 40 characters, then broken into
					// chunks of 30 and encoded; the tooltip keeps the whole folder.
					aWriter.WriteLine(HtmlRendering.breakLine(Synopsis.Globals.StringUtils.cutStringMiddle(folderName, maxLenDirShort)));
					aWriter.WriteLine(html_highlightEndYellow);
					aWriter.WriteLine(getLinkLaunchEnd());
					aWriter.WriteLine("</td>");
				}

				aWriter.WriteLine("<td width=\"20%\" valign=\"top\"><p align=\"right\">");
				aWriter.WriteLine("<span class = \"synDate\">");
				aWriter.WriteLine(date.ToShortDateString());
				aWriter.WriteLine(html_highlightEndYellow);
				aWriter.WriteLine("</td>");
				aWriter.WriteLine("</tr>");
				
				if(detailLevel == DetailLevel.Detail || detailLevel == DetailLevel.Normal)
				{
					aWriter.WriteLine("<td width=\"10%\" valign=\"top\">");
					aWriter.WriteLine("</td>");
					aWriter.WriteLine(html_head_col2);

					aWriter.WriteLine(getCmdStart(containerGuid, "synPath"));
					aWriter.WriteLine(HtmlRendering.breakLine(folderName));
					aWriter.WriteLine(getLinkLaunchEnd());

					aWriter.WriteLine("</td>");
					aWriter.WriteLine("<td width=\"20%\" valign=\"top\"><p align=\"right\">");
					aWriter.WriteLine("</td>");
					aWriter.WriteLine("</tr>");
				}
				aWriter.WriteLine("</table>");
				
				if(detailLevel == DetailLevel.Detail || detailLevel == DetailLevel.Normal)
				{
					aWriter.WriteLine(html_content_divider_small);
				}
			}
			catch(Exception ex)
			{
				Synopsis.Globals.Logging.errMsg("error while rendering filename", ex);
			}
		}

		/// <summary>
		/// Writes an item with a highlighted heading followed by a link to its container. Only the
		/// container command is registered, so the heading itself is not clickable.
		/// </summary>
		public static void renderContentPicasa(StreamWriter aWriter, GenericAddress adr, GenericAddress container, string head, System.DateTime date,
			System.Collections.ArrayList wordList, DetailLevel detailLevel, bool isNgram, ref System.Collections.Hashtable cmds)
		{
			try
			{
				string containerGuid = Synopsis.Globals.MathUtils.generateGUID();
				CmdLaunchAddress containerCmd = new CmdLaunchAddress(container);
				cmds.Add(containerGuid, containerCmd);

				string folderName = RenderUtils.extractLocationString(container);

				aWriter.WriteLine(html_tablelayout);
				aWriter.WriteLine("<tr>");
				aWriter.WriteLine(html_head_col1);
				aWriter.WriteLine("</td>");
				aWriter.WriteLine(html_head_col2);

				aWriter.WriteLine("<span class = \"synTop\">");
				// The heading is highlighted but not linked; the link that follows leads to the
				// container.
				aWriter.WriteLine(RenderUtils.highlightWordsWithin(head, wordList));
				aWriter.WriteLine(getCmdStart(containerGuid, "synPath"));
		
				if(container != null)
					aWriter.WriteLine("  <img border=\"0\" src=\"" + getFolderLightPath(container.getAddressType()) + "\" >");
				
				aWriter.WriteLine(HtmlRendering.breakLine(folderName));
				aWriter.WriteLine(getLinkLaunchEnd());
				aWriter.WriteLine(html_highlightEndYellow);
				aWriter.WriteLine("</td>");

				aWriter.WriteLine("<td width=\"20%\" valign=\"top\"><p align=\"right\">");
				aWriter.WriteLine(html_highlightEndYellow);
				aWriter.WriteLine("</td>");
				aWriter.WriteLine("</tr>");

				aWriter.WriteLine("</table>");
			}
			catch(Exception ex)
			{
				Synopsis.Globals.Logging.errMsg("could not render picasa", ex);
			}
		}

		/// <summary>
		/// Writes one mail item: a message, contact, note or task. Min fits sender, headline and
		/// date into a single row. Normal and Detail add the recipient beside the sender, then rows
		/// for the headline and a snippet, plus the folder path at Detail, and end with a divider.
		/// On an exception, the error is logged and one &lt;/table&gt; is attempted.
		/// </summary>
		public static void renderContentEmail(StreamWriter aWriter, GenericAddress adr, GenericAddress container,
			string headline, string subtitle, string sender, string recipient, 
			System.DateTime date, int numAttachments, EmailObjectType emailType, DetailLevel detailLevel,
			System.Collections.ArrayList wordList, bool isNgram, ref System.Collections.Hashtable cmds)
		{
			try
			{
				// renew the links - to make this stuff work we need to generate new guids each time we create html code.               
				string guid;
				CmdLaunchAddress cmd;
				
				// Three commands per item: launch the item (linked from the sender and, for notes
				// at Min, the headline), launch its folder (Detail path row) and the context menu
				// (icon cell).
				guid = Synopsis.Globals.MathUtils.generateGUID();
				cmd = new CmdLaunchAddress(adr);
				cmds.Add(guid, cmd);

				string containerGuid = Synopsis.Globals.MathUtils.generateGUID();
				CmdLaunchAddress containerCmd = new CmdLaunchAddress(container);
				cmds.Add(containerGuid, containerCmd);

				string contextGuid = Synopsis.Globals.MathUtils.generateGUID();
				CmdLaunchContextMenu contextCmd = new CmdLaunchContextMenu(adr, container);
				cmds.Add(contextGuid, contextCmd);

				RenderUtils.extractLocationString(adr);
				string dir  = RenderUtils.extractLocationString(container);
				// Not encoded here: getSnipplet encodes the text it cuts and highlights.

				if(sender == string.Empty && emailType == EmailObjectType.Note && detailLevel != DetailLevel.Min)
					sender = ContentAccess.getString("personal_note");
				// Together with the note rule above, these fill a missing sender. A note outside
				// Min shows personal_note, a task shows personal_task, and a message with a null
				// or empty sender shows no_sender. The first two test for the empty string only.
				// Contacts keep an empty sender, which leaves out the sender link below.
				if(sender == string.Empty && emailType == EmailObjectType.Task)
					sender = ContentAccess.getString("personal_task");
				if(System.String.IsNullOrEmpty(sender))
				{
					if(emailType == EmailObjectType.Msg)
						sender = ContentAccess.getString("no_sender");
				}

				aWriter.WriteLine(html_tablelayout);
				aWriter.WriteLine("<tr>");
				aWriter.WriteLine(html_head_col1);

				aWriter.WriteLine("<span class = \"synTop\">");
				aWriter.WriteLine(getCmdStart(contextGuid, "synTop", ContentAccess.getString("show_context")));
				// The icon follows the email type; an unmapped type logs an error and leaves the
				// source empty.
				aWriter.WriteLine(getEmailImageTag(emailType));
				// One attachment gives the single icon, two or more the plural one.
				if(numAttachments > 0)
					aWriter.WriteLine(getHasAttachmentTag(numAttachments));
                
				aWriter.WriteLine(getDelimiterTag());
				aWriter.WriteLine(getLinkLaunchEnd());
				
				aWriter.WriteLine(html_highlightEndYellow);
				aWriter.WriteLine("</td>");

				aWriter.WriteLine(html_head_col2);

				aWriter.WriteLine("<span class = \"synTop\">");
				// The sender links to the item itself and is encoded here.
				if(sender != null && sender != string.Empty)
				{
					aWriter.WriteLine(getCmdStart(guid, "synTop"));
					aWriter.WriteLine(WebUtility.HtmlEncode(sender));
					// At Min the headline follows on the same line, so a colon is added only when
					// there is a headline to follow.
					if(detailLevel == DetailLevel.Min)
					{
						if(headline != string.Empty && headline != null)
							aWriter.WriteLine(": ");
					}
					aWriter.WriteLine(getLinkLaunchEnd());
					aWriter.WriteLine(html_highlightEndYellow);
				}

				// for detail level - show name of the recipient
				if(recipient != string.Empty && recipient != null && detailLevel != DetailLevel.Min)
				{
					// Outside Min the recipient follows the sender, prefixed with > and encoded.
					aWriter.WriteLine("<span class = \"synTopLight\">");
					aWriter.WriteLine("> " + WebUtility.HtmlEncode(recipient));
					aWriter.WriteLine(html_highlightEndYellow);
				}

				// for minimal detail level: show headline
				if(detailLevel == DetailLevel.Min)
				{
					// For notes the Min headline becomes a link to the note itself, reusing the
					// launch command's GUID; other types show it as plain light text.
					if(emailType == EmailObjectType.Note)
						aWriter.WriteLine(getCmdStart(guid, "synTopLight"));
					else
						aWriter.WriteLine("<span class = \"synTopLight\">");

					// A message without a headline shows no_title. Other types with an empty
					// headline pass it to breakLines, which turns null into an empty string.
					if((headline == string.Empty || headline == null) && emailType == EmailObjectType.Msg)
						aWriter.WriteLine(ContentAccess.getString("no_title"));
					else
						aWriter.WriteLine(RenderUtils.highlightWords(HtmlRendering.breakLines(headline, maxCharCenterInLineUntilBreak), wordList, isNgram));
                    
					if(emailType == EmailObjectType.Note)
						aWriter.WriteLine(getLinkLaunchEnd());
					else
						aWriter.WriteLine(html_highlightEndYellow);
				}

				aWriter.WriteLine("</td>");

				aWriter.WriteLine("<td width=\"20%\" valign=\"top\"><p align=\"right\">");
				aWriter.WriteLine("<span class = \"synDate\">");
				aWriter.WriteLine(date.ToShortDateString());

				aWriter.WriteLine(html_highlightEndYellow);
				aWriter.WriteLine("</td>");
				aWriter.WriteLine("</tr>");
				
				// Normal and Detail repeat the headline on its own row, wrapped at 30 characters
				// and highlighted.
				if(detailLevel != DetailLevel.Min)
				{
					// normal level - show headline in next line without formatting
					aWriter.WriteLine("<tr>");
					aWriter.WriteLine(html_head_col1);
					aWriter.WriteLine("</td>");
					aWriter.WriteLine(html_head_col2);
					aWriter.WriteLine("<span class = \"synHeadline\">");
					aWriter.WriteLine(RenderUtils.highlightWords(HtmlRendering.breakLines(headline, maxCharCenterInLineUntilBreak), wordList, isNgram));
					aWriter.WriteLine(html_highlightEndYellow);
					aWriter.WriteLine("</td>");
					aWriter.WriteLine("</tr>");
				}

				if(detailLevel != DetailLevel.Min)
				{
					string subTitle;
					// Snippet length depends on the level: 350 characters at Normal, 700 at
					// Detail.
					if(detailLevel == DetailLevel.Normal)
						subTitle = RenderUtils.getSnipplet(subtitle, num_chr_subtitle_normal, wordList, isNgram);
					else
						subTitle = RenderUtils.getSnipplet(subtitle, num_chr_subtitle_detail, wordList, isNgram);

					aWriter.WriteLine("<tr>");
					aWriter.WriteLine(html_head_col1);
					aWriter.WriteLine("</td>");
					aWriter.WriteLine(html_head_col2);
					aWriter.WriteLine("<span class = \"synSubtitle\">");
					aWriter.WriteLine(subTitle);

					aWriter.WriteLine(html_highlightEndYellow);
					aWriter.WriteLine("</td>");
					aWriter.WriteLine("<td width=\"20%\" valign=\"top\"><p align=\"right\">");
					aWriter.WriteLine("</td>");
					aWriter.WriteLine("</tr>");

				}

				// Only Detail shows the full folder path, with an icon when a container exists.
				if(detailLevel == DetailLevel.Detail)
				{
					aWriter.WriteLine("<tr>");
					aWriter.WriteLine(html_head_col1);
					aWriter.WriteLine("</td>");
					aWriter.WriteLine(HtmlRendering.html_head_col2);

					aWriter.WriteLine(getCmdStart(containerGuid, "synPath"));
						
					if(container != null)
						aWriter.WriteLine("  <img border=\"0\" src=\"" + getFolderLightPath(container.getAddressType()) + "\" >");
					
					aWriter.WriteLine(HtmlRendering.breakLine(dir));
					aWriter.WriteLine(getLinkLaunchEnd());
					aWriter.WriteLine(html_newLine);

					aWriter.WriteLine("</td>");
					aWriter.WriteLine("</tr>");
				}

				aWriter.WriteLine("</table>");
				
				if(detailLevel != DetailLevel.Min)
				{
					aWriter.WriteLine(html_content_divider);
				}
			}
			catch(Exception ex)
			{
				Synopsis.Globals.Logging.errMsg("rendering content Email", ex);
				// Closing the table is itself guarded, so a second failure is logged and does not
				// escape the method.
				try
				{
					aWriter.WriteLine("</table>");
				}
				catch(Exception ex2)
				{
					Synopsis.Globals.Logging.errMsg("attempted to write end table, but not succesful", ex2);
				}
			}
		}

		/// <summary>
		/// Writes a browser history entry in four columns: source icon, host abstract as a link,
		/// headline with size, and date. renderFileCorpus then adds a snippet row, and non-Min
		/// levels add a shortened URL row and a divider.
		/// </summary>
		public static void renderContentSurfhistory(StreamWriter aWriter, 
			string headline, string subtitle, string url, uint fileSize, System.DateTime date,
			DetailLevel detailLevel, System.Collections.ArrayList wordList, bool isNgram, ref System.Collections.Hashtable cmds)
		{
			try
			{
				// The command is built from the raw url before it is parsed, so it is already in
				// cmds if the Uri constructor below throws.
				string guid = Synopsis.Globals.MathUtils.generateGUID();
				CmdLaunchAddress cmd = new CmdLaunchAddress(new AddressUrl(url));
				cmds.Add(guid, cmd);
				
				// new Uri throws for null, relative or malformed strings, and the catch logs this
				// before any markup for the entry is written. Only the host is kept for display.
				string displayUrl = new Uri(url).Host;
				// The abstract of the host decides the icon: convertSiteToSiteType compares it
				// with google and yahoo, ignoring case, and anything else gets the generic icon.
				string urlOrigin = RenderUtils.getUrlAbstract(displayUrl);

				aWriter.WriteLine(html_tablelayout);
				aWriter.WriteLine("<tr>");
				aWriter.WriteLine(html_head_col1);
				aWriter.WriteLine(getImageSurfhistory(urlOrigin));
				aWriter.WriteLine(getDelimiterTag());
				aWriter.WriteLine("</td>");

				// A plain 10% cell, the same width as html_head_col2a, holding the site link whose
				// tooltip is the full host.
				aWriter.WriteLine("<td width=\"10%\" valign=\"top\">");
				aWriter.WriteLine(getCmdStart(guid, "synTop", displayUrl));
				aWriter.WriteLine(WebUtility.HtmlEncode(RenderUtils.getUrlAbstract(displayUrl)));
				aWriter.WriteLine(getLinkLaunchEnd());
				aWriter.WriteLine("</td>");

				// 60% centre cell: the headline (synSubtitle style at Min, synHeadline otherwise),
				// then the file size.
				aWriter.WriteLine(HtmlRendering.html_head_col2b);
				
				if(detailLevel == DetailLevel.Min)
					aWriter.WriteLine("<span class = \"synSubtitle\">");
				else
					aWriter.WriteLine("<span class = \"synHeadline\">");
				aWriter.WriteLine(RenderUtils.highlightWords(HtmlRendering.breakLines(headline, maxCharCenterInLineUntilBreak), 
					wordList, isNgram));
				aWriter.WriteLine(html_highlightEndYellow);
				
				aWriter.WriteLine("<span class = \"synSubtitle\">");
				aWriter.WriteLine(RenderUtils.fileSizeToString(fileSize));
				aWriter.WriteLine(html_highlightEndYellow);


				aWriter.WriteLine("</td>");

				aWriter.WriteLine("<td width=\"20%\" valign=\"top\"><p align=\"right\">");
				aWriter.WriteLine("<span class = \"synDate\">");
				aWriter.WriteLine(date.ToShortDateString());
				
				aWriter.WriteLine(html_highlightEndYellow);
				aWriter.WriteLine("</td>");
				aWriter.WriteLine("</tr>");
                
				// Adds the snippet row in the same 10/10/60/20 column grid; it writes nothing at
				// Min.
				HtmlRendering.renderFileCorpus(aWriter, headline, subtitle, fileSize, date, detailLevel, wordList, isNgram);
                
				if(detailLevel != DetailLevel.Min)
				{
					aWriter.WriteLine("<tr>");
					aWriter.WriteLine(html_head_col1);
					aWriter.WriteLine("</td>");

					aWriter.WriteLine(html_head_col2a);
					aWriter.WriteLine("</td>");

					aWriter.WriteLine(HtmlRendering.html_head_col2b);
					aWriter.WriteLine(getCmdStart(guid, "synPathLight"));
					// The full URL is cut in the middle to 80 characters, then broken into chunks
					// and encoded; it opens the same command as the site link.
					aWriter.WriteLine(HtmlRendering.breakLine(RenderUtils.shortenStringInMiddle(url, maxLenUrl)));
					aWriter.WriteLine(getLinkLaunchEnd());

					aWriter.WriteLine(html_newLine);
					aWriter.WriteLine("</td>");
					
					aWriter.WriteLine("</tr>");
				}
				aWriter.WriteLine("</table>");
				
				if(detailLevel != DetailLevel.Min)
				{
					aWriter.WriteLine(html_content_divider);
				}
			}
			catch(Exception ex)
			{
				Synopsis.Globals.Logging.errMsg("could not render surf history", ex);
			}

		}

		/// <summary>
		/// Writes the snippet row for history entries at Normal or Detail level. It uses the 10% +
		/// 10% + 60% + 20% grid of renderContentSurfhistory, so the text sits under the headline.
		/// </summary>
		private static void renderFileCorpus(StreamWriter aWriter, 
			string headline, string subtitle, uint fileSize, System.DateTime date,
			DetailLevel detailLevel, System.Collections.ArrayList wordList, bool isNgram)
		{
			if(detailLevel != DetailLevel.Min)
			{
				string subTitle;
				// getSnipplet encodes the text as it cuts and highlights it, so the subtitle is
				// passed in plain, as in renderContentEmail and renderContentFile.
				
				if(detailLevel == DetailLevel.Normal)
					subTitle = RenderUtils.getSnipplet(subtitle, num_chr_subtitle_normal, wordList, isNgram);
				else
					subTitle = RenderUtils.getSnipplet(subtitle, num_chr_subtitle_detail, wordList, isNgram);

				aWriter.WriteLine("<tr>");
				aWriter.WriteLine(html_head_col1);
				aWriter.WriteLine("</td>");

				aWriter.WriteLine(html_head_col2a);
				aWriter.WriteLine("</td>");

				aWriter.WriteLine(html_head_col2b);
				aWriter.WriteLine("<span class = \"synSubtitle\">");
				aWriter.WriteLine(subTitle);
				aWriter.WriteLine(html_highlightEndYellow);
				aWriter.WriteLine("</td>");
				
				aWriter.WriteLine("<td width=\"20%\" valign=\"top\"><p align=\"right\">");
				aWriter.WriteLine("</td>");
				aWriter.WriteLine("</tr>");
			}
		}

		/// <summary>
		/// Writes a file result. The first table holds one row: context icon, name link with size,
		/// the short folder link and the date. The folder link sits beside the name at Normal, in
		/// its own 30% column at Min, and is absent at Detail. A second table follows for the
		/// headline and snippet at Normal and Detail and for the full path at Detail.
		/// </summary>
		public static void renderContentFile(StreamWriter aWriter, GenericAddress adr, GenericAddress container,
			string headline, string subtitle, uint fileSize, FileType fileType,
			System.DateTime date, bool hasMoreLocs, DetailLevel detailLevel,
			System.Collections.ArrayList wordList, bool isNgram, ref System.Collections.Hashtable cmds)
		{
			try
			{
				
				// renew the links - to make this stuff work we need to generate new guids each time we create html code.               
				string guid;
				CmdLaunchAddress cmd;
				
				guid = Synopsis.Globals.MathUtils.generateGUID();
				cmd = new CmdLaunchAddress(adr);
				cmds.Add(guid, cmd);

				string containerGuid = Synopsis.Globals.MathUtils.generateGUID();
				CmdLaunchAddress containerCmd = new CmdLaunchAddress(container);
				cmds.Add(containerGuid, containerCmd);

				string contextGuid = Synopsis.Globals.MathUtils.generateGUID();
				CmdLaunchContextMenu contextCmd = new CmdLaunchContextMenu(adr, container);
				cmds.Add(contextGuid, contextCmd);

				// name and dir are plain location strings; they are encoded where they are
				// written, by HtmlEncode, breakLine or getCmdStart's tooltip.
				string name = RenderUtils.extractLocationString(adr);
				string dir  = RenderUtils.extractLocationString(container);

				aWriter.WriteLine(html_tablelayout);
				aWriter.WriteLine("<tr>");
				aWriter.WriteLine(html_head_col1);
				aWriter.WriteLine("<span class = \"synTop\">");
				aWriter.WriteLine(getCmdStart(contextGuid, "synTop", ContentAccess.getString("show_context")));

				aWriter.WriteLine(getImageTag(fileType));
				aWriter.WriteLine(getDelimiterTag());
				aWriter.WriteLine(getLinkLaunchEnd());
				aWriter.WriteLine(html_highlightEndYellow);
				aWriter.WriteLine("</td>");

				// At Min the centre is split into a 40% name cell and a 30% folder cell; otherwise
				// one wide cell holds the name, the size and the short folder.
				if(detailLevel == DetailLevel.Min)
					aWriter.WriteLine(html_head_col2aLong);
				else
					aWriter.WriteLine(html_head_col2);

				aWriter.WriteLine("<span class = \"synTop\">");
				// The tooltip gives folder and name together, e.g. dir docs and name a.txt give
				// docs a.txt.
				aWriter.WriteLine(getCmdStart(guid, "synTop", dir + " " + name));
				aWriter.WriteLine(WebUtility.HtmlEncode(name));
				aWriter.WriteLine(getLinkLaunchEnd());
				aWriter.WriteLine(html_highlightEndYellow);
				aWriter.WriteLine("<span class = \"synPath\">");
				// File size in brackets, as formatted by RenderUtils.fileSizeToString.
				aWriter.WriteLine("(" + RenderUtils.fileSizeToString(fileSize) + ")");
				aWriter.WriteLine(html_highlightEndYellow);

				// Detail leaves out the short folder here because the full path gets its own row
				// further down.
				if(detailLevel != DetailLevel.Detail)
				{
					if(detailLevel == DetailLevel.Min)
					{
						aWriter.WriteLine("</td>");
						aWriter.WriteLine(html_head_col2bLong);
					}

					aWriter.WriteLine("<span class = \"synPath\">");
					aWriter.WriteLine(getCmdStart(containerGuid, "synPath", dir));
					aWriter.WriteLine(HtmlRendering.breakLine(Synopsis.Globals.StringUtils.cutStringMiddle(dir, maxLenDirShort)));
					aWriter.WriteLine(getLinkLaunchEnd());
					aWriter.WriteLine(html_highlightEndYellow);
				}
				aWriter.WriteLine("</td>");
				
				aWriter.WriteLine("<td width=\"20%\" valign=\"top\"><p align=\"right\">");
				aWriter.WriteLine("<span class = \"synDate\">");
				aWriter.WriteLine(date.ToShortDateString());

				aWriter.WriteLine(html_highlightEndYellow);
				aWriter.WriteLine("</td>");
				aWriter.WriteLine("</tr>");
				
				// The first table is closed and a second one opened for the remaining rows; at Min
				// it gets no rows and is closed right after.
				aWriter.WriteLine("</table>");
				aWriter.WriteLine(html_tablelayout);
				

				// Headline row, wrapped at 30 characters and highlighted, written only outside
				// Min.
				if(detailLevel != DetailLevel.Min)
				{
					//headline
					aWriter.WriteLine("<tr>");
					aWriter.WriteLine(html_head_col1);
					aWriter.WriteLine("</td>");

					aWriter.WriteLine(html_head_col2);
					aWriter.WriteLine("<span class = \"synHeadline\">");
					aWriter.WriteLine(RenderUtils.highlightWords(HtmlRendering.breakLines(headline, maxCharCenterInLineUntilBreak), 
						wordList, isNgram));
					aWriter.WriteLine(html_highlightEndYellow);
					aWriter.WriteLine("</td>");
			
					aWriter.WriteLine("</tr>");
				}

				// corpus
				if(detailLevel != DetailLevel.Min)
				{
					string subTitle;
					if(detailLevel == DetailLevel.Normal)
						subTitle = RenderUtils.getSnipplet(subtitle, num_chr_subtitle_normal, wordList, isNgram);
					else
						subTitle = RenderUtils.getSnipplet(subtitle, num_chr_subtitle_detail, wordList, isNgram);

					aWriter.WriteLine("<tr>");
					aWriter.WriteLine(html_head_col1);
					aWriter.WriteLine("</td>");

					aWriter.WriteLine(html_head_col2);
					aWriter.WriteLine("<span class = \"synSubtitle\">");
					aWriter.WriteLine(subTitle);

					aWriter.WriteLine(html_highlightEndYellow);
					aWriter.WriteLine("</td>");
					aWriter.WriteLine("<td width=\"20%\" valign=\"top\"><p align=\"right\">");
					aWriter.WriteLine("</td>");
					aWriter.WriteLine("</tr>");

				}

				// complete file path: (in detail mode only)
				if(detailLevel == DetailLevel.Detail)
				{
					// Full folder path row at Detail. It links to the container command and shows
					// an address-type icon when a container exists.
					aWriter.WriteLine("<tr>");
					aWriter.WriteLine(html_head_col1);
					aWriter.WriteLine("</td>");
					aWriter.WriteLine(HtmlRendering.html_head_col2);
					aWriter.WriteLine(getCmdStart(containerGuid, "synPath"));
					
					if(container != null)
						aWriter.WriteLine("  <img border=\"0\" src=\"" + getFolderLightPath(container.getAddressType()) + "\" >");

					aWriter.WriteLine(HtmlRendering.breakLine(dir));
					aWriter.WriteLine(getLinkLaunchEnd());
					aWriter.WriteLine(html_newLine);

					aWriter.WriteLine("</td>");
					aWriter.WriteLine("</tr>");
				}
				aWriter.WriteLine("</table>");
				
				if(detailLevel != DetailLevel.Min)
				{
					aWriter.WriteLine(html_content_divider);
				}
			}
			catch(Exception ex)
			{
				Synopsis.Globals.Logging.errMsg("rendering content file", ex);
				try
				{
					aWriter.WriteLine("</table>");
				}
				catch(Exception ex2)
				{
					Synopsis.Globals.Logging.errMsg("attempted to write end table, but not succesful", ex2);
				}
			}
		}

		private static string getImageNextEnabled()
		{
			return "<img border=\"0\" src=\"" + getNextEnabledPath() + "\">"; 
		}

		private static string getImagePrevEnabled()
		{
			return "<img border=\"0\" src=\"" + getPrevEnabledPath() + "\">"; 
		}

		private static string getImageNewMail()
		{
			return "<img border=\"0\" src=\"" + getNewMailPath() + "\">"; 
		}

		/// <summary>
		/// Thumbnail paths come from the caller, so they are HTML-encoded for the src attribute;
		/// icon paths built in this class are written as they are.
		/// </summary>
		private static string getImageThumbnail(string path)
		{
			return "<img border=\"1\" src=\"" + WebUtility.HtmlEncode(path) + "\">"; 
		}

		/// <summary>
		/// Image for a detail-level switch; enabled picks the clickable or the disabled variant.
		/// </summary>
		private static string getImageShowDetail(DetailLevel level, bool enabled)
		{
			return "<img border=\"0\" src=\"" + getShowDetailPath(level, enabled) + "\" >";
		}

		private static string getImageSurfhistory(string sourceDom)
		{
			return "<img border=\"0\" src=\"" + 
				getHistoryImagePath(convertSiteToSiteType(sourceDom)) + "\">";
		}

		/// <summary>
		/// Maps a site abstract to a known site by comparing the whole string while ignoring case:
		/// Google and YAHOO match, but google.com does not and becomes Other.
		/// </summary>
		private static Synopsis.Globals.KnownInternetSite convertSiteToSiteType(string site)
		{
			if(string.Compare(site, "google", true) == 0)
				return Synopsis.Globals.KnownInternetSite.Google;
			else if(string.Compare(site, "yahoo", true) == 0)
				return Synopsis.Globals.KnownInternetSite.Yahoo;
			else
				return Synopsis.Globals.KnownInternetSite.Other;
		}

		private static string getFileNameImage()
		{
			return "<img border=\"0\" src=\"" + getFileNameImagePath() + "\">"; 
		}
		
		private static string getImageTag(FileType type)
		{
			return "<img border=\"0\" src=\"" + getImagePath(type) + "\">"; 
		}

		private static string getEmailImageTag(EmailObjectType type)
		{
			return "<img border=\"0\" src=\"" + getEmailImagePath(type) + "\">"; 
		}

		private static string getDelimiterTag()
		{
			return "<img border=\"0\" src=\"" + getDelimiterPath() + "\">"; 
		}

		private static string getHasAttachmentTag(int numAttach)
		{
			return "<img border=\"0\" src=\"" + getHasAttachmentPath(numAttach) + "\">"; 
		}

		/// <summary>
		/// Icon path for a file type under ConfigMgr.pathIcons(). A type not listed logs an error
		/// and returns an empty path, which gives an img with an empty source.
		/// </summary>
		private static string getImagePath(FileType type)
		{
			switch(type)
			{
				case FileType.TXT :
					return Path.Combine(ConfigMgr.pathIcons(), iconTxt);
				case FileType.DOC :
					return Path.Combine(ConfigMgr.pathIcons(), iconDoc);
				case FileType.XLS :
					return Path.Combine(ConfigMgr.pathIcons(), iconXls);
				case FileType.PPT :
					return Path.Combine(ConfigMgr.pathIcons(), iconPpt);
				case FileType.MP3 :
					return Path.Combine(ConfigMgr.pathIcons(), iconMp3);
				case FileType.URL :
					return Path.Combine(ConfigMgr.pathIcons(), iconUrl);
				case FileType.HTM :
					return Path.Combine(ConfigMgr.pathIcons(), iconHtm);
				case FileType.PDF :
					return Path.Combine(ConfigMgr.pathIcons(), iconPdf);
			}
			Synopsis.Globals.Logging.errMsg("requested unknown file type", null);
			return string.Empty;
		}

		private static string getNewMailPath()
		{
			return Path.Combine(ConfigMgr.pathIcons(), iconNewMail);
		}

		private static string getNextEnabledPath()
		{
			return Path.Combine(ConfigMgr.pathIcons(), iconNextEnabled);
		}

		private static string getPrevEnabledPath()
		{
			return Path.Combine(ConfigMgr.pathIcons(), iconPrevEnabled);
		}

		/// <summary>
		/// Google and Yahoo get their own icons; every other value, including Other, gets the
		/// generic one.
		/// </summary>
		private static string getHistoryImagePath(Synopsis.Globals.KnownInternetSite type)
		{
			switch(type)
			{
				case Synopsis.Globals.KnownInternetSite.Google:
					return Path.Combine(ConfigMgr.pathIcons(), iconSurfGoogle);
				case Synopsis.Globals.KnownInternetSite.Yahoo:
					return Path.Combine(ConfigMgr.pathIcons(), iconSurfYahoo);
				default:
					return Path.Combine(ConfigMgr.pathIcons(), iconSurfGeneric);
			}
		}

		private static string getFileNameImagePath()
		{
			return Path.Combine(ConfigMgr.pathIcons(), iconFileName);
		}

		private static string getDelimiterPath()
		{
			return Path.Combine(ConfigMgr.pathIcons(), iconDelimiter);
		}

		/// <summary>
		/// Icon for the four mail item types; any other value logs an error and returns an empty
		/// path.
		/// </summary>
		private static string getEmailImagePath(EmailObjectType type)
		{
			switch(type)
			{
				case EmailObjectType.Msg :
					return Path.Combine(ConfigMgr.pathIcons(), iconMsg);
				case EmailObjectType.Contact :
					return Path.Combine(ConfigMgr.pathIcons(), iconContact);
				case EmailObjectType.Note :
					return Path.Combine(ConfigMgr.pathIcons(), iconNote);
				case EmailObjectType.Task :
					return Path.Combine(ConfigMgr.pathIcons(), iconTask);
			}
			Synopsis.Globals.Logging.errMsg("requested unknown email type", null);
			return string.Empty;
		}

		/// <summary>
		/// Icon for related containers: FileDirectory, OutlookFolder and Url are mapped, and any
		/// other address type gets an empty path without logging.
		/// </summary>
		private static string getRelatedFolderLightPath(AddressType adrType)
		{
			switch(adrType)
			{
				case AddressType.FileDirectory:
					return Path.Combine(ConfigMgr.pathIcons(), iconRelatedFolderLight);
				case AddressType.OutlookFolder:
					return Path.Combine(ConfigMgr.pathIcons(), iconRelatedEmailLight);
				case AddressType.Url:
					return Path.Combine(ConfigMgr.pathIcons(), iconRelatedUrl);
			}
			return string.Empty;
		}

		private static string getRelatedTimeSlotPath()
		{
			return Path.Combine(ConfigMgr.pathIcons(), iconRelatedTimeSlot);
		}

		private static string getUnknownPreviewPath()
		{
			return Path.Combine(ConfigMgr.pathIcons(), iconUnknownPreview);
		}
		
		private static string getShowDetailPath(DetailLevel level, bool enabled)
		{
			return Path.Combine(ConfigMgr.pathIcons(), getShowDetailIcon(level, enabled));
		}

		/// <summary>
		/// Icon name from level and state: Normal enabled gives detail_m_e.bmp, Detail disabled
		/// gives detail_l_d.bmp. A level outside the three gives an empty name, so the combined
		/// path is just the icon folder.
		/// </summary>
		private static string getShowDetailIcon(DetailLevel level, bool enabled)
		{
			if(enabled)
			{
				switch(level)
				{
					case DetailLevel.Min:
						return iconDetail_s_e;
					case DetailLevel.Normal:
						return iconDetail_m_e;
					case DetailLevel.Detail:
						return iconDetail_l_e;
				}
			}
			else
			{
				switch(level)
				{
					case DetailLevel.Min:
						return iconDetail_s_d;
					case DetailLevel.Normal:
						return iconDetail_m_d;
					case DetailLevel.Detail:
						return iconDetail_l_d;
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Folder icon for a container: FileDirectory, Outlook and OutlookFolder are mapped, and
		/// other types, including Url, get an empty path.
		/// </summary>
		private static string getFolderLightPath(AddressType adrType)
		{
			switch(adrType)
			{
				case AddressType.FileDirectory:
					return Path.Combine(ConfigMgr.pathIcons(), iconFolderLight);
				case AddressType.Outlook:
					return Path.Combine(ConfigMgr.pathIcons(), iconEmailLight);
				case AddressType.OutlookFolder:
					return Path.Combine(ConfigMgr.pathIcons(), iconEmailFolderLight);
			}
			return string.Empty;
		}

		/// <summary>
		/// Only called with a positive count; exactly 1 gives the single icon and any higher count
		/// the plural one.
		/// </summary>
		private static string getHasAttachmentPath(int numAttach)
		{
			if(numAttach == 1)
				return Path.Combine(ConfigMgr.pathIcons(), iconHasAttachment);
			else
				return Path.Combine(ConfigMgr.pathIcons(), iconHasAttachments);
		}

		/// <summary>
		/// Opening anchor for a command: the href is encode_AppCommand plus the GUID, and the CLASS
		/// attribute is left out when linkClass is null or empty. For GUID abc and class synTop,
		/// the anchor's href ends in abc and it carries CLASS synTop.
		/// </summary>
		private static string getCmdStart(string guid, string linkClass)
		{
			if(linkClass != null && linkClass != string.Empty)
				return @"<a href = """ + HtmlRendering.encodeCmd(guid) + @""" CLASS = """ + linkClass + @""">"; 
			else
				return @"<a href = """ + HtmlRendering.encodeCmd(guid) + @""">"; 
		}

		/// <summary>
		/// Like the two-argument form but with a TITLE tooltip, which is HTML-encoded here so
		/// folder and file names can be passed raw; the CLASS attribute is written whatever
		/// linkClass holds.
		/// </summary>
		private static string getCmdStart(string guid, string linkClass, string title)
		{
				return @"<a href = """ + HtmlRendering.encodeCmd(guid) + @""" CLASS = """ + linkClass + @""" TITLE = """ + WebUtility.HtmlEncode(title) + @""">"; 
		}

		private static string getLinkLaunchEnd()
		{
			return "</a>"; 
		}

		/// <summary>
		/// Breaks a string into chunks of about 30 characters, then HTML-encodes it. Breaking works
		/// on the raw text, so an ampersand counts as one character before it becomes an entity.
		/// </summary>
		private static string breakLine(string aString)
		{
			return WebUtility.HtmlEncode(breakLines(aString, maxCharCenterInLineUntilBreak));
		}

		#region break lines

		/// <summary>
		/// Inserts spaces so that no run without whitespace grows much beyond maxLen. Characters
		/// are collected from collBegin, and whitespace flushes the run. Once a run reaches maxLen
		/// + 1 characters, it is cut after its last non-alphanumeric character if there is one,
		/// otherwise right there. With maxLen 5, abc/defghij becomes abc/ defghi j: a cut after the
		/// slash, then a six-character cut without punctuation.
		/// </summary>
		private static string breakLines(string aInput, int maxLen){
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			// int.MinValue marks that the current run holds no punctuation yet.
			int lastBreak = int.MinValue;
			char chr;
			int collBegin = 0;
			// The appended space makes the whitespace branch flush the last run, and the final
			// character of the output is removed again at the end. A null input becomes a lone
			// space and yields an empty string.
			string input = aInput + ' ';

			for (int i = 0; i < input.Length; ++i){
				chr = input[i];
				// Whitespace ends a run and is kept in the output, so existing spaces and tabs
				// stay where they were.
				if (char.IsWhiteSpace(chr)){
					sb.Append(input.Substring(collBegin, i-collBegin+1));
					collBegin = i + 1;
					lastBreak = int.MinValue;
				}else{
					// Any character that is neither a letter nor a digit, such as a backslash,
					// slash or dot, is remembered as the preferred cut point.
					if (!char.IsLetterOrDigit(chr)){
						lastBreak = i;
					}
					// The run length is i - collBegin + 1, so the cut happens when the run reaches
					// maxLen + 1 characters.
					if (i - collBegin >= maxLen){
						if (lastBreak == int.MinValue){
							sb.Append(input.Substring(collBegin, i-collBegin+1));
							sb.Append(" ");
							collBegin = i + 1;
							lastBreak = int.MinValue;
						}else{
							// Cutting after the punctuation keeps it at the end of the first
							// chunk. The characters after it start the next run, which the loop
							// keeps checking against maxLen.
							sb.Append(input.Substring(collBegin, lastBreak-collBegin+1));
							sb.Append(" ");
							collBegin = lastBreak + 1;
							lastBreak = int.MinValue;
						}
					}
				}
			}

			string output = sb.ToString();
			// Drops the trailing character, which is always the space appended to the input above.
			return output.Substring(0, output.Length - 1);
		}
		#endregion

		/// <summary>
		/// Builds the href for a command key; the same GUID must be the key under which the command
		/// was added to cmds.
		/// </summary>
		private static string encodeCmd(string guid)
		{
			return HtmlRendering.encode_AppCommand + guid;
		}

		private static string html_style_import(int size)
		{
			return @"@import """ + default_stylesheet(size) + @"""; ";
		}
		
		/// <summary>
		/// Stylesheet for a size index: 0, 1 and 2 map to their own files, and any other value uses
		/// synopsis1.css.
		/// </summary>
		private static string default_stylesheet(int size)
		{
			switch(size)
			{
				case 0:
					return "synopsis0.css";
				case 1:
					return "synopsis1.css";
				case 2:
					return "synopsis2.css";
			}
			return "synopsis1.css";
		}
	}
}
