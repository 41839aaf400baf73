/*
 * Groups dated items into drill-down time buckets for today, months, quarters and years.
 * SlotterMgr owns one slotter per granularity in a fixed order, and reset must run before any
 * processing, because the month, quarter and year slotters allocate their arrays only there.
 * processDate feeds each date to every slotter's count, then offers it to hasConsumed in order
 * until one claims it. allRes then collects CmdDrillByDate entries from each slotter until one
 * reports it has covered everything. The month and quarter slotters give up once too many distinct
 * slots fill, so the next, coarser slotter supplies the buckets instead.
 */
using System;
using System.Collections;
using Synopsis.Globals;

namespace Synopsis.DisplayCore
{
	/// <summary>
	/// The contract is as follows. reset clears state and count tallies a date. hasConsumed records
	/// a date and reports whether later slotters should skip it. hasCoveredAll reports whether
	/// coarser slotters are still needed in the result, and filledSlots turns occupied slots into
	/// drill commands.
	/// </summary>
	public abstract class Slotter
	{	
		public abstract void reset();
		public abstract void count(DateTime date);
		public abstract bool hasConsumed(DateTime date);
		public abstract bool hasCoveredAll();
		public abstract ArrayList filledSlots(byte contentType);
	}

	public class SlotterMgr
	{
		private Slotter[] slotters;
		private int numSlotters;

		public SlotterMgr()
		{
			this.numSlotters = 4;
			slotters = new Slotter[this.numSlotters];
			slotters[0] = new SlotterToday();
			// At most 5 distinct months and 4 distinct quarters are shown before falling through
			// to the next, coarser slotter.
			slotters[1] = new SlotterMonth(5);
			slotters[2] = new SlotterQuarter(4);
			slotters[3] = new SlotterYear();
		}

		public void reset()
		{
			for(int i=0;i<this.numSlotters ;i++)
				slotters[i].reset();
		}

		public void processDate(DateTime date)
		{
			// Dates outside 1990–2019 are skipped entirely. The slot arrays are sized for that
			// range only, so an out-of-range date would index past their end.
			if(SlotterUtils.dateOk(date))
			{
				for(int i=0;i<this.numSlotters ;i++)
					slotters[i].count(date);
				
				// A date in today's window is claimed by SlotterToday and never marks a month,
				// quarter or year slot. Month and quarter always pass a date on, and the year
				// slotter claims everything that reaches it.
				bool consumed = false;
				for(int i=0;i<this.numSlotters && !consumed;i++)
					consumed = slotters[i].hasConsumed(date);
			}

		}

		public ArrayList allRes(byte contentType)
		{
			ArrayList rett = new ArrayList();
			bool coveredAll = false;
			// SlotterToday never covers all, so the month list always follows it. If the months
			// overflowed, the quarters follow, and if those overflowed too, the years end the
			// list.
			for(int i=0;i<this.numSlotters && !coveredAll;i++)
			{
				rett.AddRange(slotters[i].filledSlots(contentType));
				coveredAll = slotters[i].hasCoveredAll();
			}
			return rett;
		}
	}

	public partial class SlotterMonth : Slotter
	{
		private byte[] isOccupied;
		private int[] slotNumOccurrence;
		private int numSlotsOccupied;

		private bool hasoverflow; 
		private int maxSlots;

		public SlotterMonth(int maxSlotsOccupied)
		{
		
			this.maxSlots = maxSlotsOccupied;
		}

		public override void reset()
		{
			// 12 slots per year over the 30 years from 1990 to 2019 give 360 slots.
			int numSlots = 12*(SlotterUtils.yrEnd - SlotterUtils.yrStart);
			this.hasoverflow = false;
			this.isOccupied = new byte[numSlots];
			this.slotNumOccurrence = new int[numSlots];
			this.numSlotsOccupied = 0;
		}

		public override bool hasCoveredAll()
		{
			return !hasoverflow;
		}

		private int getOffset(DateTime date)
		{
			// The slot index counts months from January 1990. For example, March 1995 is
			// (1995-1990)*12 + 2 = 62.
			return (date.Year - SlotterUtils.yrStart)*12 + (date.Month-1);
		}

		public override bool hasConsumed(DateTime date)
		{
			if(this.hasoverflow)
				return false;

			int offset = this.getOffset(date);
			if(isOccupied[offset]==0)
			{
				isOccupied[offset]=1;
				// With maxSlots 5, the first five distinct months are counted and the sixth sets
				// hasoverflow. After that this slotter stops tracking and yields no slots.
				if(this.numSlotsOccupied < this.maxSlots)
					numSlotsOccupied++;
				else
					hasoverflow = true;
			}
			return false; // must always pass on to next slotter - not that will ever get there....
		}

		public override ArrayList filledSlots(byte contentType)
		{
			ArrayList rett = new ArrayList();
			if(hasoverflow)
				return rett;
			if(numSlotsOccupied > 0)
			{
				// Walks the slots newest first, from December of the last year down to January
				// 1990, so results come in reverse date order.
				for(int yr=SlotterUtils.yrEnd-1;yr>=SlotterUtils.yrStart;yr--)
					for(int mon=12;mon>=1;mon--)
					{
						int offset = (yr-SlotterUtils.yrStart)*12 + (mon-1);
						if(isOccupied[offset] != 0)
						{
							DateTime start = new DateTime(yr,mon,1,0,0,0);
							rett.Add( new CmdDrillByDate(contentType,
															start,start.AddMonths(1), 
															start.ToString("MMMM yyyy"),
															slotNumOccurrence[offset]));

						}
					}
			}
			return rett;
		}
	}

	public partial class SlotterQuarter : Slotter
	{
		private byte[] isOccupied;
		private int[] slotNumOccurrence;
		private int numSlotsOccupied;

		private bool hasoverflow; 
		private int maxSlots;

		public SlotterQuarter(int maxSlotsOccupied)
		{
		
			this.maxSlots = maxSlotsOccupied;
		}

		public override void reset()
		{
			int numSlots = 4*(SlotterUtils.yrEnd - SlotterUtils.yrStart);
			this.hasoverflow = false;
			this.isOccupied = new byte[numSlots];
			this.slotNumOccurrence = new int[numSlots];
			this.numSlotsOccupied = 0;
		}

		public override bool hasCoveredAll()
		{
			return !hasoverflow;
		}

		private int getQuarterFromMonth(int month)
		{

			switch(month)
			{
				case 1: case 2: case 3:
				{
					return 1;
				}
				case 4: case 5: case 6:
				{
					return 2;
				}
				case 7: case 8: case 9:
				{
					return 3;
				}
				case 10: case 11: case 12:
				{
					return 4;
				}
			}
			return 1;
		}


		private int getOffset(DateTime date)
		{
			// For example, August 1995 is quarter 3, giving (1995-1990)*4 + 2 = 22.
			return (date.Year - SlotterUtils.yrStart )*4 + (getQuarterFromMonth(date.Month)-1);
		}

		public override bool hasConsumed(DateTime date)
		{
			if(this.hasoverflow)
				return false;

			int offset = this.getOffset(date);
			if(isOccupied[offset]==0)
			{
				isOccupied[offset]=1;
				if(this.numSlotsOccupied < this.maxSlots)
					numSlotsOccupied++;
				else
					hasoverflow = true;
			}
			return false; // must always pass on to next slotter - not that will ever get there....
		}
		

		public override ArrayList filledSlots(byte contentType)
		{
			ArrayList rett = new ArrayList();
			if(hasoverflow)
				return rett;

			if(numSlotsOccupied > 0)
			{
				for(int yr=SlotterUtils.yrEnd-1;yr>=SlotterUtils.yrStart;yr--)
					for(int q=4;q>=1;q--)
					{
						int offset = (yr-SlotterUtils.yrStart)*4 + (q-1);
						if(isOccupied[offset] != 0)
						{
							// Quarter q starts in month (q-1)*3+1. So Q3 runs from July 1 up to
							// October 1 and is labelled like "Q3 1995".
							DateTime start = new DateTime(yr,(q-1)*3+1,1,0,0,0);
							rett.Add( new CmdDrillByDate(contentType,
															start,start.AddMonths(3),
															"Q" + q.ToString() + " " + start.ToString("yyyy"),
															slotNumOccurrence[offset]));

						}
					}
			}

			return rett;
		}


	}

	public class SlotterToday : Slotter
	{
		
		private int numEncounteredToday;
		private bool consumed;
		private long tickStart;
		private long tickEnd;

		public SlotterToday()
		{
			DateTime now = DateTime.Now;
			DateTime tomorrow = now.AddDays(1);
			// The today window is fixed when this object is built; filledSlots drills into the
			// same window that count used.
			this.tickStart = new DateTime(now.Year,now.Month,now.Day,0,0,0).Ticks;
			// The end is midnight of the following day, and count and hasConsumed exclude it, so
			// the window is exactly one calendar day.
			this.tickEnd = new DateTime(tomorrow.Year,tomorrow.Month,tomorrow.Day,0,0,0).Ticks;
		}

		public override void reset()
		{
			this.numEncounteredToday = 0;
			consumed = false;
		}

		public override bool hasCoveredAll()
		{
			// Today's bucket is only a prefix, so the month or quarter list always follows it.
			return false;
		}

		public override void count(DateTime date)
		{
			long ticks = date.Ticks;
			if(ticks >= this.tickStart && ticks < this.tickEnd)
				this.numEncounteredToday++;
		}

		public override bool hasConsumed(DateTime date)
		{
			long ticks = date.Ticks;
			if(ticks >= this.tickStart && ticks < this.tickEnd)
			{
				this.consumed = true;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Emits a single entry, and only if some processed date fell in today's window. The entry
		/// carries how many such dates count saw.
		/// </summary>
		public override ArrayList filledSlots(byte contentType)
		{
			ArrayList rett = new ArrayList();
			if(this.consumed)
			{
				DateTime begin = new DateTime(this.tickStart);
				rett.Add(new CmdDrillByDate(contentType,begin,begin.AddDays(1),ContentAccess.getString("today"),this.numEncounteredToday));
			}
			return rett;
		}
			
	}

	public class SlotterUtils
	{
		public const int yrStart = 1990;
		public const int yrEnd = 2020;

		public static bool dateOk(DateTime date)
		{
			return date.Year >= SlotterUtils.yrStart && date.Year < SlotterUtils.yrEnd ;
		}
	}

	public partial class SlotterYear : Slotter
	{
		private byte[] isOccupied;
		private int[] slotNumOccurrence;
		private int numSlotsOccupied;

		public SlotterYear()
		{
		}

		public override void reset()
		{
			int numSlots = SlotterUtils.yrEnd - SlotterUtils.yrStart; // only use range 1990-2019
			this.isOccupied = new byte[numSlots];
			this.slotNumOccurrence = new int[numSlots];
			this.numSlotsOccupied = 0;
		}

		public override bool hasCoveredAll()
		{
			// Years are the coarsest level, so nothing needs to follow them.
			return true;
		}

		private int convertDateToSlot(DateTime date)
		{
			return date.Year - SlotterUtils.yrStart;
		}

		/// <summary>
		/// Claims every date it is offered and marks that year's slot on first sight. No limit on
		/// slots applies here.
		/// </summary>
		public override bool hasConsumed(DateTime date)
		{
			int slot = this.convertDateToSlot(date);
			if(isOccupied[slot]==0)
			{
				isOccupied[slot] = 1;
				this.numSlotsOccupied++;
			}
			return true;
		}

		public override ArrayList filledSlots(byte contentType)
		{
			ArrayList rett = new ArrayList();

			if(this.numSlotsOccupied > 0)
			{
				// Index 29 is the last year slot, 2019, since the range holds 2020-1990 = 30
				// years. Walking down lists the newest year first.
				for(int i=30-1;i>=0;i--)
					if(isOccupied[i] != 0)
					{
						int y = i+SlotterUtils.yrStart;
						DateTime begin = new DateTime(y,1,1,0,0,0);
						rett.Add(new CmdDrillByDate(contentType,begin,begin.AddYears(1),y.ToString(),slotNumOccurrence[i]));
					}
			}

			return rett;
		}
					
	}
}
