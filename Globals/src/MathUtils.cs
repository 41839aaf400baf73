/*
 * Static helpers for compact storage. Dates become 20-bit counts of 10-minute steps after the
 * ticksJan94 base, split over three bytes. Sizes become a 10-bit number plus a 2-bit unit in two
 * bytes. ticksToCrawlBucket maps a timestamp's age to a file-system bucket from 0 to 10, and
 * getNextPotency2 rounds up to a power of two.
 */
using System;
namespace Synopsis.Globals
{
	public class MathUtils
	{
		private const long ticksPer10Min = 10000000L*60*10;
		private const long ticksJan94 = 628929792000000000; 
		private const int maxValDate = 1048575;

		public static string generateGUID()
		{
			return Guid.NewGuid().ToString();

		}

		/// <summary>
		/// Returns the smallest power of two above x: 5 gives 8, 8 gives 16, and 0 or less gives 1.
		/// </summary>
		public static int getNextPotency2(int x)
		{
			int potency2=1;
			while (x > 0)
            {
                x = x >> 1;
                potency2 = potency2 << 1;
            }
            return potency2;
		}

		////////////////////////////////////////////////////////////
		// convert ticks to 0..10 for directory ios
		public const byte maxFileSystemBucket=10;
		public const byte minFileSystemBucket=0;
		/// <summary>
		/// The bucket is round(log2(days)), where days is the whole days since tick plus one,
		/// clamped to 0..10. Ten days ago gives days 11 and bucket 3; 725 days or more reach 10.
		/// Non-positive ticks give bucket 10, and future timestamps give bucket 0.
		/// </summary>
		public static byte ticksToCrawlBucket(long tick)
		{
			try
			{
				if (tick<=0)
				{
					Logging.warnMsg("attempt to get bucket when ticks <=0");
					return MathUtils.maxFileSystemBucket;
				}
				int days = (int)(1+(DateTime.Now.Ticks-tick) / (10000000L*24*3600));
				if (days<=0)
				{
					Logging.warnMsg("attempt to get bucket when days <=0");
					return MathUtils.minFileSystemBucket;
				}
				int bucket = (int)Math.Round(Math.Log(days,2));
				if (bucket<0)
				{
					return MathUtils.minFileSystemBucket;
				}
				if (bucket>MathUtils.maxFileSystemBucket)
				{
					return MathUtils.maxFileSystemBucket;
				}
				return (byte)bucket;
			}
			catch (Exception ex)
			{
				Logging.errMsg("severe error in tickstocrawlbucket",ex);
				return MathUtils.minFileSystemBucket;
			}
		}

		public static int dateToInt(DateTime date)
		{
			// Clamped to 0..1048575, so dates before the base become 0 and later dates saturate at
			// the 20-bit maximum.
			int dat = (int)((date.Ticks - ticksJan94) / ticksPer10Min);
			if (dat<0) return 0;
			if (dat>maxValDate) return maxValDate;

			// need 20bit wide -> 1048575
			return dat;
		}
		/// <summary>
		/// Gives the same count as dateToInt, split big-endian: 0x12345 gives d0 0x01, d1 0x23 and
		/// d2 0x45, so d0 never exceeds 15.
		/// </summary>
		public static void dateToByte(DateTime date,ref byte d0,ref byte d1, ref byte d2)
		{
			int dat = (int)((date.Ticks - ticksJan94) / ticksPer10Min);
			if (dat<0) 
			{
				d0 = 0;
				d1 = 0;
				d2 = 0;
				return;
			}
			if (dat>maxValDate) 
			{
				d0 = 15;
				d1 = 255;
				d2 = 255;
				return;
			}

			// need 20bit wide -> 1048575
			d0 = (byte)(dat>>16);
			d1 = (byte)((dat>>8)&0xFF);
			d2 = (byte)(dat&0xFF);
		}

		/// <summary>
		/// Inverse of dateToInt, without clamping.
		/// </summary>
		public static DateTime longToDate(long basenum)
		{
			return new DateTime(basenum * ticksPer10Min + ticksJan94);
		}
		/// <summary>
		/// Inverse of dateToByte, so dates come back rounded down to a 10-minute step.
		/// </summary>
		public static DateTime byteToDate(byte d0,byte d1,byte d2)
		{
			int dat = d0;
			dat = (dat<<8)+d1;
			dat = (dat<<8)+d2;
			return new DateTime(dat*ticksPer10Min + ticksJan94);
		}

		// byte0:  b7b6b5b4 b3b2b1b0
		//         unit     <--   num >>8
		public static uint byteToSize(byte s0,byte s1)
		{
			// Bits 0-1 of s0 are the high bits of the number and bits 2-3 the unit, from bytes up
			// to 1024^3. For example, s0 0x05 and s1 0x10 give 272 in unit 1, which is 278528.
			uint siz = s1;
			siz += (uint)(s0 &3)*256;
			int unt = (s0&12)>>2;
			switch(unt)
			{
				case 0:
					return siz;
				case 1:
					return siz*1024;
				case 2:
					return siz*1024*1024;
				case 3:
					return siz*1024*1024*1024;
				default:
					break;
			}
			return 0;
		}

		/// <summary>
		/// Picks the largest unit not above size and truncates, so 5000 is stored as 4 in unit 1
		/// and decodes as 4096. The quotient always fits the 10 bits.
		/// </summary>
		public static void sizeToByte(uint size,ref byte s0,ref byte s1)
		{
			uint siz=0;
			if (size >=1024*1024*1024)
			{
				siz = size / (1024*1024*1024);
				s0 = 3<<2;
			}
			else if (size >=1024*1024)
			{
				siz = size / (1024*1024);
				s0 = 2<<2;
			}			
			else if (size >=1024)
			{
				siz = size / 1024;
				s0 = 1<<2;
			}	
			else
			{
				siz = size;
				s0 = 0;
			}
			// Adds bits 8-9 of the quotient into the low two bits of s0, beside the unit.
			s0 += (byte)(siz>>8);
			s1 = (byte)(siz&0xFF);
		}
	}
}
