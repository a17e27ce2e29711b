/*
 * Disposable REST fetcher: it sends typed data and headers to a location and returns a
 * TReturnType, optionally with extra timeout.
 */
using System;
using Shared.Http;

namespace Shared.Communication.Rpc.Fetcher.Factory
{
    public interface IRestFetcher : IDisposable
    {
        HttpAcceptHeader AcceptHeader{set;get;}
        /// <summary>
        /// TReturnType must have a public parameterless constructor because of the new()
        /// constraint.
        /// </summary>
        TReturnType Fetch<TReturnType, TParameterType>(
            string location, TParameterType inData, object[] headers, int extraTimeout = 0)
            where TReturnType : new();
    }
}
