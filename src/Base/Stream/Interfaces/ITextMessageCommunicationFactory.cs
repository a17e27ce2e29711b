/*
 * Builds a text message channel from an id, URL, validation certificate, SPA configuration,
 * connection timeout and version.
 */
using System;
using Shared.Client.Spa;

namespace Shared.Base.Stream.Interfaces
{
    public interface ITextMessageCommunicationFactory
    {
        ITextMessageCommunication CreateTextMessageCommunication(string id, Uri url, string validationCertificate,
            SpaConfig spa, int connectionTimeout, int version);
    }
}
