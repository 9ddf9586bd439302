/*
 * Default temperature source that never reports overheating and returns -273, or a one-entry array
 * of -273; the members are virtual so a subclass can replace them.
 */
using System.Collections.Generic;
using System.Linq;
using Britetec;

namespace Britetec.VidosLite
{
    public class ITemperatureInfo
    {
        public virtual bool TooHot
        {
			get { return false; }
        }
        public virtual int Temperature
        {
			get { return -273; }
        }
		public virtual int[] AllTemperatures
		{
			get
			{
				List<int> tempList = new List<int>();
				tempList.Add(-273);
				return tempList.ToArray();
			}
		}
	}
}
