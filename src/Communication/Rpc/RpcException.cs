/*
 * Exception carrying an RpcError, whose ToString text becomes the exception message.
 */
using System;

namespace Shared.Communication.Rpc
{
    public class RpcException : Exception
    {
        public RpcException(RpcError rpcError) : base(rpcError.ToString())
        {
            RpcError = rpcError;
        }

        public RpcError RpcError { get; private set; }
    }
}
