/*
 * Holds timing, counting and decoder-instance figures as public int fields, with no logic of its
 * own. Each field stays 0 until a collector fills it.
 */
namespace Britetec.VidosLite
{
	/// <summary>
	/// One snapshot of the decoding and rendering statistics that LoadChecker collects.
	/// </summary>
	public class StatisticsInfoData
	{
		public int StatisticsCollectionTimeSpanMs;
		public int NumReceivedFrames;
		public int NumRenderJobs;
		public int NumAbortedRenderJobs;
		public int NumFailedDecodingJobs;
		public int DecodingTimeIFramesMs;
		public int DecodingTimePFramesMs;
		public int DecodingTimeBFramesMs;
		public int DecodingLatencyIFramesMs;
		public int DecodingLatencyPFramesMs;
		public int DecodingLatencyBFramesMs;
		public int DecodingRenderLatencyIFramesMs;
		public int DecodingRenderLatencyPFramesMs;
		public int DecodingRenderLatencyBFramesMs;
		public int RenderLatencyMs;
		public int NumVideoDecoderInstances;
		public int NumHardwareDecodersH264;
		public int NumHardwareDecodersH265;
	}
}
