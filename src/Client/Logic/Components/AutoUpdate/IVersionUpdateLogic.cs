/*
 * Defines the contract for the update flow: start an update from a URL, ask whether one is
 * pending, confirm it, then start it. The two delegates report either a downloaded file path or an
 * exception.
 */
namespace Shared.Client.Logic.Components.AutoUpdate
{
    using System;

    public delegate void FileDownloadCompleted(string filePath);

    public delegate void FileDownloadErrored(Exception exception);

    public interface IVersionUpdateLogic
    {
        bool TriggerVersionUpdate(string url);

        bool HasPendingVersionUpdate();

        void ConfirmVersionUpdate();

        bool StartUpdating();
    }
}
