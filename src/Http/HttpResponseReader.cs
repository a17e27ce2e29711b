using System;
using System.IO;
using System.Text;
using Shared.Http.Header;

namespace Shared.Http
{
	/// <summary>
    /// Can handle 'chunked' and normal payload style.
    /// Can handle any size payload.
	/// </summary>
	public class HttpResponseReader
	{
		/// <summary>
		/// Holds bytes received but not yet consumed, from index 0 to _bufferPosition. It starts at
		/// 100 KB, doubles until new data fits and never shrinks.
		/// </summary>
		private byte[] _buffer = new byte[1024 * 100];
		private int _bufferPosition;
		private HttpReaderState _state;
		private int _payloadLengthToWaitFor;
		private HttpResponse _lastResponse;
		private bool _payloadIsChunked;
		/// <summary>
		/// Collects the body across chunks. It is created when a header completes and released in
		/// PayloadIsDone.
		/// </summary>
		private MemoryStream _memoryStream;
		/// <summary>
		/// Once a chunk has been read, the buffer still begins with the CRLF that closed it.
		/// CheckChunkedSize relies on this count to step past that CRLF.
		/// </summary>
		private int _chunkCount;

		public HttpResponseReader()
		{
			_state = HttpReaderState.WaitingForHeader;
		}

		/// <summary>
		/// Drops buffered bytes only. State, expected length and any partly built body are kept.
		/// </summary>
		public void CleanUp()
		{
			_bufferPosition = 0;
		}

		/// <summary>
		/// Returns a response once one is complete, otherwise null. Passing an empty array
		/// re-checks bytes already buffered, for example a second response that arrived in the same
		/// read.
		/// </summary>
		public HttpResponse FeedData(byte[] data)
		{
			// make room for the new data if needed
			while (data.Length + _bufferPosition > _buffer.Length)
				Array.Resize(ref _buffer, _buffer.Length * 2);

			// write new data into our buffer after the previously existing data
			Array.Copy(data, 0, _buffer, _bufferPosition, data.Length);
			_bufferPosition += data.Length;

			// now that we have the new data in our buffer and a pointer to the end of it
			// we can try to do more magic.
			switch (_state)
			{
				case HttpReaderState.WaitingForHeader:
					return CheckHeader();

				case HttpReaderState.WaitingForPayload:
					return CheckPayload();

				case HttpReaderState.WaitingForChunkedSize:
					return CheckChunkedSize();
			}
			return null;
		}

		/// <summary>
		/// Chunk format is a hex size line, CRLF, the data, then CRLF. A size of 0 marks the end.
		/// This method reads only the size line; CheckPayload reads the data.
		/// </summary>
		private HttpResponse CheckChunkedSize()
		{
			// we are waiting for a chunked size which means a hex number followed by a \r\n

			// check if we have enough data to handle this
			if (_bufferPosition < 2)
				return null; // not enough data

            // copy out the bits we know about so far
			var bufferCopy = new byte[_bufferPosition];
			Array.Copy(_buffer, bufferCopy, _bufferPosition);
			var dataString = Encoding.UTF8.GetString(bufferCopy, 0, bufferCopy.Length);

			// where do we start looking for the \r\n
			int offset = _chunkCount > 0 ? 2 : 0; // after the first run we need to subtract the last chunks \r\n

			// After the first chunk, the search starts past the previous chunk's CRLF so that CRLF
			// is not taken as an empty size line.
			var index = dataString.IndexOf("\r\n", offset, StringComparison.Ordinal);
            if (index == -1)
				return null; // not enough data, still waiting...

			int startoffset = 0;
			// Example: for "\r\n1a\r\n…", index is 4, then startoffset 2 and index 2. The size
			// text is "1a" = 26, and SkipBuffer(2 + 2 + 2) removes all six bytes. A first chunk
			// "1a\r\n" skips 4.
			if (dataString.StartsWith("\r\n", StringComparison.Ordinal))
			{
				startoffset = "\r\n".Length;
				index -= "\r\n".Length;
			}

			var sizeString = dataString.Substring(startoffset, index).Trim();
			// With HexNumber, "FFFFFFFF" parses to -1 as an int, hence the negative check. Values
			// too large for 32 bits throw OverflowException, and an empty size line throws
			// FormatException.
			var size = int.Parse(sizeString, System.Globalization.NumberStyles.HexNumber);
			if (size < 0)
				throw new IOException("Invalid chunk size.");

			// the last chunk is followed by one more \r\n, wait for it too
			if (size == 0 && _bufferPosition < index + 2 + offset + 2)
				return null;

			// remove the bits we just used.
			SkipBuffer(index + 2 + offset); // remove and also + 2 because we want to remove the \r\n too

			// what is our size?
			if (size == 0)
			{
				// this is the last chunk, remove the \r\n that ends the body
				SkipBuffer(2);
				// The final size line and the CRLF after it are already removed, so the buffer
				// starts at whatever follows this response.
				return PayloadIsDone();
			}
			// otherwise
			// we got something we can wait for the payload to arrive
			// switch to wait for payload ( only reading size bytes )
			_state = HttpReaderState.WaitingForPayload;
			// Only the chunk data is read next. Its trailing CRLF stays buffered for the next size
			// check.
			_payloadLengthToWaitFor = size;

			// at this point we know a lot about the request, expected size etc.
			return CheckPayload(); // RECURSION!!!
		}

		/// <summary>
		/// Waits until _payloadLengthToWaitFor bytes are buffered: the whole Content-Length for a
		/// plain body, or one chunk when chunked. A length of 0 completes at once with an empty
		/// body.
		/// </summary>
		private HttpResponse CheckPayload()
		{
			if (_bufferPosition < _payloadLengthToWaitFor)
			{
                // Not done just yet.
                Shared.Debug.Log.Trace($"We are not done yet. {_bufferPosition} waiting for {_payloadLengthToWaitFor}");
				return null;
			}

			// we are waiting for data of size _payloadLengthToWaitFor

			// a chunk we are waiting for
			// copy it out.
			var chunk = new byte[_payloadLengthToWaitFor];
			Array.Copy(_buffer, chunk, _payloadLengthToWaitFor);
			// append it to the end of our memory stream
			_memoryStream.Write(chunk, 0, chunk.Length);
			_memoryStream.Flush();
            
			// Bytes past this body or chunk stay in the buffer and are parsed next.
			SkipBuffer(_payloadLengthToWaitFor);

			// If we are not chunked we are done.
			if (!_payloadIsChunked)
				return PayloadIsDone();

			// next up, wait for the next chunked length and call it a day.
			_chunkCount++;
			// Each chunk already buffered recurses once through CheckChunkedSize and CheckPayload.
			// Stack depth therefore grows with the number of chunks received in one go.
			_state = HttpReaderState.WaitingForChunkedSize;

			return CheckChunkedSize();
		}

		private HttpResponse PayloadIsDone()
		{
			// the request is now over. let's clean and report success.
			// read out the whole memory stream to our string.
			var btArr = new byte[_memoryStream.Length];
			// Write left the position at the end, so the stream must be rewound before reading.
			_memoryStream.Seek(0, SeekOrigin.Begin);
			_memoryStream.Read(btArr, 0, btArr.Length);

			var payload = Encoding.UTF8.GetString(btArr, 0, btArr.Length);

			// Rebuilds the response from the header kept by CheckHeader plus the body. The
			// header-only response carried a null payload.
			var response = new HttpResponse(_lastResponse.Headers, _lastResponse.Code, _lastResponse.CodeText, payload, _lastResponse.Version);

			// reset the thing.
			_memoryStream = null;
			_payloadLengthToWaitFor = 0;
			// Ready for the next response on the same connection. The next header creates a fresh
			// stream.
			_state = HttpReaderState.WaitingForHeader;

			return response;
		}

		public class FirstLineInfo
		{
			public string Version { get; set; }
			public HttpResponseCode Code { get; set; }
			public string ResponseText { get; set; }
		}

		/// <summary>
		/// Example: "HTTP/1.1 404 Not Found" gives version "HTTP/1.1", code 404 and text "Not
		/// Found". "HTTP/1.1 204" gives code 204 and empty text. A line without a space throws
		/// ArgumentOutOfRangeException, and a non-numeric code throws IOException.
		/// </summary>
		static private FirstLineInfo ParseFirstLine(string firstLine)
		{
			firstLine = firstLine.Trim();

			// first blank
			var firstIndex = firstLine.IndexOf(' ');
			var version = firstLine.Substring(0, firstIndex);
			firstLine = firstLine.Substring(firstIndex + 1).Trim(); // whats left over of the first line

			// read input
			var secondIndex = firstLine.IndexOf(' ');
			var responseCode = firstLine;
			var responseText = string.Empty;
			if (secondIndex != -1)
			{
				responseCode = firstLine.Substring(0, secondIndex);
				responseText = firstLine.Substring(secondIndex).Trim();
			}

			int responseCodeAsInt;

			if (!int.TryParse(responseCode, out responseCodeAsInt))
				throw new IOException("Could not parse response code '" + responseCode + "' from string '" + firstLine + "'");

			var info = new FirstLineInfo
			{
				Version = version,
				Code = new HttpResponseCode(responseCodeAsInt),
				ResponseText = responseText // might be empty
			};

			return info;
		}

		/// <summary>
		/// Lines are split on \n and trimmed, which also removes the \r of CRLF endings. Blank
		/// lines and lines without a colon are dropped. Only the first colon splits, so "Host:
		/// a:8080" yields "Host" and "a:8080".
		/// </summary>
		static private Shared.Http.Header.HttpHeaderDictionary ParseDictionary(string headers)
		{
			// strings are split by \n
			var split = headers.Split(new[] { '\n' });

			var dictionary = new Shared.Http.Header.HttpHeaderDictionary();

			foreach (var s in split)
			{
				// trim
				var line = s.Trim();

				// ignore empty lines
				if (line.Length == 0)
					continue;

				// RFC-2616
				// HTTP header fields are colon separated.
				var index = line.IndexOf(':');
				if (index == -1)
					continue;
				var key = line.Substring(0, index).Trim();
				var value = line.Substring(index + 1).Trim(); // rest of the line is value

				dictionary.Add(key, value);
			}

			return dictionary;
		}

		/// <summary>
		/// Builds a header-only response with a null payload. PayloadIsDone attaches the body
		/// later.
		/// </summary>
		private HttpResponse VerifyHeader(string headerString)
		{
			string input = headerString;

			// read first line
			var index = input.IndexOf('\n');
			var firstLine = index == -1 ? input : input.Substring(0, index);
			firstLine = firstLine.Trim(); // if we got DOS line endings (also possibly including legacy macintosh line endings)

			// remaining lines are header tags.
			var dictionary = ParseDictionary(index == -1 ? string.Empty : input.Substring(index + 1));

			// handle first line of the response
			var fli = ParseFirstLine(firstLine);

			var response = new HttpResponse(dictionary, fli.Code, fli.ResponseText, null, fli.Version);

			return response;
		}


		/// <summary>
		/// Removes the first octetLength bytes and shifts the rest to index 0, so octetLength must
		/// not exceed _bufferPosition. Array.Copy handles the overlapping ranges as if copied
		/// through a temporary.
		/// </summary>
		private void SkipBuffer(int octetLength)
		{
			_bufferPosition -= octetLength;
			Array.Copy(_buffer, octetLength, _buffer, 0, _bufferPosition);
		}

		/// <summary>
		/// The delimiter is searched in bytes, so a header split across reads is found once its
		/// last byte arrives. Each call copies and rescans the whole buffer.
		/// </summary>
		private HttpResponse CheckHeader()
		{
			// make a copy of the data so far
			var bufferCopy = new byte[_bufferPosition];
			Array.Copy(_buffer, bufferCopy, _bufferPosition);

			// RFC2616
			// \r\n\r\n = end of HTTP header. Now the payload is waiting.
			var indexOfDelimiter = bufferCopy.AsSpan().IndexOf("\r\n\r\n"u8);

			if (indexOfDelimiter != -1)
			{
				// plan is:
				// get the current buffer and clean out the bytes up towards our delimiter, including the 4 delimiter characters
				// subtract the number of bytes we just consumed from the buffers and move the buffer down ( with Array.Copy )
				// then we have the header separated into a nice string that we can pass into our function to handle it.

				_memoryStream = new MemoryStream();

				var headerBuffer = new byte[indexOfDelimiter];
				Array.Copy(bufferCopy, headerBuffer, indexOfDelimiter);

				var header = Encoding.UTF8.GetString(headerBuffer, 0, headerBuffer.Length);

				SkipBuffer(indexOfDelimiter + 4); // header also contains two \r\n\r\n so that is where +4 is going

				// parse the header
				_lastResponse = VerifyHeader(header);

				// Any other version, including HTTP/1.0, is rejected.
				if (_lastResponse.Version != "HTTP/1.1")
					throw new IOException("Unsupported HTTP version: " + _lastResponse.Version);

				// determine if we should wait for a payload or not.

				_payloadIsChunked = false;
				// Body length is decided in order: 204 first, then Transfer-Encoding, then
				// Content-Length. A response with both headers follows Transfer-Encoding.
				if ( _lastResponse.Code.Code == 204 ) // 204 No Content
				{
					_payloadLengthToWaitFor = 0;
				}
				else if (_lastResponse.Headers.Exists("Transfer-Encoding"))
				{
					// clean it. etc
					var value = _lastResponse.Headers.GetString("Transfer-Encoding").Trim();
					// Case-insensitive, but only a value of exactly "chunked" switches to chunked
					// mode.
					_payloadIsChunked = (value.ToLower() == "chunked");
					_chunkCount = 0;
				}
				else if (_lastResponse.Headers.Exists("Content-Length"))
				{
					if (!_lastResponse.Headers.GetInt("Content-Length", out _payloadLengthToWaitFor) || _payloadLengthToWaitFor < 0)
						throw new IOException("Invalid content length.");
				}
				else
				{
					// Without a length header the body is taken as empty. Bytes that follow stay
					// buffered for the next response.
					_payloadLengthToWaitFor = 0;
				}

				// if we are in chunked mode, wait for the chunk size
				if (_payloadIsChunked)
				{
					_state = HttpReaderState.WaitingForChunkedSize;
					// The buffer may already hold chunk data, so it is checked now rather than on
					// the next FeedData.
					return CheckChunkedSize();
				}
				
				// switch to wait for payload ( only reading size bytes )
				_state = HttpReaderState.WaitingForPayload;
				
				// at this point we know a lot about the request, expected size etc.
				return CheckPayload(); // RECURSION!!!
			}

			// otherwise we are waiting for more data
			return null;
		}
	}
}
