/*
 * Owns one BusinessLogic instance and runs it on a dedicated long-running thread.
 * StartBusinessLogic installs the OpenSSL shim log callback and then starts that thread. The
 * thread blocks in Start, and when Start returns it takes the logic out of the field and disposes
 * it. Dispose uses the same atomic exchange, so whichever runs first disposes the logic and the
 * other sees null.
 */
using System;
using System.Threading;
using Shared.Client.Logic;
using Shared.Debug;
using Shared.Openssl;
using Shared.Utility.Thread;

namespace Shared.Client.App
{
    public class ApplicationContext : IDisposable
	{
		private BusinessLogic _businessLogic;
		private LongThreadHandle _businessLogicThread;

		protected ApplicationContext(LogicFactory logicFactory, bool waitForReady = true) : this(logicFactory.CreateBusinessLogic(waitForReady))
		{}

		private ApplicationContext(BusinessLogic businessLogic)
		{
			_businessLogic = businessLogic;
		}


		public virtual void Dispose()
		{
			// Taken once, so the logic thread and this call never both dispose it.
			var businessLogic = Interlocked.Exchange(ref _businessLogic, null);
			if(businessLogic == null)
			{
				return;
			}

			businessLogic.Shutdown();
			businessLogic.Dispose();
		}

		protected void ShutdownBusinessLogic()
		{
			Log.Debug("Shutdown business logic");
			_businessLogic?.Shutdown();
		}

		protected void StartBusinessLogic()
		{
			Log.Info($"Running as user '{Environment.UserName}'.");

			SetShimLogging();

			_businessLogicThread = LongThread.Run(() =>
			{
				_businessLogic.Start();
				Interlocked.Exchange(ref _businessLogic, null)?.Dispose();
				Log.Debug("BusinessLogic Thread ended");
			}, "Business Logic");
		}

		/// <summary>
		/// Kept in a static field so the delegate handed to native code stays referenced and is not
		/// garbage collected while the shim may still call it.
		/// </summary>
		private static readonly OpenSslWrapper.LogCallback LogCallback = LogFunction;
		private static void SetShimLogging()
		{
			// The shim log is off whenever the current level compares below Trace, and set to Info
			// otherwise.
			var shimLevel = Log.Level < LogLevel.Trace
				? OpenSslWrapper.ShimLogLevel.Off
				: OpenSslWrapper.ShimLogLevel.Info;
			OpenSslWrapper.set_log_callback(LogCallback, shimLevel);
		}

		private static void LogFunction(string text)
		{
			Log.Debug($"SHIM: '{text}'");
		}

		protected void WaitForBusinessLogicThread()
		{
			Log.Debug("Waiting for logic thread to end");
			// Requires StartBusinessLogic to have run first, because it waits on the thread handle
			// that call creates.
			_businessLogicThread.Wait();
			Log.Debug("Logic thread ended");
		}
	}
}
