namespace Shared.Client.Logic.Components.UserAction.Interfaces
{
    /// <summary>
    /// Something the remedy handlers can turn into a user action; each handler picks the concrete
    /// types it knows.
    /// </summary>
    public interface IConsumable
    {
    }
}
