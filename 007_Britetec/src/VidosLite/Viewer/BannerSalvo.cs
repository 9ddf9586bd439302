/*
 * Rotates through a list of banner indexes for one line and banner position, showing each banner
 * for CycleTimeS seconds. GetNext maps an absolute time in seconds to a slot in that rotation and
 * reports a banner only when the slot changes, so polling within one slot yields nothing.
 * BannerSalvoStateChanged is a static event raised through FireBannerSalvoStateChanged and is
 * separate from any instance.
 */
using System;
using System.Collections.Generic;

namespace Britetec.VidosLite.Viewer {
    public enum BannerPositionType {
        Top,
        Center,
        Bottom,
    }

    public class BannerSalvo {
        public delegate void BannerSalvoStateChangedDelegate(int lineId, BannerPositionType bannerPosition, int bannerIndex);

        public static event BannerSalvoStateChangedDelegate BannerSalvoStateChanged;

        public static void FireBannerSalvoStateChanged(int lineId, BannerPositionType bannerPosition, int bannerIndex) {
            if (BannerSalvoStateChanged != null) {
                BannerSalvoStateChanged (lineId, bannerPosition, bannerIndex);
            }
        }

        private int m_lineId = 0;
        private BannerPositionType m_bannerPosition = BannerPositionType.Top;
        protected int m_salvoIndex = -1;
        private int m_cycleTimeS = 0;
        protected List<int> m_bannerIndexes = null;
        private int m_currentIndex = -1;

        public int LineId { get { return m_lineId; } }
        public BannerPositionType BannerPosition { get { return m_bannerPosition; } }
        public int SalvoIndex { get { return m_salvoIndex; } }
        public int CycleTimeS { get { return m_cycleTimeS; } }

        public BannerSalvo(int salvoIndex, int lineId, BannerPositionType bannerPosition, int cycleTimeS, List<int> bannerIndexes) {
            m_salvoIndex = salvoIndex;
            m_lineId = lineId;
            m_bannerPosition = bannerPosition;
            m_cycleTimeS = cycleTimeS;
            m_bannerIndexes = bannerIndexes;
        }

        /// <summary>
        /// m_currentIndex starts at -1, so the first call with a non-negative time returns true.
        /// Later calls return false while timeS stays in the same slot, and bannerIndex is then
        /// int.MinValue.
        /// </summary>
        public bool GetNext(int timeS, out int bannerIndex) {
            bannerIndex = int.MinValue;

            if (m_bannerIndexes == null) { return false; }

            //Important: do not simplify
            int index = 0;
            CalcIndex(timeS, out index);
            if (index == m_currentIndex) { return false; }

            m_currentIndex = index;
            bannerIndex = m_bannerIndexes[m_currentIndex];
            return true;
        }

        private void CalcIndex(int timeS, out int index) {
            // CycleTimeS and the list count must both be non-zero, or % throws. Example: a 5 s
            // cycle with 3 banners and timeS 23 gives rest = 23 % 15 = 8 and index = 8 / 5 = 1.
            int rest = timeS % (CycleTimeS * m_bannerIndexes.Count); 
            index = rest / CycleTimeS;
        }
    }
}
