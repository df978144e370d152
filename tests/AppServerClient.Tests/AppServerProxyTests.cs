/*
 * Runs AppServerProxy against the server process that StandIn starts, as the COM host would. The
 * tests check that calls made on the proxy, or through its Midas.IAppServer view, come back with
 * their results and their out and ref values. xUnit builds a new instance for each test, so each
 * test gets its own server process and proxy, and Dispose kills that process. Most tests call
 * Login first, because the server faults every call made before ProgramLogin in a session. Other
 * tests restart or pause the server to check which failures come back as COMException and which
 * calls log in again and retry.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using Xunit;

namespace AppServerClient.Tests
{
    /// <summary>
    /// Drives AppServerProxy as the COM host does, against the stand-in application server.
    /// </summary>
    public class AppServerProxyTests : IDisposable
    {
        /// <summary>
        /// The proxy puts this text at the end of the COMException message when a call fails on a
        /// dropped or timed-out connection. What comes before it differs from method to method.
        /// </summary>
        private const string Inactividad = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        private StandIn server = new StandIn();
        private AppServerProxy proxy = new AppServerProxy();

        public AppServerProxyTests()
        {
            proxy.Set_Appserver("localhost", server.Port);
        }

        public void Dispose()
        {
            server.Dispose();
        }

        private void Login()
        {
            object dataOut;
            string error;
            Assert.Equal(0, proxy.ProgramLogin(new object[] { "ana", "secreto" }, out dataOut, out error));
        }

        [Fact]
        public void ProgramLogin_AcceptsAUserAndRefusesAnEmptyOne()
        {
            object dataOut;
            string error;
            // An empty user name is refused with result 1 and the server's error text. The next
            // login then succeeds, and dataOut echoes the input array.
            Assert.Equal(1, proxy.ProgramLogin(new object[] { "", "secreto" }, out dataOut, out error));
            Assert.Equal("El usuario es obligatorio", error);
            Assert.Equal(0, proxy.ProgramLogin(new object[] { "ana", "secreto" }, out dataOut, out error));
            Assert.Equal(new object[] { "ana", "secreto" }, dataOut);
        }

        [Fact]
        public void ProviderReads_ReachTheServerThroughMidasIAppServer()
        {
            Login();
            Midas.IAppServer midas = proxy;
            int recsOut;
            object ownerData = "od";
            object parameters = DBNull.Value;
            // Params of DBNull.Value reaches the server as the one-element array {""}, and the
            // server returns it as the result. The ref Params comes back as the bare empty string,
            // not as an array.
            Assert.Equal(new object[] { "" }, midas.AS_GetRecords("Clientes", -1, out recsOut, 0, null, ref parameters, ref ownerData));
            Assert.Equal("", parameters);
            parameters = new object[] { 1, "a" };
            Assert.Equal(new object[] { 1, "a" }, midas.AS_GetRecords("Clientes", -1, out recsOut, 0, "", ref parameters, ref ownerData));
            Assert.Equal(2, recsOut);
            parameters = 5;
            // A scalar Params such as 5 is wrapped in the one-element array {5} before it is sent.
            Assert.Equal(new object[] { 5 }, midas.AS_GetRecords("Clientes", -1, out recsOut, 0, "", ref parameters, ref ownerData));
            // The names come back comma-joined, in the order StandIn passed them when it started
            // the server.
            Assert.Equal("Clientes,Pedidos", midas.AS_GetProviderNames());
            Assert.Equal("od", midas.AS_GetParams("Clientes", ref ownerData));
            Assert.Equal(new object[] { 7 }, midas.AS_RowRequest("Clientes", new object[] { 7 }, 1, ref ownerData));
            // AS_DataRequest turns DBNull.Value into the same {""} array that AS_GetRecords does.
            Assert.Equal(new object[] { "" }, midas.AS_DataRequest("Clientes", DBNull.Value));
        }

        [Fact]
        public void ProviderWrites_ReachTheServerThroughMidasIAppServer()
        {
            Login();
            Midas.IAppServer midas = proxy;
            int errorCount;
            object ownerData = "od";
            // The server returns null here, and it reaches the caller as DBNull.Value. ErrorCount
            // and OwnerData come back through their out and ref parameters.
            Assert.Equal(DBNull.Value, midas.AS_ApplyUpdates("Clientes", new object[] { 1 }, -1, out errorCount, ref ownerData));
            Assert.Equal(0, errorCount);
            Assert.Equal("od", ownerData);
            object parameters = new object[] { "p" };
            midas.AS_Execute("Clientes", "DELETE", ref parameters, ref ownerData);
            Assert.Equal(new object[] { "p" }, parameters);
            Assert.Equal("od", ownerData);
        }

        [Fact]
        public void ProgramCalls_ReachTheServer()
        {
            Login();
            object dataOut;
            string error;
            // The server reports its own clock, so the test accepts any time within a minute
            // either side of its own clock.
            Assert.InRange(proxy.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            proxy.ActualizarSalidas("P01");
            proxy.AsignaEmpresa(new object[] { "E1" });
            proxy.BuscarPathProgramaArreglo(new object[] { "P01" }, "", "A", "ana", out dataOut);
            Assert.Equal(new object[] { "P01" }, dataOut);
            Assert.Equal(3, proxy.GenerarRMT(new object[] { 1, 2, 3 }));
            // Generic also turns DBNull.Value input into {""}, which the server echoes back into
            // dataOut.
            Assert.Equal(0, proxy.Generic(DBNull.Value, out dataOut));
            Assert.Equal(new object[] { "" }, dataOut);
            Assert.Equal(0, proxy.GenericMethod(new object[] { "m" }, out dataOut, out error));
            Assert.Equal(new object[] { "m" }, dataOut);
            Assert.Equal(0, proxy.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error));
            Assert.Equal(new object[] { "SELECT 1" }, dataOut);
        }

        [Fact]
        public void ServerFault_BecomesCOMExceptionWithItsMessage()
        {
            // No login has been made, so the server faults. The proxy uses the fault's reason as
            // the COMException message.
            COMException e = Assert.Throws<COMException>(() => proxy.BuscarFechaServidor());
            Assert.Equal("No ha iniciado sesión: llame primero a ProgramLogin", e.Message);
        }

        [Fact]
        public void DroppedConnection_IsRetriedAfterLoggingInAgainOnlyWhereTheMethodRetries()
        {
            Login();
            server.Restart();
            object dataOut;
            // A restart drops the connection and the session with it. Generic gives up with a
            // message ending in Inactividad.
            COMException e = Assert.Throws<COMException>(() => proxy.Generic(new object[] { 1 }, out dataOut));
            Assert.EndsWith(Inactividad, e.Message);
            object parameters = new object[] { 1 };
            object ownerData = null;
            int recsOut;
            // A new server process faults any call made before ProgramLogin. AS_GetRecords
            // succeeding here, and EjecutarSQL after the second restart, shows that these calls
            // log in again and retry.
            Assert.Equal(new object[] { 1 }, proxy.AS_GetRecords("Clientes", -1, out recsOut, 0, "", ref parameters, ref ownerData));
            server.Restart();
            string error;
            Assert.Equal(0, proxy.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error));
            Assert.Equal(new object[] { "SELECT 1" }, dataOut);
        }

        [Fact]
        public void Timeout_IsNotRetriedWhereTheServerMayAlreadyHaveDoneTheWork()
        {
            Login();
            int errorCount;
            object ownerData = null;
            TimeOutWhileTheServerPauses();
            COMException e = Assert.Throws<COMException>(() => proxy.AS_ApplyUpdates("Clientes", new object[] { 1 }, -1, out errorCount, ref ownerData));
            // A timeout is not retried. The message is the TimeoutException type name followed
            // directly by Inactividad, while EjecutarSQL puts two spaces between them.
            Assert.Equal(typeof(TimeoutException).FullName + Inactividad, e.Message);
            // A WCF channel with a session is faulted after a timeout, so Set_Appserver is called
            // again before the second login.
            proxy.Set_Appserver("localhost", server.Port);
            Login();
            object dataOut;
            string error;
            TimeOutWhileTheServerPauses();
            e = Assert.Throws<COMException>(() => proxy.EjecutarSQL(new object[] { "DELETE" }, out dataOut, out error));
            Assert.Equal(typeof(TimeoutException).FullName + "  " + Inactividad, e.Message);
        }

        /// <summary>
        /// Gives the proxy's channel a one-second timeout and pauses the server for three.
        /// </summary>
        private void TimeOutWhileTheServerPauses()
        {
            // Reads the proxy's private field com, the channel the calls go through, so its
            // OperationTimeout can be shortened below the three-second pause.
            object channel = typeof(AppServerProxy).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(proxy);
            ((IContextChannel)channel).OperationTimeout = TimeSpan.FromSeconds(1);
            // Pause stops the process without closing its connections. The call reaches the server
            // but gets no answer before the timeout.
            server.Pause(TimeSpan.FromSeconds(3));
        }

        [Fact]
        public void Dispose_ClosesTheChannel()
        {
            Login();
            proxy.Dispose();
            // After Dispose, calls fail with a COMException whose message starts with the
            // ObjectDisposedException type name.
            COMException e = Assert.Throws<COMException>(() => proxy.BuscarFechaServidor());
            Assert.StartsWith(typeof(ObjectDisposedException).FullName, e.Message);
        }

        [Fact]
        public void NonArrayInput_CastReachesTheCallerUnwrappedOnlyWhenOutsideTheTry()
        {
            Login();
            object dataOut;
            // Generic's cast of the input 5 reaches the caller as a bare InvalidCastException.
            // GenerarRMT's cast instead comes back inside a COMException whose message starts with
            // that type name.
            Assert.Throws<InvalidCastException>(() => proxy.Generic(5, out dataOut));
            COMException e = Assert.Throws<COMException>(() => proxy.GenerarRMT(5));
            Assert.StartsWith(typeof(InvalidCastException).FullName, e.Message);
        }

        [Fact]
        public void Reconnect_WithARefusedLogin_ThrowsTheServerErrorText()
        {
            object dataOut;
            string error;
            proxy.ProgramLogin(new object[] { "", "secreto" }, out dataOut, out error);
            server.Restart();
            // The reconnect logs in with the input of the earlier refused login. The server
            // refuses it again, and its error text becomes the whole message.
            COMException e = Assert.Throws<COMException>(() => proxy.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error));
            Assert.Equal("El usuario es obligatorio", e.Message);
        }
    }
}
