// Stand-in for the application server behind IAppServerService, which can't be had here. It speaks
// net.tcp itself (no WCF service host is available), one session per connection, prints each call
// and builds every answer from what it gets; it keeps no data.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using System.Xml;
using AppServerClient.ServiceReference;

namespace AppServer
{
    /// <summary>
    /// Listens on 127.0.0.1:port and serves each connection as one session.
    /// Start: dotnet run --project stubs/AppServer -- port [provider names...]
    /// </summary>
    public static class Program
    {
        private static string Namespace = typeof(IAppServerService).GetCustomAttribute<ServiceContractAttribute>().Namespace;

        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Servidor de aplicaciones de prueba en 127.0.0.1:" + args[0]);
            string[] providers = args.Skip(1).ToArray();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client, new AppServerService(providers)));
            }
        }

        /// <summary>
        /// Reads the client's preamble records, then answers each sized message until the end record.
        /// </summary>
        private static void Serve(TcpClient client, AppServerService service)
        {
            using (client)
            {
                Stream stream = client.GetStream();
                BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
                MessageEncoder encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
                try
                {
                    int record;
                    // The version, mode, via and encoding records are read and their values thrown
                    // away, so any client preamble is accepted. A WCF service host checks these
                    // values and answers an unsupported one with a fault record. Here an unknown
                    // record only ends the session.
                    while ((record = stream.ReadByte()) != 0x0C)
                    {
                        if (record == 0x00) stream.ReadExactly(new byte[2]);
                        else if (record == 0x01 || record == 0x03) stream.ReadByte();
                        else if (record == 0x02) stream.ReadExactly(new byte[ReadSize(stream)]);
                        else return;
                    }
                    stream.WriteByte(0x0B);
                    while (stream.ReadByte() == 0x06)
                    {
                        int size = ReadSize(stream);
                        byte[] bytes = buffers.TakeBuffer(size);
                        stream.ReadExactly(bytes, 0, size);
                        Message request = encoder.ReadMessage(new ArraySegment<byte>(bytes, 0, size), buffers);
                        ArraySegment<byte> reply = encoder.WriteMessage(Answer(request, service), int.MaxValue, buffers);
                        stream.WriteByte(0x06);
                        WriteSize(stream, reply.Count);
                        stream.Write(reply.Array, reply.Offset, reply.Count);
                        buffers.ReturnBuffer(reply.Array);
                    }
                    stream.WriteByte(0x07);
                }
                catch (IOException)
                {
                    // The client went away without the end record.
                }
            }
        }

        private static int ReadSize(Stream stream)
        {
            int size = 0;
            for (int shift = 0; ; shift += 7)
            {
                int b = stream.ReadByte();
                size |= (b & 0x7F) << shift;
                if ((b & 0x80) == 0) return size;
            }
        }

        private static void WriteSize(Stream stream, int size)
        {
            for (; size >= 0x80; size >>= 7)
                stream.WriteByte((byte)(size | 0x80));
            stream.WriteByte((byte)size);
        }

        /// <summary>
        /// Calls the operation whose Action the request names and builds its reply, or a fault.
        /// </summary>
        private static Message Answer(Message request, AppServerService service)
        {
            // If no operation carries the request's Action, First throws and the connection ends
            // with no reply. A WCF service host answers such a request with an ActionNotSupported
            // fault instead.
            MethodInfo method = typeof(IAppServerService).GetMethods()
                .First(m => m.GetCustomAttribute<OperationContractAttribute>().Action == request.Headers.Action);
            ParameterInfo[] parameters = method.GetParameters();
            object[] args = new object[parameters.Length];
            using (XmlDictionaryReader reader = request.GetReaderAtBodyContents())
            {
                reader.ReadStartElement(method.Name, Namespace);
                foreach (ParameterInfo p in parameters.Where(p => !p.IsOut))
                {
                    reader.MoveToContent();
                    args[p.Position] = Serializer(p.ParameterType, p.Name).ReadObject(reader);
                }
            }
            Console.WriteLine(method.Name + "(" + string.Join(", ", args.Where((a, i) => !parameters[i].IsOut).Select(Show)) + ")");
            Message reply;
            try
            {
                if (method.Name != "ProgramLogin" && !service.LoggedIn)
                    throw new FaultException("No ha iniciado sesión: llame primero a ProgramLogin");
                object result = method.Invoke(service, args);
                reply = Message.CreateMessage(request.Version, method.GetCustomAttribute<OperationContractAttribute>().ReplyAction,
                    new ReplyWriter(method, result, args));
            }
            catch (Exception e) when (e is FaultException || e.InnerException is FaultException)
            {
                string reason = (e as FaultException ?? (FaultException)e.InnerException).Message;
                Console.WriteLine("  falla: " + reason);
                reply = Message.CreateMessage(request.Version, new FaultCode("Sender"), reason, "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        private static DataContractSerializer Serializer(Type type, string name)
        {
            return new DataContractSerializer(type.IsByRef ? type.GetElementType() : type, name, Namespace, new[] { typeof(object[]) });
        }

        private static string Show(object value)
        {
            if (value is object[] items) return "{" + string.Join(", ", items.Select(Show)) + "}";
            return value == null ? "null" : "\"" + value + "\"";
        }

        /// <summary>
        /// Writes MethodResponse: MethodResult where the method returns a value, then each out or ref
        /// parameter.
        /// </summary>
        private class ReplyWriter : BodyWriter
        {
            private MethodInfo method;
            private object result;
            private object[] args;

            public ReplyWriter(MethodInfo method, object result, object[] args) : base(true)
            {
                this.method = method;
                this.result = result;
                this.args = args;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement(method.Name + "Response", Namespace);
                if (method.ReturnType != typeof(void))
                    Serializer(method.ReturnType, method.Name + "Result").WriteObject(writer, result);
                foreach (ParameterInfo p in method.GetParameters().Where(p => p.ParameterType.IsByRef))
                    Serializer(p.ParameterType, p.Name).WriteObject(writer, args[p.Position]);
                writer.WriteEndElement();
            }
        }
    }

    /// <summary>
    /// One session's service object: answers are built from the input.
    /// </summary>
    public class AppServerService : IAppServerService
    {
        public bool LoggedIn;
        private string[] providers;

        public AppServerService(string[] providers)
        {
            this.providers = providers;
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = pDataIN;
            if (pDataIN == null || pDataIN.Length == 0 || string.IsNullOrEmpty(pDataIN[0] as string))
            {
                pStError = "El usuario es obligatorio";
                return 1;
            }
            LoggedIn = true;
            pStError = "";
            return 0;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            RecsOut = Params.Length;
            return Params;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Data;
        }

        public object AS_GetProviderNames()
        {
            return string.Join(",", providers);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return OwnerData;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            return Row;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = pDataIN;
            return 0;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma;
        }

        public int GenerarRMT(object[] pDataIN)
        {
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = pDataIN;
            pStError = "";
            return 0;
        }

        public int GenericMethod(object[] pDataIn, out object[] pDataOut, out string pStError)
        {
            pDataOut = pDataIn;
            pStError = "";
            return 0;
        }
    }
}
