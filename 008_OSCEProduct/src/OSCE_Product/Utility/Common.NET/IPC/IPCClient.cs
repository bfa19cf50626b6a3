using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AlmeZo.CALLEDOR.Utilities.IPC
{
    /// <summary>
    /// One request and its reply with a CALLEDOR process (the command processor, the CAS processor) over TCP
    /// on this machine, on the port that tb_ProcessInfo gives. Wire format, little-endian: each message is an
    /// Int32 byte count and that many bytes. A request is a UInt16 command id, then its fields: Int32 numbers,
    /// strings as an Int32 byte count and UTF-16LE text. The reply's fields are read with IPCBufferReader in the
    /// form that the command's caller parses. A process that does not answer gives a SocketException.
    /// </summary>
    public abstract class IPCClient
    {
        protected static byte[] Request(int port, UInt16 command, params object[] fields)
        {
            MemoryStream request = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(request);
            writer.Write(command);
            foreach (object field in fields)
            {
                if (field is int)
                {
                    writer.Write((int)field);
                }
                else
                {
                    byte[] text = Encoding.Unicode.GetBytes((string)field ?? "");
                    writer.Write(text.Length);
                    writer.Write(text);
                }
            }

            using (TcpClient client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, port);
                NetworkStream stream = client.GetStream();
                BinaryWriter output = new BinaryWriter(stream);
                output.Write((int)request.Length);
                output.Write(request.ToArray());
                BinaryReader input = new BinaryReader(stream);
                int length = input.ReadInt32();
                return input.ReadBytes(length);
            }
        }
    }
}
