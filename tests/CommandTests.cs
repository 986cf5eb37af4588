using System;
using Seal.Modbus;
using Seal.Target;
using Xunit;

namespace Seal.Tests
{
    // TargetConnection's device calls that the main window does not use
    public class CommandTests
    {
        /// <summary>
        /// A command whose symbol the model knows is written to register 0x2328. The action and UTC
        /// commands return false on their own and write nothing, so the register still holds
        /// 0x0010.
        /// </summary>
        [Fact]
        public void CommandsActionsAndDatesReachTheCommandRegister()
        {
            TargetConnection connection = Device.Connect();
            Assert.True(connection.SendCommand("CTX.EXE.SAVE.CONFIG"));
            Assert.Equal(0x0010, Device.Read(0x2328, 1)[0]);
            Assert.False(connection.SendCommand("CTX.EXE.ACTION"));
            Assert.False(connection.SendCommand("CTX.EXE.SET.UTC"));
            Assert.Equal(0x0010, Device.Read(0x2328, 1)[0]);

            // The action code follows the command word, low half first: 0x12345678 goes out as
            // 0x5678 then 0x1234.
            Assert.True(connection.SendCommandAction(0x12345678));
            Assert.Equal(new[] { 0x0030, 0x5678, 0x1234 }, Device.Read(0x2328, 3));

            // The date is sent as UTC: year, month, day with the hour in the high byte, then
            // minute with the second in the high byte. For example, day 4 at hour 5 is 4 + (5 <<
            // 8) = 0x0504.
            DateTime date = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Local);
            DateTime utc = date.ToUniversalTime();
            Assert.True(connection.SendDateTime(date));
            Assert.Equal(new[] { 0x0041, utc.Year, utc.Month, utc.Day + (utc.Hour << 8), utc.Minute + (utc.Second << 8) }, Device.Read(0x2328, 5));
            connection.Remove();
        }

        [Fact]
        public void OneRegisterBlockIsWrittenAndRead()
        {
            // Saved so that the finally block can restore the 32 APN name registers at 304..335.
            int[] name = Device.Read(304, 32);
            TargetConnection connection = Device.Connect();
            try
            {
                ModbusTagRequest request = connection.Device.TargetSchema.GetModbusRequest("GSM.APN.NAME");
                request.SetRegLStringUTF8("block.apn");
                Assert.True(connection.SendWriteRequest(request));
                Assert.Equal(request.GetWriteBuffer(), Device.Read(304, 32));

                bool notified = false;
                // Reading the request back must fill its read buffer and also raise Subscribe.
                request.Subscribe += (sender, e) => notified = true;
                Assert.True(connection.SendReadRequest(request));
                Assert.Equal(request.GetWriteBuffer(), request.GetReadBuffer());
                Assert.True(notified);
            }
            finally { Device.Write(304, name); }
            connection.Remove();
        }

        [Fact]
        public void ConfigUploadWritesTheConfigurationThenSavesAndErasesOrResets()
        {
            // These are the IMSI and settings blocks that an upload changes; they are restored in
            // the finally block.
            int[] imsi = Device.Read(116, 8), settings = Device.Read(300, 68);
            TargetConnection connection = Device.Connect();
            try
            {
                connection.Device.SetRtuModelTagValue("GSM.APN.NAME", "upload.apn");
                // With true the upload ends with an erase; with false it ends with a reset.
                connection.StartConfigUpload(true);
                Device.WaitCommand(connection, "CTX.EXE.ERASE");
                Assert.True(connection.SendReadConfig());
                Assert.Equal("upload.apn", connection.Device.GSM.ApnName);

                connection.StartConfigUpload(false);
                Device.WaitCommand(connection, "CTX.EXE.RESET");

                // Cleared so that the abort's command can be told apart from the reset of the
                // previous upload.
                Device.Write(0x2328, 0);
                connection.StartConfigUpload(false);
                connection.AbortBackgroundWork();
                Device.WaitCommand(connection, "CTX.EXE.RESET.CONFIG");
                // Gives time for a save or reset that follows the abort to show in the register.
                System.Threading.Thread.Sleep(1500);
                Assert.Equal(0x0011, Device.Read(0x2328, 1)[0]);  // neither saved nor reset

                // With the port gone, the upload only logs the open failure.
                Assert.Contains("Error None " + ConnectionTests.CannotOpen, Device.Unplugged(() => connection.StartConfigUpload(false), ConnectionTests.CannotOpen));
            }
            finally { Device.Write(116, imsi); Device.Write(300, settings); }
            connection.Remove();
        }
    }
}
