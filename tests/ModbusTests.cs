using System.Diagnostics;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Seal.Modbus;
using Xunit;

namespace Seal.Tests
{
    public class ModbusTests
    {
        [Fact]
        public void MasterPortWritesReadsAndReadsFileRecords()
        {
            ModbusMasterPort port = new ModbusMasterPort();
            // The device answers as slave 1 at 115200 baud, 8 data bits, no parity, one stop bit.
            Assert.True(port.Open(Device.Port, 115200, 8, Parity.None, StopBits.One));
            try
            {
                int[] values = { 0x1234, 0xABCD };
                // The serial master takes register offsets, so 1000 here is 42001 on the TCP
                // client.
                Assert.True(port.RequestWriteMultipleRegisters(1, 1000, 2, ref values));
                Assert.True(port.RequestWriteSingleRegister(1, 1002, 77));
                Assert.True(port.RequestReadHoldingRegisters(1, 1000, 3));
                Assert.Equal(new[] { 0x1234, 0xABCD, 77 }, port.ResponseGetData());

                Assert.True(port.RequestReadInputRegisters(1, 0, 3));
                Assert.Equal(new[] { 12450, 231, 1 }, port.ResponseGetData());

                // File 1, record 1, two registers: 4 bytes, high byte first.
                Assert.True(port.RequestReadFileRecord(1, 1, 1, 2));
                Assert.Equal(new byte[] { 0x56, 0x78, 0x9A, 0xBC }, port.ResponseGetBytes());
            }
            finally { port.Close(); }
        }

        [Fact]
        public void MasterPortRequestFailsOnExceptionReply()
        {
            ModbusMasterPort port = new ModbusMasterPort();
            Assert.True(port.Open(Device.Port, 115200, 8, Parity.None, StopBits.One));
            try
            {
                // Each refused request returns false, and the next request still succeeds, so the
                // exception reply was read in full.
                Assert.False(port.RequestReadFileRecord(1, 9, 0, 2));
                // 65535 plus 2 registers runs past the end of the address space.
                Assert.False(port.RequestReadHoldingRegisters(1, 65535, 2));
                Assert.True(port.RequestReadHoldingRegisters(1, 0, 1));
                int[] values = { 1, 2 };
                Stopwatch watch = Stopwatch.StartNew();
                Assert.False(port.RequestWriteMultipleRegisters(1, 65535, 2, ref values));
                Assert.True(watch.ElapsedMilliseconds < 500);  // on the reply, not after the read timeout

                int before = Device.Read(1003, 1)[0];
                Assert.False(port.RequestWriteSingleRegister(2, 1003, before + 1));  // no slave 2 answers
                Assert.Equal(before, Device.Read(1003, 1)[0]);  // nor did slave 1 take it
            }
            finally { port.Close(); }
        }

        [Fact]
        public void TcpClientWritesReadsAndReadsFileRecords()
        {
            ModbusTcpIpClient client = new ModbusTcpIpClient();
            Assert.True(client.Open("127.0.0.1", Device.TcpPort));
            try
            {
                int[] values = { 0x4321, 0xDCBA };
                // The TCP client takes Modicon numbers: 42001 is offset 2000.
                Assert.True(client.RequestWriteMultipleRegisters(1, 42001, 2, ref values));
                Assert.False(client.IsBusy());
                Assert.True(client.RequestWriteSingleRegister(1, 42003, 99));
                Assert.True(client.RequestReadHoldingRegisters(1, 42001, 3));
                Assert.Equal(new[] { 0x4321, 0xDCBA, 99 }, client.ResponseGetRegisters());

                // Reads the same two input registers that offset 1 returns on the serial port.
                Assert.True(client.RequestReadInputRegisters(1, 10002, 2));
                Assert.Equal(new[] { 231, 1 }, client.ResponseGetRegisters());

                Assert.True(client.RequestReadFileRecord(1, 2, 0, 3));
                Assert.Equal(new byte[] { 0, 1, 0, 2, 0, 3 }, client.ResponseGetBytes());

                // 40000 is below the first holding register number, 40001.
                Assert.False(client.RequestReadHoldingRegisters(1, 40000, 1));
                Assert.False(client.RequestReadHoldingRegisters(1, 40001 + 65535, 2));  // exception reply
                Assert.True(client.RequestReadHoldingRegisters(2, 42003, 1));  // the unit it names answers
                Assert.Equal(new[] { 99 }, client.ResponseGetRegisters());
            }
            finally { client.Close(); }
            Assert.False(client.IsOpen());
        }

        /// <summary>
        /// A listener that accepts but never answers, then one that closes, so every request fails.
        /// </summary>
        [Fact]
        public void TcpClientRequestFailsWhenThePeerIsSilentOrCloses()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            ModbusTcpIpClient client = new ModbusTcpIpClient();
            Assert.True(client.Open("127.0.0.1", port));
            Socket dropped = listener.AcceptSocket();
            // Accepted but never answered, so the request times out.
            Assert.False(client.RequestReadHoldingRegisters(1, 40001, 1));  // no answer in time
            Task.Delay(500).ContinueWith(t => dropped.Close());  // its requests unread: a reset
            Assert.False(client.RequestReadHoldingRegisters(1, 40001, 1));  // dropped while waiting
            client.Close();
            Assert.False(client.IsOpen());

            Assert.True(client.Open("127.0.0.1", port));
            Socket first = listener.AcceptSocket();
            Assert.True(client.Open("127.0.0.1", port));  // again: the first connection is closed
            Socket peer = listener.AcceptSocket();
            first.ReceiveTimeout = 1000;
            // Receive returning 0 shows that the client closed the first connection when it opened
            // the second.
            Assert.Equal(0, first.Receive(new byte[1]));
            first.Close();
            try
            {
                // Half-closing the socket makes the client see end of stream while it waits for
                // the reply.
                peer.Shutdown(SocketShutdown.Send);
                Assert.False(client.RequestReadHoldingRegisters(1, 40001, 1));  // closed before answering
            }
            finally { client.Close(); peer.Close(); listener.Stop(); }
            // After listener.Stop nothing accepts, so Open fails.
            Assert.False(client.Open("127.0.0.1", port));  // refused
        }
    }
}
