/*
 * Pairs the string a security-key operation returned with its reported error, both fixed at
 * construction.
 */
namespace Shared.FIDO2
{
    public class FIDO2Result
    {
        public string Result { get; private set; }
        public FIDO2Error ErrorCode { get; private set; }

        public FIDO2Result(string result, FIDO2Error errorCode)
        {
            Result = result;
            ErrorCode = errorCode;
        }
    }
}
