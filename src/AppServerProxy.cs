/*
 * Exposes a session-based WCF application-server client to COM callers. AppServerProxy forwards
 * each data-provider call (AS_*) and each custom operation to the IAppServerService channel held
 * in com. On the way it turns COM variants such as DBNull or single values into the object arrays
 * the contract expects. Set_Appserver must run first, because every forwarding method uses com.
 * Failures are rethrown as COMException, except that for several calls a CommunicationException
 * first triggers InicializaServer, which rebuilds the channel from the stored host and port and
 * repeats the last ProgramLogin, and the call is then retried once.
 */
using System;
using System.Runtime.InteropServices;
using KactusDiscovery;
using AppServerClient.ServiceReference;
using System.ServiceModel;
using System.Security.Cryptography;

namespace AppServerClient
{
    /// <summary>
    /// AutoDual makes COM generate a dual class interface, so early-bound and late-bound COM
    /// clients can reach every public member, including the AS_* methods that IAppServerProxy does
    /// not declare.
    /// </summary>
    [ComVisible(true)]
    [Guid("9628EF62-A4F2-4B2A-BD26-310E46BE0C92")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("KPnPlruaBD.KPnPlrua")]
    public class AppServerProxy : IAppServerProxy, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Appended to the exception type name when a timeout, and in the custom operations a
        /// communication failure, is reported; for example a timeout in AS_DataRequest yields
        /// "System.TimeoutException" followed directly by this text, with no separator.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Null until Set_Appserver runs; a service call made before that raises
        /// NullReferenceException inside the try, which the catch-all rethrows as a COMException.
        /// </summary>
        private IAppServerService com;
        /// <summary>
        /// Input of the last ProgramLogin, kept so that InicializaServer can replay the login after
        /// reconnecting; g_data_out and g_Txterror receive the outputs of that replayed login.
        /// </summary>
        private Object g_data_in;
        private Object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Host and port from the last Set_Appserver call, reused by InicializaServer to build a
        /// replacement channel.
        /// </summary>
        private string g_host;
        private string g_port;

        #region BD OPEN

        /// <summary>
        /// A null result is turned into DBNull.Value, so COM callers receive an empty variant
        /// instead of a null object.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object o = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (o == null) return DBNull.Value;
                return o;
            }
            catch (FaultException fe)
            {
                // FaultException derives from CommunicationException, so this clause must stay
                // above the CommunicationException clause; otherwise a server fault would cause a
                // reconnect and retry instead of passing on the server's message.
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                // Reconnects, logs in again and retries once; exceptions from the reconnect or
                // from the retry are not handled by the sibling clauses and reach the COM caller
                // unwrapped.
                this.InicializaServer();
                object o = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (o == null) return DBNull.Value;
                return o;
            }
            catch (TimeoutException te)
            {
                // A timeout is not retried: the server may already have applied the updates, so
                // the caller gets the inactivity message instead.
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                // Any other exception is reported as its full type name followed directly by its
                // message.
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Normalizes the COM arguments before the call: CommandText is never sent as null, and
        /// Params always becomes the object[] the contract requires.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null) CommandText = ""; 
            // A DBNull Params becomes "", which the else branch below wraps as a one-element array
            // holding "". An object[] passes through as is, and any other single value is wrapped,
            // so Params = 5 becomes new object[] { 5 }.
            if (Params is DBNull) Params = "";
            object[] Parametros;

            if (Params is object[] && !(Params is DBNull))
                Parametros = (object[])Params;
            else
            {
                Parametros = new object[1];
                Parametros[0] = Params;
            }

            try
            {
                // Parametros is passed by ref, so the server may replace it, but that array is not
                // copied back; after a successful call the caller's Params is reset to "".
                object o = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Parametros, ref OwnerData);
                Params = "";
                return o;
            }
            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                this.InicializaServer();
                object o = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Parametros, ref OwnerData);
                Params = "";
                return o;
            }
            catch (TimeoutException te)
            {
                // Unlike the other AS_* methods, AS_GetRecords also reconnects and retries after a
                // timeout.
                this.InicializaServer();
                object o = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Parametros, ref OwnerData);
                Params = "";
                return o;
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Data that is not DBNull is cast straight to object[]. The cast runs outside the try, so
        /// a non-array value throws InvalidCastException to the caller unwrapped. A DBNull value
        /// becomes a one-element array holding "".
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] Datos;
            if (!(Data is DBNull))
                Datos = (object[])Data;
            else
            {
                Datos = new object[1];
                Datos[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, Datos);
            }
            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                this.InicializaServer();
                return com.AS_DataRequest(ProviderName, Datos);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// AS_GetProviderNames, AS_GetParams and AS_RowRequest handle errors the same way as
        /// AS_DataRequest: a server fault carries only its message, a communication failure gets
        /// one reconnect and retry, and a timeout or other exception is wrapped with its type name.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                this.InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                this.InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                this.InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// AS_Execute never retries; a communication failure is rethrown as a COMException carrying
        /// only its message.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                throw new System.Runtime.InteropServices.COMException(ce.Message);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }
        #endregion

        #region NUEVAS PRUEBAS COM BD

        /// <summary>
        /// Returns the server's login code. InicializaServer treats a code of 1 as failure.
        /// </summary>
        public int ProgramLogin(object p_data_in, out Object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the cast and the call, so that InicializaServer can replay this
                // input after a reconnect even if this attempt fails.
                g_data_in = p_data_in;
                Object[] rs = (Object[])p_data_in;
                Object[] lDataOUT;
                // The caller's input must be an object[]; a non-array value fails the cast and
                // ends up in the catch-all below.
                int localProgramLogin = com.ProgramLogin(rs, out lDataOUT, out p_txtError);
                p_data_out = lDataOUT;
                return localProgramLogin;
            }
            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                // Communication and timeout failures are reported through the outputs instead of
                // an exception: the code is 0, p_data_out is the boxed integer 0 and p_txtError
                // holds the exception message. Because 0 is not 1, a replayed login inside
                // InicializaServer that fails this way does not throw.
                p_data_out = 0;
                p_txtError = ce.Message;
                return 0;
            }
            catch (TimeoutException te)
            {
                p_data_out = 0;
                p_txtError = te.Message;
                return 0;
            }
            catch (Exception e)
            {
                // Only the message is used here, without the type name that the other catch-alls
                // prepend.
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
        }

        /// <summary>
        /// A DBNull input is replaced by a one-element array holding ""; any other input is cast to
        /// object[] outside the try, so a non-array value escapes unwrapped.
        /// </summary>
        public int Generic(object pDataIN, out Object pDataOUT)
        {
            Object[] data;
            if (pDataIN is DBNull)
            {
                data = new object[1];
                data[0] = "";
            }
            else
                data = (object[])pDataIN;

            try
            {
                Object[] lDataOUT;
                int localGeneric = com.Generic(data, out lDataOUT);
                pDataOUT = lDataOUT;
                return localGeneric;
            }
            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                // From here on, the custom operations other than EjecutarSQL do not retry; a
                // communication failure is reported as its type name plus the inactivity text.
                throw new System.Runtime.InteropServices.COMException(ce.GetType().FullName + Message);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        public System.DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor(); 
            }
            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                // These later methods put two spaces between the type name and the text.
                throw new System.Runtime.InteropServices.COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }

        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                throw new System.Runtime.InteropServices.COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// The service's out array is handed back as object, so COM receives it as a variant.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                Object[] lprog = (Object[])pArrPrograma;
                Object[] lDataOUT;
                com.BuscarPathProgramaArreglo(lprog, pStParams, pStTipUsua, pStCodUsua, out lDataOUT);
                pDataOUT = lDataOUT;
            }
            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                throw new System.Runtime.InteropServices.COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // Here the cast is inside the try, so a non-array argument surfaces as a
                // COMException whose text starts with the InvalidCastException type name.
                Object[] dataIN = (Object[])pDataIN;
                return com.GenerarRMT(dataIN);
            }
            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                throw new System.Runtime.InteropServices.COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                Object[] dataIN = (Object[])pDataIN;    
                 com.AsignaEmpresa(dataIN);
            }
            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                throw new System.Runtime.InteropServices.COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                Object[] dataIN = (Object[])pDataIN;
                Object[] lDataOUT;
                // pStError comes straight from the service; when this call throws, the catch
                // clauses below either assign it through the retry or leave the method by
                // throwing.
                int localEjecutarSQL = com.EjecutarSQL(dataIN, out lDataOUT, out pStError);
                pDataOUT = lDataOUT;
                return localEjecutarSQL;
            }
            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                // EjecutarSQL retries once after reconnecting on a communication failure. Retry
                // exceptions are not caught and reach the caller unwrapped.
                this.InicializaServer();
                // The input is cast again because the first cast's local variable exists only
                // inside the try block.
                Object[] dataIN = (Object[])pDataIN;
                Object[] lDataOUT;
                int localEjecutarSQL = com.EjecutarSQL(dataIN, out lDataOUT, out pStError);
                pDataOUT = lDataOUT;
                return localEjecutarSQL;
            }
            catch (TimeoutException te)
            {
                // A timeout is not retried, since the server may already have run the statement.
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Same shape as EjecutarSQL, but a communication failure is not retried.
        /// </summary>
        public int GenericMethod(object pDataIn, out object pDataOut, out string pStError)
        {
            try
            {
                Object[] dataIn = (Object[])pDataIn;
                Object[] lDataOUT;
                int localGenericMethod = com.GenericMethod(dataIn, out lDataOUT, out pStError);
                pDataOut = lDataOUT;
                return localGenericMethod;
            }
            catch (FaultException fe)
            {
                throw new System.Runtime.InteropServices.COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                throw new System.Runtime.InteropServices.COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new System.Runtime.InteropServices.COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        #endregion

        /// <summary>
        /// Reconnects and replays the login. A return code of 1 throws a COMException holding the
        /// server's error text, which aborts the caller's retry. Any other code, including the 0
        /// that ProgramLogin returns on its own communication or timeout failure, lets the retry go
        /// ahead.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);
            // Runs through the public ProgramLogin, which stores g_data_in into itself again, so
            // the saved login input does not change.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
                throw new System.Runtime.InteropServices.COMException(g_Txterror);
        }

        /// <summary>
        /// Must be called before any service method. Each call aborts the previous channel and
        /// replaces com with a new one.
        /// </summary>
        public void Set_Appserver(string host, string port)
        {
            g_host = host;
            g_port = port;
            // The old channel is aborted rather than closed, which tears it down at once. The cast
            // works because WCF channel proxies implement IClientChannel.
            if (com != null)
                ((IClientChannel)com).Abort();
            // The new channel is taken from ServiceWrapper's Channel property, built for the given
            // host and port.
            com = new ServiceWrapper<IAppServerService>(host, port).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Does nothing if Set_Appserver was never called. Close on a faulted WCF channel throws,
        /// so a faulted channel is aborted instead, and any other state is closed normally. com is
        /// not cleared afterwards.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                    ((IClientChannel)com).Abort();
                else
                    ((IClientChannel)com).Close();
            }
        }
    }
}
