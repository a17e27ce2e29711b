/*
 * Decodes the tokens returned at sign-in into client-side objects. Claims and entitlement tokens
 * arrive as three-part, dot-separated JWTs. The payload segment is base64-decoded, inflated when
 * compressed, parsed from JSON into a contract and copied into immutable info types.
 * ParseAuthorizationData turns each site's entitlement token, routing and gateways into an
 * EntitlementToken and adds a default ringfence rule when needed. CreateUntrustedClaimsToken works
 * the other way, encoding client claims as base64 JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens.Contracts;
using Shared.Extensions;
using Shared.Utility.Json;
using Convert = System.Convert;

namespace Shared.Client.Tokens
{
	public abstract class TokenParser
	{
		// Claims

		protected static ClaimsTokenInfo ParseConvertedClaimsToken(ClaimsTokenContract claimsToken)
		{
			// A missing firstName, lastName or username claim leaves its out value null, which
			// becomes a null string below.
			object firstName;
			claimsToken.PlainClaims.TryGetValue("firstName", out firstName);
			object lastName;
			claimsToken.PlainClaims.TryGetValue("lastName", out lastName);
			object username;
			claimsToken.PlainClaims.TryGetValue("username", out username);

			// DateTime.Parse uses the current culture and throws FormatException when Expires is
			// not a recognizable date.
			return new ClaimsTokenInfo(claimsToken.TokenId, claimsToken.DistinguishedName, firstName == null ? null : firstName.ToString(), lastName == null ? null : lastName.ToString(), username == null ? null : username.ToString(), DateTime.Parse(claimsToken.Expires));
		}

		public static string CreateUntrustedClaimsToken(UntrustedClaimsToken untrustedClaimsToken)
		{
			var contract = new UntrustedClaimsTokenContract
			{
				Plain = untrustedClaimsToken.Plain,
			};

			// The result is plain base64 of the UTF-8 JSON, not a signed JWT.
			var json = contract.ToJson();
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
		}
		
		// Utility

		protected static JwtHeaderContract ParseJwtHeader(string jwt)
		{
			// A token with more or fewer than two dots is rejected before any decoding.
			var splitEncrypted = jwt.Split('.');
			if (splitEncrypted.Length != 3) // header.content.signature
			{
				throw new FormatException("Token format was not in three parts '" + jwt + "'");
			}

			var headerBytes = Convert.FromBase64String(splitEncrypted[0]);
			var headerJson = Encoding.UTF8.GetString(headerBytes);
			var header = headerJson.ToObject<JwtHeaderContract>();
			return header;
		}
		
		protected static byte[] ParseJwtToBytes(string jwt)
		{
			var splitEncrypted = jwt.Split('.');
			if (splitEncrypted.Length != 3) // header.content.signature
			{
				throw new FormatException("Token format was not in three parts '" + jwt + "'");
			}

			// Whitespace around the payload segment is trimmed before base64 decoding.
			var claimsBase64 = splitEncrypted[1].Trim();
			return Convert.FromBase64String(claimsBase64);
		}

		protected static string ParseJwtToString(string encrypted)
		{
			return Encoding.UTF8.GetString(ParseJwtToBytes(encrypted));
		}

		protected static Uri CreateControlChannelUrl(string host)
		{
			// Because the host is interpolated as is, a host with a port keeps that port in the
			// URI; the path is always /session/ws.
			return new Uri($"wss://{host}/session/ws");
		}

		protected static ConnectionHandshake CreateConnectionHandshake(string value)
		{
			// Only the exact, case-sensitive value DTLS gives Dtls; null, dtls or any other text
			// gives Tls.
			return value == "DTLS" ? ConnectionHandshake.Dtls : ConnectionHandshake.Tls;
		}

		protected static string DecompressToken(byte[] input)
		{
			using (var memoryStream = new MemoryStream(input))
			{
				// The two leading bytes are read and discarded because DeflateStream expects raw
				// deflate data with no header, so the input must carry such a two-byte prefix.
				memoryStream.ReadByte();
				memoryStream.ReadByte();

				using (var deflateStream = new DeflateStream(memoryStream, CompressionMode.Decompress))
				using (var zipStreamReader = new StreamReader(deflateStream, Encoding.UTF8))
				{
					return zipStreamReader.ReadToEnd();
				}
			}
		}

		// Combined Tokens

		public static ClaimsToken ParseClaimsToken(string encryptedClaimsToken)
		{
			var headers = ParseJwtHeader(encryptedClaimsToken);
			var decodedCompressedBytes = ParseJwtToBytes(encryptedClaimsToken);
			// The header's zip value picks the path: a DEF payload is inflated first, and any
			// other value is read directly as UTF-8.
			var claimsTokenContract = (headers.Zip == Zip.DEF ? DecompressToken(decodedCompressedBytes) : Encoding.UTF8.GetString(decodedCompressedBytes)).ToObject<ClaimsTokenContract>();
			return new ClaimsToken(encryptedClaimsToken, ParseConvertedClaimsToken(claimsTokenContract));
		}

		public static AuthorizationData ParseAuthorizationData(AuthorizationResponseContract authorizationResponse)
		{
			var entitlements = new List<EntitlementToken>();

			// A null site list counts as empty and yields no entitlements.
			var sites = authorizationResponse.Sites ?? new List<SiteInfoContract>();
			foreach (var siteInfo in sites)
			{
				var token = ParseEntitlementToken(siteInfo);
				if (token != null)
				{
					entitlements.Add(token);
				}
			}

			// The rules are copied into a new list, so adding the default rule leaves the response
			// untouched; a null RingfenceRules makes this constructor throw.
			var ringfenceRules = new List<RingfenceRuleContract>(authorizationResponse.RingfenceRules);
			// Example: device ringfencing on with zero rules adds one rule that blocks all inbound
			// IPv4 and IPv6 traffic; any existing rule prevents this.
			if (authorizationResponse.DeviceRingfence && ringfenceRules.Count == 0)
			{
				var defaultRingfenceRule = new RingfenceRuleContract
				{
					Name = "Basic Ringfence",
					Actions = new List<RingfenceActionContract>
					{
						new RingfenceActionContract { Action = "block", Direction = "in", Hosts = new List<string> { "0.0.0.0/0", "::/0" } },
					}
				};
				ringfenceRules.Add(defaultRingfenceRule);
			}

			return new AuthorizationData(entitlements, entitlements.Select(token => token.UiInfo).ToList(), ringfenceRules, authorizationResponse.TamperProofing,
			                             authorizationResponse.ClientUpdateUrl, authorizationResponse.MessageOfTheDay);
		}

		private static EntitlementToken ParseEntitlementToken(SiteInfoContract siteInfoContract)
		{
			var compressedEncodedText = siteInfoContract.EntitlementToken;

			var compressedBytes = ParseJwtToBytes(compressedEncodedText);
			// Entitlement payloads are always inflated, without looking at the JWT header.
			var tokenContract = DecompressToken(compressedBytes).ToObject<EntitlementTokenContract>();

			var entitlementInfo = new EntitlementTokenInfo(tokenContract.TokenId, tokenContract.AllocatedIp.V4,
				tokenContract.AllocatedIp.V6, DateTime.Parse(tokenContract.Expires));
			
			var uiInfo = CreateLiveEntitlementInfo(siteInfoContract.SiteName, tokenContract);

			// Routing and Gateways must be non-null or this throws NullReferenceException. Every
			// gateway gets the site-level VPN protocol, and one host feeds both its control
			// channel URL and its VpndUrl.
			var siteInfo = new SiteInfo(
				siteInfoContract.SiteName, siteInfoContract.SiteId, siteInfoContract.TokenVersion, siteInfoContract.ApiVersion, 
				siteInfoContract.Routing.Routes, siteInfoContract.Routing.ExcludedRoutes, 
				siteInfoContract.Gateways.Select(gateway =>
					new GatewayInfo
					{
						ControlChannelUrl = CreateControlChannelUrl(gateway.Host),
						Name = gateway.Name,
						VpnProtocol = CreateConnectionHandshake(siteInfoContract.VpnProtocol),
						VpndUrl = gateway.Host,
						Weight = gateway.Weight
					}).ToList(), 
				siteInfoContract.SpaKey, siteInfoContract.Routing.EntitlementBasedRouting);

			return new EntitlementToken(compressedEncodedText, entitlementInfo, siteInfo, uiInfo);
		}

		private static LiveEntitlementsInfo CreateLiveEntitlementInfo(string siteName, EntitlementTokenContract tokenContract)
		{
			// Each entitlement and its actions are copied field by field into UI contracts;
			// Entitlements and every Actions list must be non-null.
			return new LiveEntitlementsInfo
			{
				SiteName = siteName,
				Entitlements = tokenContract.Entitlements.Select(contract => new LiveEntitlementEntryContract
				{
					DisplayName = contract.DisplayName,
					Conditions = contract.Conditions,
					Actions = contract.Actions.Select(actionContract => new LiveEntitlementActionContract
					{
						Action = actionContract.Action,
						Ports = actionContract.Ports,
						Types = actionContract.Types,
						Hosts = actionContract.Hosts,
						Subtype = actionContract.Subtype
					}).ToList(),
					AppShortcut = contract.AppShortcut
				}).ToList()
			};
		}
	}
}
