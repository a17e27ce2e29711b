/*
 * Formats an HTTP/1.1 request line and header block as text: the upper-cased method, the URI
 * unchanged, then the serialized headers.
 */
namespace Shared.Http.Header
{
	public static class MethodConverter
	{
		public static string MethodToString(HttpMethod method)
		{
			return method.ToString().ToUpper();
		}
	}

	public static class HttpRequestHeader
	{
		public static string Write(HttpMethod method, HttpUri uri, HttpHeaderDictionary headers)
		{
			// REQUIREMENTS:
			// At least one header needs to be specified in the headers.

			// make a string
			var s = string.Empty;

			s += MethodConverter.MethodToString(method) + " " + uri.Uri + " HTTP/1.1\r\n";
			s += string.Format("{0}", HttpHeaderDictionarySerializer.Serialize(headers));
			// Serialize leaves the last header line unterminated, so these four characters end
			// that line and add the empty line that closes the header block.
			s += "\r\n\r\n";

			return s;
		}
	}

	public class HttpUri
	{
		public HttpUri(string uri)
		{
			Uri = uri;
		}

		public string Uri { get; private set; }

		public override string ToString()
		{
			return "[Uri: " + Uri + "]";
		}
	}
}
