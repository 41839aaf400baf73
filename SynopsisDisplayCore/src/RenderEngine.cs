/*
 * Writes an HTML result page from packed 64-bit result words. Each word holds the content type in
 * bits 60–63 and a date in bits 40–59; an identifier, a flag and a manager number sit in the low
 * bits. render first records, for each content type, the highest index where that type occurs. It
 * then walks the 16 types in layout.renderOrder. For each type that has items to show, it reads
 * metadata, location, thumbnail and abstract through SearchAggregator, downward from that index,
 * and passes them to HtmlRendering. Time slots and related locations follow each section.
 */
using System;
using System.IO;
using System.Collections;
using Synopsis.Globals;
using Synopsis.SearchCore;

namespace Synopsis.DisplayCore	
{
	/// <summary>
	/// Summary description for RenderEngine.
	/// assumes that search results are sorted according to type rank.
	/// assumes that list of results is in a 2 dimensional data structure
	/// </summary>
	public partial class RenderEngine
	{
		const int numElemConsiderForRelated=100;
		const int hashSize=256;
		const int numResultsCompressed=0;
		const int numResultsNormal=2;
		const int numResultsDetail=6;
		
		public RenderEngine()
		{
		}
		/// <summary>
		/// Maps a detail level to a count; COMPRESSED and any unlisted level both give 0.
		/// </summary>
		private static int numRelatedDisplayFromDetailLevel(DetailLevel level)
		{
			switch (level)
			{
				case DetailLevel.COMPRESSED:
					return numResultsCompressed;
				case DetailLevel.NORMAL:
					return numResultsNormal;
				case DetailLevel.DETAIL:
					return numResultsDetail;
			}
			return 0;
		}
		private static void renderTimeSlots(StreamWriter aWriter, 
											ref Hashtable commands,
											ulong[] results,
											int from,
											int numItems,
											DetailLevel detailLevel,
											SlotterMgr mgr,
											byte contentType)
		{
			// Dates are fed to the slotter for up to numElemConsiderForSlots items, read downward
			// from index from. Example: from 50 and numItems 3 with a larger limit give start 48,
			// so indices 50, 49 and 48 are read. Slots are rendered only when more than one comes
			// back.
			if (numItems>1) 
			{
				int start=System.Math.Min(numItems,RenderUtils.numElemConsiderForSlots);
				start=from-start+1;
				for(int i=from;i>=start;i--)
				{
					// The 20 bits from bit 40 upward hold the date value that MathUtils.longToDate
					// converts.
					DateTime actDate=MathUtils.longToDate((long)(results[i] >> 40) & 1048575L);
					mgr.processDate(actDate);
				}
				ArrayList timeSlots=mgr.allRes(contentType);
				if (timeSlots!=null && timeSlots.Count>1) HtmlRendering.renderContentTimeSlots(aWriter,timeSlots,ref commands);
			}
		}
		public static void render(StreamWriter writer,
											int cssSize,
											ref Hashtable commands,
											PageLayout layout,
											ulong[] results,
											int numRes,
											
											int[] searchStats,
											ArrayList wordList,
											SearchAggregator agg,
											Breadcrumbs crumbs,
											bool isNgramSearch,
											bool doRenderTimeSlots)
		{
			try
			{				
				//create robust strings only once :) and reuse it....
				byte[] contentBuf=new byte[16384];
			
				//take the items we've got or we have to present information for
				byte[] renderOrder=layout.renderOrder;
				int[] numDisplayItems=layout.numDisplayItems;
				int[] displayFromItemUser=layout.displayFromItemUser;
				int[] displayFromItemInternal=layout.displayFromItemInternal;
				DetailLevel [] detailLevels=layout.detailLevels;
				//ensure that commands contains something
				if (commands==null)
				{
					commands=new Hashtable();
				}
				
				//build contentType array for quick access
				int[] startPosContentTypeSorted=new int[16];
				// 255 cannot be a 4-bit content type, so the first result always records its type.
				// Walking downward, each type's stored index is the highest of its block. Types
				// with no results keep 0.
				byte aContentType=255;
				for (int i=numRes-1;i>=0;i--)
				{
					byte actContentType=(byte) (results[i] >> 60);
					if (actContentType!=aContentType)
					{
						startPosContentTypeSorted[actContentType]=i;
						aContentType=actContentType;
					}
				}

				//init page
				HtmlRendering.renderPageStart(writer,ref commands,cssSize);
				HtmlRendering.renderBreadcrumbs(writer,crumbs,ref commands);			
				if (numRes>0) 
				{
					SlotterMgr aSlotterMgr=new SlotterMgr();
					//now iterate over all contenttypes decending
					for (int aCounter=0;aCounter<=15;aCounter++)
					{
						int actContentTypeOrder=renderOrder[aCounter];
						int numItemsNotAvailable=0;
						//items that cannot be displayed are cropped from the display
						int numItemsUserDestination=Math.Min(numDisplayItems[actContentTypeOrder],
															searchStats[actContentTypeOrder]-displayFromItemInternal[actContentTypeOrder]);
						if (numItemsUserDestination<0) numItemsUserDestination=0;
														
						//is there something?
						if (numItemsUserDestination>0)
						{
							string sectionId;
							HtmlRendering.renderSectionStart(writer,detailLevels[actContentTypeOrder],actContentTypeOrder,
																searchStats[actContentTypeOrder],
																displayFromItemUser[actContentTypeOrder], 
																displayFromItemInternal[actContentTypeOrder],
																numItemsUserDestination,
																numDisplayItems[actContentTypeOrder],
																ref commands,out sectionId);
														
							int numItemsSeen=0;
							int actUnsatItems=0; //count the unsatisfying number of items to be displayed
							int counter_beyond=startPosContentTypeSorted[actContentTypeOrder]-displayFromItemInternal[actContentTypeOrder];
							// The lower bound moves down each time actUnsatItems grows, so skipped
							// items are replaced by further ones, but never past the type's total
							// count. Example: start 40, offset 0, 2 wanted, 10 hits: indices 40
							// and 39 are read; if 39 is skipped, the bound becomes 37 and 38 is
							// read too.
							for (; counter_beyond>startPosContentTypeSorted[actContentTypeOrder]-Math.Min(displayFromItemInternal[actContentTypeOrder]+numItemsUserDestination+actUnsatItems,searchStats[actContentTypeOrder]);counter_beyond--)
							{
								numItemsSeen++;
								// Bits 8–39 give contentID, bits 0–5 searchMgrNum, and bit 7 the
								// flag SearchMgr sets for an item with several locations.
								uint contentID=(uint)((results[counter_beyond] & 1099511627520ul) >> 8);
								byte searchMgrNum=(byte) (results[counter_beyond] & 63ul);
								GenericAddress aKeyAddress=null;
								GenericAddress container=null;
								bool hasMoreLocs=(results[counter_beyond] & 128ul)!=0;
									
								//read info for the item to be rendered in this iteration
								DateTime date=new DateTime(0);
								int docExtension=0;
								uint fileSize=0;
								int aAttach=0;
								EmailObjectType aEmObjType=EmailObjectType.EMAIL_OBJECT_TYPE_UNKNOWN;
									
								// If a read fails, the error is logged and the defaults above
								// stay, so the item is still rendered.
								if (ContentUtils.isFile(actContentTypeOrder))
								{
									if (agg.readInfoFile(contentID,out date,out docExtension,out fileSize,searchMgrNum)==false)
									{
										Logging.errMsg("could not read file info corr", null);
									}
								}
								else if (actContentTypeOrder==(int)ContentType.FIREFOXHISTORY)
								{
									if (agg.readInfoSurfhistory(contentID,out date,out fileSize,searchMgrNum)==false)
									{
										Logging.errMsg("could not read filename info corr",null);
									}
								}
								else if (actContentTypeOrder==(int)ContentType.FILENAME_ONLY)
								{
									if (agg.readInfoFilename(contentID,out date,searchMgrNum)==false)
									{
										Logging.errMsg("could not read filename info corr",null);
									}
								}
								else if (actContentTypeOrder==(int)ContentType.EMAIL_MESSAGE || actContentTypeOrder==(int)ContentType.EMAIL_FILE)
								{
									if (agg.readInfoEmail(contentID,out date,out aEmObjType,out aAttach,searchMgrNum)==false)
									{
										Logging.errMsg("could not read email info corr", null);
									}
								}
								else if (actContentTypeOrder==(int)ContentType.EMAIL_ADR)
								{
									if (agg.readInfoEmailAdr(contentID,out date,searchMgrNum)==false)
									{
										Logging.errMsg("could not read email adr info corr", null);
									}
								}

								bool locationMissing=false;
								bool showRestrictedAccess=false;
								// Filled by readLocationInfo and passed on to the thumbnail and
								// abstract reads.
								byte[] key = null;
								if (ContentUtils.hasLocation(actContentTypeOrder) && actContentTypeOrder!=(int)ContentType.FIREFOXHISTORY &&
									agg.readLocationInfo(contentID,out aKeyAddress,out container,searchMgrNum,out key)==false)
								{	
									// Without location info, items with several locations are still
									// shown as restricted. The others are skipped and counted, and
									// the loop fetches a replacement.
									if (hasMoreLocs==true)
									{
										showRestrictedAccess=true;
									}
									else
									{
										locationMissing=true;
										numItemsNotAvailable++;
										actUnsatItems++;
									}
									// A restricted item is rendered without an address.
									aKeyAddress=null;
								}

								String headline=String.Empty,subtitle=String.Empty,sender=String.Empty,recipient=String.Empty,url=String.Empty;
								String thumbnailPath=String.Empty;
								if (ContentUtils.hasThumbnail(actContentTypeOrder))
								{
									// COMPRESSED and NORMAL sections ask for a reduced thumbnail.
									bool isReducedDetail=detailLevels[actContentTypeOrder]==DetailLevel.COMPRESSED || detailLevels[actContentTypeOrder]==DetailLevel.NORMAL;
									if (agg.readThumbnailPath(contentID,ref contentBuf,out thumbnailPath,isReducedDetail,searchMgrNum,key)==false || thumbnailPath==null)
									{
										thumbnailPath=String.Empty;
									}
								}
								// The abstract is read only when the location is known. If
								// decoding fails, headline, subtitle, sender and recipient are
								// blanked.
								if (ContentUtils.hasAbstract(actContentTypeOrder) && showRestrictedAccess==false && locationMissing==false)
								{
									int abstrLength=agg.readAbstract(contentID,ref contentBuf,searchMgrNum,key);
									if (AbstractMgrBase.decodeAbstract(ref contentBuf,abstrLength,out headline,out subtitle,out sender,out recipient,out url)==false)
									{
										sender=String.Empty;
										recipient=String.Empty;
										headline=String.Empty;
										subtitle=String.Empty;
									}
								}
								else if (ContentUtils.hasAbstract(actContentTypeOrder))
								{
									// Restricted items get localized placeholder texts in place of
									// their abstract.
									if (showRestrictedAccess==true)
									{
										headline=ContentAccess.getString("restrictedAccessHead");
										subtitle=ContentAccess.getString("restrictedAccessSub");
									}
								}
									
								//now prepare rendering! :)
								if (locationMissing==false)
								{
									// Skipped items render nothing here. Content types for which
									// ContentUtils.isFile holds are rendered by the branch below.
									switch (actContentTypeOrder)
									{
										case (int)ContentType.FILENAME_ONLY:
										{
											HtmlRendering.renderContentFileName(writer,aKeyAddress,container,date,wordList,detailLevels[actContentTypeOrder],isNgramSearch, ref commands);
											break;
										}
										case (int)ContentType.EMAIL_MESSAGE:
										{
											HtmlRendering.renderContentEmail(writer,aKeyAddress,container,headline,subtitle,sender,recipient, 
																			date,aAttach,aEmObjType,detailLevels[actContentTypeOrder],
																			wordList,isNgramSearch, ref commands);
											break;
										}
										case (int)ContentType.EMAIL_ADR:
										{
											HtmlRendering.renderContentEmailAdr(writer,headline,date,
																				wordList,detailLevels[actContentTypeOrder],isNgramSearch, ref commands);
											break;
										}
										case (int)ContentType.PIC_FILE:
										{
											HtmlRendering.renderContentPic(writer,aKeyAddress,container,thumbnailPath,
																			wordList,detailLevels[actContentTypeOrder], ref commands);
											break;
										}
										case (int)ContentType.PICASA_FILE:
										{
											HtmlRendering.renderContentPicasa(writer,aKeyAddress,container,headline,
																			date,wordList,detailLevels[actContentTypeOrder],isNgramSearch, ref commands);
											break;
										}
										case (int)ContentType.EMAIL_FILE:
										{
											HtmlRendering.renderContentEmail(writer,aKeyAddress,container,headline,subtitle,sender,recipient, 
																			date,aAttach,aEmObjType,detailLevels[actContentTypeOrder],
																			wordList,isNgramSearch, ref commands);
											break;
										}
										case (int)ContentType.FIREFOXHISTORY:
										{
											HtmlRendering.renderContentSurfhistory(writer,headline,subtitle,url,fileSize,
																			date,detailLevels[actContentTypeOrder],wordList,isNgramSearch, ref commands);
											break;
										}
									}
									if (ContentUtils.isFile(actContentTypeOrder))
									{
										HtmlRendering.renderContentFile(writer,aKeyAddress,container,headline,subtitle,fileSize,(FileType) docExtension,date,hasMoreLocs,detailLevels[actContentTypeOrder],wordList,isNgramSearch, ref commands);
									}
								}
							}//end display each item

							// The command stored under sectionId gets the number of positions this
							// loop moved down from the type's start, skipped items and offset
							// included. Example: start 40, offset 0, indices 40 and 39 read leaves
							// counter_beyond at 38, so showFromArrayPos becomes 2.
							if (sectionId!=string.Empty && sectionId!=null)
							{
								//we got into the if so the index was valid
								int aFromPos=startPosContentTypeSorted[actContentTypeOrder]-counter_beyond;
								Synopsis.DisplayCore.CmdShowItemsFrom aDescr=(Synopsis.DisplayCore.CmdShowItemsFrom) commands[sectionId];
								aDescr.showFromArrayPos=aFromPos;
							}
								
							// Items after those shown, not counting those before the offset.
							int numItemsToFind=searchStats[actContentTypeOrder]-displayFromItemInternal[actContentTypeOrder]-numItemsSeen;
							//close div
							HtmlRendering.renderSectionEnd(writer,detailLevels[actContentTypeOrder],actContentTypeOrder,numItemsNotAvailable,numItemsToFind,
														   ref commands);
						
							if (doRenderTimeSlots == true)
							{
								// The slotter is reset per section so dates do not carry over
								// between content types. Time slots are built from the type's
								// whole hit count, not only the items shown.
								aSlotterMgr.reset();
								renderTimeSlots(writer,
									ref commands,results,startPosContentTypeSorted[actContentTypeOrder],
									searchStats[actContentTypeOrder],
									detailLevels[actContentTypeOrder],
									aSlotterMgr,(byte)actContentTypeOrder);
							}

							// Related locations are rendered only for these five content types.
							if (actContentTypeOrder==(int)ContentType.PIC_FILE || actContentTypeOrder==(int)ContentType.FILENAME_ONLY ||
								actContentTypeOrder==(int)ContentType.REGULAR_FILE || actContentTypeOrder==(int)ContentType.EMAIL_MESSAGE ||
								actContentTypeOrder==(int)ContentType.FIREFOXHISTORY)
							{
								renderRelatedLocs(writer,ref commands,results,startPosContentTypeSorted[actContentTypeOrder],
									searchStats[actContentTypeOrder],detailLevels[actContentTypeOrder],agg);
							}
						}
					}
				}
				// The page end is written even when there are no results.
				HtmlRendering.renderPageEnd(writer,ref commands);
			}
			catch (Exception e)
			{
				// An exception leaves the page as far as it was written. The finally block closes
				// the aggregator's temporary streams in every case.
				Logging.errMsg("severe err in render", e);
			}
			finally
			{
				agg.closeTempStreams();
			}
		}

	}
}
