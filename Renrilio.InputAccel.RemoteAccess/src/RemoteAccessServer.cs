/*
 * Hosts one process-wide server object that accepts client connections and turns each incoming
 * byte message into a call on an IRemoteMessageReceiver. CreateServer builds the instance and its
 * endpoint, and StartServer opens the endpoint. Dispose closes the endpoint and clears the static
 * slot, so a new server can then be created. ProcessMessage deserializes a request into a method
 * id and a parameter array. It answers the ping itself, passes everything else to the receiver,
 * and serializes a four-slot reply. The other helpers format byte dumps for the trace and launch
 * client processes under a fresh connection id.
 */
#region Using directives

using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

#endregion

namespace Renrilio.InputAccel.RemoteAccess
{
    public sealed class RemoteAccessServer : IDisposable
    {
        public static ChannelType ChannelType = ChannelType.TCP;
        /// <summary>
        /// The single instance, set under the lock in CreateServer and cleared by Dispose.
        /// </summary>
        private static RemoteAccessServer _remoteAccessServer = null;
        private RemoteAccessEndPoint _remoteAccessEndPoint;
        private IRemoteMessageReceiver _messageReceiver = null;
        /// <summary>
        /// Private, so CreateServer is the only way to obtain an instance.
        /// </summary>
        private RemoteAccessServer() { }

        /// <summary>
        /// Throws NullReferenceException if read before CreateServer has set the endpoint or after
        /// Dispose has cleared it.
        /// </summary>
        public int Port
        {
            get { return _remoteAccessEndPoint.Port; }
        }

        /// <summary>
        /// A second call while an instance exists fails the Assert and throws, which leaves the
        /// first instance untouched. The lock covers only the check and the set of the slot. The
        /// endpoint is built after the lock is released, using known types fetched once from the
        /// receiver.
        /// </summary>
        public static RemoteAccessServer CreateServer(
            IRemoteMessageReceiver remoteMessageReceiver, int serverPort, bool httpJson, string uri = null)
        {
            // Starts as true, so the Assert fails unless this call is the one that filled the
            // slot.
            bool alreadyCreated = true;
            lock (typeof(RemoteAccessServer))
            {
                if (_remoteAccessServer == null)
                {
                    _remoteAccessServer = new RemoteAccessServer();
                    _remoteAccessServer._messageReceiver = remoteMessageReceiver;
                    alreadyCreated = false;
                }
            }
            Assert(!alreadyCreated, "Only one instance of RemoveAccessServer may be created.");
            _remoteAccessServer._remoteAccessEndPoint = RemoteAccessEndPoint.CreateServerEndPoint(
                remoteMessageReceiver, serverPort, remoteMessageReceiver.GetKnownTypes(), _remoteAccessServer, httpJson, uri);
            return _remoteAccessServer;
        }

        /// <summary>
        /// Asks the endpoint for a new connection id and passes it to the child process with the
        /// host and port. Example: server "srv", port 10091, id "abc" and extra params " -x " give
        /// the arguments "-server:srv -port:10091 -connectionId:abc -x".
        /// </summary>
        public ClientHandle LaunchClient(string exePath, string server, int port, string commandLineParams)
        {
            string connectionId = _remoteAccessEndPoint.GetNewConnectionId();
            Process process = Process.Start(exePath, "-server:" + server + " -port:" + port + " -connectionId:" + 
                connectionId + " " + Normalize(commandLineParams));
            return new ClientHandle(process, _remoteAccessEndPoint, connectionId);
        }

        /// <summary>
        /// Requires CreateServer first, because the endpoint field is only set there.
        /// </summary>
        public void StartServer()
        {
            _remoteAccessEndPoint.Open();
            TraceAdapter.Tracer.TracePublish("Server is opened for client connections.");
        }

        /// <summary>
        /// Can be called more than once, since the endpoint is disposed only while the field is
        /// non-null. Clearing the static slot lets CreateServer build a new instance afterwards.
        /// </summary>
        public void Dispose()
        {
            if (_remoteAccessEndPoint != null)
            {
                _remoteAccessEndPoint.Dispose();
                _remoteAccessEndPoint = null;
                TraceAdapter.Tracer.TracePublish("Server is closed for client connections.");
            }
            _remoteAccessServer = null;
        }

        /// <summary>
        /// Maps null to an empty string and trims anything else, so no leading or trailing spaces
        /// reach the command line.
        /// </summary>
        internal static string Normalize(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            return value.Trim();
        }

        /// <summary>
        /// Uses DataContractSerializer (XML) or DataContractJsonSerializer, with knownTypes naming
        /// the concrete element types beyond those the serializer already handles. A null or empty
        /// array yields zero bytes, which DeserializeBytesToObjectArray reads back as an empty
        /// array.
        /// </summary>
        internal static byte[] SerializeObjectArrayToBytes(object[] data, Type[] knownTypes, bool useJson)
        {
            if (data == null || data.Length == 0)
            {
                return new byte[0];
            }
            if (knownTypes == null)
            {
                knownTypes = new Type[0];
            }
            
            MemoryStream m = new MemoryStream();
            if (!useJson)
            {
                DataContractSerializer dataContractSerializer = new DataContractSerializer(typeof(object[]), knownTypes);
                dataContractSerializer.WriteObject(m, data);
            }
            else
            {
                DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(object[]), knownTypes);
                dataContractJsonSerializer.WriteObject(m, data);
            }
            return m.ToArray();
        }

        internal static object[] DeserializeBytesToObjectArray(byte[] value, Type[] knownTypes, bool useJson)
        {
            // Any input shorter than 8 bytes is returned as an empty array without parsing,
            // including the zero-byte output for an empty array.
            if (value == null || value.Length < 8)
            {
                return new object[0];
            }
            object[] data = new object[0];
            if (!useJson)
            {
                DataContractSerializer dataContractSerializer = new DataContractSerializer(typeof(object[]), knownTypes);
                MemoryStream m = new MemoryStream(value);
                using (m)
                {
                    data = (object[])dataContractSerializer.ReadObject(m);
                }
            }
            else
            {
                DataContractJsonSerializer dataContractSerializer = new DataContractJsonSerializer(typeof(object[]), knownTypes);
                MemoryStream m = new MemoryStream(value);
                using (m)
                {
                    data = (object[])dataContractSerializer.ReadObject(m);
                }
            }
            return data;
        }

        /// <summary>
        /// Expects the request to be an array whose slot 0 is the int method id and slot 1 the
        /// parameter array. Exceptions from tracing, deserializing, dispatching or serializing the
        /// result are caught. They come back as a CallExecutionError reply instead of escaping.
        /// </summary>
        internal static byte[] ProcessMessage(string connectionId, string routingContext, 
            byte[] data, IRemoteMessageReceiver messageReceiver, bool httpJson)
        {
            // Reply layout: [0] status code, [1] exception type name, [2] exception message, [3]
            // result. On success, slots 1 and 2 stay null.
            object[] returnMessage = new object[4];
            returnMessage[0] = (int)RemoteCallFailedKind.Success;
            try
            {
                TraceAdapter.Tracer.Trace("Client sent data. Connection Id: " + connectionId + Print(data));
                object[] message = DeserializeBytesToObjectArray(data, messageReceiver.GetKnownTypes(), httpJson);
                // A request shorter than 8 bytes deserializes to an empty array, so this index
                // throws and the client gets a CallExecutionError reply.
                int methodId = (int)message[0];
                object[] receivedParams = (object[])message[1];
                // The ping is answered here and never reaches the receiver. ClientToServerPing is
                // the enum's first member and so has value 0, which reserves method id 0.
                if (methodId == (int)SystemMethodKind.ClientToServerPing)
                {
                    returnMessage[3] = CallSystemMethod(connectionId, routingContext, SystemMethodKind.ClientToServerPing, receivedParams);
                }
                else
                {
                    returnMessage[3] = messageReceiver.OnCallRemote(connectionId, routingContext, methodId, receivedParams);
                }
                // Serializing inside the try means a result the serializer rejects, such as a type
                // missing from the known types, also becomes an error reply.
                data = SerializeObjectArrayToBytes(returnMessage, messageReceiver.GetKnownTypes(), httpJson);
            }
            catch (Exception e)
            {
                // Only the exception's full type name and message are returned. The exception
                // object itself is not serialized.
                returnMessage[0] = (int)RemoteCallFailedKind.CallExecutionError;
                returnMessage[1] = e.GetType().FullName;
                returnMessage[2] = e.Message;
                returnMessage[3] = null;
                data = SerializeObjectArrayToBytes(returnMessage, messageReceiver.GetKnownTypes(), httpJson);
            }
            TraceAdapter.Tracer.Trace("Server returned data. Connection Id: " + connectionId + Print(data));
            return data;
        }

        /// <summary>
        /// Limits the dump to the first 1024 bytes. A null array throws here.
        /// </summary>
        internal static string Print(byte[] data)
        {
            int size = data.Length;
            if (size > 1024)
            {
                size = 1024; 
            }
            return "\r\n---Data: \r\n" + PrintByteData(data, 0, size);
        }

        /// <summary>
        /// Produces a hex dump with 16 bytes per line, each byte as two hex digits and a space,
        /// then three spaces and the line's characters. The loop runs to the next multiple of 16,
        /// so a short last line is padded with blanks. Example: size 20 gives 32 iterations, and
        /// the second line has 4 hex pairs, 12 blank pairs, then 4 characters.
        /// </summary>
        internal static string PrintByteData(byte[] data, int offset, int size)
        {
            StringBuilder s = new StringBuilder(size * 5);
            for (int i = 0; i < ((size + 15) / 16) * 16; i++)
            {
                if (i > 0 && i % 16 == 0)
                {
                    s.AppendLine();
                }
                if (i < size)
                {
                    s.Append(BytesToHexString(data, offset + i, 1));
                }
                else
                {
                    s.Append("  ");
                }
                s.Append(' ');
                if ((i + 1) % 16 == 0)
                {
                    s.Append("   ");
                    // The j < size test stops the character column at the real data on a padded
                    // last line.
                    for (int j = i - 15; j <= i && j < size; j++)
                    {
                        byte c = data[offset + j];
                        // Bytes 33 through 126 print as themselves. Everything else, space
                        // included, prints as '.'.
                        if (c > 32 && c < 127)
                        {
                            s.Append((char)c);
                        }
                        else
                        {
                            s.Append('.');
                        }
                    }
                }
            }
            return s.ToString();
        }

        /// <summary>
        /// A plain method, so it still runs in release builds, unlike Debug.Assert. It throws a
        /// general Exception carrying the text.
        /// </summary>
        internal static void Assert(bool condition, string text)
        {
            if (!condition)
            {
                throw new Exception("Internal Error. Assertion failed. Condition:" + text);
            }
        }

        /// <summary>
        /// Returns an empty string for null data or a range outside the array instead of throwing.
        /// Otherwise it writes two uppercase hex digits per byte, high nibble first. Example: 0x3C
        /// gives "3C".
        /// </summary>
        private static string BytesToHexString(byte[] data, int offset, int size)
        {
            if (data == null || offset < 0 || size <= 0 || offset + size > data.Length)
            {
                return string.Empty;
            }
            char[] s = new char[size * 2];
            for (int i = 0; i < size; i++)
            {
                s[i * 2] = ByteNibbleToHex((byte)((data[offset + i] >> 4) & 0xF));
                s[i * 2 + 1] = ByteNibbleToHex((byte)(data[offset + i] & 0xF));
            }
            return new string (s);
        }

        private static char ByteNibbleToHex(byte value)
        {
            // Masks to the low four bits so any input maps to one hex digit. Example: 11 gives 'A'
            // + 1 = 'B'.
            value &= 0xF;
            if (value < 10)
            {
                return (char)('0' + value);
            }
            else
            {
                return (char)('A' + (value - 10));
            }
        }

        /// <summary>
        /// Handles the built-in methods that ProcessMessage answers itself. The ping requires
        /// exactly one parameter and returns it unchanged. Any other kind throws
        /// NotImplementedException, which ProcessMessage turns into an error reply.
        /// </summary>
        private static object CallSystemMethod(
            string connectionId, string routingContext, SystemMethodKind methodKind, params object[] paramArr)
        {
            switch (methodKind)
            {
                case SystemMethodKind.ClientToServerPing:
                    if (paramArr.Length != 1)
                    {
                        throw new Exception("One parameter is expected, Actual parameter count: " + paramArr.Length);
                    }
                    return paramArr[0];

                default:
                    throw new NotImplementedException("Method id: " + (int)methodKind);
            }
        }
    }
}
