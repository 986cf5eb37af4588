/*
 * Models a Modbus tag: a run of RequestQuantity consecutive entries in one entity table, held in
 * two int arrays of that length. One array holds values to write and one holds the last values
 * read, and each element carries one 16-bit register. Typed setters (word, byte, 32-bit, float,
 * double, strings) encode into the write array, and typed getters decode the read array; both
 * order words and bytes by ModbusHelper.MSB_MCU. Setters and SetReadBuffer raise IsChanged and set
 * IsToUpdate from their update argument, and NotifyUpdate raises Subscribe for listeners. Remove
 * drops both arrays, after which the null-checking methods do nothing.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;

namespace Seal.Modbus
{
    /// <summary>
    /// Selects which of the four Modbus data tables a tag addresses, with Undefined as a fifth
    /// value. The constructor treats DiscreteInput and InputRegister as read-only whatever its
    /// rdonly argument says.
    /// </summary>
    public enum ModbusEntityTable
    {
        HoldingRegister,
        InputRegister,
        Coil,
        DiscreteInput,
        Undefined
    };

    // tags & register managment
    public enum ModbusRegMode
    {
        ReadOnly,
        ReadWrite
    };

    public enum ModbusControlMode
    {
        Read, Write, ReadUpdateWrite, WriteReadVerify
    };

    /// <summary>
    /// Signature of the Subscribe event; ModbusTagRequest passes itself as sender and
    /// EventArgs.Empty as the arguments.
    /// </summary>
    public delegate void ModbusRequestEventHandler(object sender, EventArgs e);

    /// <summary>
    /// Contract a queue uses to handle tags generically. It covers flags for monitoring, read-only
    /// and pending state, the table, address and quantity span, overlap tests, copying register
    /// values into and out of caller arrays at an offset, and Remove to release the item.
    /// </summary>
    public interface IModbusQueueItem
    {
        event ModbusRequestEventHandler Subscribe;
        bool IsToMonitor { get; set; }
        bool IsReadOnly { get; set; }
        bool IsToUpdate { get; set; }
        bool IsChanged { get; set; }
        ModbusEntityTable RequestEntity { get; }
        int ModiconEntityNumber { get; }
        int RequestQuantity { get; }
        int RequestAddress { get; }
        void Clear();
        void NotifyUpdate();
        bool OwnAddress(ModbusEntityTable table, int addr);
        bool OwnAddress(ModbusEntityTable table, int addr, int qty);
        int[] GetWriteBuffer();
        /// <summary>
        /// Copies the write values into buffer starting at offset and returns how many were copied;
        /// ModbusTagRequest returns 0 and copies nothing when they would not fit.
        /// </summary>
        int GetWriteBuffer(ref int[] buffer, int offset);
        int[] GetReadBuffer();
        int GetReadBuffer(ref int[] buffer, int offset);
        /// <summary>
        /// Stores received values; in ModbusTagRequest the update argument becomes the new
        /// IsToUpdate after the change test.
        /// </summary>
        int SetReadBuffer(ref int[] buffer, int offset = 0, bool update = false);
        void Remove();
    };

    /// <summary>
    /// Implements IModbusQueueItem over two equal-length arrays sized from qty; index i of either
    /// array is the register at RequestAddress + i.
    /// </summary>
    public class ModbusTagRequest : IModbusQueueItem
    {
        // IModbusQueueItem
        public event ModbusRequestEventHandler Subscribe;
        public bool IsToMonitor { get; set; }
        public bool IsReadOnly { get; set; }
        /// <summary>
        /// IsToUpdate and IsChanged are the state every setter shares: each successful write sets
        /// IsChanged and takes IsToUpdate from its update argument.
        /// </summary>
        public bool IsToUpdate { get; set; }
        public bool IsChanged { get; set; }
        /// <summary>
        /// Settable after construction, but the arrays keep the constructor's qty length; the range
        /// tests use this property while the copy loops use _bufferSize.
        /// </summary>
        public int RequestQuantity { get; set; }
        public ModbusEntityTable RequestEntity { get; set; }
        public int RequestAddress { get; set; }
        /// <summary>
        /// Recomputed on every read from RequestEntity and RequestAddress via ModbusHelper.
        /// Changing either property therefore moves the range tested by OwnModiconEntityNumber and
        /// the offsets used by SetRegAtModiconEntityNumber.
        /// </summary>
        public int ModiconEntityNumber { get { return ModbusHelper.GetModiconEntityNumber(RequestEntity, RequestAddress); } }
        public int ExtendedEntityNumber { get { return ModbusHelper.GetExtendedEntityNumber(RequestEntity, RequestAddress); } }
        public string Name;
        /// <summary>
        /// Fixed at construction to qty and kept after Remove; all bounds checks and copy loops use
        /// it rather than the array lengths.
        /// </summary>
        private int _bufferSize;
        /// <summary>
        /// Values queued for sending, one int per register; filled by Clear and the SetReg methods,
        /// copied out by GetWriteBuffer.
        /// </summary>
        private int[] _bufferWrite;
        /// <summary>
        /// Last values received, one int in the 0..65535 range per register; filled by
        /// SetReadBuffer and decoded by the GetReg methods.
        /// </summary>
        private int[] _bufferRead;
        // Ctor
        public ModbusTagRequest(bool rdonly, string name, ModbusEntityTable table, int addr, int qty)
        {
            Name = name;

            IsToMonitor = false;
            // Discrete inputs and input registers force IsReadOnly to true even when rdonly is
            // false; coils and holding registers follow rdonly.
            IsReadOnly = rdonly || table == ModbusEntityTable.DiscreteInput || table == ModbusEntityTable.InputRegister;
            // Starts true, and SetReadBuffer folds a true IsToUpdate into IsChanged, so the first
            // read after construction reports a change even if every register reads as zero.
            IsToUpdate = true;
            IsChanged = false;

            RequestEntity = table;
            RequestAddress = addr;
            RequestQuantity = qty;

            // buffer allocation
            _bufferSize = qty;

            // new int[] already zero-fills both arrays; qty sets their length, and a negative qty
            // makes the allocation throw OverflowException.
            _bufferWrite = new int[_bufferSize];
            _bufferWrite.Initialize();

            _bufferRead = new int[_bufferSize];
            _bufferRead.Initialize();
        }
        // IModbusQueueItem methods
        protected virtual void OnPublish(EventArgs e)
        {
            // The null test skips raising the event when no handler is attached, which would
            // otherwise throw NullReferenceException.
            if (Subscribe != null)
                Subscribe(this, e);
        }

        public void NotifyUpdate()
        {
            // Public trigger for listeners; nothing in this class calls it, so the code that
            // stores new values decides when to publish.
            OnPublish(EventArgs.Empty);
        }

        // used to check if tag match with address range
        public bool OwnAddress(ModbusEntityTable table, int addr)
        {
            // Half-open range test: with RequestAddress 100 and RequestQuantity 4, addresses 100
            // through 103 match and 104 does not.
            if (table == RequestEntity && addr >= RequestAddress && addr < (RequestAddress + RequestQuantity))
                return true;
            else
                return false;
        }
        public bool OwnAddress(ModbusEntityTable table, int addr, int qty)
        {
            // Overlap test between [addr, addr+qty) and the tag's span, in which ranges that
            // merely touch do not count. With the tag at 100..103, addr 104 qty 2 and addr 98 qty
            // 2 return false, while addr 99 qty 2 returns true.
            if ((table != RequestEntity) || (addr >= (RequestAddress + RequestQuantity)) || ((addr + qty) <= RequestAddress))		// non ingloba, intercetta, o e' adiacente
                return false;

            return true;
        }

        // return addr offset, -1 if not owned
        public int GetOffsetOfAddress(ModbusEntityTable table, int addr)
        {
            // Same range test as OwnAddress; a hit returns the array index, so 102 on a tag at 100
            // gives 2, usable with GetRegU16 or SetReg.
            if (table == RequestEntity && addr >= RequestAddress && addr < (RequestAddress + RequestQuantity))
                return (addr - RequestAddress);
            else
                return -1;
        }

        // used to check if tag match with iconic adress range
        public bool OwnModiconEntityNumber(int modiconnum)
        {
            // Compares against ModiconEntityNumber only, with no table argument, over
            // RequestQuantity entries.
            if (modiconnum >= ModiconEntityNumber && modiconnum < (ModiconEntityNumber + RequestQuantity))
                return true;
            else
                return false;

        }
        public bool OwnModiconEntityNumber(int modiconnum, int qty)
        {
            // Adjacent-exclusive overlap test like the three-argument OwnAddress, but on Modicon
            // numbers.
            if (modiconnum >= (ModiconEntityNumber + RequestQuantity) || (modiconnum + qty) <= ModiconEntityNumber)		// non ingloba, intercetta, o e' adiacente
                return false;

            return true;
        }

        // return iconic addr offset, -1 if not owned
        public int GetOffsetOfModiconEntityNumber(int modiconnum)
        {
            // Returns the index into the arrays, or -1 outside the span.
            if (modiconnum >= ModiconEntityNumber && modiconnum < (ModiconEntityNumber + RequestQuantity))
                return modiconnum - ModiconEntityNumber;
            else
                return -1;
        }

        /// <summary>
        /// Clear buffer
        /// </summary>
        public void Clear()
        {
            // After Remove the write array is null and Clear leaves the flags untouched.
            if (_bufferWrite != null)
            {
                for (int i = 0; i < _bufferWrite.Length; i++)
                    _bufferWrite[i] = 0;

                // Marks the tag as changed and pending, unlike the setters, whose update argument
                // defaults to false.
                IsToUpdate = true;
                IsChanged = true;
            }
        }
        public int SetReadBuffer(ref int[] buffer, int offset = 0, bool update = false)
        {
            // Needs _bufferSize values from offset onward; if the source is too short nothing is
            // stored, the flags stay as they were, and 0 is returned.
            if ((offset + _bufferSize) > buffer.Length)
            { // error out of bound!!
                return 0;
            }
            // Seeds the change flag with the current IsToUpdate, so a pending tag reports
            // IsChanged even when every value read matches the stored one.
            bool upd = IsToUpdate;
            for (int i = 0; i < _bufferSize; i++)
            {
                // The UInt16 cast keeps only the low 16 bits, so in an unchecked context 0x12345
                // is stored as 0x2345 and -1 as 0xFFFF.
                UInt16 vu16 = (UInt16)buffer[offset++];
                if (_bufferRead[i] != vu16)
                {
                    _bufferRead[i] = vu16;
                    upd = true;
                }
            }
            IsChanged = upd;
            // IsToUpdate is replaced by the caller's update argument after the comparison, which
            // is why its old value is captured first.
            IsToUpdate = update;
            // The returned count lets a caller advance offset past this tag's values when several
            // tags share one source array.
            return (_bufferSize);
        }

        // return registers buffer
        public int[] GetReadBuffer()
        {
            // Returns the live array, not a copy, so writes by the caller change the stored read
            // values without touching the flags.
            return _bufferRead;
        }

        // populate a buffer with registers
        public int GetReadBuffer(ref int[] buffer, int offset)
        {
            // Same bound rule as SetReadBuffer: it returns 0 and copies nothing when the
            // destination cannot hold _bufferSize values from offset.
            if ((offset + _bufferSize) > buffer.Length)
            { // error out of bound!!
                return 0;
            }
            for (int i = 0; i < _bufferSize; i++)
            {
                buffer[offset++] = _bufferRead[i];
            }
            return (_bufferSize);
        }

        // return registers buffer
        public int[] GetWriteBuffer()
        {
            // Also the live array; edits made through it bypass IsChanged and IsToUpdate.
            return _bufferWrite;
        }

        public int GetWriteBuffer(ref int[] buffer, int offset)
        {
            // Returns 0 without copying when the values would run past the end of buffer;
            // otherwise the caller's offset argument is advanced only locally.
            if ((offset + _bufferSize) > buffer.Length)
            { // error out of bound!!
                return 0;
            }
            for (int i = 0; i < _bufferSize; i++)
            {
                buffer[offset++] = _bufferWrite[i];
            }
            return _bufferSize;
        }
        /// <summary>
        /// This function is called to override buffer value 
        /// </summary>
        public void SetRegAtModiconEntityNumber(int modiconnumber, int val, bool update = false)
        {   // as modicon entity number
            if (_bufferWrite == null) return;

            // Converts a Modicon number into an array index: with ModiconEntityNumber N, the
            // number N+2 maps to index 2.
            int offset = modiconnumber - ModiconEntityNumber;
            // Out-of-range numbers leave the array unchanged, while the flags below are set either
            // way.
            if (offset >= 0 && offset < _bufferSize)
                _bufferWrite[offset] = val;

            IsChanged = true;
            IsToUpdate = update;
        }

        public void SetRegByte(int num, int val, bool update = false)
        {
            if (_bufferWrite == null) return;

            // num counts bytes: byte 2k is the low byte and byte 2k+1 the high byte of register k,
            // the same layout GetRegU8 reads. For example, num 3 replaces the high byte of
            // register 1.
            int index = num / 2;
            if (index >= 0 && index < _bufferSize)
            {
                if ((num % 2) == 0)
                    _bufferWrite[index] = ((_bufferWrite[index] & 0xFF00) + (val & 0xFF));
                else
                    _bufferWrite[index] = (((val & 0xFF) << 8) + (_bufferWrite[index] & 0xFF));
                IsChanged = true;
                IsToUpdate = update;
            }
        }

        public void SetRegBytes(int idx, int msbval, int lsbval, bool update = false)
        {
            if (_bufferWrite == null) return;

            if (idx >= 0 && idx < _bufferSize)
            {
                // msbval fills bits 8-15 and lsbval bits 0-7, and both are masked, so msbval 0x1AB
                // and lsbval 0x2CD give 0xABCD.
                _bufferWrite[idx] = (((msbval & 0xFF) << 8) + (lsbval & 0xFF));
                IsChanged = true;
                IsToUpdate = update;
            }
        }

        public void SetReg(int val, bool update = false)
        {
            if (_bufferWrite == null) return;

            // Always writes the first register; the bound test only guards a tag of quantity 0.
            int idx = 0;
            // Truncates to 16 bits, so 70000 becomes 4464 and -1 becomes 65535.
            UInt16 vu16 = (UInt16)(val);
            if (idx >= 0 && idx < _bufferSize)
            {
                _bufferWrite[idx] = vu16;
                IsChanged = true;
                IsToUpdate = update;
            }
        }

        public void SetReg(int idx, int val, bool update = false)
        {
            if (_bufferWrite == null) return;

            UInt16 vu16 = (UInt16)(val);
            // An out-of-range idx is ignored without touching the flags.
            if (idx >= 0 && idx < _bufferSize)
            {
                _bufferWrite[idx] = vu16;
                IsChanged = true;
                IsToUpdate = update;
            }
        }

        /// <summary>
        /// Writes the low 32 bits of val into registers 0 and 1; a tag with fewer than two
        /// registers is left unchanged.
        /// </summary>
        public void SetRegU32(long val, bool update = false)
        {
            if (_bufferWrite == null) return;

            int idx = 0;
            uint vu32 = (uint)(val);
            // MSB_MCU picks word order: 0x12345678 becomes 0x1234 then 0x5678 when set, or 0x5678
            // then 0x1234 when clear.
            if (ModbusHelper.MSB_MCU)
            {
                if (idx >= 0 && idx < (_bufferSize - 1))
                {
                    _bufferWrite[idx++] = (int)(vu32 >> 16) & 0xFFFF;
                    _bufferWrite[idx] = (int)vu32 & 0xFFFF;
                    IsChanged = true;
                    IsToUpdate = update;
                }
            }
            else
            {
                if (idx >= 0 && idx < (_bufferSize - 1))
                {
                    _bufferWrite[idx++] = (int)vu32 & 0xFFFF;
                    _bufferWrite[idx] = (int)(vu32 >> 16) & 0xFFFF;
                    IsChanged = true;
                    IsToUpdate = update;
                }
            }
        }

        public void SetRegU32(int idx, long val, bool update = false)
        {
            if (_bufferWrite == null) return;

            // idx counts 32-bit values, each two registers wide: on a four-register tag idx 1
            // writes registers 2 and 3, and idx 2 fails the bound test.
            idx *= 2;
            uint vu32 = (uint)(val);
            if (ModbusHelper.MSB_MCU)
            {
                if (idx >= 0 && idx < (_bufferSize - 1))
                {
                    _bufferWrite[idx++] = (int)(vu32 >> 16) & 0xFFFF;
                    _bufferWrite[idx] = (int)vu32 & 0xFFFF;
                    IsChanged = true;
                    IsToUpdate = update;
                }
            }
            else
            {
                if (idx >= 0 && idx < (_bufferSize - 1))
                {
                    _bufferWrite[idx++] = (int)vu32 & 0xFFFF;
                    _bufferWrite[idx] = (int)(vu32 >> 16) & 0xFFFF;
                    IsChanged = true;
                    IsToUpdate = update;
                }
            }
        }

        public void SetRegF32(float val, bool update = false)
        {
            if (_bufferWrite == null) return;

            int idx = 0;
            // GetBytes follows the host byte order, so the IsLittleEndian branches choose bytes so
            // that each register holds a 16-bit half of the IEEE value with its high byte in bits
            // 8-15.
            byte[] buf = BitConverter.GetBytes(val);
            if (BitConverter.IsLittleEndian)
            {
                // With MSB_MCU the high half comes first: 1.0f, bits 0x3F800000, becomes 0x3F80
                // then 0x0000; without it the order is 0x0000 then 0x3F80.
                if (ModbusHelper.MSB_MCU)
                {
                    if (idx >= 0 && idx < (_bufferSize - 1))
                    {
                        _bufferWrite[idx++] = buf[2] + (buf[3] << 8);
                        _bufferWrite[idx] = buf[0] + (buf[1] << 8);
                        IsChanged = true;
                        IsToUpdate = update;
                    }
                }
                else
                {
                    if (idx >= 0 && idx < (_bufferSize - 1))
                    {
                        _bufferWrite[idx++] = buf[0] + (buf[1] << 8);
                        _bufferWrite[idx] = buf[2] + (buf[3] << 8);
                        IsChanged = true;
                        IsToUpdate = update;
                    }
                }
            }
            else
            {
                // On a big-endian host buf[0] is the most significant byte, so this branch yields
                // the same register values as the little-endian branch.
                if (ModbusHelper.MSB_MCU)
                {
                    if (idx >= 0 && idx < (_bufferSize - 1))
                    {
                        _bufferWrite[idx++] = buf[1] + (buf[0] << 8);
                        _bufferWrite[idx] = buf[3] + (buf[2] << 8);
                        IsChanged = true;
                        IsToUpdate = update;
                    }
                }
                else
                {
                    if (idx >= 0 && idx < (_bufferSize - 1))
                    {
                        _bufferWrite[idx++] = buf[3] + (buf[2] << 8);
                        _bufferWrite[idx] = buf[1] + (buf[0] << 8);
                        IsChanged = true;
                        IsToUpdate = update;
                    }
                }
            }
        }

        public void SetRegF32(int idx, float val, bool update = false)
        {
            if (_bufferWrite == null) return;

            // idx counts floats, two registers each, so idx 1 starts at register 2.
            idx *= 2;
            byte[] buf = BitConverter.GetBytes(val);
            if (BitConverter.IsLittleEndian)
            {
                if (ModbusHelper.MSB_MCU)
                {
                    if (idx >= 0 && idx < (_bufferSize - 1))
                    {
                        _bufferWrite[idx++] = buf[2] + (buf[3] << 8);
                        _bufferWrite[idx] = buf[0] + (buf[1] << 8);
                        IsChanged = true;
                        IsToUpdate = update;
                    }
                }
                else
                {
                    if (idx >= 0 && idx < (_bufferSize - 1))
                    {
                        _bufferWrite[idx++] = buf[0] + (buf[1] << 8);
                        _bufferWrite[idx] = buf[2] + (buf[3] << 8);
                        IsChanged = true;
                        IsToUpdate = update;
                    }
                }
            }
            else
            {
                if (ModbusHelper.MSB_MCU)
                {
                    if (idx >= 0 && idx < (_bufferSize - 1))
                    {
                        _bufferWrite[idx++] = buf[1] + (buf[0] << 8);
                        _bufferWrite[idx] = buf[3] + (buf[2] << 8);
                        IsChanged = true;
                        IsToUpdate = update;
                    }
                }
                else
                {
                    if (idx >= 0 && idx < (_bufferSize - 1))
                    {
                        _bufferWrite[idx++] = buf[3] + (buf[2] << 8);
                        _bufferWrite[idx] = buf[1] + (buf[0] << 8);
                        IsChanged = true;
                        IsToUpdate = update;
                    }
                }
            }
        }

        public void SetRegF64(double val, bool update = false)
        {
            if (_bufferWrite == null) return;

            int idx = 0;
            // Needs four registers; 1.0, bits 0x3FF0000000000000, is written as 0x3FF0, 0, 0, 0
            // with MSB_MCU and as 0, 0, 0, 0x3FF0 without it.
            byte[] buf = BitConverter.GetBytes(val);
            if (BitConverter.IsLittleEndian)
            {
                if (ModbusHelper.MSB_MCU)
                {
                    if (idx >= 0 && idx < (_bufferSize - 3))
                    {
                        _bufferWrite[idx++] = buf[6] + (buf[7] << 8);
                        _bufferWrite[idx++] = buf[4] + (buf[5] << 8);
                        _bufferWrite[idx++] = buf[2] + (buf[3] << 8);
                        _bufferWrite[idx] = buf[0] + (buf[1] << 8);
                        IsChanged = true;
                        IsToUpdate = update;
                    }
                }
                else
                {
                    if (idx >= 0 && idx < (_bufferSize - 3))
                    {
                        _bufferWrite[idx++] = buf[0] + (buf[1] << 8);
                        _bufferWrite[idx++] = buf[2] + (buf[3] << 8);
                        _bufferWrite[idx++] = buf[4] + (buf[5] << 8);
                        _bufferWrite[idx] = buf[6] + (buf[7] << 8);
                        IsChanged = true;
                        IsToUpdate = update;
                    }
                }
            }
            else
            {
                // Big-endian host counterpart of the branch above, yielding the same four register
                // values.
                if (ModbusHelper.MSB_MCU)
                {
                    if (idx >= 0 && idx < (_bufferSize - 3))
                    {
                        _bufferWrite[idx++] = buf[1] + (buf[0] << 8);
                        _bufferWrite[idx++] = buf[3] + (buf[2] << 8);
                        _bufferWrite[idx++] = buf[5] + (buf[4] << 8);
                        _bufferWrite[idx] = buf[7] + (buf[6] << 8);
                        IsChanged = true;
                        IsToUpdate = update;
                    }
                }
                else
                {
                    if (idx >= 0 && idx < (_bufferSize - 3))
                    {
                        _bufferWrite[idx++] = buf[7] + (buf[6] << 8);
                        _bufferWrite[idx++] = buf[5] + (buf[4] << 8);
                        _bufferWrite[idx++] = buf[3] + (buf[2] << 8);
                        _bufferWrite[idx] = buf[1] + (buf[0] << 8);
                        IsChanged = true;
                        IsToUpdate = update;
                    }
                }
            }
        }

        public void SetRegF64(int idx, double val, bool update = false)
        {
            if (_bufferWrite == null) return;

            // idx counts doubles, four registers each: on an eight-register tag idx 1 covers
            // registers 4 to 7.
            idx *= 4;
            byte[] buf = BitConverter.GetBytes(val);
            if (BitConverter.IsLittleEndian)
            {
                if (ModbusHelper.MSB_MCU)
                {
                    if (idx >= 0 && idx < (_bufferSize - 3))
                    {
                        _bufferWrite[idx++] = buf[6] + (buf[7] << 8);
                        _bufferWrite[idx++] = buf[4] + (buf[5] << 8);
                        _bufferWrite[idx++] = buf[2] + (buf[3] << 8);
                        _bufferWrite[idx] = buf[0] + (buf[1] << 8);
                        IsChanged = true;
                        IsToUpdate = update;
                    }
                }
                else
                {
                    if (idx >= 0 && idx < (_bufferSize - 3))
                    {
                        _bufferWrite[idx++] = buf[0] + (buf[1] << 8);
                        _bufferWrite[idx++] = buf[2] + (buf[3] << 8);
                        _bufferWrite[idx++] = buf[4] + (buf[5] << 8);
                        _bufferWrite[idx] = buf[6] + (buf[7] << 8);
                        IsChanged = true;
                        IsToUpdate = update;
                    }
                }
            }
            else
            {
                if (ModbusHelper.MSB_MCU)
                {
                    if (idx >= 0 && idx < (_bufferSize - 3))
                    {
                        _bufferWrite[idx++] = buf[1] + (buf[0] << 8);
                        _bufferWrite[idx++] = buf[3] + (buf[2] << 8);
                        _bufferWrite[idx++] = buf[5] + (buf[4] << 8);
                        _bufferWrite[idx] = buf[7] + (buf[6] << 8);
                        IsChanged = true;
                        IsToUpdate = update;
                    }
                }
                else
                {
                    if (idx >= 0 && idx < (_bufferSize - 3))
                    {
                        _bufferWrite[idx++] = buf[7] + (buf[6] << 8);
                        _bufferWrite[idx++] = buf[5] + (buf[4] << 8);
                        _bufferWrite[idx++] = buf[3] + (buf[2] << 8);
                        _bufferWrite[idx] = buf[1] + (buf[0] << 8);
                        IsChanged = true;
                        IsToUpdate = update;
                    }
                }
            }
        }

        /// <summary>
        /// Length-prefixed string: the first register holds the byte count and the first byte, each
        /// later register holds two bytes, and unused registers are zeroed.
        /// </summary>
        public void SetRegLStringASCII(string val, bool update = false)
        {
            if (_bufferWrite == null) return;

            // A null or empty value zeroes the whole tag and counts as a change.
            if (string.IsNullOrEmpty(val))
            {
                for (int i = 0; i < _bufferSize; i++)
                    _bufferWrite[i] = 0;
                IsChanged = true;
                IsToUpdate = update;
                return;
            }

            // Encoding.ASCII gives one byte per character and replaces characters outside 7-bit
            // ASCII with '?'.
            byte[] str = Encoding.ASCII.GetBytes(val);
            if (ModbusHelper.MSB_MCU)
            {
                // The count must be below twice the register count because the length byte takes
                // one slot; a longer string leaves the array and the flags unchanged.
                if (str.Length > 0 && str.Length < (_bufferSize * 2))
                {
                    int idx = 1;
                    // MSB_MCU puts the length in the high byte, so "AB" on two registers gives
                    // 0x0241 then 0x4200.
                    _bufferWrite[0] = (str.Length << 8) + (str[0]);
                    for (int i = 1; i < _bufferSize; i++)
                    {
                        if (idx < str.Length)
                        {
                            _bufferWrite[i] = (str[idx++] << 8);
                            if (idx < str.Length)
                                _bufferWrite[i] += str[idx++];
                        }
                        else
                            _bufferWrite[i] = 0;
                    }
                    IsChanged = true;
                    IsToUpdate = update;
                }
            }
            else
            {
                if (str.Length > 0 && str.Length < (_bufferSize * 2))
                {
                    int idx = 1;
                    // Otherwise the length sits in the low byte and characters fill the low byte
                    // first, so "AB" gives 0x4102 then 0x0042.
                    _bufferWrite[0] = str.Length + (str[0] << 8);
                    for (int i = 1; i < _bufferSize; i++)
                    {
                        if (idx < str.Length)
                        {
                            _bufferWrite[i] = str[idx++];
                            if (idx < str.Length)
                                _bufferWrite[i] += (str[idx++] << 8);
                        }
                        else
                            _bufferWrite[i] = 0;
                    }
                    IsChanged = true;
                    IsToUpdate = update;
                }
            }
        }

        /// <summary>
        /// Same layout as SetRegLStringASCII, but it counts UTF-8 bytes, so a multi-byte character
        /// uses several slots and the length byte holds bytes, not characters.
        /// </summary>
        public void SetRegLStringUTF8(string val, bool update = false)
        {
            if (_bufferWrite == null) return;

            if (string.IsNullOrEmpty(val))
            {
                for (int i = 0; i < _bufferSize; i++)
                    _bufferWrite[i] = 0;
                IsChanged = true;
                IsToUpdate = update;
                return;
            }

            byte[] str = Encoding.UTF8.GetBytes(val);
            if (ModbusHelper.MSB_MCU)
            {
                if (str.Length > 0 && str.Length < (_bufferSize * 2))
                {
                    int idx = 1;
                    _bufferWrite[0] = (str.Length << 8) + (str[0]);
                    for (int i = 1; i < _bufferSize; i++)
                    {
                        if (idx < str.Length)
                        {
                            _bufferWrite[i] = (str[idx++] << 8);
                            if (idx < str.Length)
                                _bufferWrite[i] += str[idx++];
                        }
                        else
                            _bufferWrite[i] = 0;
                    }
                    IsChanged = true;
                    IsToUpdate = update;
                }
            }
            else
            {
                if (str.Length > 0 && str.Length < (_bufferSize * 2))
                {
                    int idx = 1;
                    _bufferWrite[0] = str.Length + (str[0] << 8);
                    for (int i = 1; i < _bufferSize; i++)
                    {
                        if (idx < str.Length)
                        {
                            _bufferWrite[i] = str[idx++];
                            if (idx < str.Length)
                                _bufferWrite[i] += (str[idx++] << 8);
                        }
                        else
                            _bufferWrite[i] = 0;
                    }
                    IsChanged = true;
                    IsToUpdate = update;
                }
            }
        }

        /// <summary>
        /// Unprefixed string: bytes are packed two per register from register 0, and because the
        /// length must be below twice the register count, at least the last byte stays zero.
        /// </summary>
        public void SetRegStringASCII(string val, bool update = false)
        {
            if (_bufferWrite == null) return;

            if (string.IsNullOrEmpty(val))
            {
                for (int i = 0; i < _bufferSize; i++)
                    _bufferWrite[i] = 0;
                IsChanged = true;
                IsToUpdate = update;
                return;
            }

            byte[] str = Encoding.ASCII.GetBytes(val);
            // With MSB_MCU the first byte of each pair goes to the high byte, so "ABC" gives
            // 0x4142 then 0x4300; without it, 0x4241 then 0x0043.
            if (ModbusHelper.MSB_MCU)
            {
                if (str.Length > 0 && str.Length < (_bufferSize * 2))
                {
                    int idx = 0;
                    for (int i = 0; i < _bufferSize; i++)
                    {
                        if (idx < str.Length)
                        {
                            _bufferWrite[i] = (str[idx++] << 8);
                            if (idx < str.Length)
                                _bufferWrite[i] += str[idx++];
                        }
                        else
                            _bufferWrite[i] = 0;
                    }
                    IsChanged = true;
                    IsToUpdate = update;
                }
            }
            else
            {
                if (str.Length > 0 && str.Length < (_bufferSize * 2))
                {
                    int idx = 0;
                    for (int i = 0; i < _bufferSize; i++)
                    {
                        if (idx < str.Length)
                        {
                            _bufferWrite[i] = str[idx++];
                            if (idx < str.Length)
                                _bufferWrite[i] += (str[idx++] << 8);
                        }
                        else
                            _bufferWrite[i] = 0;
                    }
                    IsChanged = true;
                    IsToUpdate = update;
                }
            }
        }

        /// <summary>
        /// UTF-8 variant of SetRegStringASCII; the limit applies to encoded bytes, not characters.
        /// </summary>
        public void SetRegStringUTF8(string val, bool update = false)
        {
            if (_bufferWrite == null) return;

            if (string.IsNullOrEmpty(val))
            {
                for (int i = 0; i < _bufferSize; i++)
                    _bufferWrite[i] = 0;
                IsChanged = true;
                IsToUpdate = update;
                return;
            }

            byte[] str = Encoding.UTF8.GetBytes(val);
            if (ModbusHelper.MSB_MCU)
            {
                if (str.Length > 0 && str.Length < (_bufferSize * 2))
                {
                    int idx = 0;
                    for (int i = 0; i < _bufferSize; i++)
                    {
                        if (idx < str.Length)
                        {
                            _bufferWrite[i] = (str[idx++] << 8);
                            if (idx < str.Length)
                                _bufferWrite[i] += str[idx++];
                        }
                        else
                            _bufferWrite[i] = 0;
                    }
                    IsChanged = true;
                    IsToUpdate = update;
                }
            }
            else
            {
                if (str.Length > 0 && str.Length < (_bufferSize * 2))
                {
                    int idx = 0;
                    for (int i = 0; i < _bufferSize; i++)
                    {
                        if (idx < str.Length)
                        {
                            _bufferWrite[i] = str[idx++];
                            if (idx < str.Length)
                                _bufferWrite[i] += (str[idx++] << 8);
                        }
                        else
                            _bufferWrite[i] = 0;
                    }
                    IsChanged = true;
                    IsToUpdate = update;
                }
            }
        }

        // return read registers
        public int[] GetRegs()
        {
            // Returns the same live array as GetReadBuffer().
            return _bufferRead;
        }
        // return a word
        public int GetRegU16()
        {
            // -1 lies outside the 0..65535 range SetReadBuffer stores, so callers can tell a
            // removed tag from a register value.
            if (_bufferRead != null)
            {
                return _bufferRead[0];
            }
            return -1;
        }
        public int GetRegU16(int idx)
        {
            // Returns -1 for an index outside the tag or after Remove.
            if (_bufferRead != null && idx >= 0 && idx < _bufferSize)
                return _bufferRead[idx];

            return -1;
        }
        public int GetRegU8(int num)
        {
            // num is a byte index with the layout SetRegByte writes: even num returns bits 0-7 of
            // register num/2, odd num bits 8-15.
            int idx = num / 2;
            if (_bufferRead != null && idx >= 0 && idx < _bufferSize)
            {
                if ((num % 2) == 0)
                    return _bufferRead[idx] & 0xFF;
                else
                    return (_bufferRead[idx] >> 8) & 0xFF;
            }

            return -1;
        }
        public Int64 GetRegU32(int idx)
        {
            // idx counts 32-bit values; the result is built in Int64 so 0xFFFFFFFF stays positive
            // and -1 remains a distinct out-of-range marker.
            idx *= 2;
            // Word order mirrors SetRegU32: with MSB_MCU register 2*idx is the high half,
            // otherwise the low half.
            if (ModbusHelper.MSB_MCU)
            {
                if (_bufferRead != null && idx >= 0 && idx < (_bufferSize - 1))
                    return ((Int64)(_bufferRead[idx] & 0xFFFF) << 16) + (_bufferRead[idx + 1] & 0xFFFF);
            }
            else
            {
                if (_bufferRead != null && idx >= 0 && idx < (_bufferSize - 1))
                    return ((Int64)(_bufferRead[idx + 1] & 0xFFFF) << 16) + (_bufferRead[idx] & 0xFFFF);
            }

            return -1;
        }
        public float GetRegF32(int idx)
        {
            idx *= 2;
            // Assembles the two registers into the low 32 bits of an Int64 with the same word
            // order as SetRegF32; out of range returns -1.
            Int64 bval;
            if (ModbusHelper.MSB_MCU)
            {
                if (_bufferRead != null && idx >= 0 && idx < (_bufferSize - 1))
                    bval = ((Int64)(_bufferRead[idx] & 0xFFFF) << 16) + (_bufferRead[idx + 1] & 0xFFFF);
                else return -1;
            }
            else
            {
                if (_bufferRead != null && idx >= 0 && idx < (_bufferSize - 1))
                    bval = ((Int64)(_bufferRead[idx + 1] & 0xFFFF) << 16) + (_bufferRead[idx] & 0xFFFF);
                else return -1;
            }
            // GetBytes of the Int64 and ToSingle on its first four bytes reinterpret those bits as
            // a float. On a little-endian host the first four bytes are the low 32 bits, so 0x3F80
            // and 0x0000 under MSB_MCU read back as 1.0.
            byte[] buf = BitConverter.GetBytes(bval);
            return BitConverter.ToSingle(buf, 0);
        }
        public double GetRegF64(int idx)
        {
            idx *= 4;
            Int64 bval;
            if (ModbusHelper.MSB_MCU)
            {
                if (_bufferRead != null && idx >= 0 && idx < (_bufferSize - 3))
                    bval = ((Int64)(_bufferRead[idx] & 0xFFFF) << 48) + ((Int64)(_bufferRead[idx + 1] & 0xFFFF) << 32) + ((Int64)(_bufferRead[idx + 2] & 0xFFFF) << 16) + (Int64)(_bufferRead[idx + 3] & 0xFFFF);
                else return -1;
            }
            else
            {
                if (_bufferRead != null && idx >= 0 && idx < (_bufferSize - 3))
                    bval = ((Int64)(_bufferRead[idx + 3] & 0xFFFF) << 48) + ((Int64)(_bufferRead[idx + 2] & 0xFFFF) << 32) + ((Int64)(_bufferRead[idx + 1] & 0xFFFF) << 16) + (Int64)(_bufferRead[idx] & 0xFFFF);
                else return -1;
            }
            byte[] buf = BitConverter.GetBytes(bval);
            return BitConverter.ToDouble(buf, 0);
        }
        public string GetRegLStringUTF8()
        {
            // Returns null after Remove.
            if (_bufferRead == null) return null;

            if (ModbusHelper.MSB_MCU)
            {
                // Reads back the layout of SetRegLStringUTF8: the high byte of register 0 is the
                // byte count and its low byte the first byte.
                int len = _bufferRead[0] >> 8;
                // A count of zero returns the literal "<NULL>" rather than an empty string.
                if (len > 0)
                {
                    byte[] str = new byte[len];
                    str[0] = (byte)(_bufferRead[0] & 0xFF);
                    int idx = 1;
                    // Takes the high byte then the low byte from each following register until len
                    // bytes are filled, so 0x0241, 0x4200 yields "AB". If len exceeds what the
                    // registers hold, the rest of the array stays zero.
                    for (int i = 1; i < _bufferSize; i++)
                    {
                        if (idx < len)
                            str[idx++] = (byte)((_bufferRead[i] >> 8) & 0xFF);
                        if (idx >= len)
                            break;
                        str[idx++] = (byte)(_bufferRead[i] & 0xFF);
                    }
                    return Encoding.UTF8.GetString(str);
                }
                else
                    return "<NULL>";
            }
            else
            {
                // Without MSB_MCU the count is the low byte and each register yields its low byte
                // first, matching the other branch of SetRegLStringUTF8.
                int len = _bufferRead[0] & 0xFF;
                if (len > 0)
                {
                    byte[] str = new byte[len];
                    str[0] = (byte)(_bufferRead[0] >> 8);
                    int idx = 1;
                    for (int i = 1; i < _bufferSize; i++)
                    {
                        if (idx < len)
                            str[idx++] = (byte)(_bufferRead[i] & 0xFF);
                        if (idx >= len)
                            break;
                        str[idx++] = (byte)((_bufferRead[i] >> 8) & 0xFF);
                    }
                    return Encoding.UTF8.GetString(str);
                }
                else
                    return "<NULL>";
            }
        }
        public override string ToString()
        {
            // Formats the name, then each write value and then each read value as 0x plus
            // uppercase hex; X4 pads to four digits but does not truncate, so larger values show
            // more digits.
            StringBuilder sb = new StringBuilder(Name + " =");
            sb.Append(" = WRITE{");
            foreach (int i in _bufferWrite)
            {
                sb.Append(" 0x");
                sb.Append(i.ToString("X4"));
            }
            sb.Append("}, READ{");
            foreach (int i in _bufferRead)
            {
                sb.Append(" 0x");
                sb.Append(i.ToString("X4"));
            }
            sb.Append("}");
            return sb.ToString();
        }
        public void Remove()
        {
            // Releases the name and both arrays while _bufferSize keeps its value. Clear and the
            // SetReg and GetReg methods check for null arrays and then do nothing or return -1 or
            // null.
            Name = null;
            _bufferWrite = null;
            _bufferRead = null;
        }

    }

    public enum ModbusComProtocol
    {
        ModbusRtu, ModbusServer, ModbusBridge, ModbusGateway, UNDEF
    };
    public enum ModbusComInterface
    {
        RS485, ETH, UNDEF
    };

    public enum ModbusParity
    {
        None, Odd, Even
    };
    public enum ModbusBaudRate
    {
        /// <summary>
        /// Members are numbered 0 to 7 by position, so casting to int gives an index, not the rate
        /// itself.
        /// </summary>
        Option2400, Option4800, Option9600, Option19200, Option38400, Option57600, Option115200, Option230400
    };
    public enum ModbusStopBits
    {
        /// <summary>
        /// Explicit values make a cast to int give the stop-bit count.
        /// </summary>
        One = 1, Two = 2
    };

    public enum ModbusNoAnswerFunction
    {
        Zero, Max, Min, Hold
    };

    /// <summary>
    /// Pairs a PDU address with a count of entries; nothing in this file fills it.
    /// </summary>
    public struct ModbusRequestStruct
    {
        public int PduAddress;
        public int Quantity;
    }

    // Tags' names definition and convention method
    [Flags]
    public enum ModbusNumberConvention : uint
    {
        None = 0x00,
        ZeroBased = 0x01,
        Hex = 0x02,
        Prefix = 0x04,
        Modicon = 0x10,
        Extended = 0x20,
        /// <summary>
        /// Error is the top bit alone and lies outside TestMask.
        /// </summary>
        Error = 0x80000000,
        /// <summary>
        /// TestMask combines the five format bits into 0x37, so value &amp; TestMask strips Error
        /// while keeping every format flag.
        /// </summary>
        TestMask = 0x20 | 0x10 | 0x04 | 0x02 | 0x01
    }
}
