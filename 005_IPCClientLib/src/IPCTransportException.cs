/*
 * Signals that an asynchronous send completed without a usable reply.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace IPCClientLib
{
    class IPCTransportException : System.Exception
    {
        public IPCTransportException()
            : base() { }
    }
}
