/*
 * Single-method contract for launching whatever a Uri points to.
 */
namespace Shared.Client.Logic.Components.ClientApps.Interfaces
{
    using System;

    public interface IAppLauncher
    {
        void Launch(Uri uri);
    }
}
