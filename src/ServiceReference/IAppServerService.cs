namespace AppServerClient.ServiceReference {
    using System.CodeDom.Compiler;
    using System.ServiceModel;
    using System;


    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [ServiceContractAttribute(Namespace="http://kactus", ConfigurationName="ServiceReference.IKPnPlruaWCF", SessionMode=SessionMode.Required)]
    public interface IAppServerService {
        
        [OperationContractAttribute(Action="http://kactus/IKPnPlruaWCF/AS_ApplyUpdates", ReplyAction="http://kactus/IKPnPlruaWCF/AS_ApplyUpdatesResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);
        
        [OperationContractAttribute(Action="http://kactus/IKPnPlruaWCF/AS_GetRecords", ReplyAction="http://kactus/IKPnPlruaWCF/AS_GetRecordsResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);
        
        [OperationContractAttribute(Action="http://kactus/IKPnPlruaWCF/AS_DataRequest", ReplyAction="http://kactus/IKPnPlruaWCF/AS_DataRequestResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_DataRequest(string ProviderName, object[] Data);
        
        [OperationContractAttribute(Action="http://kactus/IKPnPlruaWCF/AS_GetProviderNames", ReplyAction="http://kactus/IKPnPlruaWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();
        
        [OperationContractAttribute(Action="http://kactus/IKPnPlruaWCF/AS_GetParams", ReplyAction="http://kactus/IKPnPlruaWCF/AS_GetParamsResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);
        
        [OperationContractAttribute(Action="http://kactus/IKPnPlruaWCF/AS_RowRequest", ReplyAction="http://kactus/IKPnPlruaWCF/AS_RowRequestResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);
        
        [OperationContractAttribute(Action="http://kactus/IKPnPlruaWCF/AS_Execute", ReplyAction="http://kactus/IKPnPlruaWCF/AS_ExecuteResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);
        
        [OperationContractAttribute(Action="http://kactus/IKPnPlruaWCF/ProgramLogin", ReplyAction="http://kactus/IKPnPlruaWCF/ProgramLoginResponse")]
        [ServiceKnownType(typeof(object[]))]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);
        
        [OperationContractAttribute(Action="http://kactus/IKPnPlruaWCF/Generic", ReplyAction="http://kactus/IKPnPlruaWCF/GenericResponse")]
        [ServiceKnownType(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT);
        
        [OperationContractAttribute(Action="http://kactus/IKPnPlruaWCF/BuscarFechaServidor", ReplyAction="http://kactus/IKPnPlruaWCF/BuscarFechaServidorResponse")]
        System.DateTime BuscarFechaServidor();
        
        [OperationContractAttribute(Action="http://kactus/IKPnPlruaWCF/ActualizarSalidas", ReplyAction="http://kactus/IKPnPlruaWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);
        
        [OperationContractAttribute(Action="http://kactus/IKPnPlruaWCF/BuscarPathProgramaArreglo", ReplyAction="http://kactus/IKPnPlruaWCF/BuscarPathProgramaArregloResponse")]
        [ServiceKnownType(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);
        
        [OperationContractAttribute(Action="http://kactus/IKPnPlruaWCF/GenerarRMT", ReplyAction="http://kactus/IKPnPlruaWCF/GenerarRMTResponse")]
        [ServiceKnownType(typeof(object[]))]
        int GenerarRMT(object[] pDataIN);
        
        [OperationContractAttribute(Action="http://kactus/IKPnPlruaWCF/AsignaEmpresa", ReplyAction="http://kactus/IKPnPlruaWCF/AsignaEmpresaResponse")]
        [ServiceKnownType(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);
        
        [OperationContractAttribute(Action="http://kactus/IKPnPlruaWCF/EjecutarSQL", ReplyAction="http://kactus/IKPnPlruaWCF/EjecutarSQLResponse")]
        [ServiceKnownType(typeof(object[]))]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
        
        [OperationContractAttribute(Action="http://kactus/IKPnPlruaWCF/GenericMethod", ReplyAction="http://kactus/IKPnPlruaWCF/GenericMethodResponse")]
        [ServiceKnownType(typeof(object[]))]
        int GenericMethod(object[] pDataIn, out object[] pDataOut, out string pStError);
    }
}
