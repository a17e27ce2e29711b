/*
 * Asynchronous FIDO2 registration and authentication, each taking a request string and yielding a
 * FIDO2Result.
 */
using System.Threading.Tasks;

namespace Shared.FIDO2
{
    public interface IFIDO2Communication
    {
        Task<FIDO2Result> Register(string request);
        Task<FIDO2Result> Authenticate(string request);
    }
}
