/*
 * Hosts the client's business logic together with a service listener. Startup first starts the
 * logic thread through ApplicationContext, then creates a listener from the injected factory and
 * starts it. Run returns at once. RunUntilExit blocks until the logic thread ends and then
 * disposes the listener. Dispose releases the listener before the base context disposes the logic.
 */
using System;
using Shared.Client.App.Connection.LiveAppCreation;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Service;
using Shared.Client.Types;
using Shared.Debug;

// ReSharper disable once CheckNamespace

namespace Shared.Client.App
{
	public class App: ApplicationContext
	{
		private const bool _isDebug = false;

		// Set this to true to override service quit behavior.
		public const bool DefaultQuitOnConnectionLost = true;
		private readonly IServiceListenerFactory _serviceListenerFactory;
		private IServiceListener _serviceListener;

		public App(LogicFactory logicFactory, IServiceListenerFactory serviceListenerFactory)
			: base(logicFactory)
		{
			_serviceListenerFactory = serviceListenerFactory;

			// Each App instance adds its own handler, which logs as fatal every exception that
			// reaches the app domain unhandled.
			AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs args)
			{
				var e = (Exception)args.ExceptionObject;
				Log.Fatal($"[App: Unhandled exception '{e}']");
			};
		}

		/// <summary>
		/// Runs the delegate unconditionally and returns its result.
		/// </summary>
		public static TReturnType EvaluateIfRelease<TReturnType>(Func<TReturnType> func)
		{
			return func();
        }

		public override void Dispose()
		{
			_serviceListener?.Dispose();
			base.Dispose();
		}

		/// <summary>
		/// Disposes any earlier listener first, so repeated calls keep at most one listener from
		/// this object alive.
		/// </summary>
		public void RestartServiceListener()
		{
			_serviceListener?.Dispose();
			_serviceListener = _serviceListenerFactory.CreateServiceListener();
			_serviceListener.Start();
		}

		/// <summary>
		/// Blocks until business logic ends.
		/// </summary>
		public void RunUntilExit()
		{
			RunLogic();
		}

		public void Run()
		{
			StartBusinessLogic();
			RestartServiceListener();
		}

		private void RunLogic()
		{
			StartBusinessLogic();
			RestartServiceListener();

			WaitForBusinessLogicThread();

			_serviceListener?.Dispose();
		}
	}
}
