/*
 * Represents a half-open span [begin, end) of DateTime values with builders, shifting, widening,
 * intersection and containment tests; the struct does not check that begin precedes end.
 */
using System;

namespace Britetec
{
	/// <summary>
	/// Represents a time span.
	/// </summary>
	public struct TimeInterval
	{
		public DateTime begin;
		public DateTime end;
		public TimeInterval(DateTime b, DateTime e){begin=b;end=e;}
		public TimeInterval(DateTime b, TimeSpan length){begin = b; end = b+length;}
		/// <summary>
		/// Halving in ticks drops an odd tick, so a 3-tick span gives a center 1 tick after begin.
		/// </summary>
		public DateTime Center{get{return begin+TimeSpan.FromTicks(Length.Ticks/2);}}
		public TimeSpan Length{get{return end - begin;}}
		public static TimeInterval FromCenterLength(DateTime center, TimeSpan length)
		{
			TimeSpan lengthForHalf = TimeSpan.FromTicks(length.Ticks/2);
			return new TimeInterval(center-lengthForHalf, center+lengthForHalf);
		}
		public static TimeInterval LastDays(int n)
		{
			DateTime end = DateTime.Today.ToUniversalTime();
			// Spans n days ending with today included, so n = 1 covers only today.
			return new TimeInterval(end-new TimeSpan(n-1, 0, 0, 0, 0), end+new TimeSpan(1, 0, 0, 0, 0));
		}
		public TimeInterval Add(TimeSpan t)
		{
			return new TimeInterval(begin+t, end+t);
		}
		public TimeInterval And(TimeInterval c)
		{
			TimeInterval i = new TimeInterval();
			i.begin = begin<c.begin?c.begin:begin;
			i.end = end<c.end?end:c.end;
			// Disjoint inputs give an empty interval at the later begin rather than a reversed
			// one.
			i.end = i.begin<i.end?i.end:i.begin;
			return i;
		}
		public bool Contains(DateTime t)
		{
			return begin<=t && t<end;
		}
		public TimeInterval Grow(TimeSpan t)
		{
			return new TimeInterval(begin - t, end + t);
		}
		public TimeInterval Grow(double fraction)
		{
			// Each side grows by this fraction, so 0.5 doubles the length.
			return Grow(TimeSpan.FromSeconds(Length.TotalSeconds * fraction));
		}
		public bool Includes(TimeInterval time)
		{
			return begin <= time.begin && time.end <= end;
		}
		public bool Intersects(TimeInterval t)
		{
			// An empty interval contains no instant, so it intersects nothing.
			return Contains(t.begin) || t.Contains(begin);
		}
		public override string ToString()
		{
			return "["+begin.ToString()+", "+end.ToString()+"[";
		}
	}
}
