/*
 * Shared enumerations for decoder and viewer settings, the Privileges bit set for access rights,
 * and the IDisplay contract, through which a display exposes its DisplayStateEnum and raises
 * StateChanged.
 */
using System;

namespace Britetec {
    public enum MonotonyType { None = 0, Increasing = 1, Decreasing = 2 };
    
    public enum DigitalZoomPersistenceMode {
        Ignore = 0,
        PerSource = 1,
        PerSourceAndSink = 2,
        PerCameraKey = 3,
        /// <summary>
        /// NotStored is an alias of Ignore. Both are 0, so the two names cannot be told apart once
        /// a value is stored.
        /// </summary>
        NotStored = Ignore
    };

    public enum FallbackStreamingProtocolType { NoFallbackPreference = 0, FallbackToUdpMulticast = 1, FallbackToUdpUnicast = 2, FallbackToTcp = 3 };

    public enum DisplayOrientationMode { None = 0, Landscape = 1, Portrait = 2, LandscapeRotated = 3, PortraitRotated = 4 };

    // Playback
    public enum DisplayStateEnum { Idle, ConnectError, Display };

    internal interface IDisplay {
        event EventHandler StateChanged;

        // Methods
        void ResetState();
        void Redraw(System.Drawing.Graphics graphics, int x, int y);
        void SetVisible(Boolean visible);
        Boolean GetVisible();

        // Properties
        bool DecodeAudio { set; }
        DisplayStateEnum State { get; }
    }

    // Access rights
    [Flags]
    public enum Privileges {
        /// <summary>
        /// Each member is one bit, combined with | and tested with &amp;. vidosSecurityLogon and
        /// smSecurityLogon share 0x00400000, and vidosMakeScreenshot and smMakeScreenshot share
        /// 0x00008000, so a test for either member of a pair matches both.
        /// </summary>
        vidosUseVIDOSpermissions = 0x00000001,
        vidosCloseApplication = 0x00000002,
        vidosCloseFullScreen = 0x00000004,
        vidosConfiguration = 0x00000008,
        vidosModifyPreset = 0x00000010,
        vidosRecordingMenu = 0x00000020,
        vidosConnectMenu = 0x00000040,
        vidosSecurityLogon = 0x00400000,
        vidosMakeScreenshot = 0x00008000,
        smViewLiveVideo = 0x00010000,
        smPlaybackRecordings = 0x00020000,
        smDeleteRecordings = 0x00040000,
        smProtectRecordings = 0x00080000,
        smUnprotectRecordings = 0x00100000,
        smExportRecordings = 0x00200000,
        smSecurityLogon = 0x00400000,
        smStartBackup = 0x00800000,
        smDeleteBackup = 0x01000000,
        smMakeScreenshot = 0x00008000
    }

    /// <summary>
    /// NotActive equals Off (0). HighestResolution equals Undefined, which is 10 because it comes
    /// after Off and the nine Best modes.
    /// </summary>
    public enum AutomaticVideoResolutionMode { Off, BestAt60Hz, BestAt50Hz, BestAt30Hz, BestAt1080p60, BestAt1080p50, BestAt720p60, BestAt720p50, BestNative60Hz, BestNative50Hz, Undefined, NotActive = Off, HighestResolution = Undefined};
}
