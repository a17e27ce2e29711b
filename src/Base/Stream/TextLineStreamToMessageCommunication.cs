/*
 * Turns a byte stream on an ICommunication into line-based text messages. SendMessage appends CRLF
 * to the text and sends its UTF-8 bytes. ReadMessage returns the buffered text up to the next
 * '\n', and reads and decodes more bytes until a line is complete. Text after that '\n' stays in
 * _textBuffer for later calls. Dispose disposes the wrapped communication.
 */
using System;
using System.Text;
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream
{
    public class TextLineStreamToMessageCommunication : ITextMessageCommunication
    {
        private readonly ICommunication _communication;

        /// <summary>
        /// Holds decoded text that has not yet been returned; it may contain several lines or part
        /// of one.
        /// </summary>
        private string _textBuffer = string.Empty;
        private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();

        public TextLineStreamToMessageCommunication(ICommunication communication)
        {
            _communication = communication;
        }

        public void SendMessage(string message)
        {
            var textBytes = Encoding.UTF8.GetBytes(message + "\r\n");

            _communication.Send(textBytes);
        }

        public string ReadMessage()
        {
            while (true)
            {
                var nlIndex = _textBuffer.IndexOf('\n');
                if (nlIndex != -1)
                {
                    // Example: a buffer of "ab\ncd" returns "ab" and keeps "cd" for the next call.
                    var text = _textBuffer.Substring(0, nlIndex); // No nl included
                    _textBuffer = _textBuffer.Substring(nlIndex + 1);
                    return text;
                }

                // No complete line is buffered yet, so more bytes are read and the loop checks
                // again.
                var readData = _communication.Read();
                // The decoder keeps the bytes of a character split across reads until the rest comes.
                var chars = new char[_decoder.GetCharCount(readData, 0, readData.Length)];
                _decoder.GetChars(readData, 0, readData.Length, chars, 0);
                _textBuffer += new string(chars);
            }
        }

        public void Dispose()
        {
            _communication.Dispose();
        }
    }
}
