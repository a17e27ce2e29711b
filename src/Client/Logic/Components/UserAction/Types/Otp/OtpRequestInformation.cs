/*
 * Value type that bundles the inputs for an OTP validation request; only Otp can be changed after
 * construction. Because it is a struct, it is copied on assignment, so setting Otp on a copy
 * leaves the original unchanged. ToString leaves out the Otp and the flags.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
	public struct OtpRequestInformation
	{
		public RemedyProperties RemedyProperties { get; }
		public string Otp { get; set; }
		public string State { get; }
		public int Timeout { get; }
		public bool Push { get; }
		public bool FIDO2 { get; }
		public bool SendPassword { get; }

		public OtpRequestInformation(RemedyProperties remedyProperties, string otp, string state,
		                             int timeout, bool push, bool fido2, bool sendPassword)
		{
			RemedyProperties = remedyProperties;
			Otp = otp;
			State = state;
			Timeout = timeout;
			Push = push;
			FIDO2 = fido2;
			SendPassword = sendPassword;
		}

		public override string ToString()
		{
			return $"RemedyProperties: '{RemedyProperties}', State: '{State}', Timeout: '{Timeout}'";
		}
	}
}
