/*
 * Immutable value holding the identity fields read from a claims token, set once through the
 * constructor.
 */
using System;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Contains various info about the claims token.
    /// </summary>
    public struct ClaimsTokenInfo
    {
        /// <summary>
        /// The name fields may be null; TokenParser passes null when the token lacks the claim.
        /// </summary>
        public ClaimsTokenInfo(string tokenId, string distinguishedName, string firstName, string lastName, string username, DateTime expirationTime)
        {
            TokenId = tokenId;
            DistinguishedName = distinguishedName;
            FirstName = firstName;
            LastName = lastName;
            Username = username;
            ExpirationTime = expirationTime;
        }

        public string TokenId { get; }
        public string DistinguishedName { get; }
        public string FirstName { get; }
        public string LastName { get; }
        public string Username { get; }
        public DateTime ExpirationTime { get; }

        /// <summary>
        /// Lists every field except Username.
        /// </summary>
        public override string ToString()
        {
            return $"TokenId: {TokenId}, DistinguishedName: {DistinguishedName}, FirstName: {FirstName}, LastName: {LastName}, ExpirationTime: {ExpirationTime}";
        }
    }
}
