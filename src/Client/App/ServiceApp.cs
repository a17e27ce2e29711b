/*
 * Runs the client as a system service. A service listener accepts connections and hands them to
 * headless connections built from a configure parser and a UI handler. The base context runs
 * business logic created without waiting for ready. StartService starts the listener before the
 * logic and can block on the logic thread. Stopping disposes the UI handler, asks the logic to
 * shut down and waits for its thread.
 */
using System;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Headless;
using Shared.Service.Interfaces;

namespace Shared.Client.App
{
	public class ServiceApp : ApplicationContext, ISystemService, IDisposable
	{
		private readonly ServiceListener _serviceListener;
		private readonly ServiceUiHandler _serviceUiHandler;

		public ServiceApp(ActionCenter actionCenter, IServiceServerCommunicationFactory communicationServerFactory, IConfiguratorManager configurationManager, LogicFactory logicFactory)
			: base(logicFactory, false)
		{
			_serviceUiHandler = new ServiceUiHandler(actionCenter, configurationManager);
			_serviceListener = new ServiceListener(
				communicationServerFactory,
				new HeadlessConnectionFactory(new ConfigureParser(configurationManager), _serviceUiHandler));
		}

		public void Stopping()
		{
			_serviceUiHandler.Dispose();
			ShutdownBusinessLogic();
			// Needs StartService to have run, since it waits on the thread that StartBusinessLogic
			// creates.
			WaitForBusinessLogicThread();
		}

		public override void Dispose()
		{
			// Note: Calling dispose on default application context is OK. But, Do not start the logic on creation.
			_serviceListener.Dispose();
			base.Dispose();
		}

		public void StartService(bool blocking = false)
		{
			// Each call adds another handler that logs unhandled exceptions as fatal.
			AppDomain.CurrentDomain.UnhandledException += (unused, args) =>
			{
				var exception = (Exception)args.ExceptionObject;
				Log.Fatal($"[App: Unhandled exception '{exception}']");
			};

			_serviceListener.Start();
			StartBusinessLogic();
			if(blocking)
			{
				// Only in blocking mode does this call wait for the logic thread to end.
				WaitForBusinessLogicThread();
			}
		}
	}
}
