/*
 * Converts SPA configurations to and from base64-encoded UTF-8 JSON.
 */
using System;
using System.Text;
using Shared.Client.App.Interfaces;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Spa
{
	public static class SpaUtil
	{
		/// <summary>
		/// Any failure, such as bad base64 or bad JSON, is logged as a warning and yields null
		/// instead of throwing.
		/// </summary>
		public static SpaConfig ParseSpa(string jsonBase64)
		{
			try
			{
				var deserializedSpa = Encoding.UTF8.GetString(Convert.FromBase64String(jsonBase64)).ToObject<SpaConfig>();
				Log.Info($"SPA parsed. Name: {deserializedSpa.Name}");
				return deserializedSpa;
			}
			catch (Exception e)
			{
				Log.Warn($"Invalid SPA string received. {e.Message}.");
			}
			return null;
		}

		public static void StoreSpa(this ISecureStorage secureStorage, SpaConfig spa)
		{
			// Stores the same base64 JSON form that ParseSpa reads, so a stored value parses back.
			secureStorage.StoreSpaConfig(Convert.ToBase64String(Encoding.UTF8.GetBytes(spa.ToJson())));
		}
	}
}
