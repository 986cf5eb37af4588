using System;
using System.Collections.Generic;
using System.ComponentModel;
using Seal.Modbus;
using Seal.Target;
using Xunit;

namespace Seal.Tests
{
    public class ConnectionTests
    {
        /// <summary>
        /// Logged when the serial port file is missing; Device.Unplugged waits for this text.
        /// </summary>
        public const string CannotOpen = "The device port cannot be opened";

        [Fact]
        public void ConnectReadsTheDeviceIdentity()
        {
            TargetConnection connection = Device.Connect();
            TargetDevice device = connection.Device;
            Assert.True(connection.IsDeviceConnected);
            Assert.Equal(Device.Port, connection.Port);
            Assert.Equal("356938035643809", device.MODEM_IMEI);
            Assert.Equal(new Guid("8c1f5a62-3d4e-4b7a-9f10-2e6d7c8b9a05"), device.BUILD_GUID);
            Assert.Equal("89390100002512345678", device.SIM_ICCID);
            Assert.Equal("222015602938475", device.SIM_IMSI);
            Assert.Equal("MyBoat Mobile", device.CTX.SIM_SPN);
            Assert.Equal(0x5AUL, device.CTX.SIM_GID);
            // Machine label, release label, boot and IMEI, then the build GUID on a second line.
            Assert.Equal("0x0802 360.0 v2.1.0.5 Boot 12  IMEI: 356938035643809\nAPP: 8c1f5a62-3d4e-4b7a-9f10-2e6d7c8b9a05", device.GetFullDescription());
            Assert.Equal(DeviceModelState.SelectOption, device.ModelState);
            Assert.True(connection.IsOptionUndef);

            if (Device.Port.StartsWith("/dev/tty"))  // a port that the search lists: as root
            {
                connection.CloseConnection();
                Assert.True(connection.SearchConnection());
                Assert.Equal(Device.Port, connection.Port);
            }
            connection.CloseConnection();
            Assert.False(connection.IsDeviceConnected);
            connection.Remove();
        }

        /// <summary>
        /// A missing port and a firmware model that has no model file both fail, and neither leaves
        /// device data behind.
        /// </summary>
        [Fact]
        public void NoDeviceOrNoModelDoesNotConnect()
        {
            TargetConnection connection = Device.Connect();
            Assert.False(connection.TestConnection(Device.Port + ".none"));
            // The finally block puts 100 back so that later tests find a model.
            Device.Write(4, 101);  // a firmware model that no model file names
            try { Assert.False(connection.TestConnection(Device.Port)); }
            finally { Device.Write(4, 100); }
            Assert.False(connection.IsDeviceConnected);
            Assert.Null(connection.Device.MODEM_IMEI);  // nothing is left of the model before
            connection.Remove();
        }

        [Fact]
        public void DefineSetChoosesTheBoatOptionAndDefineResetClearsIt()
        {
            TargetConnection connection = Device.Connect();
            // When unplugged, StartDefineSet only logs the open error, and the option stays
            // unchosen.
            Assert.Contains("Error None " + CannotOpen, Device.Unplugged(connection.StartDefineSet, CannotOpen));
            Assert.True(connection.IsOptionUndef);  // not chosen
            connection.StartDefineSet();
            Device.WaitUntil(() => !connection.IsOptionUndef);
            // Register 5 holds the firmware option; once it is set, the device is told to reset.
            Assert.Equal(TargetDevice.FW_OPTION_BOAT, Device.Read(5, 1)[0]);
            Assert.Equal(connection.Device.GetExecCommandSymbol("CTX.EXE.RESET"), Device.Read(0x2328, 1)[0]);

            // Reconnecting reads the option back from the device, which makes the model
            // compatible.
            Assert.True(connection.UpdateConnection());
            uint option;
            Assert.True(connection.Device.TryGetRtuModelTagValueU32("CTX.DEF.FW.OPT", out option));
            Assert.Equal(1u, option);
            Assert.Equal(1, connection.Device.TargetModelOption);
            Assert.Equal(DeviceModelState.Compatible, connection.Device.ModelState);
            Assert.False(connection.IsOptionUndef);
            // A define reset that cannot open the port changes nothing.
            Device.Unplugged(connection.StartDefineReset, CannotOpen);
            Assert.False(connection.IsOptionUndef);  // still chosen

            connection.StartDefineReset();
            Device.WaitUntil(() => connection.IsOptionUndef);
            Assert.Equal(0, Device.Read(5, 1)[0]);

            // Cleared so that WaitCommand waits for this job's reset, not the one sent earlier.
            Device.Write(0x2328, 0);
            connection.StartDefineSet();
            Device.WaitCommand(connection, "CTX.EXE.RESET");
            connection.Remove();  // while the job waits for the device to restart
            // Removing the connection does not stop the job from choosing the option.
            Device.WaitUntil(() => !connection.IsOptionUndef);
        }

        [Fact]
        public void ApnSettingsAreWrittenAndReadBack()
        {
            int[] imsi = Device.Read(116, 8), settings = Device.Read(300, 68);
            Device.Write(300, 16, 0, 3, 0);      // options; SIM flags: automatic APN and ICCID
            Device.Write(336, new int[16]);     // no APN user name
            TargetConnection connection = Device.Connect();
            try { writeAndReadApn(connection); }
            finally { Device.Write(116, imsi); Device.Write(300, settings); }
            connection.Remove();
        }

        /// <summary>
        /// Turning automatic APN off takes the SIM flags from 3 to 2, so automatic APN is the flag
        /// of value 1. The write also clears the stored IMSI and resets the device.
        /// </summary>
        void writeAndReadApn(TargetConnection connection)
        {
            GsmAdapter gsm = connection.Device.GSM;
            Assert.True(gsm.IsApnAutoEnabled);
            Assert.False(gsm.IsApnAuthEnabled);
            Assert.Null(gsm.ApnUserName);

            gsm.IsApnAutoEnabled = false;
            gsm.ApnName = "iot.myboat";
            Assert.True(connection.SendWriteConfig());
            Assert.Equal(new[] { 16, 0, 2, 0 }, Device.Read(300, 4));
            Assert.Equal(0, Device.Read(336, 1)[0]);
            Assert.Equal(0, Device.Read(116, 1)[0]);  // IMSI reset
            Assert.Equal(connection.Device.GetExecCommandSymbol("CTX.EXE.RESET"), Device.Read(0x2328, 1)[0]);

            gsm.IsApnAuthEnabled = true;
            gsm.ApnUserName = "boat";
            gsm.ApnPassword = "secret";
            Assert.True(connection.SendWriteConfig());
            // Cleared so that the values checked below can only have come back from the device.
            gsm.ApnName = gsm.ApnUserName = gsm.ApnPassword = null;
            Assert.True(connection.SendReadConfig());
            Assert.Equal("iot.myboat", gsm.ApnName);
            Assert.True(gsm.IsApnAuthEnabled);
            Assert.Equal("boat", gsm.ApnUserName);
            Assert.Equal("secret", gsm.ApnPassword);
            Assert.False(gsm.IsApnAutoEnabled);
            Assert.Null(connection.Device.SIM_IMSI);
        }

        [Fact]
        public void BatchReadFillsTheRequestsAndCallsItsHandlerOnce()
        {
            TargetConnection connection = Device.Connect();
            List<ModbusTagRequest> regs = new List<ModbusTagRequest> {
                connection.Device.TargetSchema.GetModbusRequest("CTX.GSM.GID"),
                connection.Device.TargetSchema.GetModbusRequest("GSM.APN.NAME") };
            int gid = Device.Read(133, 1)[0];
            Device.Write(133, 0x77);
            int first = 0, second = 0;
            try
            {
                connection.StartBatchRead("read", regs, (sender, e) => first++);
                Device.WaitUntil(() => first > 0);
                Assert.Equal(0x77, regs[0].GetRegU16(0));
                Assert.Equal(Device.Read(304, 32), regs[1].GetReadBuffer());

                connection.StartBatchRead("read", regs, (sender, e) => second++);
                Device.WaitUntil(() => second > 0);
                // Each batch calls only its own handler, and only once.
                Assert.Equal(1, first);
                Assert.Equal(1, second);

                Exception error = null;
                // A batch that cannot open the port still calls its handler, passing the error in
                // AsyncCompletedEventArgs.
                Assert.Contains("Error None " + CannotOpen, Device.Unplugged(() => connection.StartBatchRead("read", regs, (sender, e) => { first++; error = ((AsyncCompletedEventArgs)e).Error; }), CannotOpen));
                Assert.Equal(2, first);
                Assert.Equal(CannotOpen, error.Message);

                Device.Write(133, 0x66);  // the failed batch's requests are not read with the next
                connection.StartBatchRead("read", new List<ModbusTagRequest> { regs[1] }, (sender, e) => second++);
                Device.WaitUntil(() => second > 1);
                // 0x77 kept means regs[0] was not read again.
                Assert.Equal(0x77, regs[0].GetRegU16(0));
            }
            finally { Device.Write(133, gid); }
            connection.Remove();
        }
    }
}
