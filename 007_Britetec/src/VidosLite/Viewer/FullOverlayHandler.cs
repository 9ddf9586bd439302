/*
 * Draws one borderless, colour-keyed overlay window per screen line on top of the video tiles,
 * showing camera images, detection boxes, captions and markup areas. Event handlers write the
 * latest images, detection results, layout, playback, PTZ speed, pause and click state into
 * per-line, per-coder dictionaries under one lock. A 100 ms timer passes that state to each
 * FullOverlay.Update, which computes zoom, source and destination rectangles and hands them to the
 * form. An unpaused tile with results is stepped through a timed zoom tour of each detection; a
 * paused tile is steered by PTZ speeds, and clicks turn a centred selection into markup boxes
 * stored on the encoder. A second shared timer raises overlays to the front in short batches, and
 * Init must run before Start because it attaches the tick handler and builds the per-line state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using Britetec.Util;
using System.Drawing;


namespace Britetec.VidosLite.Viewer
{

    // The instance of this class continuously updates the FullOverlay instances.
    public class FullOverlayHandler
    {
        // Event for raising the boundingBoxesChanges event, called by the full overlay when markups changed
        public delegate void BoundingBoxesChangedDelegate(List<int> salvoIndexes);
        /// <summary>
        /// Raised from the handler's Timer_Tick, once per line per tick, with the distinct salvo
        /// indexes of encoders whose BoundingBoxesChanged flag was set during that tick's Update.
        /// </summary>
        public static event BoundingBoxesChangedDelegate BoundingBoxesChanged;

        /// <summary>
        /// Holds the single handler. Create fills it on first use, and the setter replaces it
        /// directly without any check.
        /// </summary>
        public static FullOverlayHandler Instance
        {
            get { return s_instance; }
            set { s_instance = value; }
        }

        /// <summary>
        /// Constructs the handler only while none exists, so repeated calls keep the first
        /// instance.
        /// </summary>
        public static void Create()
        {
            if (s_instance == null)
                s_instance = new FullOverlayHandler();
        }


        // Full Overlay
        // ------------------------------------------------------

        // The actual full overlay
        public class FullOverlay
        {
            // Event for passing on keyboard events
            public delegate void KeyDownEventDelegate(object sender, KeyEventArgs e);
            /// <summary>
            /// Static, so a single subscription receives key presses from every overlay form. The
            /// sender passed on is the FullOverlayForm that raised KeyDown, not the FullOverlay.
            /// </summary>
            public static event KeyDownEventDelegate KeyDownEvent;

            // Timer for bringing all full overlays to front
            private static Timer s_bringToFrontTimer = null;
            /// <summary>
            /// Marks which overlays are already waiting in s_pendingFullOverlays, so repeated
            /// requests do not queue the same overlay twice.
            /// </summary>
            private static Dictionary<FullOverlay, bool> s_bringToFrontFlags = new Dictionary<FullOverlay, bool>();
            /// <summary>
            /// FIFO queue of overlays waiting to be raised. It is drained by
            /// BringToFrontTimer_Tick.
            /// </summary>
            private static List<FullOverlay> s_pendingFullOverlays = new List<FullOverlay>();

            // Event for raising the ResultPresentationDone event, called by FullOverlay because it controls result presentation
            public delegate void ResultsPresentationDoneDelegate(int lineId, int coderId);
            /// <summary>
            /// Raised with line and coder id when a tile's zoom tour has gone through all
            /// detections, or right after the overview when the result array is empty.
            /// </summary>
            public static event ResultsPresentationDoneDelegate ResultsPresentationDone;


            // Private members
            private int m_lineId = 0;
            private FullOverlayForm m_overlayForm = null;

            /// <summary>
            /// Latched per-coder copy of the handler's image-changed flags. Update sets it to true
            /// but never to false; only the restart of the tour clears it.
            /// </summary>
            private Dictionary<int, bool> m_imageHasChanged = new Dictionary<int, bool>();
            /// <summary>
            /// Clock base for the tour step of each coder. After a finished tour it is set a day
            /// ahead, so the elapsed time goes negative and the tour stays idle until a new image
            /// arrives.
            /// </summary>
            private Dictionary<int, DateTime> m_resultsPresentationModeStartTimes = new Dictionary<int, DateTime>();
            /// <summary>
            /// Time of the previous paused tick per coder, used as the base for the PTZ delta time.
            /// It is removed when the tile resumes.
            /// </summary>
            private Dictionary<int, DateTime> m_pauseModeUpdateTimes = new Dictionary<int, DateTime>();
            /// <summary>
            /// Shape (width over height) of the paused selection per coder. It is kept across
            /// paused ticks and dropped when the tile resumes.
            /// </summary>
            private Dictionary<int, float> m_markupAspectRatios = new Dictionary<int, float>();

            /// <summary>
            /// Current step of the zoom tour per coder. It persists between ticks and is read again
            /// for captions and metadata.
            /// </summary>
            private Dictionary<int, ResultsPresentationModeEnum> m_resultsPresentationModes = new Dictionary<int, ResultsPresentationModeEnum>();
            /// <summary>
            /// The step that ZoomInWithOverlay switches to once its animation ends. This lets one
            /// animation state serve both zoom levels.
            /// </summary>
            private Dictionary<int, ResultsPresentationModeEnum> m_targetZoomModes = new Dictionary<int, ResultsPresentationModeEnum>();
            /// <summary>
            /// Index of the detection being shown, or -1 during the overview.
            /// </summary>
            private Dictionary<int, int> m_resultsIndex = new Dictionary<int, int>();
            /// <summary>
            /// Start of the running zoom animation per coder.
            /// </summary>
            private Dictionary<int, Rectangle> m_zoomStartRectangles = new Dictionary<int, Rectangle>();
            /// <summary>
            /// End of the running zoom animation per coder. It is also the window held during
            /// OriginalZoom and MaxZoomWithOverlay, and the start point of the zoom-out.
            /// </summary>
            private Dictionary<int, Rectangle> m_zoomEndRectangles = new Dictionary<int, Rectangle>();

            private DateTime m_previousUpdateTime = DateTime.Now;
            /// <summary>
            /// Zoom rectangles produced by the previous Update, or null before the first one. The
            /// paused path can only move a tile's zoom if the tile has an entry here.
            /// </summary>
            private Dictionary<int, Rectangle> m_previousZoomRectangles = null;

            /// <summary>
            /// Pacing for BringToFrontTimer_Tick. Only the instance the shared timer calls back
            /// uses it, and it then paces batches for all overlays.
            /// </summary>
            private DateTime m_lastBringToFrontTickTime = DateTime.MinValue;

            /// <summary>
            /// Becomes true on the first BringToFront and is never reset in this class. Show
            /// requires it before it makes the form visible.
            /// </summary>
            private bool m_isInFront = false;


            /// <summary>
            /// Creates the form hidden and forwards its key presses. The first overlay constructed
            /// also starts the shared bring-to-front timer.
            /// </summary>
            public FullOverlay(int lineId)
            {
                m_lineId = lineId;

                m_overlayForm = new FullOverlayForm();
                // BackColor equals TransparencyKey, so areas left in the background colour are
                // see-through and let clicks reach the windows below. Using near-black rather than
                // pure black keeps real black drawing opaque.
                m_overlayForm.BackColor = Color.FromArgb(1, 1, 1);
                m_overlayForm.TransparencyKey = m_overlayForm.BackColor;
                m_overlayForm.Opacity = 1.0;
            
                // Starts hidden. Show makes the form visible only after the first bring-to-front.
                Hide();

                // Hooks the form's KeyDown event so key presses reach the static KeyDownEvent
                // subscribers.
                m_overlayForm.KeyDown += KeyDownEventHandler;

                // The timer is shared: only the first overlay creates it. Its Tick therefore
                // always runs BringToFrontTimer_Tick on that first instance, while the queue it
                // drains holds overlays of every line.
                if (s_bringToFrontTimer == null)
                {
                    s_bringToFrontTimer = new Timer();
                    s_bringToFrontTimer.Interval = 100;
                    // The handler is bound to this instance, so that instance's
                    // m_lastBringToFrontTickTime paces every batch.
                    s_bringToFrontTimer.Tick += new System.EventHandler(BringToFrontTimer_Tick);
                    s_bringToFrontTimer.Start();
                }
            }

            private void KeyDownEventHandler(object sender, KeyEventArgs e)
            {
                if (KeyDownEvent != null)
                    KeyDownEvent(sender, e);
            }

            public void Hide()
            {
                m_overlayForm.Visible = false;
            }

            /// <summary>
            /// Set at the start of each Update. BringToFront reads it, so an overlay that was
            /// inactive at its last Update is not raised.
            /// </summary>
            public bool IsActive { get; private set; }


            /// <summary>
            /// Makes the form visible only after BringToFront has run once and the form reports
            /// content. In every other case, including when the form is already visible, it only
            /// requests a repaint, so a new overlay stays hidden until the bring-to-front timer has
            /// processed it.
            /// </summary>
            private void Show()
            {
                if (!m_overlayForm.Visible && m_isInFront && m_overlayForm.HasContent)
                    m_overlayForm.Visible = true;
                else
                    m_overlayForm.Invalidate();
            }

            /// <summary>
            /// Runs once per handler tick for this line, with the handler's live per-coder
            /// dictionaries keyed by coder id. markupCounts is written back, so changes made here
            /// are seen by the handler and by the next click. Each active coder that has an image
            /// rectangle and a non-null encoder gets zoom, source and destination rectangles,
            /// tile-space boxes, captions and a tour mode, and the form receives all of them at the
            /// end.
            /// </summary>
            public void Update(bool isActive, Dictionary<int, bool> paused, Dictionary<int, bool> imageHasChanged, Rectangle screenBounds, 
                Dictionary<int, bool> coderActiveFlags, Dictionary<int, Rectangle> tileLayout, Dictionary<int, bool> isPlaybackFlags, Dictionary<int, int> playbackSpeeds, Dictionary<int, bool> isFrozenFlags, 
                Dictionary<int, EncoderInfo> encoders, Dictionary<int, DateTime> imageTimeStampsUtc, Dictionary<int, int> imageLocalTimeOffsetsS, Dictionary<int, Bitmap> images, Dictionary<int, Rectangle> imageRectangles, Dictionary<int, DetectionResult[]> detectionResults, 
                Dictionary<int, double> panSpeeds, Dictionary<int, double> tiltSpeeds, Dictionary<int, double> zoomSpeeds, 
                Dictionary<int, int> markupCounts)
            {
                IsActive = isActive;

                // Pairs with ResumeLayout at the end, so the bounds and property changes below are
                // applied in one layout pass.
                m_overlayForm.SuspendLayout();

                // Compares field by field so SetBounds runs only when the screen rectangle has
                // really changed, instead of on every 100 ms tick.
                if (m_overlayForm.Bounds.X != screenBounds.X || m_overlayForm.Bounds.Y != screenBounds.Y || m_overlayForm.Bounds.Width != screenBounds.Width || m_overlayForm.Bounds.Height != screenBounds.Height)
                    m_overlayForm.SetBounds(screenBounds.X, screenBounds.Y, screenBounds.Width, screenBounds.Height);

                if (IsActive)
                    Show();
                else
                    Hide();

                // Only true values are copied, so a change seen in any tick stays latched until
                // the unpaused branch consumes it. False values coming from the handler never
                // clear the latch.
                foreach (int coderId in imageHasChanged.Keys)
                {
                    if (imageHasChanged[coderId])
                        m_imageHasChanged[coderId] = true;
                }

                // New output dictionaries are built on every call. A coder left out this tick, for
                // example after losing its tile, disappears from the form because the form's
                // dictionaries are replaced.
                Dictionary<int, Bitmap> sourceImages = new Dictionary<int, Bitmap>();
                Dictionary<int, Rectangle> zoomRectangles = new Dictionary<int, Rectangle>();
                Dictionary<int, Rectangle> sourceRectangles = new Dictionary<int, Rectangle>();
                Dictionary<int, Rectangle> destinationRectangles = new Dictionary<int, Rectangle>();
                Dictionary<int, DateTime> timeStamps = new Dictionary<int, DateTime>();
                Dictionary<int, string> cameraNames = new Dictionary<int, string>();

                Dictionary<int, SortedDictionary<BoundingBoxTypeEnum, Dictionary<UInt64, Rectangle>>> boundingBoxes =
                    new Dictionary<int, SortedDictionary<BoundingBoxTypeEnum, Dictionary<UInt64, Rectangle>>>();
                Dictionary<int, SortedDictionary<BoundingBoxTypeEnum, Dictionary<UInt64, string>>> boundingBoxInfos =
                    new Dictionary<int, SortedDictionary<BoundingBoxTypeEnum, Dictionary<UInt64, string>>>();

                Dictionary<int, int> zoomIndexes = new Dictionary<int, int>();
                // Stays null unless a paused tile finds a detection nearest its centre. In that
                // case the form receives null.
                Dictionary<int, UInt64> activeResultIds = null;

                Dictionary<int, ResultsPresentationModeEnum> resultsPresentationModes = new Dictionary<int, ResultsPresentationModeEnum>();

                // Collects per-box metadata for tiles in overview or one-to-one zoom. It is
                // created on first use, so it stays null when no box qualifies.
                List<FrameMetaData> allFrameMetaData = null;


                // Only coders flagged active are processed. LayoutManager_EndTileLayoutChange sets
                // these flags to exactly the coders in the newest tile layout.
                foreach (int coderId in coderActiveFlags.Keys)
                {
                    if (coderActiveFlags[coderId])
                    {
                        DateTime localImageTime = DateTime.MinValue;
                        // Local time is the UTC stamp plus a whole-second offset; for example
                        // 10:00:00 UTC with offset 3600 gives 11:00:00. The offset is read without
                        // a check because both handlers that write a timestamp also write the
                        // offset. MinValue means "no time" and suppresses the metadata step below.
                        if (imageTimeStampsUtc.ContainsKey(coderId))
                            localImageTime = imageTimeStampsUtc[coderId] + TimeSpan.FromSeconds(imageLocalTimeOffsetsS[coderId]);

                        Bitmap sourceImage = null;
                        if (!images.TryGetValue(coderId, out sourceImage))
                            sourceImage = null;

                        Rectangle imageRectangle;
                        // Coders without an image rectangle produce no output. After an
                        // empty-display replacement the rectangle exists as Rectangle.Empty, but
                        // the encoder is null, so the next check skips the coder as well.
                        if (imageRectangles.TryGetValue(coderId, out imageRectangle))
                        {
                            EncoderInfo encoder = encoders[coderId];
                            if (encoder != null)
                            {
                                DetectionResult[] detections = null;
                                if (!detectionResults.TryGetValue(coderId, out detections))
                                    detections = null;

                                // Reclassifies this tick's detections against the current markup
                                // areas on the shared encoder dictionary. This has to happen
                                // before any rectangles or enclosure tests are computed from that
                                // dictionary.
                                SetDetectionBoundingBoxes(encoder.BoundingBoxes, detections);

                                // Maps each detection id to its result and to its array position.
                                // Captions and metadata look results up by id, and the
                                // nearest-detection search needs the position for zoomIndexes.
                                Dictionary<UInt64, DetectionResult> detectionResultMap = new Dictionary<UInt64, DetectionResult>();
                                Dictionary<UInt64, int> detectionResultIndexMap = new Dictionary<UInt64, int>();
                                if (detections != null)
                                {
                                    int index = 0;
                                    foreach (var result in detections)
                                    {
                                        detectionResultMap[result.Id] = result;
                                        detectionResultIndexMap[result.Id] = index++;
                                    }
                                }


                                if (sourceImage == null)
                                {
                                    // If there is no image, we expect no bounding boxes and just need to clear coder-specific information
                                    if (detections != null)
                                    {
                                        // With detections but no image, the tile still gets
                                        // full-image rectangles and boxes, plus a null image
                                        // entry. With neither, the coder produces no output this
                                        // tick.
                                        sourceImages[coderId] = null;
                                        timeStamps[coderId] = localImageTime;

                                        Rectangle sourceImageRectangle, destinationImageRectangle;
                                        SortedDictionary<BoundingBoxTypeEnum, Dictionary<UInt64, Rectangle>> destinationBoundingBoxes;
                                        CalcRectangles(imageRectangle, imageRectangle, tileLayout[coderId], encoder.BoundingBoxes, out sourceImageRectangle, out destinationImageRectangle, out destinationBoundingBoxes);
                                        zoomRectangles[coderId] = imageRectangle;
                                        sourceRectangles[coderId] = sourceImageRectangle;
                                        destinationRectangles[coderId] = destinationImageRectangle;
                                        boundingBoxes[coderId] = destinationBoundingBoxes;
                                    }
                                }
                                else
                                {
                                    // There is an actual image
                                    sourceImages[coderId] = sourceImage;
                                    timeStamps[coderId] = localImageTime;

                                    // Set camera name
                                    StringBuilder sb = new StringBuilder();
                                    sb.Append(encoder.Name);
                                    if (encoder.LineId > 1 || encoder.CoderId > 1)
                                    {
                                        sb.AppendFormat(" (L{0}", encoder.LineId);
                                        if (encoder.CoderId > 1)
                                            sb.AppendFormat(".E{0}", encoder.CoderId);
                                        sb.Append(")");
                                    }
                                    if (encoder.Preset > 0)
                                        sb.AppendFormat(" <P{0}>", encoder.Preset);
                                    if (encoder.CameraIndex >= 0)
                                        sb.AppendFormat(" [C{0}]", encoder.CameraIndex);
                                    // The doubled braces are format escapes that produce literal
                                    // braces, so salvo index 5 appends " {S5}".
                                    if (encoder.SalvoIndex >= 0)
                                        sb.AppendFormat(" {{S{0}}}", encoder.SalvoIndex);
                                    cameraNames[coderId] = sb.ToString();


                                    // Paused?
                                    bool isPaused = false;
                                    // A coder missing from the pause dictionary counts as not
                                    // paused.
                                    if (paused.ContainsKey(coderId))
                                        isPaused = paused[coderId];

                                    // One timestamp per coder serves as both the pause delta base
                                    // and the tour clock, so every timing decision for this coder
                                    // uses the same instant.
                                    DateTime currentSystemTime = DateTime.Now;
                                    if (isPaused)
                                    {
                                        // Paused 

                                        // Update zoom?
                                        if (m_previousZoomRectangles != null)
                                        {
                                            // The paused path continues from the zoom rectangle
                                            // this coder had on the previous tick, whether the
                                            // tour or earlier paused ticks produced it. A coder
                                            // missing from that output gets no rectangles, boxes
                                            // or selection in this tick.
                                            if (m_previousZoomRectangles.ContainsKey(coderId))
                                            {
                                                // Speeds
                                                float panSpeed = 0.0F;
                                                // Missing speeds count as zero. The PTZ handler
                                                // keeps speeds only for the coder it reported last
                                                // on this line, so every other paused tile holds
                                                // still.
                                                if (panSpeeds.ContainsKey(coderId))
                                                    panSpeed = (float)panSpeeds[coderId];

                                                float tiltSpeed = 0.0F;
                                                if (tiltSpeeds.ContainsKey(coderId))
                                                    tiltSpeed = (float)tiltSpeeds[coderId];

                                                float zoomSpeed = 0.0F;
                                                if (zoomSpeeds.ContainsKey(coderId))
                                                    zoomSpeed = (float)zoomSpeeds[coderId];

                                                // Delta time
                                                float deltaTimeS = 0.0F;
                                                // The first paused tick has no earlier time and uses
                                                // a delta of zero, so the zoom window is reproduced
                                                // unchanged. Later ticks use the real gap, about 0.1
                                                // s at the handler's rate.
                                                if (m_pauseModeUpdateTimes.ContainsKey(coderId))
                                                    deltaTimeS = (float)(currentSystemTime - m_pauseModeUpdateTimes[coderId]).TotalSeconds;
                                                m_pauseModeUpdateTimes[coderId] = currentSystemTime;

                                                // Calc zoom rectangle
                                                Rectangle zoomRectangle = CalcZoomRectangle(imageRectangle, m_previousZoomRectangles[coderId], panSpeed, tiltSpeed, zoomSpeed, deltaTimeS);
                                                m_previousZoomRectangles[coderId] = zoomRectangle;

                                                // Markup ?
                                                if (!m_markupAspectRatios.TryGetValue(coderId, out float markupAspectRatio))
                                                    markupAspectRatio = (float)imageRectangle.Width / (float)imageRectangle.Height;

                                                // Update markup aspect ratio?
                                                int playbackSpeed = 0;
                                                // A pause starts with the selection shaped like the
                                                // whole image, for example 1920x1080 gives about
                                                // 1.778. A missing playback speed counts as zero and
                                                // leaves the shape unchanged.
                                                if (playbackSpeeds.ContainsKey(coderId))
                                                    playbackSpeed = playbackSpeeds[coderId];
                                                // While paused, a nonzero playback speed reshapes
                                                // the selection instead of playing: positive speeds
                                                // make it wider and negative ones make it taller.
                                                if (playbackSpeed != 0)
                                                {
                                                    // Zoom factor
                                                    float absoluteZoomSpeed = System.Math.Abs(playbackSpeed);
                                                    if (absoluteZoomSpeed > 1000.0F) absoluteZoomSpeed = 1000.0F;
                                                    // The change per tick grows with the speed, capped
                                                    // at 1000, and with the elapsed time. Speed 50 over
                                                    // 0.1 s gives 1 + 50*0.1/100 = 1.05, a 5 percent
                                                    // change; at the cap the factor is 2 per 0.1 s. The
                                                    // ratio is then clamped to the range 1/8 to 8.
                                                    float zoomFactor = 1.0F + absoluteZoomSpeed * deltaTimeS / 100.0F;

                                                    // Update markup aspect ratio
                                                    if (playbackSpeed > 0)
                                                        markupAspectRatio *= zoomFactor;
                                                    else
                                                        markupAspectRatio /= zoomFactor;

                                                    // Clamp
                                                    if (markupAspectRatio < 1.0F / 8.0F) markupAspectRatio = 1.0F / 8.0F; else if (markupAspectRatio > 8.0F) markupAspectRatio = 8.0F;
                                                }

                                                // Save markup aspect ratio
                                                m_markupAspectRatios[coderId] = markupAspectRatio;


                                                // Calc rectangles
                                                Rectangle sourceImageRectangle, destinationImageRectangle;
                                                SortedDictionary<BoundingBoxTypeEnum, Dictionary<UInt64, Rectangle>> destinationBoundingBoxes;
                                                // Maps the paused zoom window onto the tile and
                                                // converts the encoder's normalised boxes into tile
                                                // pixels for drawing.
                                                CalcRectangles(imageRectangle, zoomRectangle, tileLayout[coderId], encoder.BoundingBoxes,
                                                    out sourceImageRectangle, out destinationImageRectangle, out destinationBoundingBoxes);

                                                zoomRectangles[coderId] = zoomRectangle;
                                                sourceRectangles[coderId] = sourceImageRectangle;
                                                destinationRectangles[coderId] = destinationImageRectangle;
                                                boundingBoxes[coderId] = destinationBoundingBoxes;

                                                // Update active result id?
                                                if (detections != null)
                                                {
                                                    // CalcRectangles yields null when the encoder has no
                                                    // boxes, hence the null test. Only plain Detection
                                                    // boxes are candidates, so detections already
                                                    // classified by a markup area are never chosen.
                                                    if (boundingBoxes[coderId] != null && boundingBoxes[coderId].TryGetValue(BoundingBoxTypeEnum.Detection, out var boundingBoxes2))
                                                    {
                                                        // Find detection result closest to center
                                                        int minDistanceSquare = Int32.MaxValue;
                                                        UInt64 minDistanceResultId = UInt64.MaxValue;
                                                        // Distances are measured in screen pixels between
                                                        // the tile centre and each box centre, so the choice
                                                        // follows what the user sees in the middle after
                                                        // panning and zooming.
                                                        int centerX = tileLayout[coderId].X + tileLayout[coderId].Width / 2;
                                                        int centerY = tileLayout[coderId].Y + tileLayout[coderId].Height / 2;
                                                        foreach (var id in boundingBoxes2.Keys)
                                                        {
                                                            var boundingBox = boundingBoxes2[id];
                                                            int boundingBoxCenterX = boundingBox.X + boundingBox.Width / 2;
                                                            int boundingBoxCenterY = boundingBox.Y + boundingBox.Height / 2;

                                                            int distanceX = centerX - boundingBoxCenterX;
                                                            int distanceY = centerY - boundingBoxCenterY;
                                                            int distanceSquare = distanceX * distanceX + distanceY * distanceY;
                                                            // The strict comparison keeps the first box found
                                                            // when two are equally close. The Int32.MaxValue
                                                            // start lets any in-range distance replace it.
                                                            if (minDistanceSquare > distanceSquare)
                                                            {
                                                                minDistanceSquare = distanceSquare;
                                                                minDistanceResultId = id;
                                                            }
                                                        }


                                                        // Set active result
                                                        if (minDistanceResultId != UInt64.MaxValue)
                                                        {
                                                            // The array position goes to zoomIndexes for the
                                                            // form and the id to activeResultIds.
                                                            // activeResultIds is created on first use, so the
                                                            // form gets null when no tile has an active result.
                                                            zoomIndexes[coderId] = detectionResultIndexMap[minDistanceResultId];

                                                            if (activeResultIds == null)
                                                                activeResultIds = new Dictionary<int, ulong>();
                                                            activeResultIds[coderId] = minDistanceResultId;
                                                        }
                                                    }
                                                }

                                                // Markup prewview
                                                CalcMarkupRectangle(imageRectangle, zoomRectangle, tileLayout[coderId], markupAspectRatio,
                                                    out var markupBoundingBox, out var markupRectangle, out var boundingBoxId);
                                                // The selection is added only to this tick's output
                                                // boxes, not to the encoder. It is recomputed from
                                                // the current zoom each tick and never takes part in
                                                // the enclosure tests below.
                                                AddMarkupRectangle(boundingBoxes, coderId, BoundingBoxTypeEnum.MarkupPreview, markupRectangle, boundingBoxId);

                                                // Markup result analysis
                                                int markupCount = 0;
                                                // The number of recording-mode events for this coder
                                                // within the handler's two-second window. The
                                                // branches below decide on this count and write it
                                                // back to the handler's dictionary.
                                                if (markupCounts.ContainsKey(coderId))
                                                    markupCount = markupCounts[coderId];
                                                if (markupCount > 0)
                                                {
                                                    // Collects, by type, every box stored on the encoder
                                                    // that lies fully inside the selection. What a click
                                                    // does depends on which types are present.
                                                    var boundingBoxesToCheck = GetIdsOfFullyEnclosedOtherBoundingBoxes(markupBoundingBox, encoder.BoundingBoxes);

                                                    // A selection that encloses nothing is stored as a
                                                    // false-negative area, whatever the count. The count
                                                    // is then reset so the same clicks do not add the
                                                    // area again.
                                                    if (boundingBoxesToCheck.Count == 0)
                                                    {
                                                        // False negatives
                                                        AddBoundingBox(encoder.BoundingBoxes, BoundingBoxTypeEnum.MarkupFalseNegative, markupBoundingBox);
                                                        encoder.BoundingBoxesChanged = true;

                                                        markupCounts[coderId] = 0;
                                                        markupCount = 0;
                                                    }
                                                    else
                                                    {
                                                        // One click over existing markup areas dismisses
                                                        // them. Every enclosed false-negative, true-positive
                                                        // and false-positive area is removed and the count
                                                        // is reset, so a single click on an earlier area
                                                        // clears it instead of adding to it.
                                                        if (markupCount == 1)
                                                        {
                                                            // Remove conflicting bounding boxes
                                                            if (boundingBoxesToCheck.ContainsKey(BoundingBoxTypeEnum.MarkupFalseNegative))
                                                            {
                                                                var idsForSpecificType = new Dictionary<BoundingBoxTypeEnum, List<UInt64>>();
                                                                idsForSpecificType[BoundingBoxTypeEnum.MarkupFalseNegative] = boundingBoxesToCheck[BoundingBoxTypeEnum.MarkupFalseNegative];
                                                                RemoveBoundingBoxes(encoder.BoundingBoxes, idsForSpecificType);
                                                                encoder.BoundingBoxesChanged = true;

                                                                // Markup dismissed
                                                                markupCounts[coderId] = 0;
                                                                markupCount = 0;
                                                            }
                                                            if (boundingBoxesToCheck.ContainsKey(BoundingBoxTypeEnum.MarkupTruePositive))
                                                            {
                                                                var idsForSpecificType = new Dictionary<BoundingBoxTypeEnum, List<UInt64>>();
                                                                idsForSpecificType[BoundingBoxTypeEnum.MarkupTruePositive] = boundingBoxesToCheck[BoundingBoxTypeEnum.MarkupTruePositive];
                                                                RemoveBoundingBoxes(encoder.BoundingBoxes, idsForSpecificType);
                                                                encoder.BoundingBoxesChanged = true;

                                                                // Markup dismissed
                                                                markupCounts[coderId] = 0;
                                                                markupCount = 0;
                                                            }
                                                            if (boundingBoxesToCheck.ContainsKey(BoundingBoxTypeEnum.MarkupFalsePositive))
                                                            {
                                                                var idsForSpecificType = new Dictionary<BoundingBoxTypeEnum, List<UInt64>>();
                                                                idsForSpecificType[BoundingBoxTypeEnum.MarkupFalsePositive] = boundingBoxesToCheck[BoundingBoxTypeEnum.MarkupFalsePositive];
                                                                RemoveBoundingBoxes(encoder.BoundingBoxes, idsForSpecificType);
                                                                encoder.BoundingBoxesChanged = true;

                                                                // Markup dismissed
                                                                markupCounts[coderId] = 0;
                                                                markupCount = 0;
                                                            }
                                                        }

                                                        // Reached only if nothing was dismissed. A first
                                                        // click over a plain detection marks it false; a
                                                        // third click over a detection already reclassified
                                                        // as false confirms it as true.
                                                        if (markupCount > 0)
                                                        {
                                                            if (boundingBoxesToCheck.ContainsKey(BoundingBoxTypeEnum.Detection))
                                                            {
                                                                // False positives
                                                                if (markupCount == 1)
                                                                {
                                                                    // Adds a false-positive area and raises the count to
                                                                    // 2, both here and in the handler. On the next tick
                                                                    // SetDetectionBoundingBoxes moves the enclosed
                                                                    // detection to DetectionFalsePositive, so with an
                                                                    // unchanged selection this branch no longer matches
                                                                    // and count 2 waits for another click.
                                                                    AddBoundingBox(encoder.BoundingBoxes, BoundingBoxTypeEnum.MarkupFalsePositive, markupBoundingBox);
                                                                    encoder.BoundingBoxesChanged = true;

                                                                    markupCounts[coderId]++;
                                                                    markupCount++;
                                                                }
                                                            }
                                                            else if (boundingBoxesToCheck.ContainsKey(BoundingBoxTypeEnum.DetectionFalsePositive))
                                                            {
                                                                // True positives
                                                                if (markupCount > 2)
                                                                {
                                                                    // Remove false positive(s)
                                                                    if (boundingBoxesToCheck.ContainsKey(BoundingBoxTypeEnum.MarkupFalsePositive))
                                                                    {
                                                                        // Trace: click 1 adds a false-positive area (count
                                                                        // 2), and click 2 within two seconds of the first
                                                                        // raises the count to 3. This branch then replaces
                                                                        // the enclosed false-positive areas with one
                                                                        // true-positive area, and on the next tick the
                                                                        // detection inside becomes DetectionTruePositive.
                                                                        // Count 2 alone does nothing.
                                                                        var idsForSpecificType = new Dictionary<BoundingBoxTypeEnum, List<UInt64>>();
                                                                        idsForSpecificType[BoundingBoxTypeEnum.MarkupFalsePositive] = boundingBoxesToCheck[BoundingBoxTypeEnum.MarkupFalsePositive];
                                                                        RemoveBoundingBoxes(encoder.BoundingBoxes, idsForSpecificType);
                                                                        encoder.BoundingBoxesChanged = true;
                                                                    }

                                                                    // Add true positive
                                                                    AddBoundingBox(encoder.BoundingBoxes, BoundingBoxTypeEnum.MarkupTruePositive, markupBoundingBox);
                                                                    encoder.BoundingBoxesChanged = true;

                                                                    // Reset markup, ready to save as training sample
                                                                    markupCounts[coderId] = 0;
                                                                    markupCount = 0;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Not paused 

                                        // Reset cached data
                                        m_pauseModeUpdateTimes.Remove(coderId);
                                        // Leaving the pause drops the delta base and the selection
                                        // shape, so the next pause starts with a zero delta and
                                        // the image aspect ratio again.
                                        m_markupAspectRatios.Remove(coderId);


                                        // Without results the tile shows the full image. Only
                                        // rectangles are set on this path, so no boxes reach the
                                        // form for this coder.
                                        if (detections == null)
                                        {
                                            // No analysis -> first pass thru (overview with overlay rect)
                                            Rectangle sourceImageRectangle, destinationImageRectangle;
                                            SortedDictionary<BoundingBoxTypeEnum, Dictionary<UInt64, Rectangle>> destinationBoundingBoxes;
                                            CalcRectangles(imageRectangle, imageRectangle, tileLayout[coderId], encoder.BoundingBoxes,
                                                out sourceImageRectangle, out destinationImageRectangle, out destinationBoundingBoxes);

                                            zoomRectangles[coderId] = imageRectangle;
                                            sourceRectangles[coderId] = sourceImageRectangle;
                                            destinationRectangles[coderId] = destinationImageRectangle;
                                        }
                                        else
                                        {
                                            // Image updated? --> Start re-analysis 
                                            if (m_imageHasChanged[coderId])
                                            {
                                                // A new image restarts the tour: overview, no
                                                // current result, clock from now. The latch is
                                                // cleared only here, so an image change seen while
                                                // paused or before results arrive takes effect on
                                                // the first unpaused tick that has results.
                                                m_resultsPresentationModeStartTimes[coderId] = currentSystemTime;
                                                m_resultsPresentationModes[coderId] = ResultsPresentationModeEnum.OverviewWithOverlay;
                                                m_resultsIndex[coderId] = -1;

                                                m_imageHasChanged[coderId] = false;
                                            }

                                            // Every timed step below is driven by this value.
                                            // After a finished tour it is negative, because the
                                            // start was pushed a day ahead, which keeps the
                                            // overview from advancing.
                                            double elapsedTimeS = (currentSystemTime - m_resultsPresentationModeStartTimes[coderId]).TotalSeconds;
                                            int resultsIndex = m_resultsIndex[coderId];

                                            // Sequence per detection: 1 s overview, about 0.6 s
                                            // zoom-in to a tile-sized window, 0.9 s hold, about
                                            // 0.6 s zoom-in to the enlarged box, 0.9 s hold, 0.5 s
                                            // zoom-out, then the next detection or the end. Steps
                                            // change on the first 100 ms tick past each threshold,
                                            // so each runs slightly long.
                                            switch (m_resultsPresentationModes[coderId])
                                            {
                                                case ResultsPresentationModeEnum.OverviewWithOverlay:
                                                    {
                                                        // Calc full picture rectangles
                                                        Rectangle sourceImageRectangle, destinationImageRectangle;
                                                        SortedDictionary<BoundingBoxTypeEnum, Dictionary<UInt64, Rectangle>> destinationBoundingBoxes;
                                                        CalcRectangles(imageRectangle, imageRectangle, tileLayout[coderId], encoder.BoundingBoxes,
                                                            out sourceImageRectangle, out destinationImageRectangle, out destinationBoundingBoxes);

                                                        zoomRectangles[coderId] = imageRectangle;
                                                        sourceRectangles[coderId] = sourceImageRectangle;
                                                        destinationRectangles[coderId] = destinationImageRectangle;
                                                        boundingBoxes[coderId] = destinationBoundingBoxes;

                                                        // Keep displaying
                                                        if (elapsedTimeS > 1.0)
                                                        {
                                                            // After one second, an empty result array ends the
                                                            // tour at once; otherwise the tour targets the first
                                                            // detection at one-to-one scale.
                                                            if (detections.Length == 0)
                                                            {
                                                                // Present done
                                                                if (ResultsPresentationDone != null)
                                                                    ResultsPresentationDone(m_lineId, coderId);
                                                                // Pushing the start a day ahead makes the elapsed
                                                                // time negative, so the event is not raised again on
                                                                // the following ticks. A new image resets the clock.
                                                                m_resultsPresentationModeStartTimes[coderId] = currentSystemTime + TimeSpan.FromDays(1);
                                                            }
                                                            else
                                                            {
                                                                // Zoom in to first result
                                                                m_resultsIndex[coderId] = 0;
                                                                m_zoomStartRectangles[coderId] = imageRectangle;
                                                                // The first target is a tile-sized window centred on
                                                                // the detection. The target mode tells
                                                                // ZoomInWithOverlay where to land.
                                                                m_zoomEndRectangles[coderId] = CalcOriginalZoomRectangle(imageRectangle, detections[0].BoundingBox, tileLayout[coderId]);
                                                                m_targetZoomModes[coderId] = ResultsPresentationModeEnum.OriginalZoom;
                                                                m_resultsPresentationModes[coderId] = ResultsPresentationModeEnum.ZoomInWithOverlay;
                                                                m_resultsPresentationModeStartTimes[coderId] = currentSystemTime;
                                                            }
                                                        }

                                                        break;
                                                    }
                                                case ResultsPresentationModeEnum.ZoomInWithOverlay:
                                                    {
                                                        // Calc intermediate zoom rectangle
                                                        double factorF = elapsedTimeS / 0.5;
                                                        // The animation completes at 0.5 s; for example 0.25
                                                        // s gives factor 0.5, halfway between start and end.
                                                        // The clamp holds the end rectangle until the mode
                                                        // switches after 0.6 s.
                                                        if (factorF > 1.0) factorF = 1.0;
                                                        Rectangle intermediateZoomRectangle = CalcIntermediateRectangle(m_zoomStartRectangles[coderId], m_zoomEndRectangles[coderId], (float)factorF);

                                                        // Calc rectangles
                                                        Rectangle sourceImageRectangle, destinationImageRectangle;
                                                        SortedDictionary<BoundingBoxTypeEnum, Dictionary<UInt64, Rectangle>> destinationBoundingBoxes;
                                                        CalcRectangles(imageRectangle, intermediateZoomRectangle, tileLayout[coderId], encoder.BoundingBoxes,
                                                            out sourceImageRectangle, out destinationImageRectangle, out destinationBoundingBoxes);

                                                        zoomRectangles[coderId] = intermediateZoomRectangle;
                                                        sourceRectangles[coderId] = sourceImageRectangle;
                                                        destinationRectangles[coderId] = destinationImageRectangle;
                                                        boundingBoxes[coderId] = destinationBoundingBoxes;


                                                        // Zoom 
                                                        if (elapsedTimeS > 0.6)
                                                        {
                                                            // Moves to OriginalZoom after the first zoom-in and
                                                            // to MaxZoomWithOverlay after the second, as chosen
                                                            // when the animation began.
                                                            m_resultsPresentationModes[coderId] = m_targetZoomModes[coderId];
                                                            m_resultsPresentationModeStartTimes[coderId] = currentSystemTime;
                                                        }

                                                        break;
                                                    }
                                                case ResultsPresentationModeEnum.OriginalZoom:
                                                    {
                                                        // Calc rectangles
                                                        Rectangle sourceImageRectangle, destinationImageRectangle;
                                                        SortedDictionary<BoundingBoxTypeEnum, Dictionary<UInt64, Rectangle>> destinationBoundingBoxes;
                                                        CalcRectangles(imageRectangle, m_zoomEndRectangles[coderId], tileLayout[coderId], encoder.BoundingBoxes,
                                                            out sourceImageRectangle, out destinationImageRectangle, out destinationBoundingBoxes);

                                                        zoomRectangles[coderId] = m_zoomEndRectangles[coderId];
                                                        sourceRectangles[coderId] = sourceImageRectangle;
                                                        destinationRectangles[coderId] = destinationImageRectangle;
                                                        boundingBoxes[coderId] = destinationBoundingBoxes;


                                                        // Zoom further in to max. zoom
                                                        if (elapsedTimeS > 0.9)
                                                        {
                                                            // The held one-to-one window becomes the start of
                                                            // the second zoom, so the animation continues from
                                                            // where the view stopped.
                                                            m_zoomStartRectangles[coderId] = m_zoomEndRectangles[coderId];
                                                            // The end is the detection box enlarged by 1.2 and
                                                            // widened to the tile's aspect ratio. resultsIndex
                                                            // is the index stored when this detection was
                                                            // targeted.
                                                            m_zoomEndRectangles[coderId] = CalcMaxZoomRectangle(imageRectangle, detections[resultsIndex].BoundingBox, 1.2F, tileLayout[coderId]);
                                                            m_targetZoomModes[coderId] = ResultsPresentationModeEnum.MaxZoomWithOverlay;

                                                            m_resultsPresentationModes[coderId] = ResultsPresentationModeEnum.ZoomInWithOverlay;
                                                            m_resultsPresentationModeStartTimes[coderId] = currentSystemTime;
                                                        }

                                                        break;
                                                    }
                                                case ResultsPresentationModeEnum.MaxZoomWithOverlay:
                                                    {
                                                        // Calc rectangles
                                                        Rectangle sourceImageRectangle, destinationImageRectangle;
                                                        SortedDictionary<BoundingBoxTypeEnum, Dictionary<UInt64, Rectangle>> destinationBoundingBoxes;
                                                        CalcRectangles(imageRectangle, m_zoomEndRectangles[coderId], tileLayout[coderId], encoder.BoundingBoxes,
                                                            out sourceImageRectangle, out destinationImageRectangle, out destinationBoundingBoxes);

                                                        zoomRectangles[coderId] = m_zoomEndRectangles[coderId];
                                                        sourceRectangles[coderId] = sourceImageRectangle;
                                                        destinationRectangles[coderId] = destinationImageRectangle;
                                                        boundingBoxes[coderId] = destinationBoundingBoxes;


                                                        // Keep max. zoom until done presenting
                                                        if (elapsedTimeS > 0.9)
                                                        {
                                                            // After the 0.9 s hold the tile zooms back out.
                                                            // m_zoomEndRectangles still holds the max-zoom
                                                            // window, which is the zoom-out's starting point.
                                                            m_resultsPresentationModes[coderId] = ResultsPresentationModeEnum.ZoomOutWithOverlay;
                                                            m_resultsPresentationModeStartTimes[coderId] = currentSystemTime;
                                                        }

                                                        break;
                                                    }
                                                case ResultsPresentationModeEnum.ZoomOutWithOverlay:
                                                    {
                                                        // Calc intermediate zoom rectangle
                                                        double factorF = elapsedTimeS / 0.5;
                                                        if (factorF > 1.0) factorF = 1.0;
                                                        // Interpolates from the max-zoom window back to the
                                                        // full image over 0.5 s.
                                                        Rectangle intermediateZoomRectangle = CalcIntermediateRectangle(m_zoomEndRectangles[coderId], imageRectangle, (float)factorF);

                                                        // Calc rectangles
                                                        Rectangle sourceImageRectangle, destinationImageRectangle;
                                                        SortedDictionary<BoundingBoxTypeEnum, Dictionary<UInt64, Rectangle>> destinationBoundingBoxes;
                                                        CalcRectangles(imageRectangle, intermediateZoomRectangle, tileLayout[coderId], encoder.BoundingBoxes,
                                                            out sourceImageRectangle, out destinationImageRectangle, out destinationBoundingBoxes);

                                                        zoomRectangles[coderId] = intermediateZoomRectangle;
                                                        sourceRectangles[coderId] = sourceImageRectangle;
                                                        destinationRectangles[coderId] = destinationImageRectangle;
                                                        boundingBoxes[coderId] = destinationBoundingBoxes;


                                                        // Next result 
                                                        if (elapsedTimeS > 0.5)
                                                        {
                                                            // If another detection exists, the two-step zoom
                                                            // restarts from the full image. After the last
                                                            // detection the tile returns to the overview, raises
                                                            // ResultsPresentationDone and pushes its clock a day
                                                            // ahead.
                                                            resultsIndex++;
                                                            if (resultsIndex < detections.Length)
                                                            {
                                                                m_resultsIndex[coderId] = resultsIndex;
                                                                m_zoomStartRectangles[coderId] = imageRectangle;
                                                                m_zoomEndRectangles[coderId] = CalcOriginalZoomRectangle(imageRectangle, detections[resultsIndex].BoundingBox, tileLayout[coderId]);
                                                                m_targetZoomModes[coderId] = ResultsPresentationModeEnum.OriginalZoom;

                                                                m_resultsPresentationModes[coderId] = ResultsPresentationModeEnum.ZoomInWithOverlay;
                                                                m_resultsPresentationModeStartTimes[coderId] = currentSystemTime;
                                                            }
                                                            else
                                                            {
                                                                // Present done
                                                                m_resultsIndex[coderId] = -1;
                                                                m_resultsPresentationModes[coderId] = ResultsPresentationModeEnum.OverviewWithOverlay;

                                                                if (ResultsPresentationDone != null)
                                                                    ResultsPresentationDone(m_lineId, coderId);
                                                                m_resultsPresentationModeStartTimes[coderId] = currentSystemTime + TimeSpan.FromDays(1);
                                                            }
                                                        }

                                                        break;
                                                    }
                                            }

                                            // These two outputs are filled here for tiles on the
                                            // tour. Paused tiles get a zoomIndexes entry only from
                                            // the nearest-detection search.
                                            resultsPresentationModes[coderId] = m_resultsPresentationModes[coderId];
                                            zoomIndexes[coderId] = m_resultsIndex[coderId];
                                        }

                                    }
                                }

                                    
                                // Caption
                                bool isPaused2 = false;
                                if (paused.ContainsKey(coderId))
                                    isPaused2 = paused[coderId];
                                // Uses the stored tour mode even while paused. A coder that never
                                // reached the tour counts as overview.
                                ResultsPresentationModeEnum mode = ResultsPresentationModeEnum.OverviewWithOverlay;
                                if (m_resultsPresentationModes.ContainsKey(coderId))
                                    mode = m_resultsPresentationModes[coderId];
                                // Captions are built only while paused or at max zoom, and only
                                // for boxes produced this tick. Each type gets one text dictionary
                                // keyed by the same ids as the tile-space boxes.
                                if (isPaused2 || mode == ResultsPresentationModeEnum.MaxZoomWithOverlay)
                                {
                                    if (boundingBoxes.TryGetValue(coderId, out var boundingBoxes2))
                                    {
                                        if (boundingBoxes2 != null)
                                        {
                                            var boundingBoxInfos2 = new SortedDictionary<BoundingBoxTypeEnum, Dictionary<ulong, string>>();
                                            boundingBoxInfos[coderId] = boundingBoxInfos2;

                                            foreach (var type in boundingBoxes2.Keys)
                                            {
                                                var boundingBoxInfos3 = new Dictionary<UInt64, string>();
                                                boundingBoxInfos2[type] = boundingBoxInfos3;

                                                var boundingBoxes3 = boundingBoxes2[type];
                                                foreach (var id in boundingBoxes3.Keys)
                                                {
                                                    switch (type)
                                                    {
                                                        case BoundingBoxTypeEnum.Detection:
                                                            // Shows the category and the confidence to three
                                                            // decimals; for example "person" with 0.87654 gives
                                                            // "person (0.877)". Detection-type ids come from
                                                            // this tick's array, so they are present in
                                                            // detectionResultMap.
                                                            boundingBoxInfos3[id] = string.Format("{0} ({1:F3})",
                                                                detectionResultMap[id].Category,
                                                                detectionResultMap[id].Confidence);
                                                            break;
                                                        case BoundingBoxTypeEnum.DetectionFalsePositive:
                                                            boundingBoxInfos3[id] = string.Format("False {0} ({1:F3})",
                                                                detectionResultMap[id].Category,
                                                                detectionResultMap[id].Confidence);
                                                            break;
                                                        case BoundingBoxTypeEnum.DetectionTruePositive:
                                                            boundingBoxInfos3[id] = string.Format("True {0} ({1:F3})",
                                                                detectionResultMap[id].Category,
                                                                detectionResultMap[id].Confidence);
                                                            break;

                                                        case BoundingBoxTypeEnum.MarkupPreview:
                                                            boundingBoxInfos3[id] = "Selection";
                                                            break;
                                                        case BoundingBoxTypeEnum.MarkupFalseNegative:
                                                            boundingBoxInfos3[id] = "False Negative Area";
                                                            break;
                                                        case BoundingBoxTypeEnum.MarkupFalsePositive:
                                                            boundingBoxInfos3[id] = "False Positive Area";
                                                            break;
                                                        case BoundingBoxTypeEnum.MarkupTruePositive:
                                                            boundingBoxInfos3[id] = "True Positive Area";
                                                            break;
                                                        default:
                                                            // Types not listed above get a placeholder label.
                                                            boundingBoxInfos3[id] = "???";
                                                            break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                // Output for coder format
                                if (localImageTime != DateTime.MinValue)
                                {
                                    // Metadata needs a timestamp. Without an image the mode counts
                                    // as overview whatever the stored step, so image-less tiles
                                    // with detections still report their boxes.
                                    ResultsPresentationModeEnum resultsPresentationMode = ResultsPresentationModeEnum.OverviewWithOverlay;
                                    if (sourceImage != null)
                                    {
                                        if (m_resultsPresentationModes.ContainsKey(coderId))
                                            resultsPresentationMode = m_resultsPresentationModes[coderId];
                                    }
                                    // Boxes are reported only in the overview and during the
                                    // one-to-one hold; the animation and max-zoom steps report
                                    // nothing.
                                    if (resultsPresentationMode == ResultsPresentationModeEnum.OverviewWithOverlay || resultsPresentationMode == ResultsPresentationModeEnum.OriginalZoom)
                                    {
                                        // Fixed order: false-negative areas first, then the three
                                        // detection classes. The selection and the other markup
                                        // kinds are not reported.
                                        BoundingBoxTypeEnum[] boundingBoxTypesInOrder = {
                                            BoundingBoxTypeEnum.MarkupFalseNegative,
                                            BoundingBoxTypeEnum.Detection,
                                            BoundingBoxTypeEnum.DetectionFalsePositive,
                                            BoundingBoxTypeEnum.DetectionTruePositive
                                        };

                                        if (boundingBoxes.TryGetValue(coderId, out var boundingBoxes2))
                                        {
                                            if (boundingBoxes2 != null)
                                            {
                                                foreach (var boundingBoxType in boundingBoxTypesInOrder)
                                                {
                                                    if (boundingBoxes2.TryGetValue(boundingBoxType, out var boundingBoxes3))
                                                    {
                                                        foreach (var id in boundingBoxes3.Keys)
                                                        {
                                                            DetectionResult detectionResult = null;
                                                            // False-negative areas have no detection, so a
                                                            // result is made up with the box id, an empty
                                                            // rectangle, a fixed category string and confidence
                                                            // 1. Detection ids missing from the map are skipped.
                                                            if (boundingBoxType == BoundingBoxTypeEnum.MarkupFalseNegative)
                                                                detectionResult = new DetectionResult(id, RectangleF.Empty, "MarkupFalseNegative", 1.0F);
                                                            else if (detectionResultMap.ContainsKey(id))
                                                                detectionResult = detectionResultMap[id];

                                                            if (detectionResult != null)
                                                            {
                                                                Rectangle rectangle = boundingBoxes3[id];

                                                                // Relevant means the full-image overview. Final
                                                                // means the one-to-one hold, or a tile without an
                                                                // image, which never leaves the overview.
                                                                bool resultPresentationModeIsRelevant =
                                                                    resultsPresentationMode == ResultsPresentationModeEnum.OverviewWithOverlay;

                                                                bool resultPresentationModeIsFinal =
                                                                    resultsPresentationMode == ResultsPresentationModeEnum.OriginalZoom || sourceImage == null;

                                                                FrameMetaData frameMetaData = new FrameMetaData(encoder, localImageTime, detectionResult, boundingBoxType, rectangle,
                                                                    resultPresentationModeIsRelevant, resultPresentationModeIsFinal);
                                                                if (allFrameMetaData == null)
                                                                    allFrameMetaData = new List<FrameMetaData>();
                                                                allFrameMetaData.Add(frameMetaData);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                }

                // The form receives new dictionaries every tick and draws from them on the next
                // paint.
                m_overlayForm.SourceImages = sourceImages;
                m_overlayForm.TimeStamps = timeStamps;
                m_overlayForm.CameraNames = cameraNames;

                m_overlayForm.SourceRectangles = sourceRectangles;
                m_overlayForm.DestinationRectangles = destinationRectangles;

                // The tile layout doubles as the largest area each coder may draw into.
                m_overlayForm.MaxDestinationRectangles = tileLayout;

                m_overlayForm.BoundingBoxes = boundingBoxes;
                m_overlayForm.BoundingBoxInfos = boundingBoxInfos;
                m_overlayForm.ActiveResultIds = activeResultIds;
                m_overlayForm.ResultsPresentationModes = resultsPresentationModes;
                // Checked after the content is assigned, so an overlay that has become empty is
                // hidden even though Show ran earlier in this call.
                if (!m_overlayForm.HasContent)
                    Hide();

                // This tick's zoom rectangles become the paused path's starting point on the next
                // tick. Coders not processed now drop out.
                m_previousZoomRectangles = zoomRectangles;

                m_overlayForm.Invalidate();

                m_overlayForm.ResumeLayout();
            }


            // Private methods
            private void SetDetectionBoundingBoxes(Dictionary<BoundingBoxTypeEnum, Dictionary<UInt64, RectangleF>> boundingBoxes, DetectionResult[] detections)
            {
                // Removing first drops boxes of detections that are no longer in the array and
                // makes repeated calls give the same result.
                boundingBoxes.Remove(BoundingBoxTypeEnum.Detection);
                boundingBoxes.Remove(BoundingBoxTypeEnum.DetectionFalsePositive);
                boundingBoxes.Remove(BoundingBoxTypeEnum.DetectionTruePositive);

                if (detections != null)
                {
                    foreach (var detection in detections)
                    {
                        bool isClassified = false;

                        {
                            Dictionary<UInt64, RectangleF> markupTruePositives = null;
                            // True-positive areas are checked first, so a detection inside both
                            // kinds of area counts as true. The first enclosing area ends the
                            // search.
                            if (boundingBoxes.TryGetValue(BoundingBoxTypeEnum.MarkupTruePositive, out markupTruePositives))
                            {
                                foreach (var markupTruePositive in markupTruePositives.Values)
                                {
                                    if (FullyEnclosesOtherBoundingBox(markupTruePositive, detection.BoundingBox))
                                    {
                                        Dictionary<UInt64, RectangleF> truePositiveDetections = null;
                                        if (!boundingBoxes.TryGetValue(BoundingBoxTypeEnum.DetectionTruePositive, out truePositiveDetections))
                                        {
                                            truePositiveDetections = new Dictionary<UInt64, RectangleF>();
                                            boundingBoxes[BoundingBoxTypeEnum.DetectionTruePositive] = truePositiveDetections;
                                        }

                                        truePositiveDetections[detection.Id] = detection.BoundingBox;

                                        isClassified = true;

                                        break;
                                    }
                                }
                            }
                        }    

                        if (!isClassified)
                        {
                            Dictionary<UInt64, RectangleF> markupFalsePositives = null;
                            if (boundingBoxes.TryGetValue(BoundingBoxTypeEnum.MarkupFalsePositive, out markupFalsePositives))
                            {
                                foreach (var markupFalsePositive in markupFalsePositives.Values)
                                {
                                    if (FullyEnclosesOtherBoundingBox(markupFalsePositive, detection.BoundingBox))
                                    {
                                        Dictionary<UInt64, RectangleF> falsePositiveDetections = null;
                                        if (!boundingBoxes.TryGetValue(BoundingBoxTypeEnum.DetectionFalsePositive, out falsePositiveDetections))
                                        {
                                            falsePositiveDetections = new Dictionary<UInt64, RectangleF>();
                                            boundingBoxes[BoundingBoxTypeEnum.DetectionFalsePositive] = falsePositiveDetections;
                                        }

                                        falsePositiveDetections[detection.Id] = detection.BoundingBox;

                                        isClassified = true;

                                        break;
                                    }
                                }
                            }
                        }

                        if (!isClassified)
                        {
                            Dictionary<UInt64, RectangleF> detections2 = null;
                            if (!boundingBoxes.TryGetValue(BoundingBoxTypeEnum.Detection, out detections2))
                            {
                                detections2 = new Dictionary<UInt64, RectangleF>();
                                boundingBoxes[BoundingBoxTypeEnum.Detection] = detections2;
                            }

                            // Boxes are keyed by detection id, so duplicate ids in the array keep
                            // only the last box.
                            detections2[detection.Id] = detection.BoundingBox;
                        }
                    }
                }
            }

            /// <summary>
            /// Stores the box under a new id from BoundingBoxIdProvider and creates the type's
            /// dictionary on first use. Callers then set BoundingBoxesChanged so the handler raises
            /// its event.
            /// </summary>
            private void AddBoundingBox(Dictionary<BoundingBoxTypeEnum, Dictionary<UInt64, RectangleF>> boundingBoxes, BoundingBoxTypeEnum type, 
                RectangleF boundingBox)
            {
                Dictionary<UInt64, RectangleF> boundingBoxesForSpecificType = null;
                if (!boundingBoxes.TryGetValue(type, out boundingBoxesForSpecificType))
                {
                    boundingBoxesForSpecificType = new Dictionary<UInt64, RectangleF>();
                    boundingBoxes[type] = boundingBoxesForSpecificType;
                }

                UInt64 id = BoundingBoxIdProvider.GetNextId();

                boundingBoxesForSpecificType[id] = boundingBox;
            }

            /// <summary>
            /// Deletes the listed ids for each type. Ids or types that are not present are ignored.
            /// </summary>
            private void RemoveBoundingBoxes(Dictionary<BoundingBoxTypeEnum, Dictionary<UInt64, RectangleF>> boundingBoxes, Dictionary<BoundingBoxTypeEnum, List<UInt64>> idsForSpecificType)
            {
                foreach (var type in idsForSpecificType.Keys)
                {
                    Dictionary<UInt64, RectangleF> boundingBoxesForSpecificType = null;
                    if (boundingBoxes.TryGetValue(type, out boundingBoxesForSpecificType))
                    {
                        var ids = idsForSpecificType[type];

                        foreach (var id in ids)
                        {
                            boundingBoxesForSpecificType.Remove(id);

                            // When the last box of a type goes, its key is removed, so later
                            // ContainsKey and TryGetValue calls see the type as absent rather than
                            // empty. With nothing left, the loop stops.
                            if (boundingBoxesForSpecificType.Count == 0)
                            {
                                boundingBoxes.Remove(type);
                                break;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Returns, grouped by type, the ids of every stored box that lies fully inside the
            /// given box, markups and detections alike. Types with no enclosed box get no key, so
            /// ContainsKey tells which types are present.
            /// </summary>
            private Dictionary<BoundingBoxTypeEnum, List<UInt64>> GetIdsOfFullyEnclosedOtherBoundingBoxes(RectangleF boundingBox, Dictionary<BoundingBoxTypeEnum, Dictionary<UInt64, RectangleF>> otherBoundingBoxes)
            {
                Dictionary<BoundingBoxTypeEnum, List<UInt64>> enclosedIds = new Dictionary<BoundingBoxTypeEnum, List<UInt64>>();

                foreach (var otherType in otherBoundingBoxes.Keys)
                {
                    Dictionary<UInt64, RectangleF> boundingBoxesForSpecificType = otherBoundingBoxes[otherType];
                    foreach (var id in boundingBoxesForSpecificType.Keys)
                    {
                        var otherBoundingBox = boundingBoxesForSpecificType[id];

                        if (FullyEnclosesOtherBoundingBox(boundingBox, otherBoundingBox))
                        {
                            List<UInt64> idsOfType = null;
                            if (!enclosedIds.TryGetValue(otherType, out idsOfType))
                            {
                                idsOfType = new List<ulong>();
                                enclosedIds[otherType] = idsOfType;
                            }
                            idsOfType.Add(id);
                        }
                    }
                }

                return enclosedIds;
            }

            /// <summary>
            /// True when the other box lies inside the first, with a tolerance of 0.0001 on each
            /// side. For an outer box at X 0.2 with width 0.3, an inner X of exactly 0.2 passes
            /// because 0.2 &gt; 0.1999, while an inner right edge at 0.51 fails.
            /// </summary>
            private bool FullyEnclosesOtherBoundingBox(RectangleF boundingBox, RectangleF otherBoundingBox)
            {
                return otherBoundingBox.X > boundingBox.X - 0.0001F &&
                       otherBoundingBox.X + otherBoundingBox.Width < boundingBox.X + boundingBox.Width + 0.0001F &&
                       otherBoundingBox.Y > boundingBox.Y - 0.0001F &&
                       otherBoundingBox.Y + otherBoundingBox.Height < boundingBox.Y + boundingBox.Height + 0.0001F;
            }


            /// <summary>
            /// Inserts a tile-space rectangle into the per-coder output, creating the coder's
            /// sorted dictionary and then the type's dictionary when they are missing.
            /// </summary>
            private void AddMarkupRectangle(Dictionary<int, SortedDictionary<BoundingBoxTypeEnum, Dictionary<UInt64, Rectangle>>> allMarkupRectangles,
                int coderId, BoundingBoxTypeEnum type, Rectangle markupRectangle, UInt64 id)
            {
                SortedDictionary<BoundingBoxTypeEnum, Dictionary<UInt64, Rectangle>> markupRectanglesForCoder = null;
                if (!allMarkupRectangles.TryGetValue(coderId, out markupRectanglesForCoder))
                {
                    markupRectanglesForCoder = new SortedDictionary<BoundingBoxTypeEnum, Dictionary<UInt64, Rectangle>>();
                    allMarkupRectangles[coderId] = markupRectanglesForCoder;
                }
                else if (markupRectanglesForCoder == null)
                {
                    // CalcRectangles stores null for coders whose encoder has no boxes, so a
                    // present but null entry is replaced as well.
                    markupRectanglesForCoder = new SortedDictionary<BoundingBoxTypeEnum, Dictionary<UInt64, Rectangle>>();
                    allMarkupRectangles[coderId] = markupRectanglesForCoder;
                }

                Dictionary<UInt64, Rectangle> markupRectanglesForCoderType = null;
                if (!markupRectanglesForCoder.TryGetValue(type, out markupRectanglesForCoderType))
                {
                    markupRectanglesForCoderType = new Dictionary<UInt64, Rectangle>();
                    markupRectanglesForCoder[type] = markupRectanglesForCoderType;
                }

                markupRectanglesForCoderType[id] = markupRectangle;
            }

            /// <summary>
            /// Maps a region of interest onto a tile, keeping the ROI's aspect ratio and using any
            /// spare tile space to show more of the image around it. Outputs the image area to
            /// copy, the tile area to draw it into, and every normalised box in tile pixels (null
            /// when there are no boxes). Example: a 1920x1080 image with a full-image ROI in a
            /// 960x720 tile at 0,0 gives scale 0.5; the source stays the whole image and the
            /// destination becomes (0,90,960,540), because no further rows exist.
            /// </summary>
            private void CalcRectangles(Rectangle imageRectangle, Rectangle roiRectangle, Rectangle tileRectangle, Dictionary<BoundingBoxTypeEnum, Dictionary<UInt64, RectangleF>> boundingBoxes,
                out Rectangle sourceRectangle, out Rectangle destinationRectangle,
                out SortedDictionary<BoundingBoxTypeEnum, Dictionary<UInt64, Rectangle>> boundingBoxRectangles)
            {
                // Clamp
                if (roiRectangle.Width > imageRectangle.Width)
                    roiRectangle.Width = imageRectangle.Width;

                // The ROI is forced inside 0..Width and 0..Height, first by shrinking and then by
                // shifting. Coordinates are relative to the image, so imageRectangle.X and Y play
                // no part here.
                if (roiRectangle.X + roiRectangle.Width > imageRectangle.Width)
                    roiRectangle.X = imageRectangle.Width - roiRectangle.Width;

                if (roiRectangle.X < 0)
                    roiRectangle.X = 0;


                if (roiRectangle.Height > imageRectangle.Height)
                    roiRectangle.Height = imageRectangle.Height;

                if (roiRectangle.Y + roiRectangle.Height > imageRectangle.Height)
                    roiRectangle.Y = imageRectangle.Height - roiRectangle.Height;

                if (roiRectangle.Y < 0)
                    roiRectangle.Y = 0;


                // Compute intermediate rectangle, fitted to with and height of tile
                float imageWidthF = roiRectangle.Width;
                float roiX1F = roiRectangle.X;
                float roiX2F = roiX1F + imageWidthF;

                float imageHeightF = roiRectangle.Height;
                float roiY1F = roiRectangle.Y;
                float roiY2F = roiY1F + imageHeightF;

                float imageCenterX = (roiX1F + roiX2F) / 2;
                float imageCenterY = (roiY1F + roiY2F) / 2;

                float tileWidthF = tileRectangle.Width;
                float tileHeightF = tileRectangle.Height;

                float tileCenterX = tileRectangle.X + tileWidthF / 2;
                float tileCenterY = tileRectangle.Y + tileHeightF / 2;

                // The ROI is scaled by the smaller ratio so that it fits the tile completely,
                // which leaves slack in at most one dimension.
                float intermediateScaleF = System.Math.Min(tileWidthF / imageWidthF, tileHeightF / imageHeightF);

                float intermediateImageWidthF = imageWidthF * intermediateScaleF;
                float intermediateImageHeightF = imageHeightF * intermediateScaleF;

                float imageWidthTotalF = imageRectangle.Width;
                float imageHeightTotalF = imageRectangle.Height;


                // Bounding boxes
                boundingBoxRectangles = null;
                if (boundingBoxes != null)
                {
                    foreach (var type in boundingBoxes.Keys)
                    {
                        var boundingBoxesForSpecificType = boundingBoxes[type];
                        foreach (var id in boundingBoxesForSpecificType.Keys)
                        {
                            var boundingBox = boundingBoxesForSpecificType[id];

                            // Boxes are stored as fractions of the whole image, so they are scaled
                            // by the full image size, not the ROI. In the full-image example, X
                            // 0.25 with width 0.1 spans 480..672 with centre 576, which maps to
                            // 480 + (576-960)*0.5 = 288 in the tile, width 96, left edge 240.
                            float boundingBoxX1F = imageWidthTotalF * boundingBox.X;
                            float boundingBoxWidthF = imageWidthTotalF * boundingBox.Width;
                            float boundingBoxY1F = imageHeightTotalF * boundingBox.Y;
                            float boundingBoxHeightF = imageHeightTotalF * boundingBox.Height;

                            float boundingBoxCenterX = boundingBoxX1F + boundingBoxWidthF / 2;
                            float boundingBoxCenterY = boundingBoxY1F + boundingBoxHeightF / 2;

                            float destinationBoundingBoxCenterX = tileCenterX + (boundingBoxCenterX - imageCenterX) * intermediateScaleF;
                            float destinationBoundingBoxCenterY = tileCenterY + (boundingBoxCenterY - imageCenterY) * intermediateScaleF;

                            float destinationBoundingBoxWidthF = boundingBoxWidthF * intermediateScaleF;
                            float destinationBoundingBoxHeightF = boundingBoxHeightF * intermediateScaleF;

                            float destinationBoundingBoxX1F = destinationBoundingBoxCenterX - destinationBoundingBoxWidthF / 2;
                            float destinationBoundingBoxY1F = destinationBoundingBoxCenterY - destinationBoundingBoxHeightF / 2;

                            // Adding 0.5 before the cast rounds non-negative values to the nearest
                            // pixel. Negative coordinates are truncated toward zero instead.
                            Rectangle destinationBoundingBoxRectangle = new Rectangle((int)(destinationBoundingBoxX1F + 0.5F), (int)(destinationBoundingBoxY1F + 0.5F),
                                (int)(destinationBoundingBoxWidthF + 0.5F), (int)(destinationBoundingBoxHeightF + 0.5F));


                            // Created with the first box, so no boxes leaves it null.
                            if (boundingBoxRectangles == null)
                                boundingBoxRectangles = new SortedDictionary<BoundingBoxTypeEnum, Dictionary<UInt64, Rectangle>>();

                            Dictionary<UInt64, Rectangle> boundingBoxRectanglesForSpecificType = null;
                            if (!boundingBoxRectangles.TryGetValue(type, out boundingBoxRectanglesForSpecificType))
                            {
                                boundingBoxRectanglesForSpecificType = new Dictionary<ulong, Rectangle>();
                                boundingBoxRectangles[type] = boundingBoxRectanglesForSpecificType;
                            }

                            boundingBoxRectanglesForSpecificType[id] = destinationBoundingBoxRectangle;
                        }
                    }
                }


                // Expand intermediate rectangle along larger dimension, aiming at final aspect ratio
                float sourceImageX1F = roiX1F;
                float sourceImageX2F = roiX2F;
                float sourceImageY1F = roiY1F;
                float sourceImageY2F = roiY2F;

                float destinationImageX1F = tileCenterX - intermediateImageWidthF / 2;
                float destinationImageX2F = destinationImageX1F + intermediateImageWidthF;
                float destinationImageY1F = tileCenterY - intermediateImageHeightF / 2;
                float destinationImageY2F = destinationImageY1F + intermediateImageHeightF;


                // When the fitted ROI leaves more than one pixel spare across the tile, the source
                // is widened by the missing factor on each side; otherwise the same is tried
                // vertically. Example: ROI (480,270,960,540) of a 1920x1080 image in a 960x720
                // tile gives scale 1 and height factor 720/540. Rows 180..900 exist, so the source
                // becomes (480,180,960,720) and fills the tile at (0,0,960,720).
                if (intermediateImageWidthF < tileWidthF - 1.0F)
                {
                    float expansionFactor = tileWidthF / intermediateImageWidthF;

                    if (imageCenterX - imageWidthF / 2 * expansionFactor > 0)
                    {
                        sourceImageX1F = imageCenterX - imageWidthF / 2 * expansionFactor;

                        destinationImageX1F = tileCenterX - tileWidthF / 2;
                    }
                    else
                    {
                        // Not enough image to the left: the source starts at 0, and the
                        // destination edge is pulled in by the share of the image that exists,
                        // twice the centre divided by the ROI width.
                        float leftwardsExpansionRemaining = 2 * imageCenterX;
                        float imageWidthResolutionFactor = leftwardsExpansionRemaining / imageWidthF;

                        sourceImageX1F = 0;

                        destinationImageX1F = tileCenterX - intermediateImageWidthF / 2 * imageWidthResolutionFactor;
                    }


                    // The right side is handled on its own, so one side can fill the tile while
                    // the other stops at the image edge, which gives an off-centre destination.
                    if (imageCenterX + imageWidthF / 2 * expansionFactor < imageWidthTotalF)
                    {
                        sourceImageX2F = imageCenterX + imageWidthF / 2 * expansionFactor;

                        destinationImageX2F = tileCenterX + tileWidthF / 2;
                    }
                    else
                    {
                        float rightwardsExpansionRemaining = 2 * (imageWidthTotalF - imageCenterX);
                        float imageWidthResolutionFactor = rightwardsExpansionRemaining / imageWidthF;

                        sourceImageX2F = imageWidthTotalF;

                        destinationImageX2F = tileCenterX + intermediateImageWidthF / 2 * imageWidthResolutionFactor;
                    }
                }
                else if (intermediateImageHeightF < tileHeightF - 1.0F)
                {
                    // Vertical case, mirroring the horizontal one. Only one dimension is expanded
                    // because the fit leaves slack in just one.
                    float expansionFactor = tileHeightF / intermediateImageHeightF;

                    if (imageCenterY - imageHeightF / 2 * expansionFactor > 0)
                    {
                        sourceImageY1F = imageCenterY - imageHeightF / 2 * expansionFactor;

                        destinationImageY1F = tileCenterY - tileHeightF / 2;
                    }
                    else
                    {
                        // In the letterbox example, centre 540 and ROI height 1080 give factor 1,
                        // so the source starts at row 0 and the destination top is at 360 - 270 =
                        // 90.
                        float upwardsExpansionRemaining = 2 * imageCenterY;
                        float imageHeightResolutionFactor = upwardsExpansionRemaining / imageHeightF;

                        sourceImageY1F = 0;

                        destinationImageY1F = tileCenterY - intermediateImageHeightF / 2 * imageHeightResolutionFactor;
                    }


                    if (imageCenterY + imageHeightF / 2 * expansionFactor < imageHeightTotalF)
                    {
                        sourceImageY2F = imageCenterY + imageHeightF / 2 * expansionFactor;

                        destinationImageY2F = tileCenterY + tileHeightF / 2;
                    }
                    else
                    {
                        float downwardsExpansionRemaining = 2 * (imageHeightTotalF - imageCenterY);
                        float imageHeightResolutionFactor = downwardsExpansionRemaining / imageHeightF;

                        sourceImageY2F = imageHeightTotalF;

                        destinationImageY2F = tileCenterY + intermediateImageHeightF / 2 * imageHeightResolutionFactor;
                    }
                }


                // Final rectangles
                float sourceImageWidthF = sourceImageX2F - sourceImageX1F;
                float sourceImageHeightF = sourceImageY2F - sourceImageY1F;

                // Source and destination are rounded separately, so their sizes can differ from
                // the exact ratio by a pixel.
                sourceRectangle = new Rectangle((int)(sourceImageX1F + 0.5F),
                                                (int)(sourceImageY1F + 0.5F),
                                                (int)(sourceImageWidthF + 0.5F),
                                                (int)(sourceImageHeightF + 0.5F));

                float destinationImageWidthF = destinationImageX2F - destinationImageX1F;
                float destinationImageHeightF = destinationImageY2F - destinationImageY1F;

                destinationRectangle = new Rectangle((int)(destinationImageX1F + 0.5F),
                                                     (int)(destinationImageY1F + 0.5F),
                                                     (int)(destinationImageWidthF + 0.5F),
                                                     (int)(destinationImageHeightF + 0.5F));
            }


            /// <summary>
            /// Returns a window the size of the tile (capped at the image size), centred on the box
            /// and shifted back inside the image, so drawing it fills the tile at one image pixel
            /// per screen pixel. Example: a 1920x1080 image, box X 0.9 Y 0.1 W 0.05 H 0.1 and a
            /// 960x720 tile give centre (1776,162). Columns 1296..2256 shift to 960..1920 and rows
            /// -198..522 shift to 0..720, giving (960,0,960,720).
            /// </summary>
            private Rectangle CalcOriginalZoomRectangle(Rectangle imageRectangle, RectangleF boundingBox, Rectangle tileRectangle)
            {
                // Determine auto zoom center
                float boundingBoxImageWidthF = imageRectangle.Width * boundingBox.Width;
                float boundingBoxImageHeightF = imageRectangle.Height * boundingBox.Height;
                float centerX = imageRectangle.X + imageRectangle.Width * boundingBox.X + boundingBoxImageWidthF / 2;
                float centerY = imageRectangle.Y + imageRectangle.Height * boundingBox.Y + boundingBoxImageHeightF / 2;

                // Center on center point
                float sourceWidthF = tileRectangle.Width;
                float sourceHeightF = tileRectangle.Height;

                if (sourceWidthF > imageRectangle.Width) sourceWidthF = imageRectangle.Width;
                if (sourceHeightF > imageRectangle.Height) sourceHeightF = imageRectangle.Height;

                float sourceX1F = centerX - sourceWidthF / 2;
                float sourceX2F = centerX + sourceWidthF / 2;

                float sourceY1F = centerY - sourceHeightF / 2;
                float sourceY2F = centerY + sourceHeightF / 2;

                // Move rectangle back into allowed area
                if (sourceX1F < 0)
                {
                    sourceX1F = 0;
                    sourceX2F = sourceWidthF;
                }

                if (sourceY1F < 0)
                {
                    sourceY1F = 0;
                    sourceY2F = sourceHeightF;
                }

                // Shifts keep the size, and the size is capped at the image, so after the shifts
                // the window lies inside the image.
                if (sourceX2F > imageRectangle.Width)
                {
                    sourceX2F = imageRectangle.Width;
                    sourceX1F = sourceX2F - sourceWidthF;
                }

                if (sourceY2F > imageRectangle.Height)
                {
                    sourceY2F = imageRectangle.Height;
                    sourceY1F = sourceY2F - sourceHeightF;
                }


                // Rectangle for source from camera image
                Rectangle sourceRectangle = new Rectangle((int)(sourceX1F + 0.5F),
                                                            (int)(sourceY1F + 0.5F),
                                                            (int)(sourceWidthF + 0.5F),
                                                            (int)(sourceHeightF + 0.5F));

                return sourceRectangle;
            }

            /// <summary>
            /// Returns a window around the box enlarged by the factor, widened to the tile's aspect
            /// ratio, limited to the image and moved inside it. Example: a 1920x1080 image, box
            /// (0.4,0.4,0.1,0.1), factor 1.2 and a 960x720 tile give centre (864,486) and size
            /// 230.4x129.6. That is wider than 4:3, so the height becomes 172.8, giving
            /// (749,400,230,173).
            /// </summary>
            private Rectangle CalcMaxZoomRectangle(Rectangle imageRectangle, RectangleF boundingBox, float factor, Rectangle maxDestinationRectangle)
            {
                // Determine max. zoom center
                float boundingBoxCenterX = boundingBox.X + boundingBox.Width / 2;
                float boundingBoxCenterY = boundingBox.Y + boundingBox.Height / 2;
                float centerX = imageRectangle.X + imageRectangle.Width * boundingBoxCenterX;
                float centerY = imageRectangle.Y + imageRectangle.Height * boundingBoxCenterY;

                float boundingBoxWidthF = imageRectangle.Width * boundingBox.Width * factor;
                float boundingBoxHeightF = imageRectangle.Height * boundingBox.Height * factor;

                float x1F = centerX - boundingBoxWidthF / 2;
                float x2F = centerX + boundingBoxWidthF / 2;

                float y1F = centerY - boundingBoxHeightF / 2;
                float y2F = centerY + boundingBoxHeightF / 2;

                // Move rectangle back into allowed area
                if (x1F < 0) x1F = 0;
                if (y1F < 0) y1F = 0;

                // This first clip trims the enlarged box at the image edges instead of shifting
                // it. Centre and size are then recomputed from what remains, so a box near an edge
                // is not extended past it.
                if (x2F > imageRectangle.Width) x2F = imageRectangle.Width;
                if (y2F > imageRectangle.Height) y2F = imageRectangle.Height;

                // Center on new rectangle
                centerX = (x1F + x2F) / 2;
                centerY = (y1F + y2F) / 2;
                boundingBoxWidthF = x2F - x1F;
                boundingBoxHeightF = y2F - y1F;

                // Extend rectangle in the smaller-ratio dimension to match max destination rectangle ratio
                float maxDestinationAspectRatio = (float)maxDestinationRectangle.Width / maxDestinationRectangle.Height;
                float aspectRatio = boundingBoxWidthF / boundingBoxHeightF;
                if (aspectRatio > maxDestinationAspectRatio)
                    boundingBoxHeightF = boundingBoxWidthF / maxDestinationAspectRatio;
                else
                    boundingBoxWidthF = boundingBoxHeightF * maxDestinationAspectRatio;

                // No zoom-in at full size
                if (boundingBoxWidthF > imageRectangle.Width) boundingBoxWidthF = imageRectangle.Width;
                // Capped so the window never exceeds the image, even though its aspect ratio may
                // then differ from the tile's.
                if (boundingBoxHeightF > imageRectangle.Height) boundingBoxHeightF = imageRectangle.Height;

                // Recalculate coordinates
                x1F = centerX - boundingBoxWidthF / 2;
                x2F = centerX + boundingBoxWidthF / 2;

                y1F = centerY - boundingBoxHeightF / 2;
                y2F = centerY + boundingBoxHeightF / 2;

                // Move rectangle back into allowed area
                if (x1F < 0)
                {
                    // These shifts keep the size and only move the window back inside the image.
                    x1F = 0;
                    x2F = boundingBoxWidthF;
                }

                if (y1F < 0)
                {
                    y1F = 0;
                    y2F = boundingBoxHeightF;
                }

                if (x2F > imageRectangle.Width)
                {
                    x2F = imageRectangle.Width;
                    x1F = x2F - boundingBoxWidthF;
                }

                if (y2F > imageRectangle.Height)
                {
                    y2F = imageRectangle.Height;
                    y1F = y2F - boundingBoxHeightF;
                }

                return new Rectangle((int)(x1F + 0.5F),
                                     (int)(y1F + 0.5F),
                                     (int)(boundingBoxWidthF + 0.5F),
                                     (int)(boundingBoxHeightF + 0.5F));
            }


            /// <summary>
            /// Computes the selection shown while paused: a shrunk copy of the current zoom window
            /// with the chosen aspect ratio, placed according to the window's position in the
            /// image. Returns it normalised, for storing on the encoder, and in tile pixels for
            /// drawing, together with the new id used for both.
            /// </summary>
            private void CalcMarkupRectangle(Rectangle imageRectangle, Rectangle roiRectangle, Rectangle tileRectangle, float markupAspectRatio, 
                out RectangleF markupBoundingBox, out Rectangle markupRectangle, out UInt64 id)
            {
                float imageWidthF = imageRectangle.Width;
                float imageHeightF = imageRectangle.Height;

                float roiWidthF = roiRectangle.Width;
                float roiHeightF = roiRectangle.Height;
                float roiAspectRatio = roiWidthF / roiHeightF;

                // The shrink factor grows with the zoom. A full-image ROI gives 1.0, a half-width
                // ROI gives 1 - 0.1*0.5 = 0.95, and a very small ROI approaches 0.9.
                float zoomLevelDeltaF = 1.0F - 0.1F * (imageWidthF - roiWidthF) / imageWidthF;

                float scaledRoiWidthF = roiWidthF * zoomLevelDeltaF;
                // Only one side is then cut to reach the aspect ratio, so the selection stays
                // within the scaled ROI. Example: a 960x540 ROI at 0.95 becomes 912x513, and with
                // ratio 1.0 (below 1.778) the width is set to 513.
                float scaledRoiHeightF = roiHeightF * zoomLevelDeltaF;

                // Correct zoom level and ratio
                if (markupAspectRatio < roiAspectRatio)
                    scaledRoiWidthF = scaledRoiHeightF * markupAspectRatio;
                else
                    scaledRoiHeightF = scaledRoiWidthF / markupAspectRatio;

                // ROI centers
                float centerX = roiRectangle.X + roiWidthF / 2;
                float centerY = roiRectangle.Y + roiHeightF / 2;

                float correctedCenterX = centerX;
                float correctedCenterY = centerY;

                // Center within max. ROI
                if (centerX < imageWidthF / 2)
                {
                    // Left half: when the ROI touches the left image edge (centre equal to half
                    // its width) the blend weight is 0 and the selection aligns with the ROI's
                    // left edge; at the image centre the weight is 1 and it is centred. Example:
                    // width 1920, ROI at X 0 with width 960 and selection 912 give weight 0 and
                    // centre 456, so the left edge is 0. The guard skips a full-width ROI, whose
                    // divisor would be zero.
                    float maxRoiWidthF = roiWidthF / 2;
                    float correctedRoiWidthF = centerX - roiWidthF / 2 + scaledRoiWidthF / 2;
                    if (maxRoiWidthF < imageWidthF / 2)
                        correctedCenterX = correctedRoiWidthF + (correctedCenterX - correctedRoiWidthF) * (centerX - maxRoiWidthF) / (imageWidthF / 2 - maxRoiWidthF);
                }
                else if (centerX > imageWidthF / 2)
                {
                    // The right half mirrors this, aligning with the ROI's right edge when the ROI
                    // touches the image's right edge.
                    float minRoiWidthF = imageWidthF - roiWidthF / 2;
                    float correctedRoiWidthF = centerX + roiWidthF / 2 - scaledRoiWidthF / 2;
                    if (minRoiWidthF > imageWidthF / 2)
                        correctedCenterX = correctedRoiWidthF + (correctedCenterX - correctedRoiWidthF) * (minRoiWidthF - centerX) / (minRoiWidthF - imageWidthF / 2);
                }

                // The vertical blend works the same way with heights.
                if (centerY < imageHeightF / 2)
                {
                    float maxRoiHeightF = roiHeightF / 2;
                    float correctedRoiHeightF = centerY - roiHeightF / 2 + scaledRoiHeightF / 2;
                    if (maxRoiHeightF < imageHeightF / 2)
                        correctedCenterY = correctedRoiHeightF + (correctedCenterY - correctedRoiHeightF) * (centerY - maxRoiHeightF) / (imageHeightF / 2 - maxRoiHeightF);
                }
                else if (centerY > imageHeightF / 2)
                {
                    float minRoiHeightF = imageHeightF - roiHeightF / 2;
                    float correctedRoiHeightF = centerY + roiHeightF / 2 - scaledRoiHeightF / 2;
                    if (minRoiHeightF > imageHeightF / 2)
                        correctedCenterY = correctedRoiHeightF + (correctedCenterY - correctedRoiHeightF) * (minRoiHeightF - centerY) / (minRoiHeightF - imageHeightF / 2);
                }


                // Normalised to the image like the encoder's other boxes, so it can be stored
                // among them directly as a markup area.
                markupBoundingBox = new RectangleF((correctedCenterX - scaledRoiWidthF / 2) / imageWidthF,
                                                   (correctedCenterY - scaledRoiHeightF / 2) / imageHeightF,
                                                   scaledRoiWidthF / imageWidthF,
                                                   scaledRoiHeightF / imageHeightF);


                // A one-box dictionary lets CalcRectangles convert the selection exactly as it
                // converts stored boxes, so the selection and the stored areas line up on screen.
                var boundingBoxes = new Dictionary<BoundingBoxTypeEnum, Dictionary<UInt64, RectangleF>>();
                boundingBoxes[BoundingBoxTypeEnum.MarkupPreview] = new Dictionary<ulong, RectangleF>();
                // Each call takes a new id, so the selection has a different id on every paused
                // tick.
                id = BoundingBoxIdProvider.GetNextId();
                boundingBoxes[BoundingBoxTypeEnum.MarkupPreview][id] = markupBoundingBox;

                Rectangle sourceRectangle;
                Rectangle destinationRectangle;
                SortedDictionary<BoundingBoxTypeEnum, Dictionary<UInt64, Rectangle>> boundingBoxRectangles;
                CalcRectangles(imageRectangle, roiRectangle, tileRectangle, boundingBoxes, out sourceRectangle, out destinationRectangle, out boundingBoxRectangles);

                markupRectangle = boundingBoxRectangles[BoundingBoxTypeEnum.MarkupPreview][id];
            }

            /// <summary>
            /// Advances the zoom window by the PTZ speeds over deltaTimeS. The zoom level, image
            /// width over window width, is multiplied by 1 + zoomSpeed*delta and clamped to
            /// 1..width/32, so the window is never wider than the image nor narrower than 32
            /// pixels. Example: 1920x1080, window (480,270,960,540), zoomSpeed 0.5, pan 0.1 and
            /// delta 0.1 turn level 2 into 2.1 and the size into 914x514. The centre moves right by
            /// 0.1*1920*0.1/2.1 = 9.1, giving (512,283,914,514).
            /// </summary>
            private Rectangle CalcZoomRectangle(Rectangle imageRectangle, Rectangle previousZoomRectangle, float panSpeed, float tiltSpeed, float zoomSpeed, float deltaTimeS)
            {
                float imageWidthF = imageRectangle.Width;
                float imageHeightF = imageRectangle.Height;

                float previousZoomWidthF = previousZoomRectangle.Width;
                float previousZoomHeightF = previousZoomRectangle.Height;

                float zoomLevel = imageWidthF / previousZoomWidthF;

                // e.g. 2 percent per seconds
                zoomLevel += zoomLevel * zoomSpeed * deltaTimeS;

                // Block excess zooming
                if (zoomLevel < 1.0F) zoomLevel = 1.0F; else if (zoomLevel > imageWidthF / 32.0F) zoomLevel = imageWidthF / 32.0F;


                float imageAspectRatio = imageWidthF / imageHeightF;

                // Calc new zoom
                float zoomWidthF = imageWidthF / zoomLevel;
                // The window takes the image's aspect ratio, whatever shape the previous window
                // had.
                float zoomHeightF = zoomWidthF / imageAspectRatio;

                // Center new zoom on moved center
                float zoomCenterX = previousZoomRectangle.X + previousZoomWidthF / 2 + panSpeed * 1920 * deltaTimeS / zoomLevel;
                // Positive pan moves the window right and positive tilt moves it up. The movement
                // uses the constant 1920 divided by the zoom level, so the same speed moves fewer
                // image pixels when zoomed in.
                float zoomCenterY = previousZoomRectangle.Y + previousZoomHeightF / 2 - tiltSpeed * 1920 * deltaTimeS / zoomLevel;

                // Center new zoom
                float x1F = zoomCenterX - zoomWidthF / 2;
                float x2F = zoomCenterX + zoomWidthF / 2;

                float y1F = zoomCenterY - zoomHeightF / 2;
                float y2F = zoomCenterY + zoomHeightF / 2;

                // Center new zoom
                x1F = zoomCenterX - zoomWidthF / 2;
                x2F = zoomCenterX + zoomWidthF / 2;

                y1F = zoomCenterY - zoomHeightF / 2;
                y2F = zoomCenterY + zoomHeightF / 2;

                // Move rectangle back into allowed area
                if (x1F < 0)
                {
                    x1F = 0;
                    x2F = zoomWidthF;
                }

                if (y1F < 0)
                {
                    y1F = 0;
                    y2F = zoomHeightF;
                }

                // Each shift keeps the size, and the zoom clamp keeps the size within the image,
                // so the window ends up inside it.
                if (x2F > imageRectangle.Width)
                {
                    x2F = imageRectangle.Width;
                    x1F = x2F - zoomWidthF;
                }

                if (y2F > imageRectangle.Height)
                {
                    y2F = imageRectangle.Height;
                    y1F = y2F - zoomHeightF;
                }

                return new Rectangle((int)(x1F + 0.5F),
                                     (int)(y1F + 0.5F),
                                     (int)(zoomWidthF + 0.5F),
                                     (int)(zoomHeightF + 0.5F));
            }

            /// <summary>
            /// Linear interpolation, truncated toward zero. Example: from (0,0,1920,1080) to
            /// (960,0,960,720) at 0.5 gives (480,0,1440,900).
            /// </summary>
            private Rectangle CalcIntermediateRectangle(Rectangle a, Rectangle b, float factor)
            {
                return new Rectangle((int)(a.X + (b.X - a.X) * factor),
                                     (int)(a.Y + (b.Y - a.Y) * factor),
                                     (int)(a.Width + (b.Width - a.Width) * factor),
                                     (int)(a.Height + (b.Height - a.Height) * factor));
            }

            /// <summary>
            /// The overlay form's current screen bounds.
            /// </summary>
            public Rectangle GetRectangle()
            {
                return new Rectangle(m_overlayForm.Left, m_overlayForm.Top, m_overlayForm.Width, m_overlayForm.Height);
            }

            /// <summary>
            /// Queues this overlay for the shared timer. Further calls are ignored until the timer
            /// takes it off the queue, because the flag stays true until then.
            /// </summary>
            public void InitiateBringToFront()
            {
                if (!s_bringToFrontFlags.TryGetValue(this, out var flag))
                    flag = false;

                if (!flag)
                {
                    s_bringToFrontFlags[this] = true;
                    s_pendingFullOverlays.Add(this);
                }
            }

            /// <summary>
            /// Runs every 100 ms on the first overlay but acts only when more than 200 ms have
            /// passed since the previous batch ended. It drains the queue in order and stops after
            /// 100 ms, leaving the rest for a later tick and logging how many remain.
            /// </summary>
            private void BringToFrontTimer_Tick(object sender, EventArgs e)
            {
                DateTime tickTime = DateTime.Now;
                if ((tickTime - m_lastBringToFrontTickTime).TotalMilliseconds > 200.0)
                {
                    DateTime startTime = tickTime;
                    TimeSpan duration = TimeSpan.FromSeconds(0.0);

                    while (s_pendingFullOverlays.Count > 0)
                    {
                        var fullOverlay = s_pendingFullOverlays[0];

                        s_pendingFullOverlays.RemoveAt(0);
                        // Clearing the flag before raising lets the overlay be queued again.
                        s_bringToFrontFlags[fullOverlay] = false;

                        fullOverlay.BringToFront();

                        duration = DateTime.Now - startTime;
                        if (duration.TotalMilliseconds > 100.0)
                        {
                            // Paranoia end condition
                            break;
                        }
                    }

                    if (s_pendingFullOverlays.Count > 0)
                        Logger.Log(Logger.LogType.Debug, "Bring to front: {0} left, duration {1}ms", s_pendingFullOverlays.Count, (int)duration.TotalMilliseconds);

                    // Taken after the batch, so a slow batch also delays the next one.
                    m_lastBringToFrontTickTime = DateTime.Now;
                }
            }

            /// <summary>
            /// Inactive overlays are left where they are. They were already taken off the queue, so
            /// they wait for a later InitiateBringToFront.
            /// </summary>
            public void BringToFront()
            {
                if (!IsActive)
                    return;

                // The first time, the form is sent to the back before being raised. After that
                // m_isInFront stays true, which also allows Show to make the form visible.
                if (!m_isInFront)
                    m_overlayForm.SendToBack();
                m_overlayForm.BringToFront();

                m_isInFront = true;
            }
        }


        // Private members
        // Basic stuff
        private static FullOverlayHandler s_instance = null;
        /// <summary>
        /// The handler's 100 ms tick. It is hooked in Init and started by Start, and as a Windows
        /// Forms timer it raises Timer_Tick on the UI thread.
        /// </summary>
        private Timer m_timer = new Timer();
        private bool m_writeLog = false;
        private System.IO.StreamWriter m_logWriter = null;
        /// <summary>
        /// Guards the per-line dictionaries below. Every event handler writes them under this lock,
        /// and Timer_Tick holds it for the whole of every overlay's Update.
        /// </summary>
        private object m_mutex = new object();

        // Information required by full overlays
        private List<int> m_lineIds = new List<int>();
        /// <summary>
        /// Per-line dictionaries are keyed by line id, numbered from 1 in screen order, and hold
        /// per-coder dictionaries keyed by coder id. Init creates one entry per line.
        /// </summary>
        private Dictionary<int, Rectangle> m_screenBounds = new Dictionary<int, Rectangle>();
        private Dictionary<int, Dictionary<int, bool>> m_coderActiveFlags = new Dictionary<int, Dictionary<int, bool>>();
        private Dictionary<int, Dictionary<int, Rectangle>> m_tileLayouts = new Dictionary<int, Dictionary<int, Rectangle>>();
        private Dictionary<int, Dictionary<int, bool>> m_isPlaybackFlags = new Dictionary<int, Dictionary<int, bool>>();
        private Dictionary<int, Dictionary<int, int>> m_playbackSpeeds = new Dictionary<int, Dictionary<int, int>>();
        private Dictionary<int, Dictionary<int, bool>> m_isFrozenFlags = new Dictionary<int, Dictionary<int, bool>>();
        private Dictionary<int, Dictionary<int, EncoderInfo>> m_encoders = new Dictionary<int, Dictionary<int, EncoderInfo>>();
        private Dictionary<int, Dictionary<int, DateTime>> m_imageTimeStampsUtc = new Dictionary<int, Dictionary<int, DateTime>>();
        private Dictionary<int, Dictionary<int, int>> m_imageLocalTimeOffsetsS = new Dictionary<int, Dictionary<int, int>>();
        private Dictionary<int, Dictionary<int, Bitmap>> m_images = new Dictionary<int, Dictionary<int, Bitmap>>();
        private Dictionary<int, Dictionary<int, Rectangle>> m_imageRectangles = new Dictionary<int, Dictionary<int, Rectangle>>();
        private Dictionary<int, Dictionary<int, DetectionResult[]>> m_detectionResults = new Dictionary<int, Dictionary<int, DetectionResult[]>>();

        private Dictionary<int, Dictionary<int, List<RectangleF>>> m_irrelevantAreas = new Dictionary<int, Dictionary<int, List<RectangleF>>>();
        private Dictionary<int, Dictionary<int, List<RectangleF>>> m_relevantAreas = new Dictionary<int, Dictionary<int, List<RectangleF>>>();

        private Dictionary<int, Dictionary<int, double>> m_panSpeeds = new Dictionary<int, Dictionary<int, double>>();
        private Dictionary<int, Dictionary<int, double>> m_tiltSpeeds = new Dictionary<int, Dictionary<int, double>>();
        private Dictionary<int, Dictionary<int, double>> m_zoomSpeeds = new Dictionary<int, Dictionary<int, double>>();

        /// <summary>
        /// Number of recording-mode events per coder since the first one in the current two-second
        /// window. FullOverlay.Update also writes to it.
        /// </summary>
        private Dictionary<int, Dictionary<int, int>> m_markupCounts = new Dictionary<int, Dictionary<int, int>>();
        /// <summary>
        /// Time of the first event in each window. Timer_Tick drops this entry and the count once
        /// the window is more than two seconds old.
        /// </summary>
        private Dictionary<int, Dictionary<int, DateTime>> m_markupTimes = new Dictionary<int, Dictionary<int, DateTime>>();

        /// <summary>
        /// Set by most event handlers and cleared on every tick of an active line.
        /// </summary>
        private Dictionary<int, Dictionary<int, bool>> m_tileHasChanged = new Dictionary<int, Dictionary<int, bool>>();
        private Dictionary<int, Dictionary<int, bool>> m_imageHasChanged = new Dictionary<int, Dictionary<int, bool>>();
        private Dictionary<int, Dictionary<int, bool>> m_paused = new Dictionary<int, Dictionary<int, bool>>();
        /// <summary>
        /// Set by Init and by layout changes, and cleared on every tick of an active line.
        /// </summary>
        private Dictionary<int, bool> m_screenHasChanged = new Dictionary<int, bool>();

        // Full overlays
        private Dictionary<int, FullOverlay> m_fullOverlays = new Dictionary<int, FullOverlay>();
        /// <summary>
        /// Whether each line's overlay should be shown, set by Activate and Deactivate.
        /// </summary>
        private Dictionary<int, bool> m_active = new Dictionary<int, bool>();

        /// <summary>
        /// Time of the last bring-to-front request; requests repeat every 1.5 s.
        /// </summary>
        private DateTime m_previousBringToFrontSystemTime = DateTime.Now;

        /// <summary>
        /// True between the start and end of a tile layout change. While any line is true,
        /// Timer_Tick does nothing.
        /// </summary>
        private Dictionary<int, bool> m_layoutChangeInProgress = new Dictionary<int, bool>();
        /// <summary>
        /// Set after a layout change and by Start. The next tick consumes it to request
        /// bring-to-front.
        /// </summary>
        private Dictionary<int, bool> m_layoutHasChanged = new Dictionary<int, bool>();


        // Helper member
        private DateTime m_lastTickTime = DateTime.MinValue;


        /// <summary>
        /// Private, so instances come only from Create.
        /// </summary>
        private FullOverlayHandler()
        {
        }


        /// <summary>
        /// Builds the state for each screen as a line, numbered from 1 in list order, and creates
        /// its overlay; the first overlay also starts the shared bring-to-front timer. It then
        /// subscribes to the event sources. It must run before Start because the tick handler is
        /// attached here.
        /// </summary>
        public void Init(List<Screen> screens)
        {
            // Init overlays
            m_timer.Interval = 100;
            m_timer.Tick += new EventHandler(Timer_Tick);

            int lineId = 1;
            for (int i = 0; i < screens.Count; i++)
            {
                var screen = screens[i];

                m_lineIds.Add(lineId);
                m_screenBounds[lineId] = screen.Bounds;
                m_coderActiveFlags[lineId] = new Dictionary<int, bool>();
                m_tileLayouts[lineId] = new Dictionary<int, Rectangle>();
                m_isPlaybackFlags[lineId] = new Dictionary<int, bool>();
                m_playbackSpeeds[lineId] = new Dictionary<int, int>();
                m_isFrozenFlags[lineId] = new Dictionary<int, bool>();
                m_encoders[lineId] = new Dictionary<int, EncoderInfo>();
                m_imageTimeStampsUtc[lineId] = new Dictionary<int, DateTime>();
                m_imageLocalTimeOffsetsS[lineId] = new Dictionary<int, int>();
                m_images[lineId] = new Dictionary<int, Bitmap>();
                m_imageRectangles[lineId] = new Dictionary<int, Rectangle>();
                m_detectionResults[lineId] = new Dictionary<int, DetectionResult[]>();

                m_irrelevantAreas[lineId] = new Dictionary<int, List<RectangleF>>();
                m_relevantAreas[lineId] = new Dictionary<int, List<RectangleF>>();

                m_imageHasChanged[lineId] = new Dictionary<int, bool>();
                m_paused[lineId] = new Dictionary<int, bool>();

                m_panSpeeds[lineId] = new Dictionary<int, double>();
                m_tiltSpeeds[lineId] = new Dictionary<int, double>();
                m_zoomSpeeds[lineId] = new Dictionary<int, double>();

                m_markupCounts[lineId] = new Dictionary<int, int>();
                m_markupTimes[lineId] = new Dictionary<int, DateTime>();

                m_tileHasChanged[lineId] = new Dictionary<int, bool>();
                // Marking the screen and layout as changed makes the first tick request
                // bring-to-front for this line.
                m_screenHasChanged[lineId] = true;


                m_layoutChangeInProgress[lineId] = false;
                m_layoutHasChanged[lineId] = true;


                // Full overlay
                m_fullOverlays[lineId] = new FullOverlay(lineId);
                m_active[lineId] = false;

                lineId++;
            }


            // These event sources feed the per-line dictionaries above, and each handler takes
            // m_mutex before writing.
            ImageProcessingSalvo.ImageAvailable += ImageProcessingSalvo_ImageAvailable;
            ImageProcessingSalvo.ResultsAvailable += ImageProcessingSalvo_ResultsAvailable;
            LayoutManager.BeginTileLayoutChange += LayoutManager_BeginTileLayoutChange;
            LayoutManager.EndTileLayoutChange += LayoutManager_EndTileLayoutChange;
            Britetec.VideoSDKDisplay.PlaybackStateChanged += VideoSDKDisplay_PlaybackStateChanged;
            Britetec.VideoSDKDisplay.PlaybackSpeedChanged += VideoSDKDisplay_PlaybackSpeedChanged;
            Britetec.VideoSDKDisplay.FrozenStateChanged += VideoSDKDisplay_FrozenStateChanged;
            Britetec.VideoSDKDisplay.PTZIFSpeedsChanged += VideoSDKDisplay_PTZIFSpeedsChanged;
            Britetec.VideoSDKDisplay.RecordingModeChanged += VideoSDKDisplay_RecordingModeChanged;
            Salvo.SalvoPauseStateChanged += Salvo_SalvoPauseStateChanged;
            Britetec.Monitor.EmptyDisplayReplacementEvent += Monitor_EmptyDisplayReplacementEvent;
        }

        /// <summary>
        /// Takes no lock. On the next tick this flag decides visibility, whether change flags are
        /// cleared and whether a bring-to-front is requested.
        /// </summary>
        public void Activate(int lineId)
        {
            m_active[lineId] = true;
        }

        public void Deactivate(int lineId)
        {
            m_active[lineId] = false;
        }

        private void Salvo_SalvoPauseStateChanged(int lineId, int coderId, int waitingTimeS)
        {
            // A remaining waiting time above zero means paused. This write takes the lock, like
            // the other handlers.
            lock (m_mutex)
            {
                // The entry persists, so the coder stays paused until a later event reports no
                // waiting time.
                m_paused[lineId][coderId] = (waitingTimeS > 0);
            }
        }


        /// <summary>
        /// Stores the latest image and its metadata for a tile and flags the tile as changed. This
        /// restarts the tile's tour on the next unpaused tick that has results.
        /// </summary>
        private void ImageProcessingSalvo_ImageAvailable(int lineId, int coderId, EncoderInfo encoder, DateTime timeStampUtc, 
            int localTimeOffsetS, Bitmap image, Rectangle imageRectangle)
        {
            lock (m_mutex)
            {
                m_encoders[lineId][coderId] = encoder;
                m_imageTimeStampsUtc[lineId][coderId] = timeStampUtc;
                m_imageLocalTimeOffsetsS[lineId][coderId] = localTimeOffsetS;
                m_images[lineId][coderId] = image;
                m_imageRectangles[lineId][coderId] = imageRectangle;

                // A new image discards the old detection results, so the tile shows the overview
                // without boxes until ResultsAvailable arrives. A null image keeps the old
                // results.
                if (image != null) m_detectionResults[lineId][coderId] = null;

                m_imageHasChanged[lineId][coderId] = true;
                m_tileHasChanged[lineId][coderId] = true;
            }
        }

        /// <summary>
        /// Replaces the tile's result array. A non-null array lets the tour run, and an empty one
        /// ends it right after the one-second overview.
        /// </summary>
        private void ImageProcessingSalvo_ResultsAvailable(int lineId, int coderId, DetectionResult[] results)
        {
            lock (m_mutex)
            {
                m_detectionResults[lineId][coderId] = results;

                m_tileHasChanged[lineId][coderId] = true;
            }
        }


        /// <summary>
        /// Hides the overlay at once and blocks Timer_Tick until the matching end call.
        /// </summary>
        private void LayoutManager_BeginTileLayoutChange(int lineId)
        {
            lock (m_mutex)
            {
                m_layoutChangeInProgress[lineId] = true;

                m_fullOverlays[lineId].Hide();
            }
        }

        /// <summary>
        /// Copies the new layout, marks exactly its coders active and sets the flags so the next
        /// tick updates and raises the overlay. Coders missing from the layout keep their other
        /// state but are skipped by Update.
        /// </summary>
        private void LayoutManager_EndTileLayoutChange(int lineId, Dictionary<int, Rectangle> tileLayout)
        {
            lock (m_mutex)
            {
                // Update tile layouts
                m_tileLayouts[lineId].Clear();
                foreach (int coderId in tileLayout.Keys)
                {
                    var rectangle = tileLayout[coderId];

                    // Clearing and refilling keeps the same inner dictionary object, which Update
                    // receives each tick.
                    m_tileLayouts[lineId][coderId] = new Rectangle(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
                }

                // Update active coder flags
                var coderIds = new List<int>(m_coderActiveFlags[lineId].Keys);
                // All known coders are marked inactive first and those in the new layout active
                // again, so removed tiles stop being processed.
                foreach (int coderId in coderIds) m_coderActiveFlags[lineId][coderId] = false;
                foreach (int coderId in m_tileLayouts[lineId].Keys) m_coderActiveFlags[lineId][coderId] = true;

                m_layoutHasChanged[lineId] = true;
                m_layoutChangeInProgress[lineId] = false;
                m_screenHasChanged[lineId] = true;
            }
        }


        private void VideoSDKDisplay_PlaybackStateChanged(int lineId, int coderId, bool isPlayback)
        {
            lock (m_mutex)
            {
                m_isPlaybackFlags[lineId][coderId] = isPlayback;

                m_tileHasChanged[lineId][coderId] = true;
            }
        }

        /// <summary>
        /// Paused tiles use this speed to reshape the selection.
        /// </summary>
        private void VideoSDKDisplay_PlaybackSpeedChanged(int lineId, int coderId, int playbackSpeed)
        {
            lock (m_mutex)
            {
                m_playbackSpeeds[lineId][coderId] = playbackSpeed;

                m_tileHasChanged[lineId][coderId] = true;
            }
        }

        private void VideoSDKDisplay_FrozenStateChanged(int lineId, int coderId, bool isFrozen)
        {
            lock (m_mutex)
            {
                m_isFrozenFlags[lineId][coderId] = isFrozen;

                m_tileHasChanged[lineId][coderId] = true;
            }
        }


        /// <summary>
        /// Clearing first keeps speeds only for the coder just reported, so a tile controlled
        /// earlier on the same line stops moving when control moves to another tile.
        /// </summary>
        private void VideoSDKDisplay_PTZIFSpeedsChanged(int lineId, int coderId, double pan, double tilt, double zoom, double iris, double focus)
        {
            lock (m_mutex)
            {
                m_panSpeeds[lineId].Clear();
                m_tiltSpeeds[lineId].Clear();
                m_zoomSpeeds[lineId].Clear();

                m_panSpeeds[lineId][coderId] = pan;
                m_tiltSpeeds[lineId][coderId] = tilt;
                m_zoomSpeeds[lineId][coderId] = zoom;

                m_tileHasChanged[lineId][coderId] = true;
            }
        }


        /// <summary>
        /// Counts clicks; the recording mode value itself is not used. The first event in a window
        /// stamps the time, and later ones only increment the count, even after Update has reset it
        /// to 0, until Timer_Tick expires the window two seconds after the first event.
        /// </summary>
        private void VideoSDKDisplay_RecordingModeChanged(int lineId, int coderId, int recordingMode)
        {
            lock (m_mutex)
            {
                if (m_markupCounts[lineId].ContainsKey(coderId))
                    m_markupCounts[lineId][coderId]++;
                else
                {
                    m_markupCounts[lineId][coderId] = 1;
                    m_markupTimes[lineId][coderId] = DateTime.Now;
                }

                m_tileHasChanged[lineId][coderId] = true;
            }
        }


        /// <summary>
        /// Clears the tile's image data and sets its encoder to null, so Update skips the coder
        /// until a new image arrives.
        /// </summary>
        private void Monitor_EmptyDisplayReplacementEvent(int lineId, int coderId)
        {
            lock (m_mutex)
            {
                m_encoders[lineId][coderId] = null;
                m_imageTimeStampsUtc[lineId][coderId] = DateTime.MinValue;
                m_imageLocalTimeOffsetsS[lineId][coderId] = 0;
                m_images[lineId][coderId] = null;
                m_imageRectangles[lineId][coderId] = Rectangle.Empty;
                m_detectionResults[lineId][coderId] = null;

                m_tileHasChanged[lineId][coderId] = true;
            }
        }


        // Public methods
        public void Start()
        {
            // Resets the layout flags so the first tick after starting raises every active
            // overlay.
            lock (m_mutex)
            {
                foreach (int lineId in m_lineIds)
                {
                    m_layoutChangeInProgress[lineId] = false;
                    m_layoutHasChanged[lineId] = true;
                }
            }

            m_timer.Start();

            // A log file is opened only when m_writeLog is set. Any failure leaves no writer.
            if (m_writeLog)
            {
                try
                {
                    if (m_logWriter != null)
                        m_logWriter.Close();
                    m_logWriter = new System.IO.StreamWriter(Config.LogDir + "\\FullOverlayHandler.txt");
                }
                catch
                {
                    m_logWriter = null;
                }
            }
        }

        /// <summary>
        /// Stops the tick. Overlays keep their last content and visibility.
        /// </summary>
        public void Stop()
        {
            m_timer.Stop();

            try
            {
                if (m_logWriter != null)
                    m_logWriter.Close();
                m_logWriter = null;
            }
            catch
            {
            }
        }


        // Private methods
        private void Timer_Tick(object sender, EventArgs e)
        {
            // Thread safe routine for fetching current state and updating the overlays
            DateTime timerTickTime = DateTime.Now;
            // Skips ticks that arrive within 99 ms of the previous completed tick, so queued ticks
            // after a stall do not run back to back.
            if ((timerTickTime - m_lastTickTime).TotalMilliseconds > 99.0)
            {
                DateTime startTime = timerTickTime;

                lock (m_mutex)
                {
                    foreach (int lineId in m_lineIds)
                    {
                        // Returning inside the lock skips the whole tick and leaves m_lastTickTime
                        // unchanged, so the next tick tries again.
                        if (m_layoutChangeInProgress[lineId])
                            return;
                    }


                    // Need to bring full overlays to front (periodically and after a layout change)?
                    bool needToBringToFront = false;

                    // Each pending layout change is consumed here: it requests bring-to-front and
                    // marks the screen as changed.
                    foreach (int lineId in m_lineIds)
                    {
                        if (m_layoutHasChanged[lineId])
                        {
                            needToBringToFront = true;
                            m_layoutHasChanged[lineId] = false;

                            m_screenHasChanged[lineId] = true;
                        }
                    }

                    TimeSpan timeSinceLastBringToFront = timerTickTime - m_previousBringToFrontSystemTime;
                    // A request is also made every 1.5 s; for example, ticks at 0.0, 1.6 and 3.2 s
                    // each make one.
                    needToBringToFront = needToBringToFront || timeSinceLastBringToFront > TimeSpan.FromSeconds(1.5);
                    if (needToBringToFront)
                        m_previousBringToFrontSystemTime = timerTickTime;


                    // Update all full overlays -- Dont use multiple threads, use bring-to-front timer with pending list 
                    foreach (int lineId in m_lineIds)
                    {
                        var fullOverlay = m_fullOverlays[lineId];

                        bool isActive = m_active[lineId];
                        // Runs each overlay's Update under the lock with the live dictionaries, so
                        // event handlers wait until every line is done.
                        fullOverlay.Update(isActive, m_paused[lineId], m_imageHasChanged[lineId], m_screenBounds[lineId], 
                            m_coderActiveFlags[lineId], m_tileLayouts[lineId], m_isPlaybackFlags[lineId], m_playbackSpeeds[lineId], m_isFrozenFlags[lineId], 
                            m_encoders[lineId], m_imageTimeStampsUtc[lineId], m_imageLocalTimeOffsetsS[lineId], m_images[lineId], m_imageRectangles[lineId], m_detectionResults[lineId],
                            m_panSpeeds[lineId], m_tiltSpeeds[lineId], m_zoomSpeeds[lineId], 
                            m_markupCounts[lineId]);


                        // Exhaustively bring overlay to front?
                        if (needToBringToFront && isActive)
                            fullOverlay.InitiateBringToFront();


                        // Clear flags?
                        if (isActive)
                        {
                            // Flags are cleared only for active lines, so changes keep
                            // accumulating while a line is inactive.
                            m_screenHasChanged[lineId] = false;
                            m_tileHasChanged[lineId].Clear();
                            m_imageHasChanged[lineId].Clear();
                        }

                        // Clear all markups older than 2 seconds, this ensures all clear button clicks are passed on
                        List<int> expiredCoderIds = new List<int>();
                        // Expired windows are collected first because removing from a dictionary
                        // while enumerating its keys is not allowed.
                        foreach (var coderId in m_markupTimes[lineId].Keys)
                        {
                            DateTime time = m_markupTimes[lineId][coderId];
                            if (timerTickTime - time > TimeSpan.FromSeconds(2.0))
                                expiredCoderIds.Add(coderId);
                        }

                        foreach (var coderId in expiredCoderIds)
                        {
                            m_markupTimes[lineId].Remove(coderId);
                            m_markupCounts[lineId].Remove(coderId);
                        }


                        // Event for changed bounding boxes
                        Dictionary<int, int> boundingBoxesChangedSalvoIndexes = new Dictionary<int, int>();
                        // Collects the distinct salvo indexes of encoders changed by Update's
                        // markup edits and resets each flag, so a change is reported only once.
                        // Encoders with a negative salvo index are reset but not reported.
                        foreach (var encoder in m_encoders[lineId].Values)
                        {
                            if (encoder != null)
                            {
                                if (encoder.BoundingBoxesChanged)
                                {
                                    if (encoder.SalvoIndex >= 0)
                                        boundingBoxesChangedSalvoIndexes[encoder.SalvoIndex] = encoder.SalvoIndex;
                                }
                                encoder.BoundingBoxesChanged = false;
                            }
                        }

                        // The event fires only when at least one salvo index changed on this line.
                        if (boundingBoxesChangedSalvoIndexes.Count > 0)
                        {
                            if (BoundingBoxesChanged != null)
                                BoundingBoxesChanged(new List<int>(boundingBoxesChangedSalvoIndexes.Values));
                        }
                    }
                }


                TimeSpan duration = DateTime.Now - startTime;
                // Ticks that take more than 200 ms are logged.
                if (duration.TotalMilliseconds > 200.0)
                    Logger.Log(Logger.LogType.Debug, "Full overlay handler duration {0}ms", (int)duration.TotalMilliseconds);

                // Set at the end, so the 99 ms gap is counted from when the work finished.
                m_lastTickTime = DateTime.Now;
            }
        }
    }
}
