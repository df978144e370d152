/*
 * Declares the COM-visible operations of AppServerProxy for choosing the server, logging in and
 * calling server routines; arrays are typed as object so that COM callers can pass variants.
 */
using System;
using System.Runtime.InteropServices;

namespace AppServerClient
{
    /// <summary>
    /// With no InterfaceType attribute, COM exposes this interface as dual.
    /// </summary>
    [ComVisible(true)]
    [Guid("7D153F35-3FAD-4E68-A1FC-CE6320B3895F")]

    public interface IAppServerProxy
    {
        /// <summary>
        /// Must be called first, because the other members use the channel it creates.
        /// </summary>
        void Set_Appserver(string host, string port);
        int ProgramLogin(object p_data_in, out Object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out Object pDataOUT);
        System.DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out Object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
        int GenericMethod(object pDataIn, out object pDataOut, out string pStError);
    }
}
