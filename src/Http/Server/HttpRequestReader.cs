using System;
using System.Text;
using Shared.Http.Header;

namespace Shared.Http.Server
{
	/// <summary>
	/// Incremental request parser. FeedData returns a request once the header and the
	/// Content-Length body are complete, and null until then.
	/// </summary>
	public class HttpRequestReader
	{
		public class FirstLineInfo
		{
			public string Version { get; set; }
			public string Path { get; set; }
			public HttpMethod Method { get; set; }
		}

		long _bufferPosition;
		HttpRequestReaderState _state;
		int _payloadLengthToWaitFor;
		HttpRequest _lastRequest;

		/// <summary>
		/// Holds unconsumed bytes from index 0 to _bufferPosition; starts at 100 KB.
		/// </summary>
		byte[] _buffer = new byte[1024 * 100];

		public HttpRequestReader()
		{
			_state = HttpRequestReaderState.WaitingForHeader;
		}

		public HttpRequest FeedData(byte[] data)
		{
			if (data.Length + _bufferPosition > _buffer.Length)
				Array.Resize(ref _buffer, _buffer.Length * 2);

			Array.Copy(data, 0, _buffer, _bufferPosition, data.Length);
			_bufferPosition += data.Length;

			switch (_state)
			{
				case HttpRequestReaderState.WaitingForHeader:
					return CheckHeader();

				case HttpRequestReaderState.WaitingForPayload:
					return CheckPayload();

				// Any other state returns null without consuming data.
				default: return null;
			}
		}

		/// <summary>
		/// Body length comes only from Content-Length; chunked bodies are not decoded. Bytes past
		/// the body stay buffered, and the caller gets them by feeding an empty array.
		/// </summary>
		HttpRequest CheckPayload()
		{
			// waiting for a certain amount of data from the user.
			if (_bufferPosition < _payloadLengthToWaitFor)
			{
				// not done yet...
				Shared.Debug.Log.Debug($"We are not done yet. {_bufferPosition} waiting for {_payloadLengthToWaitFor}");
				return null;
			}

			// copy the needed data from the buffer into the HttpRequest
			var payloadBuffer = new byte[_payloadLengthToWaitFor];
			Array.Copy(_buffer, payloadBuffer, _payloadLengthToWaitFor);

			// Content-Length counts bytes and the body is decoded as UTF-8, so the string can have
			// fewer characters than that length.
			var request = new HttpRequest(_lastRequest.Method, _lastRequest.Headers, _lastRequest.Path, Encoding.UTF8.GetString(payloadBuffer));
			Shared.Debug.Log.Debug(request.ToString());

			SkipBuffer(_payloadLengthToWaitFor);

			_state = HttpRequestReaderState.WaitingForHeader;

			return request;
		}

		/// <summary>
		/// Only GET, PUT, DELETE and POST are recognised, in any letter case. Anything else throws
		/// ArgumentException out of FeedData.
		/// </summary>
		public static HttpMethod MethodFromString(string method)
		{
			method = method.ToUpper();

			switch (method)
			{
				case "GET":
					return HttpMethod.Get;
				case "PUT":
					return HttpMethod.Put;
				case "DELETE":
					return HttpMethod.Delete;
				case "POST":
					return HttpMethod.Post;
				default:
					throw new ArgumentException("Unknown method: " + method);
			}
		}

		/// <summary>
		/// Expects "METHOD PATH VERSION" separated by single spaces. Fewer than three parts throws
		/// IndexOutOfRangeException. A double space shifts the parts: "GET  /x HTTP/1.1" makes
		/// splits[2] "/x", so the version check throws.
		/// </summary>
		static FirstLineInfo ParseFirstLine(string firstLine)
		{
			firstLine = firstLine.Trim();

			// read first line

			// split on blanks
			var splits = firstLine.Split(' '); // ex. GET /index HTTP/1.1

			var version = splits[2];
			if (version != "HTTP/1.1")
				throw new ArgumentException("Invalid HTTP version: " + version);

			var path = splits[1]; // "/index"

			var method = MethodFromString(splits[0]); // "GET"

			var info = new FirstLineInfo
			{
				Version = version,
				Path = path,
				Method = method
			};

			return info;
		}

		/// <summary>
		/// Lines are neither trimmed nor skipped when blank before the colon search. Lines without
		/// a colon are dropped, and trimming key and value removes the CRLF \r. Only the first
		/// colon splits.
		/// </summary>
		static HttpHeaderDictionary ParseDictionary(string headers)
		{
			// strings are split by \n
			var split = headers.Split(new[] { '\n' });

			var dictionary = new HttpHeaderDictionary();

			foreach (var s in split)
			{
				// RFC-2616
				// HTTP header fields are colon separated.
				var index = s.IndexOf(':');
				if (index == -1)
					continue;
				var key = s.Substring(0, index).Trim();
				var value = s.Substring(index + 1).Trim(); // rest of the line is value

				dictionary.Add(key, value);
			}

			return dictionary;
		}

		HttpRequest VerifyHeader(string headerString)
		{
			// Trimming the whole header first drops any blank lines before the request line.
			string input = headerString.Trim();
			// read first line

			// find the end of the first line
			var index = input.IndexOf('\n');

			var firstLine = index == -1 ? input : input.Substring(0, index);

			// In case of DOS line endings, we still have a \r on the line since we only split on \n
			firstLine = firstLine.Trim();

			// remaining lines are header tags.
			var dictionary = ParseDictionary(index == -1 ? string.Empty : input.Substring(index + 1));

			// handle first line of the request
			var fli = ParseFirstLine(firstLine);

			var uri = new HttpUri(fli.Path);
			// The body stays null until CheckPayload builds the final request.
			var request = new HttpRequest(fli.Method, dictionary, uri, null);
			return request;
		}

		/// <summary>
		/// Removes the first octetLength bytes and shifts the rest to index 0; octetLength must not
		/// exceed _bufferPosition.
		/// </summary>
		void SkipBuffer(int octetLength)
		{
			_bufferPosition -= octetLength;
			Array.Copy(_buffer, octetLength, _buffer, 0, _bufferPosition);
		}

		/// <summary>
		/// Searching bytes finds a header split across reads once its last byte arrives. Each call
		/// copies and rescans the whole buffer.
		/// </summary>
		HttpRequest CheckHeader()
		{
			// make a copy of the data so far
			var bufferCopy = new byte[_bufferPosition];
			Array.Copy(_buffer, bufferCopy, _bufferPosition);

			// RFC2616
			// \r\n\r\n = end of HTTP header. Now the payload is waiting.
			int indexOfDelimiter = bufferCopy.AsSpan().IndexOf("\r\n\r\n"u8);

			if (indexOfDelimiter != -1)
			{
				// plan is:
				// get the current buffer and clean out the bytes up towards our delimiter, including the 4 delimiter characters
				// subtract the number of bytes we just consumed from the buffers and move the buffer down ( with Array.Copy )
				// then we have the header separated into a nice string that we can pass into our function to handle it.

				var headerBuffer = new byte[indexOfDelimiter];
				Array.Copy(bufferCopy, headerBuffer, indexOfDelimiter);

				var header = Encoding.UTF8.GetString(headerBuffer, 0, headerBuffer.Length);

				SkipBuffer(indexOfDelimiter + 4); // header also contains two \r\n\r\n so that is where +4 is going

				// parse the header
				_lastRequest = VerifyHeader(header);

				// Without Content-Length the request is treated as having no body.
				if (_lastRequest.Headers.Exists("Content-Length"))
				{
					// Negative lengths are rejected. A non-numeric value throws FormatException
					// from GetInt before this check.
					if (!_lastRequest.Headers.GetInt("Content-Length", out _payloadLengthToWaitFor) || _payloadLengthToWaitFor < 0)
						throw new ArgumentException("Invalid content length.");
				}
				else
				{
					_payloadLengthToWaitFor = 0;
				}
				
				// switch to wait for payload ( only reading size bytes )
				_state = HttpRequestReaderState.WaitingForPayload;
				
				// at this point we know a lot about the request, expected size etc.
				Shared.Debug.Log.Info("Parsed HTTP header. Waiting for payload.");
				return CheckPayload(); // RECURSION!!!
			}

			// otherwise we are waiting for more data
			return null;
		}
	}
}
