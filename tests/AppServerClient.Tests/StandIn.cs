using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace AppServerClient.Tests
{
    /// <summary>
    /// The stand-in application server from stubs/AppServer, run as its own process on a free
    /// loopback port with the providers Clientes and Pedidos.
    /// </summary>
    public class StandIn : IDisposable
    {
        public string Port;
        private Process process;

        public StandIn()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
            probe.Stop();
            Start();
        }

        /// <summary>
        /// Stops the process, which drops every connection, and starts it again on the same port.
        /// </summary>
        public void Restart()
        {
            Dispose();
            Start();
        }

        /// <summary>
        /// Stops the process for the given time without closing its connections: calls made then
        /// reach it, and it answers them when it goes on.
        /// </summary>
        public void Pause(TimeSpan time)
        {
            Process.Start("kill", new[] { "-STOP", process.Id.ToString() }).WaitForExit();
            Task.Delay(time).ContinueWith(t => Process.Start("kill", new[] { "-CONT", process.Id.ToString() }).WaitForExit());
        }

        private void Start()
        {
            string path = typeof(StandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "AppServer").Value;
            ProcessStartInfo start = new ProcessStartInfo("dotnet", new[] { "exec", path, Port, "Clientes", "Pedidos" });
            start.RedirectStandardOutput = true;
            process = Process.Start(start);
            ManualResetEventSlim listening = new ManualResetEventSlim();
            process.OutputDataReceived += (sender, e) => listening.Set();
            process.BeginOutputReadLine();
            if (!listening.Wait(TimeSpan.FromSeconds(30)))
                throw new TimeoutException("stubs/AppServer did not start");
        }

        public void Dispose()
        {
            process.Kill(true);
            process.WaitForExit();
        }
    }
}
