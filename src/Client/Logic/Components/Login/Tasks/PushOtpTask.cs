/*
 * Holds an OTP task with cancel and result flags; FIDO2OtpTask adds nothing.
 */
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Login.Tasks {
    public class PushOtpTask {
        public Task Task { get; set; }
        public bool Canceled;
        public bool HasResult;
    }

    public class FIDO2OtpTask : PushOtpTask { }
}
