/*
 * Base for handlers that start a script by its file extension. Subclasses build the process start
 * info and can hook in before and after the process starts.
 */
using System.Diagnostics;

namespace Shared.Client.DeviceClaims.Implementations
{
    public abstract class ScriptExtensionHandler
	{
		public readonly string Extension;
		protected ScriptExtensionHandler(string extension)
		{
			Extension = extension;
		}

		public virtual void BeforeProcessStart()
		{}

		public virtual void AfterProcessStart()
		{}

		public abstract ProcessStartInfo CreateProcessInfo(string filePath, string args);
	}
}
