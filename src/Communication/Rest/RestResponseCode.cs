/*
 * Outcomes of a REST call, with Success as the default value 0.
 */
namespace Shared.Communication.Rest
{
    public enum RestResponseCode
    {
        Success,
        General,
        InternalError,
        CouldNotConnect,
        Unauthorized,
        Timeout
    }
}
