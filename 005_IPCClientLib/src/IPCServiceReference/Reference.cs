namespace IPCClientLib.IPCServiceReference {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://TelroLin.RestoreSure.IPC", ConfigurationName="IPCServiceReference.IIPCServerService")]
    public interface IIPCServerService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://TelroLin.RestoreSure.IPC/IIPCServerService/IPCSend", ReplyAction="http://TelroLin.RestoreSure.IPC/IIPCServerService/IPCSendResponse")]
        string[] IPCSend(IPCMessageTypesIPCMessageType msgType, string someText, int timeoutMs);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://TelroLin.RestoreSure.IPC/IIPCServerService/IPCSend", ReplyAction="http://TelroLin.RestoreSure.IPC/IIPCServerService/IPCSendResponse")]
        System.IAsyncResult BeginIPCSend(IPCMessageTypesIPCMessageType msgType, string someText, int timeoutMs, System.AsyncCallback callback, object asyncState);
        
        string[] EndIPCSend(System.IAsyncResult result);
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="IPCMessageTypes.IPCMessageType", Namespace="http://schemas.datacontract.org/2004/07/IPCLibSupport")]
    public enum IPCMessageTypesIPCMessageType : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MessageType_OnDemandJob = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MessageType_LogToNet = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MessageType_MaxIPCMessageType = 2,
    }
}
