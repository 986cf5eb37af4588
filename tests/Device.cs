using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Seal.Modbus;
using Seal.Target;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Seal.Tests
{
    // The device stand-in that stubs/with-device.sh starts: its serial port for the program, and its
    // registers over Modbus TCP for the tests' own checks (usable while the program holds the port).
    static class Device
    {
        // Mono's Application.StartupPath, where TargetDevice finds models/, is the folder of the process's
        // first argument: vstest's testhost here. The tests name the program's exe beside them instead,
        // as when the program itself starts.
        [DllImport("__Internal")]
        static extern void mono_runtime_set_main_args(int argc, string[] argv);

        static Device()
        {
            // A static constructor runs before the first use of Device, and each test calls Device
            // before making a TargetConnection or MainForm.
            mono_runtime_set_main_args(1, new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZalviVan_APN_Config.exe") });
        }

        /// <summary>
        /// Null when the start script has not set the variable.
        /// </summary>
        public static string Port { get { return Environment.GetEnvironmentVariable("MYBOAT_PORT"); } }

        /// <summary>
        /// int.Parse throws when the variable is unset.
        /// </summary>
        public static int TcpPort { get { return int.Parse(Environment.GetEnvironmentVariable("MYBOAT_TCP_PORT")); } }

        public static int[] Read(int addr, int qty)
        {
            ModbusTcpIpClient client = open();
            try
            {
                // Addresses here are register offsets, while the TCP client takes Modicon numbers,
                // so offset 304 becomes 40305 on unit 1.
                Assert.True(client.RequestReadHoldingRegisters(1, 40001 + addr, qty));
                return client.ResponseGetRegisters();
            }
            finally { client.Close(); }
        }

        public static void Write(int addr, params int[] values)
        {
            ModbusTcpIpClient client = open();
            try { Assert.True(client.RequestWriteMultipleRegisters(1, 40001 + addr, values.Length, ref values)); }
            finally { client.Close(); }
        }

        // waits (10 s at most) until done, then for the background work to end
        public static void WaitUntil(Func<bool> done)
        {
            // 100 tries of 100 ms make 10 s, and the condition's outcome is never reported. The
            // extra 500 ms lets background work that follows the condition finish.
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
            Thread.Sleep(500);
        }

        // what the program logs once the action, run while the device's port is gone (its cable pulled),
        // has logged the expected text (10 s at most)
        public static string Unplugged(Action action, string expected)
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            // Moving the port file away makes opening fail as a pulled cable would. The finally
            // block moves it back even when the action throws.
            File.Move(Port, Port + ".unplugged");
            try
            {
                action();
                // The log is read under a lock on Console.Out, since background work may be
                // writing to it.
                WaitUntil(() => { lock (Console.Out) return log.ToString().Contains(expected); });
            }
            finally { File.Move(Port + ".unplugged", Port); Console.SetOut(console); }
            return log.ToString();
        }

        // waits until the last command written to register 0x2328 is the symbol's, and the work ends
        public static void WaitCommand(TargetConnection connection, string symbol)
        {
            int command = connection.Device.GetExecCommandSymbol(symbol);
            WaitUntil(() => Read(0x2328, 1)[0] == command);
            // Asserted after waiting, because WaitUntil gives up silently after 10 s.
            Assert.Equal(command, Read(0x2328, 1)[0]);
        }

        // a connection to the device with its firmware option not chosen
        public static TargetConnection Connect()
        {
            // A cleared register 5 is what "option not chosen" means.
            Write(5, 0);
            TargetConnection connection = new TargetConnection(null);
            Assert.True(connection.TestConnection(Port));
            return connection;
        }

        static ModbusTcpIpClient open()
        {
            ModbusTcpIpClient client = new ModbusTcpIpClient();
            Assert.True(client.Open("127.0.0.1", TcpPort));
            return client;
        }
    }
}
