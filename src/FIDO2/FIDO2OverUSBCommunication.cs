/*
 * Runs security-key registration and authentication through the native wrapper on a task, and
 * pairs the returned string with the error the wrapper reports in a FIDO2Result. Any exception
 * from the wrapper is logged and replaced by an ErrorMessageException with the internal-error
 * message, so the caller's task faults with that instead of the original exception.
 */
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using System.Threading.Tasks;

namespace Shared.FIDO2
{
    public class FIDO2OverUSBCommunication : IFIDO2Communication
    {
        public Task<FIDO2Result> Register(string request)
        {
            return Task<FIDO2Result>.Factory.StartNew(() => 
            { 
                try
                {
                    FIDO2Error error;
                    // Failures the wrapper reports without throwing come back only in error, so
                    // the result must be checked through its ErrorCode.
                    var result = FIDO2Wrapper.shim_fido2_register(request, out error);
                    return new FIDO2Result(result, error);
                }
                catch
                {
                    Log.Error("Error occured when communicating with the security key.");
                    throw new ErrorMessageException(DisplayMessages.InternalError, false);
                }
            }, TaskCreationOptions.AttachedToParent);
        }

        public Task<FIDO2Result> Authenticate(string request)
        {
            return Task<FIDO2Result>.Factory.StartNew(() =>
            {
                try
                {
                    FIDO2Error error;
                    var result = FIDO2Wrapper.shim_fido2_authenticate(request, out error);
                    return new FIDO2Result(result, error);
                }
                catch
                {
                    Log.Error("Error occured when communicating with the security key.");
                    throw new ErrorMessageException(DisplayMessages.InternalError, false);
                }
            }, TaskCreationOptions.AttachedToParent);
        }
    }
}
