using System;
using Newtonsoft.Json;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    /// <summary>
    /// Error body of a rejected controller request.
    /// </summary>
    public class ControllerErrorContract
    {
        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// Highest API version the controller accepts; sent with HTTP 406.
        /// </summary>
        [JsonProperty("maxVersion")]
        public int MaxVersion { get; set; }

        /// <summary>
        /// Reads an error body. An empty or malformed body gives an empty contract, so callers
        /// always get an object.
        /// </summary>
        public static ControllerErrorContract TranslateControllerHttpBody(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return new ControllerErrorContract();
            }

            try
            {
                return Serializer.ToObject<ControllerErrorContract>(body) ?? new ControllerErrorContract();
            }
            catch (FormatException e)
            {
                Log.Warn($"Controller error body could not be read. {e.Message}");
                return new ControllerErrorContract();
            }
        }
    }
}
