/*
 * Issues one-byte tag IDs under a lock, in the order 2, 3 … 255, then 1, repeating. Zero never
 * appears, and each value recurs every 255 calls.
 */
namespace ZalviRen.nLight.Ids
{
	static class TagIdRegistry
	{
		static byte currentTagId = 1;
		static readonly object Lock = new object();

		static bool ShouldReset { get { return currentTagId == byte.MaxValue; } }

		static byte Reset()
		{
			currentTagId = 1;
			return currentTagId;
		}

		static byte GetNext()
		{
			currentTagId++;
			return currentTagId;
		}

		public static byte GetTagId()
		{
			lock (Lock)
			{
				if (ShouldReset)
				{
					return Reset();
				}

				return GetNext();
			}
		}

		public static byte[] GetTagIdBytes()
		{
			return new[] { GetTagId() };
		}
	}
}
