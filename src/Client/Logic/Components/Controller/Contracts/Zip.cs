/*
 * Two values; None is 0, so default(Zip) is None.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public enum Zip
    {
        None,
        DEF
    }
}
