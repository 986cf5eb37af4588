using System;
using System.Linq;

namespace Seal.Modbus
{
    public static class ModbusHelper
    {
        // Word (and byte) order of multi-register values: the Kinetis K60/K64 targets are little-endian,
        // so the low word of a value comes first (and the low byte of a register first in memory)
        public static readonly bool MSB_MCU = false;

        // Most registers in one request: a write (FC16) of 7 + 2 * 123 + 2 bytes fits a 256-byte frame buffer
        public const int MAX_WRITE_QTY = 123;

        // One key per table and address, ordered by table then address
        public static int GetSortOrder(ModbusEntityTable table, int addr)
        {
            // One key per table and address. HoldingRegister address 5 gives ((int)HoldingRegister
            // << 16) + 5. Addresses 0..0xFFFF stay below the next table's keys.
            return ((int)table << 16) + addr;
        }

        // 5-digit Modicon numbers: 0xxxx coils, 1xxxx discrete inputs, 3xxxx input registers, 4xxxx holding registers
        public static int GetModiconEntityNumber(ModbusEntityTable table, int addr)
        {
            int prefix = getEntityPrefix(table);
            // HoldingRegister address 0 gives 40001 and address 9998 gives 49999. Tables without a
            // prefix give -1.
            return prefix < 0 ? -1 : prefix * 10000 + addr + 1;
        }

        // 6-digit extended numbers: 0xxxxx, 1xxxxx, 3xxxxx, 4xxxxx
        public static int GetExtendedEntityNumber(ModbusEntityTable table, int addr)
        {
            int prefix = getEntityPrefix(table);
            // HoldingRegister address 0 gives 400001.
            return prefix < 0 ? -1 : prefix * 100000 + addr + 1;
        }

        // zero-based address of a 5-digit Modicon or 6-digit extended entity number
        public static int GetRequestAddressFromModiconEntityNumber(ModbusEntityTable table, int number)
        {
            // Numbers above 99999 are read as extended: 40001 gives 0 and 400010 gives 9.
            return number - (number > 99999 ? GetExtendedEntityNumber(table, 0) : GetModiconEntityNumber(table, 0));
        }

        public static ModbusEntityTable ParseModbusEntityTable(string name)
        {
            // Empty or unknown names give Undefined instead of throwing. The match is
            // case-sensitive.
            if (!string.IsNullOrEmpty(name) && Enum.GetNames(typeof(ModbusEntityTable)).Contains(name))
            {
                return (ModbusEntityTable)Enum.Parse(typeof(ModbusEntityTable), name);
            }
            return ModbusEntityTable.Undefined;
        }

        // Application build GUID: 8 registers holding the 16 bytes of the target's Guid in memory order, low byte first
        public static Guid GetRegGuid(int[] regs)
        {
            if (regs == null || regs.Length < 8) return Guid.Empty;

            byte[] bytes = new byte[16];
            for (int i = 0; i < bytes.Length; i++)
            {
                // Byte i comes from register i / 2, even bytes from the low half: regs[0] = 0x3412
                // gives bytes 0x12, 0x34.
                bytes[i] = (byte)(regs[i / 2] >> (8 * (i % 2)));
            }
            return new Guid(bytes);
        }

        // Modem IMEI: 4 registers holding a U64, low word first; returned as its 15 digits
        public static string GetRegIMEI_ID(int[] regs)
        {
            if (regs == null || regs.Length < 4) return null;

            // D15 pads with leading zeros to 15 digits. A larger value prints all its digits.
            return getRegU64(regs).ToString("D15");
        }

        // SIM GID1: the value of its registers, low word first; 0xff when there is none
        public static UInt64 GetRegSIM_GID(int[] regs)
        {
            if (regs == null || regs.Length == 0) return 0xff;

            return getRegU64(regs);
        }

        private static int getEntityPrefix(ModbusEntityTable table)
        {
            switch (table)
            {
                case ModbusEntityTable.Coil: return 0;
                case ModbusEntityTable.DiscreteInput: return 1;
                case ModbusEntityTable.InputRegister: return 3;
                case ModbusEntityTable.HoldingRegister: return 4;
            }
            return -1;
        }

        private static UInt64 getRegU64(int[] regs)
        {
            UInt64 value = 0;
            // Only the first four registers count. The highest index is shifted in first, so
            // regs[0] ends in the low 16 bits: {0x0001, 0x0002} gives 0x00020001 = 131073.
            for (int i = Math.Min(regs.Length, 4) - 1; i >= 0; i--)
            {
                value = (value << 16) + (UInt64)(regs[i] & 0xFFFF);
            }
            return value;
        }
    }
}
