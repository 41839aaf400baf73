/*
 * Each slotter counts a date by adding one to the occurrence counter of the slot it maps to: month
 * and quarter through getOffset, year through convertDateToSlot.
 */
using System;

namespace Synopsis.DisplayCore
{
	public partial class SlotterMonth
	{
		public override void count(DateTime date)
		{
			this.slotNumOccurrence[getOffset(date)]++;
		}
	}

	public partial class SlotterQuarter
	{
		public override void count(DateTime date)
		{
			this.slotNumOccurrence[getOffset(date)]++;
		}
	}

	public partial class SlotterYear
	{
		public override void count(DateTime date)
		{
			this.slotNumOccurrence[convertDateToSlot(date)]++;
		}
	}
}
