using Shared.Client.Logic;
using Shared.Debug;
using Shared.Utility.Thread;

namespace Shared.Client.App
{
	/// <summary>
	/// Runs the logic without the ready wait and without any UI listener.
	/// </summary>
	public class HeadlessApp : ApplicationContext
	{ 
		protected HeadlessApp(LogicFactory logicFactory) : base(logicFactory, false)
		{
		}

		public void Run()
		{
			LongThread.Run(InstallClientAsync, "headless app async install"); //Do not wait for this to complete before starting the logic and thus the VPN.

			StartBusinessLogic();
		}

		public void RunUntilExit()
		{
			StartBusinessLogic();
			WaitForBusinessLogicThread();
		}

		//Override in derived classes to install on startup.
		protected virtual void InstallClientAsync() {}
	}
}
