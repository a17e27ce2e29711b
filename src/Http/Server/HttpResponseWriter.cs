using System.Text;
using Shared.Base.Stream.Interfaces;
using Shared.Http.Header;

namespace Shared.Http.Server
{
	public static class HttpResponseWriter
	{
		public static void WriteResponse(ICommunication stream, HttpResponse response)
		{
			// A null response sends nothing, so the client gets no reply for that request.
			if (response == null)
				return;

			// build the response string.
			var string_response = string.Format("{0} {1} {2}\r\n", "HTTP/1.1", response.Code.Code, response.CodeText);

			// construct the dictionary
			var dictionary = new HttpHeaderDictionary(response.Headers);
		    
		    // we need to calculate the amount of bytes. :)
            // we can't assume that the amount of characters is the same as the bytes.
		    int length = Encoding.UTF8.GetByteCount(response.Body);
			// Content-Length is the UTF-8 byte count: "é" is one character but two bytes. Any
			// Content-Length already set is replaced. Body must not be null, since GetByteCount
			// throws on null.
			dictionary.Add("Content-Length", length);

			string_response += HttpHeaderDictionarySerializer.Serialize(dictionary);
            
			// dbl \r\n ( 1 after last response header)
			string_response += "\r\n\r\n";

			// body
			string_response += response.Body;
            
            // some debug magic! :)
            Shared.Debug.Log.Debug("-> " + string_response);

			// send it
            stream.Send(Encoding.UTF8.GetBytes(string_response));
		}
	}
}
