// Does the COM host's part: dotnet run --project example -- host port user password
using System;
using AppServerClient;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            AppServerProxy proxy = new AppServerProxy();
            proxy.Set_Appserver(args[0], args[1]);
            object dataOut;
            string error;
            // The user and password go together as one object array. The later calls run only when
            // the result is 0; otherwise error holds the server's text.
            int result = proxy.ProgramLogin(new object[] { args[2], args[3] }, out dataOut, out error);
            Console.WriteLine("ProgramLogin: " + result + " " + error);
            if (result == 0)
            {
                // The provider call goes through the Midas.IAppServer interface, the way a MIDAS
                // client reaches it.
                Console.WriteLine("AS_GetProviderNames: " + ((Midas.IAppServer)proxy).AS_GetProviderNames());
                Console.WriteLine("BuscarFechaServidor: " + proxy.BuscarFechaServidor());
            }
            proxy.Dispose();
        }
    }
}
