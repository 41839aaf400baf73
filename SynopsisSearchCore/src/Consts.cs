/*
 * Shared sizes: ten distance buckets and eight priorities for rank weights.
 */
namespace Synopsis.SearchCore
{
	public class Consts
	{
		public Consts()
		{
		}

		public const int numBuckets = 10; // rel. pos.
		public const int numPrios = 8;



	}
}
