namespace Shared.Client.Logic.Components.AutoUpdate
{

    /// <summary>
    /// Provides a null object implementation for the <see cref="IVersionUpdateLogic"/>
    /// </summary>
    public class NullVersionUpdateLogic : IVersionUpdateLogic
    {
        /// <inheritdoc />
        public bool TriggerVersionUpdate(string url)
        {
            // Always false, so callers see that no update was started.
            return false;
        }

        /// <inheritdoc />
        public bool HasPendingVersionUpdate()
        {
            // Never reports a pending update, so no update flow is shown.
            return false;
        }

        /// <inheritdoc />
        public void ConfirmVersionUpdate()
        {
        }

        /// <inheritdoc />
        public bool StartUpdating()
        {
            return false;
        }
    }
}
