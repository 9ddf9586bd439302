/*
 * Integer weights per resolution class, ascending from SubHD to UHD.
 */
namespace Britetec {
    public enum VideoMemoryCostIndicator:int { SubHD=3, HD=4, FHD=6, SubUHD=9, UHD=12 };
}
