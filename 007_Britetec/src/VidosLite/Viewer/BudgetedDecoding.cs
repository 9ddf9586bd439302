/*
 * Hardware decoding budget thresholds, split into lower and upper limits. Their codes, 7 to 9 and
 * 1 to 6, do not overlap.
 */
namespace Britetec.VidosLite.Viewer {
    public enum BudgetMinThresholdType {
        MinNumKPixelsPerFrameHwDecodingH264 = 7,
        MinNumKPixelsPerFrameHwDecodingH265 = 8,
        AverageRequiredFrameRateHwDecodingH26x = 9
    }

    public enum BudgetMaxThresholdType {
        MaxInstancesHwDecodingH264 = 1,
        MaxInstancesHwDecodingH265 = 2,
        MaxInstancesHwDecodingH26x = 3,
        MaxNumTotalMPixelsPerSecondHwDecodingH264 = 4,
        MaxNumTotalMPixelsPerSecondHwDecodingH265 = 5,
        MaxNumTotalMPixelsPerSecondHwDecodingH26x = 6
    }
}
