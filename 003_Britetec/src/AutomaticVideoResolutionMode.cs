namespace Britetec
{
    /// <summary>
    /// Mode to detect the most performant resolution settings.
    /// </summary>  
    public enum AutomaticVideoResolutionMode
    {
        /// <summary>
        /// No rule. Use the current default settings
        /// </summary>
        Off,
        /// <summary>
        /// Select the highest resolution with 60Hz
        /// </summary>    
        BestAt60Hz,
        /// <summary>
        /// Select the highest resolution with 50Hz
        /// </summary>    
        BestAt50Hz,
        /// <summary>
        /// Select the highest resolution with 30Hz
        /// </summary>    
        BestAt30Hz,
        /// <summary>
        /// Select the highest resolution with 60Hz at 1080p, fallback to 720p
        /// </summary>    
        BestAt1080p60,
        /// <summary>
        /// Select the highest resolution with 50Hz at 1080p, fallback to 720p
        /// </summary>    
        BestAt1080p50,
        /// <summary>
        /// Select the highest resolution with 60Hz at 720p
        /// </summary>    
        BestAt720p60,
        /// <summary>
        /// Select the highest resolution with 50Hz at 720p
        /// </summary>    
        BestAt720p50,
        /// <summary>
        /// Select the native resolution with 60Hz
        /// </summary>    
        BestNative60Hz,
        /// <summary>
        /// Select the native resolution with 50Hz
        /// </summary>    
        BestNative50Hz,
        /// <summary>
        /// should never be used.
        /// </summary>
        Undefined
    }
}
