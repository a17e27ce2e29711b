/*
 * A string-valued enumeration of remedy kinds, with equality and hashing based on the wrapped
 * string so that separately created instances compare equal.
 */
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ClientApps.Remedies
{
    public class RemedyType
    {
        public string Value { get; }

        private RemedyType(string value)
        {
            Value = value;
        }

        /// <summary>
        /// Each access builds a new instance, so compare with Equals rather than ==, which here is
        /// reference equality and returns false for two separate accesses.
        /// </summary>
        public static RemedyType DisplayMessage => new RemedyType("DisplayMessage");
        public static RemedyType Otp => new RemedyType("OtpAuthentication");
        public static RemedyType Password => new RemedyType("PasswordAuthentication");
        public static RemedyType Reason => new RemedyType("Reason");
        public static RemedyType Unknown => new RemedyType("Unknown");

        public bool IsDisplayMessage()
        {
            return Value == DisplayMessage.Value;
        }
        
        public static RemedyType GetRemedyType(ClientAppRemedy appRemedy)
        {
            return GetRemedyType(appRemedy.Type);
        }

        public static RemedyType GetRemedyType(string type)
        {
            // Matching is exact and case-sensitive; null or any other string yields Unknown, which
            // equals none of the named kinds.
            switch (type)
            {
                case "DisplayMessage":
                    return DisplayMessage;
                case "OtpAuthentication":
                    return Otp;
                case "Reason":
                    return Reason;
                case "PasswordAuthentication":
                    return Password;
                default:
                    return Unknown;
            }
        }
        
        public override bool Equals(object obj)
        {
            if (obj is RemedyType remedyType)
            {
                return remedyType.Value == Value;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the same string that Equals compares, so equal instances produce equal hash
            // codes; a null Value hashes to zero.
            return Value?.GetHashCode() ?? 0;
        }
    }
}
