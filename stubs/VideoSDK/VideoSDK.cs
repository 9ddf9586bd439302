// Stand-in for the video SDK's base types (streams, time) and for its small namespaces that the
// viewer only declares fields or interfaces of: audio, stream items, recordings, core statistics,
// camera control. Written from the viewer's calls only; nothing here decodes media.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Bosch.VideoSDK
{
	/// <summary>A stream of one video input of a device, or of its recording. A Cameo shows it by name.</summary>
	public class DataStream
	{
		internal DataStream(Device.DeviceProxy proxy, string name)
		{
			Proxy = proxy;
			Name = name;
		}

		internal Device.DeviceProxy Proxy { get; }
		internal string Name { get; }
		public int Volume { get; set; } = 100;
		public int Encoder { get; set; } = 1;
	}

	public class Time64
	{
		public DateTime UTC { get; set; }
	}

	/// <summary>A read-only list indexed from 1 to Count.</summary>
	public class OneBasedList<T> : IEnumerable<T>
	{
		private readonly T[] m_items;

		internal OneBasedList(T[] items)
		{
			m_items = items;
		}

		public int Count => m_items.Length;
		public T this[int index] => m_items[index - 1];
		public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)m_items).GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => m_items.GetEnumerator();
	}

	internal static class Dispatch
	{
		/// <summary>Runs action later on context, or on a pool thread when there is none; never inside the call.</summary>
		internal static void Post(SynchronizationContext context, Action action)
		{
			if (context != null)
				context.Post(s => action(), null);
			else
				ThreadPool.QueueUserWorkItem(s => action());
		}
	}
}

namespace Bosch.VideoSDK.AudioLib
{
	/// <summary>Plays a stream's audio. The stand-in's streams carry none, so it has nothing to do.</summary>
	public class AudioReceiver
	{
	}
}

namespace Bosch.VideoSDK.StreamItemsLib
{
	// The stand-in's streams deliver no stream items; these are the shapes the viewer implements and reads.
	public interface IStreamItemProcessor
	{
		bool AcceptFrame(Guid logicalType);
		void ProcessFrame(Guid logicalType, IStreamItem streamItem);
		void Reset(Guid logicalType);
	}

	public interface IStreamItem
	{
		Guid CodingType { get; }
		IStreamItemPayload Payload { get; }
		DateTime DeviceTime { get; }
		DateTime ArrivalTime { get; }
	}

	public interface IStreamItemPayload
	{
		int Size { get; }
		/// <summary>Copies up to count bytes of the payload, going on where the last call ended; 0 at its end.</summary>
		int Read(byte[] buffer, int offset, int count);
	}

	/// <summary>Hands the items of a stream's logical channel to processors; the stand-in's streams are no providers.</summary>
	public interface StreamItemProvider
	{
		void AddProcessor(Guid logicalChannelType, IStreamItemProcessor processor);
		void RemoveProcessor(Guid logicalChannelType, IStreamItemProcessor processor);
	}
}

namespace Bosch.VideoSDK.MediaDatabase
{
	// Recording playback, search and export. The stand-in offers none of them, so these are only
	// the interfaces and events the viewer's fields and handlers name.
	public delegate void _IPlaybackControllerEvents_PlaybackTimeEventHandler(Time64 currentPlaybackTime);

	public interface _IPlaybackControllerEvents_Event
	{
		event _IPlaybackControllerEvents_PlaybackTimeEventHandler PlaybackTime;
	}

	public interface PlaybackController
	{
		void Play(int speed);
		void Step(DataStream stream, int steps);
		void Seek(Time64 time);
	}

	public enum SearchTypeEnum
	{
	}

	public enum EventTypeEnum
	{
	}

	public interface SearchResult
	{
		Time64 StartTime { get; }
		Time64 EndTime { get; }
		EventTypeEnum EventType { get; }
	}

	public delegate void _ISearchSessionEvents_ResultAvailableEventHandler(SearchTypeEnum type, SearchResult result, SearchSession searchSession);

	public interface SearchSession
	{
		event _ISearchSessionEvents_ResultAvailableEventHandler ResultAvailable;
	}

	public delegate void _IMediaFileWriterEvents_ProgressEventHandler(int totalEstSec, int elapsedSec, int kBytesWritten, Time64 currentRecTime, int errorCount);

	public interface MediaFileWriter
	{
		event _IMediaFileWriterEvents_ProgressEventHandler Progress;
		void StartRecording(DataStream stream, string fileName);
		void StopRecording();
	}

	/// <summary>Writes a stream to a file. The stand-in's streams carry no media, so the file stays empty and no progress is reported.</summary>
	public class MediaFileWriterClass : MediaFileWriter
	{
		public event _IMediaFileWriterEvents_ProgressEventHandler Progress { add { } remove { } }

		public void StartRecording(DataStream stream, string fileName)
		{
			System.IO.File.Create(fileName).Dispose();
		}

		public void StopRecording()
		{
		}
	}
}

namespace Bosch.VideoSDK.GCALib
{
	public interface IDeviceInfo3
	{
		OneBasedList<Device.Certificate> Certificates { get; }
	}

	public enum StatisticTypeEnum
	{
		time
	}

	public interface IStatistic
	{
		StatisticTypeEnum Type { get; }
		object Avg { get; }
		object Count { get; }
		void Reset();
	}

	public interface Core
	{
		IStatistic GetStatisticsValue(string name);
	}

	public class CoreClass : Core
	{
		/// <summary>The stand-in keeps no decoder statistics, so every name gives null.</summary>
		public IStatistic GetStatisticsValue(string name) => null;
	}

	/// <summary>Device attributes by name. The stand-in's devices have none (they do not implement it).</summary>
	public interface INameValuePair
	{
		string Name { set; }
		string Value { get; }
	}
}

namespace Bosch.VideoSDK.ONVIFLib
{
	/// <summary>Camera movement through a Cameo's view; the stand-in's Cameo has no view, so nothing implements it.</summary>
	public interface ICameraController3
	{
		void PTZ(int pan, int tilt, int zoom, Live.PTZModeEnum mode);
		void Iris(int speed);
		void Focus(int speed);
		void SetPreset(int preset);
		void GotoPreset(int preset);
	}
}
