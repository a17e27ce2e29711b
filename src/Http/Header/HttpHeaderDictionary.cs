/*
 * Keeps HTTP headers as a name-to-value map with case-sensitive name matching, where a repeated
 * Add replaces the old value, and writes them out as "Name: value" lines joined by CRLF with no
 * line break after the last one.
 */
using System.Collections.Generic;
using Shared.Debug;

namespace Shared.Http.Header
{
	public class HttpHeaderDictionary
	{
		private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
	    
		public HttpHeaderDictionary()
		{
		}

		/// <summary>
		/// The headers go into a new map, so later adds to either dictionary don't reach the other.
		/// </summary>
		public HttpHeaderDictionary(HttpHeaderDictionary dictionary)
		{
			// this copies all keys from another dictionary
			_headers = new Dictionary<string, string>(dictionary._headers);
		}

		/// <summary>
		/// Exposes the live map, so changes made through it skip Add's replace-and-log step.
		/// </summary>
		public Dictionary<string, string> Headers
		{
			get { return _headers; }
		}

		public void Add(string name, string value)
		{
			if (_headers.ContainsKey(name))
			{
				Log.Debug("We already have a key for " + name + " overwriting...");
				_headers.Remove(name);
			}

			_headers.Add(name, value);
		}

		public void Add(string name, int value)
		{
			Add(name, value.ToString());
		}

		public bool Exists(string name)
		{
			return _headers.ContainsKey(name);
		}

		public string Get(string name)
		{
			// Throws KeyNotFoundException when the header is missing; GetString returns null
			// instead.
			return _headers[name];
		}

		public bool GetInt(string name, out int intValue)
		{
			if (!_headers.ContainsKey(name))
			{
			    intValue = -1;
				return false;
			}

			// A header that is present but not numeric makes int.Parse throw FormatException
			// instead of returning false.
			intValue = int.Parse(_headers[name]);
			return true;
		}

		public string GetString(string name)
		{
			return _headers.ContainsKey(name) ? _headers[name] : null;
		}
	}

	public static class HttpHeaderDictionarySerializer
	{
		public static string Serialize(HttpHeaderDictionary dictionary)
		{
			string s = string.Empty;

			var first = true;
			foreach (var kvp in dictionary.Headers)
			{
				if (!first)
					s += "\r\n";
				
				s += kvp.Key + ": " + kvp.Value;
				first = false;
			}
			
			return s;
		}
	}
}
