/*
 * Parameterless notification that CA certificate info was updated.
 */
namespace Shared.Client.Logic.Provider.Interfaces
{
    public delegate void CaCertificateInfoUpdated();
}
