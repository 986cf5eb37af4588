/*
 * Implements a blocking Modbus TCP master. Each Request method fills _txBuffer with a 7-byte
 * header (transaction id, zero protocol id, length, unit id) followed by the function-specific
 * request. doTransaction then sends the frame and reads the reply into _rxBuffer with a single
 * Receive call. It checks the transaction id, length field, unit id and function, and on success
 * leaves _rxReadIdx on the first payload byte, so the ResponseGet methods can read the data as
 * big-endian values. Open must succeed before any request, and the caller drives the response
 * timeout by calling ResponseTimeoutCheck every 100 ms.
 */
using System;
using System.Linq;
using Seal.Logger;
using System.Net.Sockets;
using System.Net;

namespace Seal.Modbus
{
    /// <summary>
    /// Modbus communication based on ethernet TCP/IP 
    /// Use master mode to control a slave device driving I/O or reading its measurements
    /// 
    /// Based on .NET frameworks using Ethernet library Sockets (http://msdn.microsoft.com/fr-fr/library/system.net.sockets.aspx)
    /// 
    /// - For every RequestXXX(), a transaction with the peer device is started.
    ///   The Request method returns only when transaction is completed, or after the response time out.
    /// 
    /// - An Abort() method is supplied to cancel a pending transaction. Timouts should be adusted accordingly by
    ///   the master application.
    ///   
    /// - User must supply the 100ms timebase pulse for timeout calculations with the ResponseTimeoutCheck() method.
    /// </summary>
    public class ModbusTcpIpClient
    {
        private const int _TRACE_STYLE = 3;
        private const int _LOG_STYLE = 3;
        private const int _ALERT_STYLE = 1;

        /// <summary>
        /// Counted down by ResponseTimeoutCheck, so 30 ticks of 100 ms give 3 s; Open also uses it
        /// as the socket ReceiveTimeout in milliseconds (30 * 100 = 3000).
        /// </summary>
        private const int _RESPONSE_TOUT = 30;              // response time out in 100ms steps

        private const int MAX_APDU = 260;
        /// <summary>
        /// Register addresses passed to the Request methods are one-based numbers in the 40001
        /// (holding) or 10001 (input) range; the base is subtracted to get the zero-based offset
        /// sent on the wire, e.g. 40010 becomes offset 9.
        /// </summary>
        private const int REGS_40001 = 40001;
        private const int REGS_10001 = 10001;

        private const byte MODBUS_FUN3 = 3;
        private const byte MODBUS_FUN4 = 4;
        private const byte MODBUS_FUN5 = 5;
        private const byte MODBUS_FUN6 = 6;
        private const byte MODBUS_FUN16 = 16;
        private const byte MODBUS_FUN20 = 20;

        
        /// <summary>
        /// Both buffers hold MAX_APDU + 4 = 264 bytes, which covers the largest frame plus its
        /// header.
        /// </summary>
        private const int _TXBUF_SIZE = MAX_APDU + 4;       // tx buffer size
        private byte[] _txBuffer = new byte[_TXBUF_SIZE];   // tx buffer
        private int _txReadIdx;                             // tx buffer READ Index 
        private int _txWriteIdx;                            // tx buffer WRITE Index

        private const int _RXBUF_SIZE = MAX_APDU + 4;       // rx buffer size
        private byte[] _rxBuffer = new byte[_RXBUF_SIZE];   // rx buffer
        /// <summary>
        /// _rxReadIdx is the parse cursor used by rxBufferGet and every ResponseGet method;
        /// doTransaction leaves it on the first payload byte after a valid reply, while
        /// _rxReadDataIdx and _rxWriteIdx are used only by rxBufferGetData and rxBufferAdd.
        /// </summary>
        private int _rxReadIdx;                             // rx buffer READ Index 
        private int _rxReadDataIdx;                         // rx buffer READ data Index 
        private int _rxWriteIdx;                            // rx buffer WRITE Index

        /// <summary>
        /// Gates every LogHelper message, including the per-byte hex trace in txBufferAdd,
        /// rxBufferAdd and txBufferGet; the Console overflow messages are printed regardless.
        /// </summary>
        private bool _isTraceEnabled;                       // true iff trace are allowed
        private System.Net.Sockets.Socket _clientSocket;
                                                            // client socket

        private byte _requestAdu;                           // request ADU
        /// <summary>
        /// Set by each Request method and cleared by doTransaction once a reply passes the id,
        /// length and unit checks, or by Abort or timeout expiry.
        /// </summary>
        private bool _requestBusy;                          // request BUSY flag
        /// <summary>
        /// Incremented before every request; only its low 16 bits are sent, and doTransaction
        /// compares the reply against the same masked value, so wrapping past 0xFFFF still matches.
        /// </summary>
        private int _requestTid;                            // request transaction id
        private byte _requestFun;                           // request function
        private int _requestAddr;                           // request address offset
        private int _requestFile;                           // request file
        private int _requestRecord;                         // request record
        /// <summary>
        /// Besides sizing the frame, a nonzero quantity is what lets ResponseGetRegisters and
        /// ResponseGetBytes return data; Abort, timeout expiry and RequestWriteSingleRegister set
        /// it to 0.
        /// </summary>
        private int _requestQuantity;                       // request quantity

        private byte _responseFunction;                     // response function
        /// <summary>
        /// Remaining 100 ms ticks before a busy request is abandoned; 0 means no countdown is
        /// running.
        /// </summary>
        private int _responseTout;                          // response abort   

        /// <summary>
        /// Tracing starts enabled, and no socket exists until Open succeeds.
        /// </summary>
        public ModbusTcpIpClient()
        {
            this._isTraceEnabled = true;
            this._requestBusy = false;
            this._responseTout = 0;
        }

        /// <summary>
        /// Resolves the host name through DNS and tries each returned address in order, keeping the
        /// first socket that connects. The previous connection is closed before trying, so an Open
        /// that fails leaves the client with no socket and returns false.
        /// </summary>
        public bool Open(string server, int port)
        {
            bool ret = false;
            IPAddress[] serverIp = System.Net.Dns.GetHostEntry(server).AddressList;

            this.Close();
            foreach (IPAddress ip in serverIp)
            {
                IPEndPoint endp = new IPEndPoint(ip, port);
                Socket s = new Socket(endp.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                // Receive in doTransaction blocks for at most 3000 ms, matching the 30-tick
                // response timeout.
                s.ReceiveTimeout = _RESPONSE_TOUT * 100;
                try
                {
                    s.Connect(endp);
                }
                catch (SocketException)
                {
                    // A refused or unreachable address is closed and the next address is tried.
                    s.Close();
                    continue;
                }

                if (s.Connected)
                {
                    ret = true;
                    this._clientSocket = s;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// With no socket it does nothing. Shutdown errors are ignored so the socket is still
        /// closed and the field reset to null, and it returns true in every case.
        /// </summary>
        public bool Close()
        {

            if (this._clientSocket != null)
            {
                try
                {
                    this._clientSocket.Shutdown(SocketShutdown.Both);
                }
                catch (SocketException)
                {
                    // the peer has dropped the connection already
                }
                this._clientSocket.Close();
                this._clientSocket = null;
            }

            return true;
        }

        public bool IsOpen()
        {
            if (this._clientSocket == null) return false;
            // Socket.Connected reflects the state as of the last send or receive, so a peer that
            // has gone away may still read as open until a transaction fails.
            return this._clientSocket.Connected;
        }

        public void SetTrace(bool enable)
        {
            this._isTraceEnabled = enable;
        }

        public void Remove()
        {

        }

        /// <summary>
        /// Clears the busy flag without touching the socket; because the quantity is zeroed,
        /// ResponseGetRegisters and ResponseGetBytes return null afterwards.
        /// </summary>
        public void Abort()
        {
            this._requestBusy = false;
            this._requestAddr = 0;
            this._requestQuantity = 0;
        }

        /// <summary>
        /// Manage response time out
        /// Must be called every 100ms
        /// </summary>
        public void ResponseTimeoutCheck()
        {
            if (this._responseTout != 0)
            {
                this._responseTout--;
                if ((this._requestBusy == true) && (this._responseTout == 0))
                {
                    if (this._isTraceEnabled) LogHelper.Message.AddInfo(string.Format("[{0}]", "TimeOut"), false);

                    this._requestBusy = false;
                    this._requestAddr = 0;
                    this._requestQuantity = 0;

                }
            }
        }

        /// <summary>
        /// Check client busy state
        /// </summary>
        public bool IsBusy()
        {
            return this._requestBusy;
        }
        
       
        /// <summary>
        /// Builds and sends a function 3 request and blocks until doTransaction returns. Addresses
        /// below 40001 or above 40001 + 65535 are rejected before any state changes. Example: addr
        /// 40010, qty 2 gives the 12-byte frame TIDhi TIDlo 00 00 00 06 unit 03 00 09 00 02, and
        /// the reply must be 9 + 2*2 = 13 bytes: 7 header bytes, function, byte count, then 4 data
        /// bytes.
        /// </summary>
        public bool RequestReadHoldingRegisters(Byte slaveAdu, int addr, int qty)
        {
            if ((addr < REGS_40001) || (addr > REGS_40001 + 65535) ) 
            {
                return false;
            }
            
            this._requestAdu = slaveAdu;
            this._requestAddr = addr - REGS_40001;
            this._requestQuantity = qty;
            this._requestBusy = true;
            this._responseTout = _RESPONSE_TOUT;

            this.clearTxBuffer();

            this._requestTid++;

            this.txBufferAdd((byte)((this._requestTid >> 8) & 0xFF));
            this.txBufferAdd((byte)(this._requestTid & 0xFF));

            this.txBufferAdd(0);
            this.txBufferAdd(0);
            this.txBufferAdd(0);
            // Length 6 counts the bytes after it: unit id, function, two address bytes and two
            // quantity bytes.
            this.txBufferAdd(6);
            
            this._requestFun = MODBUS_FUN3;

            if (this._isTraceEnabled) LogHelper.Message.AddInfo(string.Format("Read Holding Registers: ADDR {0} QTY {1}", addr, qty), false);

            this.txBufferAdd(this._requestAdu);
            this.txBufferAdd(this._requestFun);
            this.txBufferAdd((byte)((this._requestAddr >> 8) & 0xFF));
            this.txBufferAdd((byte)(this._requestAddr & 0xFF));
            // Only the low byte of the quantity is sent; the high byte is always 0.
            this.txBufferAdd(0);
            this.txBufferAdd((byte)this._requestQuantity);

            return this.doTransaction(this._txBuffer, 12, this._rxBuffer, 9 + this._requestQuantity * 2);
        }

        /// <summary>
        /// Same frame as RequestReadHoldingRegisters but with function 4 and addresses in the 10001
        /// to 10001 + 65535 range, so addr 10001 is sent as offset 0.
        /// </summary>
        public bool RequestReadInputRegisters(Byte slaveAdu, int addr, int qty)
        {
            if ((addr < REGS_10001) || (addr > REGS_10001 + 65535)) 
            {
                return false;
            }

            this._requestAdu = slaveAdu;
            this._requestAddr = addr - REGS_10001;
            this._requestQuantity = qty;
            this._requestBusy = true;
            this._responseTout = _RESPONSE_TOUT;

            this.clearTxBuffer();

            this._requestTid++;

            this.txBufferAdd((byte)((this._requestTid >> 8) & 0xFF));
            this.txBufferAdd((byte)(this._requestTid & 0xFF));

            this.txBufferAdd(0);
            this.txBufferAdd(0);
            this.txBufferAdd(0);
            this.txBufferAdd(6);

            this._requestFun = MODBUS_FUN4;

            if (this._isTraceEnabled) LogHelper.Message.AddInfo(string.Format("Read Input Registers: ADDR {0} QTY {1}", addr, qty), false);

            this.txBufferAdd(this._requestAdu);
            this.txBufferAdd(this._requestFun);
            this.txBufferAdd((byte)((this._requestAddr >> 8) & 0xFF));
            this.txBufferAdd((byte)(this._requestAddr & 0xFF));
            this.txBufferAdd(0);

            this.txBufferAdd((byte)this._requestQuantity);

            return this.doTransaction(this._txBuffer, 12, this._rxBuffer, 9 + this._requestQuantity * 2);
        }

        
        /// <summary>
        /// Sends function 6 with the low 16 bits of val, high byte first. The reply must be exactly
        /// 12 bytes, the same size as the request. The quantity is set to 0, so
        /// ResponseGetRegisters returns null after this call.
        /// </summary>
        public bool RequestWriteSingleRegister(Byte slaveAdu, int addr, int val)
        {
            if ((addr < REGS_40001) || (addr > REGS_40001 + 65535)) 
            {
                return false;
            }

            this._requestAdu = slaveAdu;
            this._requestAddr = addr - REGS_40001;
            this._requestQuantity = 0;
            this._requestBusy = true;
            this._responseTout = _RESPONSE_TOUT;

            this.clearTxBuffer();

            this._requestTid++;

            this.txBufferAdd((byte)((this._requestTid >> 8) & 0xFF));
            this.txBufferAdd((byte)(this._requestTid & 0xFF));

            this.txBufferAdd(0);
            this.txBufferAdd(0);
            this.txBufferAdd(0);
            this.txBufferAdd(6);

            this._requestFun = MODBUS_FUN6;

            if (this._isTraceEnabled) LogHelper.Message.AddInfo(string.Format("Write Single Register: ADDR {0} VAL {1}", addr, val), false);

            this.txBufferAdd(this._requestAdu);
            this.txBufferAdd(this._requestFun);
            this.txBufferAdd((byte)((this._requestAddr >> 8) & 0xFF));
            this.txBufferAdd((byte)(this._requestAddr & 0xFF));
            this.txBufferAdd((byte)((val >> 8) & 0xFF));
            this.txBufferAdd((byte)(val & 0xFF));
            
            return this.doTransaction(this._txBuffer, 12, this._rxBuffer, 12);
        }

        /// <summary>
        /// Sends function 16 with qty values taken from val[0] to val[qty - 1], each as two
        /// big-endian bytes, so val must hold at least qty elements. Example: qty 2 gives length
        /// field 7 + 4 = 11, byte count 4 and a frame of 13 + 4 = 17 bytes; the reply must be 12
        /// bytes.
        /// </summary>
        public bool RequestWriteMultipleRegisters(Byte slaveAdu, int addr, int qty, ref int[] val)
        {
            if ((addr < REGS_40001) || (addr > REGS_40001 + 65535)) 
            {
                return false;
            }

            this._requestAdu = slaveAdu;
            this._requestAddr = addr - REGS_40001;
            this._requestQuantity = qty;
            this._requestBusy = true;
            this._responseTout = _RESPONSE_TOUT;

            this.clearTxBuffer();

            this._requestTid++;

            this.txBufferAdd((byte)((this._requestTid >> 8) & 0xFF));
            this.txBufferAdd((byte)(this._requestTid & 0xFF));

            this.txBufferAdd(0);
            this.txBufferAdd(0);
            this.txBufferAdd(0);
            // Length covers unit id, function, address (2), quantity (2) and byte count (1), which
            // makes 7, plus two bytes per register.
            this.txBufferAdd((byte)(7 + this._requestQuantity * 2));

            this._requestFun = MODBUS_FUN16;

            if (this._isTraceEnabled) LogHelper.Message.AddInfo(string.Format("Read Write Registers: ADDR {0} QTY {1} <", addr, qty), false);

            this.txBufferAdd(this._requestAdu);
            this.txBufferAdd(this._requestFun);
            this.txBufferAdd((byte)((this._requestAddr >> 8) & 0xFF));
            this.txBufferAdd((byte)(this._requestAddr & 0xFF));
            this.txBufferAdd(0);
            this.txBufferAdd((byte)this._requestQuantity);
            this.txBufferAdd((byte)(this._requestQuantity * 2));

            for (int i = 0; i < this._requestQuantity; i++)
            {
                this.txBufferAdd((byte)((val[i] >> 8) & 0xFF));
                this.txBufferAdd((byte)(val[i] & 0xFF));
            }
            return this.doTransaction(this._txBuffer, 13 + this._requestQuantity*2, this._rxBuffer, 12);
        }

        /// <summary>
        /// Sends function 20 with one sub-request: byte count, reference type 6, file number,
        /// record number and record length. It does not range-check its arguments, and the file
        /// number and quantity are sent as single bytes with a zero high byte. The expected reply
        /// is 11 + qty*2 bytes: 7 header bytes, function, response data length, file response
        /// length and reference type, then the record data.
        /// </summary>
        public bool RequestReadFileRecord(Byte slaveAdu, int fln, int rec, int qty)
        {
            this._requestAdu = slaveAdu;
            this._requestFile = fln;
            this._requestRecord = rec;
            this._requestQuantity = qty;
            this._requestBusy = true;
            this._responseTout = _RESPONSE_TOUT;

            this.clearTxBuffer();

            this._requestTid++;

            this.txBufferAdd((byte)((this._requestTid >> 8) & 0xFF));
            this.txBufferAdd((byte)(this._requestTid & 0xFF));

            this.txBufferAdd(0);
            this.txBufferAdd(0);
            this.txBufferAdd(0);
            this.txBufferAdd(10);

            this._requestFun = MODBUS_FUN20;

            if (this._isTraceEnabled) LogHelper.Message.AddInfo(string.Format("Read File: FILE {0} REC {1} QTY {2} <", fln, rec, qty), false);

            this.txBufferAdd(this._requestAdu);
            this.txBufferAdd(this._requestFun);
            // 7 is the number of request bytes that follow for the single sub-request: reference
            // type, file (2), record (2) and length (2).
            this.txBufferAdd(7);
            this.txBufferAdd(6);
            this.txBufferAdd(0);
            this.txBufferAdd((byte)this._requestFile);
            this.txBufferAdd((byte)((this._requestRecord >> 8) & 0xFF));
            this.txBufferAdd((byte)(this._requestRecord & 0xFF));
            this.txBufferAdd(0);
            this.txBufferAdd((byte)this._requestQuantity);

            return this.doTransaction(this._txBuffer, 16, this._rxBuffer, 11 + this._requestQuantity * 2);
        }

        /// <summary>
        /// Fetch last response data from rx buffer
        /// </summary>
        /// <returns>null if response is not available</returns>

        public int[] ResponseGetRegisters()
        {
            if (this._requestQuantity > 0)
            {
                if ((this._requestFun == MODBUS_FUN3) || (this._requestFun == MODBUS_FUN4))
                {
                    byte addr_h, addr_l;

                    int[] data = new int[this._requestQuantity];

                    for (int i = 0; i < this._requestQuantity; i++)
                    {
                        addr_h = this.rxBufferGet();
                        addr_l = this.rxBufferGet();

                        data[i] = (addr_h << 8) + addr_l;
                    }
                    return data;
                }
            }
            return null;
        }
                               
        /// <summary>
        /// Fetch last response data from rx buffer
        /// </summary>
        /// <returns>null if response is not available</returns>

        public byte[] ResponseGetBytes()
        {
            
            if (this._requestQuantity > 0)
            {
                if (this._requestFun == MODBUS_FUN20)
                {
                    int len = this._rxBuffer[9] - 1;
                    if (len < 0) len = 0;
                    byte[] data = new byte[len];

                    for (int i = 0; i < len; i++)
                    {
                        data[i] = this.rxBufferGet();
                    }
                    return data;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the next two bytes at the cursor as one big-endian value and advances by 2; it
        /// does not check that a reply is available and always returns true.
        /// </summary>
        public bool ResponseGetRegister(ref UInt16 reg)
        {
            Byte b2 = this.rxBufferGet();
            Byte b1 = this.rxBufferGet();

            reg = (UInt16)( (b2 << 8) + b1);

            return true;
        }

        /// <summary>
        /// Reads one byte at the cursor into reg and advances by 1; like ResponseGetRegister it
        /// always returns true.
        /// </summary>
        public bool ResponseGetByte(ref UInt16 reg)
        {
            reg = this.rxBufferGet();

            return true;
        }


        /// <summary>
        /// Write a packet into tx Q, start transaction and wait until tx is done
        /// </summary>
        /// <returns></returns>
        private bool doTransaction(byte[] txbuf, int txsize, byte[] rxbuf, int rxsize)
        {
            int rxcount = -1;

            if ((this._clientSocket != null) && (txsize > 0) )
            {
                // Resets the parse cursor to 0 so the header checks below start at the first
                // received byte.
                this.clearRxBuffer();

                try
                {
                    this._clientSocket.Send(txbuf, txsize, SocketFlags.None);
                }
                catch (Exception ex)
                {
                    // A send failure is only logged, and the code still goes on to Receive.
                    if (this._isTraceEnabled) { LogHelper.Message.AddError(string.Format("Request Transaction Error : {0}", ex.Message), false); }
                }

                try
                {
                    // Receives into the whole 264-byte buffer and blocks up to the ReceiveTimeout
                    // set in Open; a timeout throws, is logged and leaves rxcount at -1, so the
                    // method returns false.
                    rxcount = this._clientSocket.Receive(rxbuf);
                }
                catch (Exception ex)
                {
                    if (this._isTraceEnabled) { LogHelper.Message.AddError(string.Format("Request Transaction Error : {0}", ex.Message), false); }
                }

                // At least 8 bytes are needed to read the 7-byte header and the function code.
                if (rxcount > 7)
                {
                    // validity checks

                    UInt16 tid = (UInt16)this.rxBufferGetReg();

                    // A reply to an older request is rejected here while _requestBusy stays set,
                    // so the client remains busy until Abort or the timeout countdown clears it.
                    if (tid != (this._requestTid & 0xFFFF)) { return false; }

                    // Protocol identifier, read only to move the cursor past it.
                    this.rxBufferGetReg();

                    UInt16 len = (UInt16)this.rxBufferGetReg();
                    // The length field counts the unit id and everything after it, i.e. all but
                    // the first 6 bytes; e.g. a 13-byte reply must carry length 7.
                    if (len != rxcount - 6) { return false; }

                    Byte adu = this.rxBufferGet();

                    // The unit id is checked only while a request is busy; after Abort or a
                    // timeout any unit id is accepted.
                    if (this._requestBusy && (adu != this._requestAdu))
                    {
                        return false;
                    }
                    else
                    {
                        if (this._isTraceEnabled) LogHelper.Message.AddInfo(string.Format("ADU : {0}", adu.ToString("X2")), false);
                    }

                    this._responseFunction = this.rxBufferGet();
                    // From here on the request is no longer busy, even if the checks below fail.
                    this._requestBusy = false;

                    // Both the exact size and the function echo must match; a shorter reply with
                    // the right function still goes to the error branch.
                    if ((rxcount == rxsize) && (this._responseFunction == this._requestFun))
                    {
                        if (this._isTraceEnabled) LogHelper.Message.AddInfo(string.Format("Response OK"), false);

                        switch (this._responseFunction)
                        {
                            case MODBUS_FUN5:  // coils
                                break;

                            // Each case puts the cursor on the first byte the ResponseGet methods
                            // read: after the byte count (9) for register reads, after the echoed
                            // fields (12) for writes, and after the file response length and
                            // reference type (11) for file records.
                            case MODBUS_FUN3:  // analog ou int counters
                                this._rxReadIdx = 9;
                                break;

                            case MODBUS_FUN4:
                                this._rxReadIdx = 9;
                                break;

                            case MODBUS_FUN6:
                                this._rxReadIdx = 12;
                                break;

                            case MODBUS_FUN16:
                                this._rxReadIdx = 12;
                                break;

                            case MODBUS_FUN20:
                                this._rxReadIdx = 11;
                                break;
                        }
                    }
                    else if ((rxcount == 9) && (this._responseFunction > 0x80))
                    {
                        if (this._isTraceEnabled) LogHelper.Message.AddError(string.Format("Response Exception Error : {0}", this._responseFunction.ToString("X2")), false);
                        this._rxReadIdx = 9;
                        return false;
                    }
                    else
                    {
                        if (this._isTraceEnabled) LogHelper.Message.AddError(string.Format("Response Function Error"), false);
                        this._rxReadIdx = 0;
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // With no socket or an empty frame nothing is sent; the request stays busy until
                // Abort or the timeout clears it.
                this._responseFunction = 0;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resets the write cursor so the next frame starts at index 0; old bytes are overwritten,
        /// not zeroed.
        /// </summary>
        private void clearTxBuffer()
        {
            this._txWriteIdx = 0;
            this._txReadIdx = 0;

        }
        private void clearRxBuffer()
        {
            this._rxReadDataIdx = 0;
            this._rxWriteIdx = 0;
            this._rxReadIdx = 0;

        }

        /// <summary>
        /// Appends at _rxWriteIdx with a per-byte trace; once 264 bytes are stored, further bytes
        /// are dropped and a console message is printed.
        /// </summary>
        private void rxBufferAdd(Byte c)
        {
            if (this._rxWriteIdx < _RXBUF_SIZE)
            {
                this._rxBuffer[this._rxWriteIdx] = c;

                if (this._isTraceEnabled) LogHelper.Message.AddInfo(string.Format("[{0}]", c.ToString("X2")), false);

                this._rxWriteIdx++;
            }
            else
            {
                Console.WriteLine("Rx Buffer Write OVERFLOW!!!");
            }
        }
        /// <summary>
        /// Bounded by the buffer size rather than the received count, so reading past a short reply
        /// returns bytes left from an earlier frame up to index 264, then 0.
        /// </summary>
        private Byte rxBufferGet()
        {
            Byte ret;
            if (this._rxReadIdx < _RXBUF_SIZE)
            {
                ret = this._rxBuffer[this._rxReadIdx];
                this._rxReadIdx++;
            }
            else
            {
                ret = 0;
                Console.WriteLine("Rx Buffer Read OVERFLOW!!!");
            }
            return ret;
        }
        /// <summary>
        /// Reads a 16-bit value high byte first; e.g. bytes 01 2C give 300.
        /// </summary>
        public int rxBufferGetReg()
        {
            Byte d2 = this.rxBufferGet();
            Byte d1 = this.rxBufferGet();

            return (d2 << 8) + d1;
        }

        /// <summary>
        /// Reads only up to _rxWriteIdx, which only rxBufferAdd advances; beyond it returns 0 and
        /// prints an overflow message.
        /// </summary>
        private Byte rxBufferGetData()
        {
            Byte ret;
            if (this._rxReadDataIdx < this._rxWriteIdx)
            {
                ret = this._rxBuffer[this._rxReadDataIdx];
                this._rxReadDataIdx++;
            }
            else
            {
                ret = 0;
                Console.WriteLine("Rx Buffer Read OVERFLOW!!!");
            }
            return ret;
        }
        /// <summary>
        /// Bytes past 264 are not stored, so frames must stay within the buffer; e.g.
        /// RequestWriteMultipleRegisters fits at most 125 registers (13 + 250 = 263 bytes).
        /// </summary>
        private void txBufferAdd(Byte c)
        {
            if (this._txWriteIdx < _TXBUF_SIZE)
            {
                this._txBuffer[this._txWriteIdx] = c;

                if (this._isTraceEnabled) LogHelper.Message.AddInfo(string.Format("[{0}]", c.ToString("X2")), false);

                this._txWriteIdx++;
            }
            else
            {
                Console.WriteLine("Tx Buffer Write OVERFLOW!!!");
            }
        }

        /// <summary>
        /// Reads from _txReadIdx with the same bound and trace as txBufferAdd, returning 0 past the
        /// end.
        /// </summary>
        private Byte txBufferGet()
        {
            Byte ret;
            if (this._txReadIdx < _TXBUF_SIZE)
            {
                ret = this._txBuffer[this._txReadIdx];
                if (this._isTraceEnabled) LogHelper.Message.AddInfo(string.Format("[{0}]", ret.ToString("X2")), false);

                this._txReadIdx++;
            }
            else
            {
                ret = 0;
                Console.WriteLine("Tx Buffer Read OVERFLOW!!!");
            }
            return ret;
        }
    }
}
