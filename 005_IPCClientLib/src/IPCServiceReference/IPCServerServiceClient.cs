/*
 * A WCF client proxy for the IPC server service. The channel interface joins the service contract
 * with IClientChannel, and the client forwards synchronous and Begin/End calls of IPCSend
 * unchanged to a channel built from a named endpoint configuration. SetOpTimeout adjusts the
 * per-call timeout on the inner channel and makes a refused connection surface as the same
 * exception on Mono as under WCF.
 */
namespace IPCClientLib.IPCServiceReference {
    
    
    public interface IIPCServerServiceChannel : IPCClientLib.IPCServiceReference.IIPCServerService, System.ServiceModel.IClientChannel {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class IPCServerServiceClient : System.ServiceModel.ClientBase<IPCClientLib.IPCServiceReference.IIPCServerService>, IPCClientLib.IPCServiceReference.IIPCServerService {
        
        public IPCServerServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        /// <summary>
        /// timeoutMs travels to the service as an argument; the channel's own call timeout is set
        /// separately by SetOpTimeout.
        /// </summary>
        public string[] IPCSend(IPCClientLib.IPCServiceReference.IPCMessageTypesIPCMessageType msgType, string someText, int timeoutMs) {
            return base.Channel.IPCSend(msgType, someText, timeoutMs);
        }
        
        /// <summary>
        /// The returned IAsyncResult must be passed to EndIPCSend to get the reply.
        /// </summary>
        public System.IAsyncResult BeginIPCSend(IPCClientLib.IPCServiceReference.IPCMessageTypesIPCMessageType msgType, string someText, int timeoutMs, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginIPCSend(msgType, someText, timeoutMs, callback, asyncState);
        }
        
        public string[] EndIPCSend(System.IAsyncResult result) {
            return base.Channel.EndIPCSend(result);
        }
        
        public void SetOpTimeout(System.TimeSpan timeout) {
            try {
                base.InnerChannel.OperationTimeout = timeout;
            }
            catch (System.Net.Sockets.SocketException exc) {
                // Mono connects when it creates the channel and reports a refused connection as a
                // SocketException, where WCF reports EndpointNotFoundException.
                throw new System.ServiceModel.EndpointNotFoundException(exc.Message, exc);
            }
        }
    }
}
