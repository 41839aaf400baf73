/*
 * Holds per-content-type display settings for a results page: render order, item counts, starting
 * offsets and detail levels, each array indexed by content type, plus a flag for rendering time
 * slots. DefaultLayout fills them from UIUtils defaults, and getCopy duplicates them element by
 * element. The other methods step or set the values for all types or for one type. Each of them
 * returns quietly when its array is null and logs, rather than throws, on any exception such as an
 * out-of-range content type.
 */
using System;
using Synopsis.Globals;
using Synopsis.SearchCore;

namespace Synopsis.DisplayCore
{
	/// <summary>
	/// Summary description for PageLayout.
	/// </summary>
	public class PageLayout
	{
		public byte[] renderOrder;
		public int[] numDisplayItems;
		public int[] displayFromItemUser; // starting element in a certain type of displayed results, for the user to see
		public int[] displayFromItemInternal; // starting element in a certain type of displayed results, REAL INDEX - for console guis etc
		public DetailLevel[] detailLevels;
		public bool renderTimeSlots;


		public PageLayout()
		{
		}

		/// <summary>
		/// Every array is sized and copied using renderOrder.Length, so each must be non-null and
		/// at least as long as renderOrder.
		/// </summary>
		public PageLayout getCopy()
		{
			PageLayout p = new PageLayout();
			p.renderOrder = new byte[renderOrder.Length];
			p.numDisplayItems = new int[numDisplayItems.Length];
			p.displayFromItemUser = new int[displayFromItemUser.Length];
			p.displayFromItemInternal = new int[displayFromItemInternal.Length];
			p.detailLevels = new DetailLevel[detailLevels.Length];
			for(int i=0;i<renderOrder.Length;i++)
			{
				p.renderOrder[i] = renderOrder[i];
				p.numDisplayItems[i] = numDisplayItems[i];
				p.displayFromItemInternal[i] = displayFromItemInternal[i];
				p.displayFromItemUser[i] = displayFromItemUser[i];
				p.detailLevels[i] = detailLevels[i];
			}
			p.renderTimeSlots = renderTimeSlots;
			return p;
		}

		public static PageLayout DefaultLayout()
		{
			PageLayout p = new PageLayout();
			p.renderOrder = UIUtils.getRenderOrderDefault();
			p.numDisplayItems = UIUtils.getMaxItemsPerContentType();
			p.detailLevels = UIUtils.getDefaultDetailLevel();
			p.displayFromItemUser = UIUtils.getDisplayFromDefault();
			// displayFromItemUser and displayFromItemInternal start from the same defaults.
			// SetNumberItemsShownFrom can later set them to different values.
			p.displayFromItemInternal = UIUtils.getDisplayFromDefault();
			p.renderTimeSlots = true;
			return p;
		}

		public void SetDetailLevel(int contentType, DetailLevel level)
		{
			try
			{
				if(this.detailLevels==null)
					return;
				this.detailLevels[contentType] = level;
			}
			catch(Exception e)
			{
				Logging.errMsg("could not change detail level ex",e);
			}
		}

		public void SetDetailLevel(DetailLevel level)
		{
			try
			{
				if(this.detailLevels==null)
					return;
				for(int i=detailLevels.GetLowerBound(0);i<=detailLevels.GetUpperBound(0);i++)
				{
					this.detailLevels[i] = level;
				}
			}
			catch(Exception e)
			{
				Logging.errMsg("could not change detail level ",e);
			}
		}


		/// <summary>
		/// Moves each type up one level, NORMAL to MAX and MAX to SUPER. SUPER and any other level
		/// stay as they are.
		/// </summary>
		public void IncreaseDetailLevel()
		{
			try
			{
				if(this.detailLevels==null)
					return;
				for(int i=detailLevels.GetLowerBound(0);i<=detailLevels.GetUpperBound(0);i++)
				{
					DetailLevel level = this.detailLevels[i];
					switch(level)
					{
						case DetailLevel.NORMAL_DETAIL:{
														   this.detailLevels[i] = DetailLevel.MAX_DETAIL;
														   break;}
						case DetailLevel.MAX_DETAIL:{
														this.detailLevels[i] = DetailLevel.SUPER_DETAIL;
														break;}

						default:break;
					}

				}
			}
			catch(Exception e)
			{
				Logging.errMsg("could not change detail level ",e);
			}
		}

		/// <summary>
		/// Reverses IncreaseDetailLevel: SUPER goes to MAX and MAX to NORMAL, while other levels
		/// are unchanged.
		/// </summary>
		public void DecreaseDetailLevel()
		{
			try
			{
				if(this.detailLevels==null)
					return;
				for(int i=detailLevels.GetLowerBound(0);i<=detailLevels.GetUpperBound(0);i++)
				{
					DetailLevel level = this.detailLevels[i];
					switch(level)
					{
						case DetailLevel.SUPER_DETAIL:{
														   this.detailLevels[i] = DetailLevel.MAX_DETAIL;
														   break;}
						case DetailLevel.MAX_DETAIL:{
														this.detailLevels[i] = DetailLevel.NORMAL_DETAIL;
														break;}

						default:break;
					}

				}
			}
			catch(Exception e)
			{
				Logging.errMsg("could not change detail level ",e);
			}
		}

		/// <summary>
		/// Steps down the ladder 50, 30, 20, 10, 5. For example, 50 gives 30, 25 gives 20 and 7
		/// gives 5, and anything above 50 becomes 50.
		/// </summary>
		private int getLowerNumber(int curNum)
		{
			if(curNum <= 10)
				return 5;
			if(curNum <= 20)
				return 10;
			if(curNum <= 30)
				return 20;
			if(curNum <= 50)
				return 30;
			return 50;

		}

		/// <summary>
		/// Steps up the ladder 10, 20, 30, 50, 100. For example, 5 gives 10, 15 gives 20 and 30
		/// gives 50. Any value of 50 or more becomes 100, which is the ceiling.
		/// </summary>
		private int getHigherNumber(int curNum)
		{
			if(curNum >= 50)
				return 100;
			if(curNum >= 30)
				return 50;
			if(curNum >= 20)
				return 30;
			if(curNum >= 10)
				return 20;
			
			return 10;

		}

		public void DecreaseNumberItemsShown()
		{
			try
			{
				if(this.numDisplayItems==null)
					return;
				for(int i=numDisplayItems.GetLowerBound(0);i<=numDisplayItems.GetUpperBound(0);i++)
				{
					this.numDisplayItems[i] = this.getLowerNumber(this.numDisplayItems[i]);
				}
			}
			catch(Exception e)
			{
				Logging.errMsg("could not change num items shown ",e);
			}
		}

		public void SetNumberItemsShown(int numItems)
		{
			try
			{
				if(this.numDisplayItems==null)
					return;
				for(int i=numDisplayItems.GetLowerBound(0);i<=numDisplayItems.GetUpperBound(0);i++)
				{
					this.numDisplayItems[i] = numItems;
				}
			}
			catch(Exception e)
			{
				Logging.errMsg("could not change num items shown ",e);
			}
		}


		public void IncreaseNumberItemsShown()
		{
			try
			{
				if(this.numDisplayItems==null)
					return;
				for(int i=numDisplayItems.GetLowerBound(0);i<=numDisplayItems.GetUpperBound(0);i++)
				{
					this.numDisplayItems[i] = this.getHigherNumber(this.numDisplayItems[i]);
				}
			}
			catch(Exception e)
			{
				Logging.errMsg("could not change num items shown ",e);
			}
		}
		/// <summary>
		/// Applies the step up twice, for this one type only. For example, 10 becomes 30 and 50
		/// becomes 100.
		/// </summary>
		public void IncreaseNumberItemsShown(int curType)
		{
			try
			{
				if(this.numDisplayItems==null)
					return;
				this.numDisplayItems[curType] = this.getHigherNumber(this.getHigherNumber(this.numDisplayItems[curType]));
			}
			catch(Exception e)
			{
				Logging.errMsg("could not change num items shown ",e);
			}
		}

		/// <summary>
		/// The user index is written before the internal array is checked. A null internal array
		/// therefore leaves only the user value changed, and a null user array changes neither.
		/// </summary>
		public void SetNumberItemsShownFrom(int curType, int fromUser, int fromInternal)
		{
			try
			{
				if(this.displayFromItemUser==null)
					return;
				this.displayFromItemUser[curType] = fromUser;
				if(this.displayFromItemInternal == null)
					return;
				this.displayFromItemInternal[curType] = fromInternal;
			}
			catch(Exception e)
			{
				Logging.errMsg("could not change num items shown ",e);
			}
		}

	}
}
