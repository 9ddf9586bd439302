using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Britetec.VidosLite;
using Britetec.VidosLite.Viewer;

namespace Tests
{
	/// <summary>
	/// One UI thread with a running message loop for all viewer code, as the program has. The
	/// viewer's config folder is a fresh one under the temp folder, made before the first use.
	/// </summary>
	static class Ui
	{
		private static Control s_invoker;

		static Ui()
		{
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestFolders.Create("config"));
			// The UI thread touches no static field of this class, whose constructor waits for it.
			ManualResetEvent ready = new ManualResetEvent(false);
			Control invoker = null;
			Thread thread = new Thread(() =>
			{
				invoker = new Control();
				invoker.CreateControl();
				ready.Set();
				// A timer tick of a form disposed by StopViewer throws out of the loop; it goes on.
				while (true)
				{
					try { Application.Run(); }
					catch (Exception ex) { Console.WriteLine("UI thread: " + ex.Message); }
				}
			});
			thread.IsBackground = true;
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			ready.WaitOne();
			s_invoker = invoker;
			Run(() => Config.Init());
		}

		public static void Run(Action action)
		{
			Run<object>(() => { action(); return null; });
		}

		public static T Run<T>(Func<T> function)
		{
			T result = default(T);
			Exception exception = null;
			s_invoker.Invoke((MethodInvoker)(() =>
			{
				try { result = function(); }
				catch (Exception ex) { exception = ex; }
			}));
			if (exception != null)
				throw new TargetInvocationException(exception);
			return result;
		}

		/// <summary>Waits until the condition, checked on the UI thread, holds or the time is up.</summary>
		public static bool WaitFor(Func<bool> condition, int timeoutMs)
		{
			DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
			while (!Run(condition))
			{
				if (DateTime.Now > end)
					return false;
				Thread.Sleep(50);
			}
			return true;
		}

		public static object Field(object instance, string name)
		{
			Type type = instance as Type ?? instance.GetType();
			return type.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance)
				.GetValue(instance is Type ? null : instance);
		}

		/// <summary>
		/// A MainStartup as Main makes it, with the watchdog off (DebugMode) and the RTSP server on
		/// a free port. Stop undoes what CloseApp undoes, without ending the process.
		/// </summary>
		public static MainStartup StartViewer(string[] args)
		{
			Run(() =>
			{
				Config.SetInt32("DebugMode", 1, false);
				Config.SetInt32("RtspPort", 0, false);
			});
			return Run(() => new MainStartup(args));
		}

		public static void StopViewer(MainStartup startup)
		{
			Run(() =>
			{
				Type type = typeof(MainStartup);
				((Stimulator)Field(type, "s_stimulator"))?.Stop();
				((TemperatureRegulator)Field(type, "s_temperatureRegulator")).Stop();
				((MemoryChecker)Field(type, "s_memoryChecker")).Stop();
				foreach (List<Detector> detectors in ((Dictionary<Type, List<Detector>>)Field(type, "s_detectors")).Values)
					detectors.ForEach(detector => detector.Stop());
				FullOverlayHandler.Instance.Stop();
				BannerOverlayHandler.Instance.Stop();
				((System.Windows.Forms.Timer)Field(startup, "m_bannerSalvoTimer"))?.Stop();
				FullOverlayHandler.Instance = null;
				BannerOverlayHandler.Instance = null;
				VeilOverlayHandler.Instance = null;
				MonitorWall wall = (MonitorWall)Field(startup, "m_monitorWall");
				// A timer whose tick throws (on a disposed control) keeps Mono's message loop spinning.
				wall.MainForms.ForEach(form => ((System.Windows.Forms.Timer)Field(form.LayoutManagerInstance, "m_timer")).Stop());
				wall.UnInitVocs();
				wall.Dispose();
			});
		}
	}
}
