using System;
using System.IO.Ports;
using Seal.Logger;

namespace Seal.Modbus
{
	/// <summary>
	/// Modbus RTU master on one serial port. Each request blocks until its reply is parsed, a read
	/// fails or the expected byte count is used up. There is only one request state, so requests
	/// must not overlap.
	/// </summary>
	public class ModbusMasterPort
	{
		/// <summary>
		/// Counted down once per ResponseTimeoutCheck call. A completed response sets it to 0.
		/// </summary>
		private const int _RESPONSE_TOUT = 30;		// TimeOut Count for Reponse

		private SerialPort _serialPort = new SerialPort();	// ModBus Serial-Port<BR>
		/// <summary>
		/// Both buffers hold 256 bytes. The add and get helpers drop or return 0 past 0x100 and
		/// print a console message.
		/// </summary>
		private byte[] _txBuffer = new byte[256];		// Tx Buffer
		private byte[] _rxBuffer = new byte[256];		// Rx Buffer

		private bool _isTraceEnabled;					// trace option

		/// <summary>
		/// Open(portname) uses these: 38400 baud, 8 data bits, the default Parity (None), one stop
		/// bit. The full Open overwrites them.
		/// </summary>
		private int _lastBaudRate = 38400;				// prev. BaudRate when Open<BR>
		private int _lastDatabits = 8;					// prev. DataBits when Open<BR>
		private Parity _lastParity;						// prev. Parity when Open<BR>
		private StopBits _lastStopBits					// prev. StopBits when Open<BR>
														 = StopBits.One;
		private string _lastPortName;					// prev. PortName when Open<BR>


/*
 * Tx Buffer Management
 */
		private ushort _txCRC;							// CRC Calculation<BR>
		private int _txReadIdx;							// Tx Buffer Read  Entry <BR> [Transmit Side]
		private int _txWriteIdx;						// Tx Buffer Write Entry <BR> [Request Message Creation]

		/*
		 * Tx Buffer : Clear
		 */
		private void clearTxBuffer()
		{
			_txWriteIdx		= 0;
			_txReadIdx		= 0;
			// Modbus CRC-16 starts at 0xFFFF for every frame.
			_txCRC			= 0xffff;
		}

/*
 * Rx Buffer Management
 */
		private ushort _rxCRC;							// CRC Calculation<BR>
		private int _rxReadIdx;							// Rx Buffer Read  Entry <BR> [Receive Side]
		private int _rxReadDataIdx;						// Rx Buffer Read  Entry (for Data Only) <BR> [Receive Side]
		private int _rxWriteIdx;						// Rx Buffer Write Entry

		/*
		 * Rx Buffer : Clear
		 */
		private void clearRxBuffer()
		{
			_rxReadDataIdx	= 0;
			_rxWriteIdx		= 0;
			_rxReadIdx		= 0;
			_rxCRC			= 0xffff;
		}

/*===========================================================================
 *	CRC Calculation
 *===========================================================================
 */
		private ushort shiftCRC(ushort CRC)
		{
			// Processes one byte's bits LSB first with the reflected polynomial 0xA001.
			for (int i=0; i<8; i++)
			{
				ushort LSB = (ushort)(CRC & 0x0001);			// CRC LSB
				CRC = (ushort)((CRC >> 1) & 0x7fff);
				if (LSB == 1)
				{
					CRC ^= 0xa001;
				}
			}
			return CRC;
		}

/*===========================================================================
 *	Rx Buffer Manipulation
 *===========================================================================
 */
		/*
		 * Rx Buffer : Entry
		 */
		private void rxBufferAdd(byte c)
		{
			if (_rxWriteIdx < 0x100)
			{
				_rxBuffer[_rxWriteIdx] = c;
				if (_isTraceEnabled)
				{
					LogHelper.Message.AddInfo("[" + c.ToString("X2") + "]");
				}
				_rxWriteIdx++;
				_rxCRC = shiftCRC((ushort)(_rxCRC ^ c));		// CRC Calculation
			}
			else
			{
				Console.WriteLine("Rx Buffer Write OVERFLOW!!!");
			}
		}

		/*
		 * Rx Buffer : Check If ReadIdx < WriteIdx
		 */
		private bool rxBufferNotEnd()
		{
			return(_rxReadIdx < _rxWriteIdx);
		}

		/*
		 * Rx Buffer : Get
		 */
		private byte rxBufferGet()
		{
			byte c;

			if (_rxReadIdx < 0x100)
			{
				c = _rxBuffer[_rxReadIdx];
				_rxReadIdx++;
				// The parser reads the two CRC bytes through here too. Running an intact frame's
				// own CRC (low byte first) through the CRC leaves 0, which state 4 of
				// updateResponseState tests.
				_rxCRC = shiftCRC((ushort)(_rxCRC ^ c));
					// CRC Calculation
			}
			else
			{
				c = 0;
				Console.WriteLine("Rx Buffer Read OVERFLOW!!!");
			}
			return c;
		}

		/*
		 * Rx Buffer : Get Data Only
		 */
		private byte rxBufferGetData()
		{
			byte c;

			// Reads payload bytes from the index the parser set for the function code. Past the
			// received bytes it returns 0.
			if (_rxReadDataIdx < _rxWriteIdx)
			{
				c = _rxBuffer[_rxReadDataIdx];
				_rxReadDataIdx++;
			}
			else
			{
				c = 0;
				Console.WriteLine("Rx Buffer Read OVERFLOW!!!");
			}
			return c;
		}

/*===========================================================================
 *	Tx Buffer Manipulation
 *===========================================================================
 */
		/*
		 * Tx Buffer : Add
		 */
		private void txBufferAdd(byte c)
		{
			if (_txWriteIdx < 0x100)
			{
				_txBuffer[_txWriteIdx] = c;
				if (_isTraceEnabled)
				{
					LogHelper.Message.AddInfo("[" + c.ToString("X2") + "]");
				}
				_txWriteIdx++;
				// The CRC is updated per byte, so it is final right after the last payload byte.
				_txCRC = shiftCRC((ushort)(_txCRC ^ c));		// CRC Calculation
			}
			else
			{
				Console.WriteLine("Tx Buffer Write OVERFLOW!!!");
			}
		}

		/*
		 * Tx Buffer : Get
		 */
		private byte txBufferGet()
		{
			byte c;

			if (_txReadIdx < 0x100)
			{
				c = _txBuffer[_txReadIdx];
				if (_isTraceEnabled)
				{
					LogHelper.Message.AddInfo("[" + c.ToString("X2") + "]");
				}
				_txReadIdx++;
			}
			else
			{
				c = 0;
				Console.WriteLine("Tx Buffer Read OVERFLOW!!!");
			}
			return c;
		}

		/*
		 * Tx Buffer : Add : CRC
		 */
		private void txBufferAdd_CRC(byte c)
		{	// CRC Not Subjected to CRC Calculation
			// The CRC bytes themselves stay out of the CRC. Callers add the low byte first.
			_txBuffer[_txWriteIdx] = c;
			if (_isTraceEnabled)
			{
				LogHelper.Message.AddInfo("[" + c.ToString("X2") + "]");
			}
			_txWriteIdx++;
		}

/*===========================================================================
 *	Member Method
 *===========================================================================
 */
		/*
		 * Default Constructor
		 */
		public ModbusMasterPort()
		{
			// Tracing starts on, so every byte is logged until SetTrace(false).
			_isTraceEnabled = true;
			_requestBusy = false;
			_responseTout = 0;
		}

		/*
		 * SerialPort Management
		 */
		public bool IsOpen
		{
			get
			{
				return (_serialPort != null && _serialPort.IsOpen);
			}
		}

		/*
		 * Modbus Device Driver : Open
		 */
		public bool Open(string portname, int baudrate, int databits, Parity parity, StopBits stopbits)
		{
			// Settings apply only while closed. When already open, the port keeps its settings and
			// the new arguments are not stored.
			if (!_serialPort.IsOpen)
			{
				_lastPortName   = portname;

				_lastBaudRate   = baudrate;
				_lastDatabits   = databits;
				_lastParity	    = parity;
				_lastStopBits   = stopbits;
				_serialPort.PortName  = _lastPortName;

				_serialPort.BaudRate  = _lastBaudRate;
				_serialPort.DataBits  = _lastDatabits;
				_serialPort.Parity    = _lastParity;
				_serialPort.StopBits  = _lastStopBits;

				// Bounds each Read in doTransaction. A read that times out throws and ends the
				// transaction with false.
				_serialPort.ReadTimeout = 1000;	// receiving Timeout : 1000 msec
				_serialPort.WriteTimeout = 1000;	// sending Timeout : 1000 msec

				try
				{
					// A failed open is only logged. The result comes from IsOpen below.
					_serialPort.Open();
				}
				catch(Exception e)
				{
					if (_isTraceEnabled)
					{
						LogHelper.Message.AddInfo(String.Format("Error opening {0} : {1}", _lastPortName, e.Message));
					}
				}
				if (_serialPort.IsOpen)
				{
					if (_isTraceEnabled)
					{
						LogHelper.Message.AddInfo(String.Format("{0} opened successfully", _lastPortName));
					}
					_serialPort.DtrEnable = true;
					_serialPort.RtsEnable = true;
				}

			}
			else
			{
				if (_isTraceEnabled)
				{
					LogHelper.Message.AddInfo(String.Format("{0} already opened", _lastPortName));
				}
			}
			return _serialPort.IsOpen;
		}

		/*
		 * Modbus Device Driver : Open
		 */
		public bool Open(string portname)
		{
			if (!_serialPort.IsOpen)
			{
				_lastPortName   = portname;

				_serialPort.PortName  = _lastPortName;

				_serialPort.BaudRate  = _lastBaudRate;
				_serialPort.DataBits  = _lastDatabits;
				_serialPort.Parity    = _lastParity;
				_serialPort.StopBits  = _lastStopBits;

				_serialPort.ReadTimeout = 1000;	// receiving Timeout : 1000 msec
				_serialPort.WriteTimeout = 1000;	// sending Timeout : 1000 msec

				try
				{
					_serialPort.Open();
				}
				catch(Exception e)
				{
					LogHelper.Message.AddItem(LogLevel.Error, LogFacility.Modbus, e.Message);
				}
				if (_serialPort.IsOpen)
				{
					if (_isTraceEnabled)
					{
						LogHelper.Message.AddInfo(String.Format("{0} opened successfully", _lastPortName));
					}
					_serialPort.DtrEnable = true;
					_serialPort.RtsEnable = true;
				}
			}
			else
			{
				if (_isTraceEnabled)
				{
					LogHelper.Message.AddInfo(String.Format("{0} already opened", _lastPortName));
				}
			}
			return _serialPort.IsOpen;
		}

		/*
		 * Modbus Device Driver : Close
		 */
		public bool Close()
		{
			if (_serialPort.IsOpen)
			{
				_serialPort.DiscardInBuffer();
				_serialPort.DiscardOutBuffer();
				try
				{
					_serialPort.Close();
				}
				catch (Exception e)
				{
					LogHelper.Message.AddItem(LogLevel.Error, LogFacility.Modbus, e.Message);
					return false;
				}
				if (_isTraceEnabled)
				{
					LogHelper.Message.AddInfo(String.Format("{0}closed successfully", _lastPortName));
				}
			}
			return true;
		}

		/*
		 * Modbus Device Driver : Trace Enable
		 */
		public void SetTrace(bool enable)
		{
			_isTraceEnabled = enable;
		}

		/*
		 * Modbus Device Driver : Cleanup
		 */
		public void Remove()
		{
			// After this _serialPort is null. IsOpen and doTransaction allow that, but Open and
			// Close must not be called again.
			if (_serialPort != null)
			{
				_serialPort.Close();
				_serialPort = null;
			}
		}

/*===========================================================================
 *	Response Management
 *===========================================================================
 */
		/*
		 * Modbus Response Flag Management<BR>
		 * 	<OL>
		 * 	<LI>Slave Address</LI>
		 * 	<LI>Function Code</LI>
		 * 	<LI>Request Address</LI>
		 * 	<LI>Quantity</LI>
		 * 	<LI>Transaction Busy</LI>
		 * </OL>
		 * <BR>
		 */
		private byte _requestAdu;
		private bool _requestBusy;
		private byte _requestFun;
		private int _requestAddr;
		private int _requestFile;
		private int _requestRecord;
		private int _requestQuantity;

		private byte _responseFunction;
		private int _responseState;
		private int _responseCnt;
		private int _responseTout;

		/*
		 * Requested Transaction Abort
		 */
		public void Abort()
		{
			// Clears the request but not the countdown. ResponseTimeoutCheck reports nothing once
			// busy is false.
			_requestBusy = false;
			_requestAddr = 0;
			_requestQuantity = 0;
			_responseState = 0;
		}


		/*
		 * Response Timeout Monitoring
		 */
		public bool ResponseTimeoutCheck()
		{
			// Returns true once, on the call that brings the count to 0 while the request is still
			// busy, _RESPONSE_TOUT calls after the request. A transaction ended by a read error
			// leaves the request busy, and this clears it.
			if (_responseTout != 0)
			{
				_responseTout--;
				if (_requestBusy && _responseTout == 0)
				{
					if (_isTraceEnabled)
					{
						LogHelper.Message.AddInfo("[TimeOut]");
					}
					_requestBusy = false;
					_requestAddr = 0;
					_requestQuantity = 0;
					_responseState = 0;
					return true;
				}
			}
			return false;
		}

		/*
		 * Check If Request is still Busy
		 */
		public bool IsBusy()
		{
			return _requestBusy;
		}

/*=======================================================================
 *	Read Holding Registers
 *=======================================================================
 *
 *	(1) Request
 *		No.	Start		Size	Description		Value
 *		-	----------	-----	-------------	---------
 *		1	at 0x0000	 1		SLAVE ADDRESS	slaveAdu
 *		2	at 0x0001	 1		FUNCTION CODE	0x03 (fixed)
 *		3	at 0x0002	 1		ADDR_HIGH_BITE
 *		4	at 0x0003	 1		ADDR_LOW_BITE
 *		5	at 0x0004	 1		QTY_HIGH_BITE	0x00 (fixed)
 *		6	at 0x0005	 1		QTY_LOW_BITE
 *		7	at 0x0006	 2		CRC				n/a
 *
 *	(2) Response ( if Ok )
 *		No.	Start		Size	Description		Value
 *		-	----------	-----	-------------	---------
 *		1	at 0x0000	 1		SLAVE ADDRESS	slaveAdu
 *		2	at 0x0001	 1		FUNCTION CODE	0x03 (fixed)
 *		3	at 0x0002	 1		BYTE COUNT		2*N
 *		4	at 0x0003	2*N		DATA-1 .. DATA-n
 *		5	at 3+2*N	 2		CRC				n/a
 *
 *	(3) Response ( if Exception )
 *		No.	Start		Size	Description		Value
 *		-	----------	-----	-------------	---------
 *		1	at 0x0000	 1		SLAVE ADDRESS	slaveAdu
 *		2	at 0x0001	 1		FUNCTION CODE	0x83 (fixed)
 *		3	at 0x0002	 1		EXCEPT. CODE	n/a
 *		4	at 0x0003	 2		CRC				n/a
 *
 *	<Exception>
 *		(a) If Specified Address is Illegal, Exception
 *		    will occur and respond
 *
 *=======================================================================
 */
		public bool RequestReadHoldingRegisters(byte slaveAdu, int addr, int qty)
		{
			// Only the address range is checked. Only the low byte of qty is sent (high byte fixed
			// 0), and the reply of 3 + 2 * qty + 2 bytes must fit the 256-byte buffer, so qty must
			// stay within 1..125.
			if (addr < 0 || addr > 0xffff)
				return false;

			// Set before sending so the parser knows which slave address and function code to wait
			// for.
			_requestAdu      = slaveAdu;
			_requestAddr     = addr;
			// qty sets the expected reply size: qty 10 waits for 3 + 20 + 2 = 25 bytes.
			_requestQuantity = qty;
			_requestBusy     = true;
			_responseState   = 0;
			_responseTout    = _RESPONSE_TOUT;

			clearTxBuffer();

			_requestFun      = 0x03;
			if (_isTraceEnabled)
			{
				LogHelper.Message.AddInfo(String.Format("Read Holding Registers: ADDR {0} QTY {1}", addr, qty));
			}

			txBufferAdd(_requestAdu);							// Slave Address
			txBufferAdd(_requestFun);							// Function Code
			txBufferAdd((byte)((_requestAddr     >> 8) & 0xff));// Start Address HIGH_BITE
			txBufferAdd((byte)((_requestAddr     >> 0) & 0xff));// Start Address LOW_BITE
			txBufferAdd(0);								// Addr Range HIGH_BITE
			txBufferAdd((byte)((_requestQuantity >> 0) & 0xff));// Addr Range LOW_BITE
			// Read after the six frame bytes went through txBufferAdd.
			txBufferAdd_CRC((byte)((_txCRC >> 0) & 0xff));      // CRC
			txBufferAdd_CRC((byte)((_txCRC >> 8) & 0xff));

			if (_isTraceEnabled)
			{
				LogHelper.Message.AddInfo(">\r\n");
			}

			//preparation for responding

			return doTransaction(
								_txBuffer,        8,
								_rxBuffer, 3 + _requestQuantity*2 + 2
								);
		}


/*=======================================================================
 *	Read Input Registers
 *=======================================================================
 *
 *	(1) Request
 *		No.	Start		Size	Description		Value
 *		-	----------	-----	-------------	---------
 *		1	at 0x0000	 1		SLAVE ADDRESS	slaveAdu
 *		2	at 0x0001	 1		FUNCTION CODE	0x04 (fixed)
 *		3	at 0x0002	 1		Starting Address Hi
 *		4	at 0x0003	 1		Starting Address Lo
 *		5	at 0x0004	 1		No. of Registers Hi	0x00
 *		6	at 0x0005	 1		No. of Registers Lo
 *		7	at 0x0006	 2		CRC				n/a
 *
 *	(2) Response ( if Ok )
 *		No.	Start		Size	Description		Value
 *		-	----------	-----	-------------	---------
 *		1	at 0x0000	 1		SLAVE ADDRESS	slaveAdu
 *		2	at 0x0001	 1		FUNCTION CODE	0x04 (fixed)
 *		3	at 0x0002	 1		Byte Count		2*N
 *		4	at 0x0003	2*N		DATA-1 .. DATA-n
 *		5	at 3+2*N	 2		CRC				n/a
 *
 *	(3) Response ( if Exception )
 *		No.	Start		Size	Description		Value
 *		-	----------	-----	-------------	---------
 *		1	at 0x0000	 1		SLAVE ADDRESS	slaveAdu
 *		2	at 0x0001	 1		FUNCTION CODE	0x84 (fixed)
 *		3	at 0x0002	 1		EXCEPT. CODE	n/a
 *		4	at 0x0003	 2		CRC				n/a
 *
 *	<Exception>
 *		(a) If Specified Address is Illegal, Exception
 *		    will occur and respond
 *
 *=======================================================================
 */
		public bool RequestReadInputRegisters(byte slaveAdu, int addr, int qty)
		{
			// The same ranges as the holding register read apply: 16-bit address, qty 1..125.
			if (addr < 0 || addr > 0xffff)
				return false;

			_requestAdu      = slaveAdu;
			_requestAddr     = addr;
			_requestQuantity = qty;
			_requestBusy     = true;
			_responseState   = 0;
			_responseTout    = _RESPONSE_TOUT;

			clearTxBuffer();

			_requestFun      = 0x04;
			if (_isTraceEnabled)
			{
				LogHelper.Message.AddInfo(String.Format("Read Input Registers: ADDR {0} QTY {1}", addr, qty));
			}

			txBufferAdd(_requestAdu);							// Slave Address
			txBufferAdd(_requestFun);							// Function Code
			txBufferAdd((byte)((_requestAddr     >> 8) & 0xff));// Start Address HIGH_BITE
			txBufferAdd((byte)((_requestAddr     >> 0) & 0xff));// Start Address LOW_BITE
			txBufferAdd(0);								// Addr Range HIGH_BITE
			txBufferAdd((byte)((_requestQuantity >> 0) & 0xff));// Addr Range LOW_BITE
			txBufferAdd_CRC((byte)((_txCRC >> 0) & 0xff));		// CRC
			txBufferAdd_CRC((byte)((_txCRC >> 8) & 0xff));

			if (_isTraceEnabled)
			{
				LogHelper.Message.AddInfo(">\r\n");
			}

			return doTransaction(
								_txBuffer,        8,
								_rxBuffer, 3 + _requestQuantity*2 + 2
								);
		}


/*=======================================================================
 *	Write Single Register
 *=======================================================================
 *
 *	(4) Request
 *		No.	Start		Size	Description		Value
 *		-	----------	-----	-------------	---------
 *		1	at 0x0000	 1		SLAVE ADDRESS	slaveAdu
 *		2	at 0x0001	 1		FUNCTION CODE	0x06 (fixed)
 *		3	at 0x0002	 2		REGISTER ADDRESS
 *		4	at 0x0004	 2		RESGISTER VALUE
 *		5	at 0x0006	 2		CRC				n/a
 *
 *	(5) Response ( if Ok )
 *		No.	Start		Size	Description		Value
 *		-	----------	-----	-------------	---------
 *		1	at 0x0000	 1		SLAVE ADDRESS	slaveAdu
 *		2	at 0x0001	 1		FUNCTION CODE	0x06 (fixed)
 *		3	at 0x0002	 2		REGISTER ADDRESS
 *		4	at 0x0004	 2		RESGISTER VALUE
 *		5	at 0x0006	 2		CRC
 *
 *	(6) Response ( if Exception )
 *		No.	Start		Size	Description		Value
 *		-	----------	-----	-------------	---------
 *		1	at 0x0000	 1		SLAVE ADDRESS	slaveAdu
 *		2	at 0x0001	 1		FUNCTION CODE	0x86 (fixed)
 *		3	at 0x0002	 1		EXCEPT. CODE	n/a
 *		4	at 0x0003	 2		CRC				n/a
 *
 *	<Exception>
 *		(a) If Specified Address is Illegal, Exception
 *		    will occur and respond
 *
 *=======================================================================
 */
		public bool RequestWriteSingleRegister(byte slaveAdu, int addr, int val)
		{
			if (addr < 0 || addr > 0xffff)
				return false;

			_requestAdu      = slaveAdu;
			_requestAddr     = addr;
			// Quantity 0 makes ResponseGetData return null for this request.
			_requestQuantity = 0;
			_requestBusy     = true;
			_responseState   = 0;
			_responseTout    = _RESPONSE_TOUT;

			clearTxBuffer();

			_requestFun      = 0x06;
			if (_isTraceEnabled)
			{
				LogHelper.Message.AddInfo(String.Format("Write Single Register: ADDR {0} VAL {1}", addr, val));
			}

			txBufferAdd(_requestAdu);							// Slave Address
			txBufferAdd(_requestFun);							// Function Code
			txBufferAdd((byte)((_requestAddr     >> 8) & 0xff));// Start Address HIGH_BITE
			txBufferAdd((byte)((_requestAddr     >> 0) & 0xff));// Start Address LOW_BITE
			txBufferAdd((byte)((val              >> 8) & 0xff));// Val...
			txBufferAdd((byte)((val              >> 0) & 0xff));
			txBufferAdd_CRC((byte)((_txCRC >> 0) & 0xff));		// CRC
			txBufferAdd_CRC((byte)((_txCRC >> 8) & 0xff));

			if (_isTraceEnabled)
			{
				LogHelper.Message.AddInfo(">\r\n");
			}

			// An intact reply echoes address and value, 8 bytes.
			return doTransaction(
								_txBuffer,        8,
								_rxBuffer, 8
								);
		}


/*=======================================================================
 *	Write Multiple Register
 *=======================================================================
 *
 *	(7) Request
 *		No.	Start		Size	Description		Value
 *		-	----------	-----	-------------	---------
 *		1	at 0x0000	 1		SLAVE ADDRESS	slaveAdu
 *		2	at 0x0001	 1		FUNCTION CODE	0x10 (fixed)
 *		3	at 0x0002	 2		REGISTER ADDRESS n/a
 *		4	at 0x0004	 2		QUANTITY		N
 *		5	at 0x0006	 1		BYTE COUNT		2*N
 *		6	at 0x0007	2*N		Data-1 .. Data-n
 *		7	at 7+2*N	 2		CRC				n/a
 *
 *	(8) Response ( if Ok )
 *		No.	Start		Size	Description		Value
 *		-	----------	-----	-------------	---------
 *		1	at 0x0000	 1		SLAVE ADDRESS	slaveAdu
 *		2	at 0x0001	 1		FUNCTION CODE	0x10 (fixed)
 *		3	at 0x0002	 2		REGISTER ADDRESS	first register address
 *		4	at 0x0004	 2		QUANTITY		N
 *		5	at 0x0006	 2		CRC
 *
 *	(9) Response ( if Exception )
 *		No.	Start		Size	Description		Value
 *		-	----------	-----	-------------	---------
 *		1	at 0x0000	 1		SLAVE ADDRESS	slaveAdu
 *		2	at 0x0001	 1		FUNCTION CODE	0x90 (fixed)
 *		3	at 0x0002	 1		EXCEPT. CODE	n/a
 *		4	at 0x0003	 2		CRC				n/a
 *
 *	<Exception>
 *		(a) If Specified Address is Illegal, Exception
 *		    will occur and respond
 *
 *=======================================================================
 */
		public bool RequestWriteMultipleRegisters(byte slaveAdu, int addr, int qty, ref int[] val)
		{
			// val must hold at least qty entries.
			if (addr < 0 || addr > 0xffff)
				return false;

			_requestAdu      = slaveAdu;
			_requestAddr     = addr;
			_requestQuantity = qty;
			_requestBusy     = true;
			_responseState   = 0;
			_responseTout    = _RESPONSE_TOUT;

			clearTxBuffer();

			_requestFun      = 0x10;
			if (_isTraceEnabled)
			{
				LogHelper.Message.AddInfo(String.Format("Read Write Registers: ADDR {0} QTY {1} <", addr, qty));
			}

			txBufferAdd(_requestAdu);							// Slave Address
			txBufferAdd(_requestFun);							// Function Code
			txBufferAdd((byte)((_requestAddr     >> 8) & 0xff));// Start Address HIGH_BITE
			txBufferAdd((byte)((_requestAddr     >> 0) & 0xff));// Start Address LOW_BITE
			txBufferAdd(0);								// Quantity HIGH_BITE
			txBufferAdd((byte)((_requestQuantity >> 0) & 0xff));// Quantity LOW_BITE
			// The byte count is 2 * qty in one byte. With MAX_WRITE_QTY 123 the frame is 7 + 246 +
			// 2 = 255 bytes, which fits the 256-byte buffer.
			txBufferAdd((byte)(_requestQuantity * 2));				// Byte NUM

			for (int i=0; i<_requestQuantity; i++)
			{
													// Value for Registers
				txBufferAdd((byte)((val[i]      >> 8) & 0xff));	// Val HIGH_BITE
				txBufferAdd((byte)((val[i]      >> 0) & 0xff));	// Val LOW_BITE
			}

			txBufferAdd_CRC((byte)((_txCRC >> 0) & 0xff));		// CRC
			txBufferAdd_CRC((byte)((_txCRC >> 8) & 0xff));

			// An intact reply echoes address and quantity, 8 bytes.
			return doTransaction(
								_txBuffer, 7 + _requestQuantity*2 + 2,
								_rxBuffer, 8
								);
		}

/*=======================================================================
 *	Read File Record
 *=======================================================================
 *
 *	(10) Request
 *		No.	Start		Size	Description		Value
 *		-	----------	-----	-------------	---------
 *		1	at 0x0000	 1		SLAVE ADDRESS	slaveAdu
 *		2	at 0x0001	 1		FUNCTION CODE	0x14 (fixed)
 *		3	at 0x0002	 1		BYTE COUNT		0x07 (fixed)
 *		4	at 0x0003	 1		REFERENCE TYPE	0x06 (fixed)
 *		5	at 0x0004	 2		FILE NUMBER		n/a
 *		7	at 0x0006	 2		RECORD NUMBER	n/a
 *		9	at 0x0008	 2		RECORD LENGTH	n/a
 *		11	at 0x000A	 2		CRC				n/a
 *
 *	(11) Response ( if Ok )
 *		No.	Start		Size	Description		Value
 *		-	----------	-----	-------------	---------
 *		1	at 0x0000	 1		SLAVE ADDRESS	slaveAdu
 *		2	at 0x0001	 1		FUNCTION CODE	0x14 (fixed)
 *		3	at 0x0002	 1		RESPONSE DATA LENGTH
 *		4	at 0x0003	 1		FILE RESP. LENGTH
 *		5	at 0x0004	 1		REFERENCE TYPE	0x06 (fixed)
 *		6	at 0x0005	 *		DATA
 *		*	at ......	 2		CRC				n/a
 *
 *	(12) Response ( if Exception )
 *		No.	Start		Size	Description		Value
 *		-	----------	-----	-------------	---------
 *		1	at 0x0000	 1		SLAVE ADDRESS	slaveAdu
 *		2	at 0x0001	 1		FUNCTION CODE	0x94 (fixed)
 *		3	at 0x0002	 1		EXCEPT. CODE	n/a
 *		4	at 0x0003	 2		CRC				n/a
 *
 *	<Exception>
 *		(a) If Specified Address is Illegal, Exception
 *		    will occur and respond
 *
 *=======================================================================
 */
		public bool RequestReadFileRecord(byte slaveAdu, int fln, int rec, int qty)
		{
			// Nothing is range-checked here. The file number and record length are sent as a low
			// byte with a 0 high byte, and the record number as 16 bits.
			_requestAdu    = slaveAdu;
			_requestFile   = fln;
			_requestRecord = rec;
			_requestQuantity = qty;
			_requestBusy   = true;
			_responseState = 0;
			_responseTout  = _RESPONSE_TOUT;

			clearTxBuffer();

			_requestFun    = 0x14;
			if (_isTraceEnabled)
			{
				LogHelper.Message.AddInfo(String.Format("Read File: FILE {0} REC {1} QTY {2} <", fln, rec, qty));
			}

			txBufferAdd(_requestAdu);					// Slave Address
			txBufferAdd(_requestFun);					// Function Code
			// 7 = reference type 1 + file 2 + record 2 + length 2.
			txBufferAdd(0x07);					// byte count
			txBufferAdd(0x06);					// reference Type
			txBufferAdd(0);						// file number
			txBufferAdd((byte)(_requestFile));
			txBufferAdd((byte)((_requestRecord     >> 8) & 0xff));
			txBufferAdd((byte)((_requestRecord     >> 0) & 0xff));

			txBufferAdd(0);		// record length
			txBufferAdd((byte)(_requestQuantity));

			txBufferAdd_CRC((byte)((_txCRC >> 0) & 0xff));
			txBufferAdd_CRC((byte)((_txCRC >> 8) & 0xff));
			if (_isTraceEnabled)
			{
				LogHelper.Message.AddInfo("\nFILE<");
			}

			// qty 4 registers waits for 5 + 8 + 2 = 15 bytes.
			return doTransaction(
								_txBuffer, 12,
								_rxBuffer, 5 + _requestQuantity*2 + 2
								);
		}

/*=======================================================================
 *		Response Action
 *=======================================================================
 */
		public int[] ResponseGetData()
		{
			byte bh, bl;
			// Only for read replies. The parser set the data index to 3, the first register.
			// Registers arrive high byte first.
			if (_requestQuantity > 0 && (_requestFun == 0x03 || _requestFun == 0x04))
			{
				int[] wk = new int[_requestQuantity];
				for (int i=0; i<_requestQuantity; i++)
				{
					bh = rxBufferGetData();
					bl = rxBufferGetData();
					wk[i] = (bh<<8) + bl;
				}
				return wk;
			}
			return null;
		}

		public byte[] ResponseGetBytes()
		{
			if (_requestQuantity > 0 && (_requestFun == 0x14))
			{
				// Byte 3 is the file response length, which counts the reference type byte. That
				// leaves length - 1 data bytes, read from index 5.
				int length = _rxBuffer[3] - 1;
				byte[] wk = new byte[length];
				for (int i = 0; i < length; i++)
				{
					wk[i] = rxBufferGetData();
				}
				return wk;
			}
			return null;
		}

		/// <summary>
		/// Each call advances two bytes from the index the parser set. For FC6 and FC16 replies it
		/// starts at 4, so the first call gives the echoed value or quantity.
		/// </summary>
		public bool ResponseGetRegister(ref ushort reg)
		{
			byte bh, bl;
			bh = rxBufferGetData();
			bl = rxBufferGetData();
			reg = (ushort)((bh<<8) + bl);
			return true;
		}

		public bool ResponseGetByte(ref ushort reg)
		{
			reg = rxBufferGetData();
			return true;
		}

/*=======================================================================
 *	Modbus Device Driver : Transaction
 *=======================================================================
 */
		private bool doTransaction(byte[] txbuf, int txsize, byte[] rxbuf, int rxsize)
		{
			// -1 marks "nothing read". A Read that throws leaves it -1 and the transaction ends
			// with false.
			int readsize = -1;
			if (_serialPort != null && _serialPort.IsOpen && txsize > 0)
			{
				// Indexes and CRC are reset before sending so the parser starts at byte 0 of the
				// new reply.
				clearRxBuffer();
				try
				{
					_serialPort.Write(txbuf, 0, txsize);
				}
				catch (Exception e)
				{
					if (_isTraceEnabled)
					{
						LogHelper.Message.AddInfo(String.Format("Request Write Error : {0}", e.Message));
					}
					// A failed write skips the read loop.
					rxsize = -1;
				}

				while (rxsize > 0)
				{
					try
					{
						// Read returns whatever has arrived, so the reply may come in several
						// chunks. Each chunk lands after the previous one and lowers the count
						// still expected.
						readsize = _serialPort.Read(rxbuf, _rxWriteIdx, rxsize);
					}
					catch(Exception e)
					{
						if (_isTraceEnabled)
						{
							LogHelper.Message.AddInfo(String.Format("Response Read Error : {0}", e.Message));
						}
					}
					if (readsize == -1)
					{
						return false;
					}
					//
					if (readsize > 0)
					{
						_rxWriteIdx += readsize;
						rxsize      -= readsize;
						// Reset so a later Read that throws is seen as a failure.
						readsize     = -1;
						if (updateResponseState())
						{
							return true;
						}
						if (!_requestBusy)
						{
							// An exception reply is 5 bytes, shorter than expected, so waiting for
							// the rest would only run into the read timeout.
							return false;					// an exception or a CRC error ends the response
						}
					}
				}
			}
			else
			{
				// Port closed or nothing to send: no reply function is recorded.
				_responseFunction = 0;
			}
			return false;
		}

		/// <summary>
		/// Parses only the bytes added since the last call. States: 0 waits for the slave address,
		/// 1 takes the function code, 2 the byte count, 3 the file response length, 4 counts the
		/// remaining bytes including the CRC. True only for a complete frame with CRC 0 whose
		/// function matches the request.
		/// </summary>
		private bool updateResponseState()
		{
			byte Lbyte;

			while (rxBufferNotEnd())
			{
				Lbyte = rxBufferGet();
				switch (_responseState)
				{
				/*
				 * Start (Wait for)
				 */
				case (0):
					if (_requestBusy && Lbyte == _requestAdu)
					{
						_responseState = 1;					// slave address
					}
					break;
				/*
				 * Selector
				 */
				case (1):
					_responseFunction = Lbyte;
					switch (Lbyte)
					{
					/*
						3	at 0x0002	 1		BYTE Count		2*N
					 */
					case 0x03:		// 3	at 0x0002	 1		BYTE Count		2*N
						// The next byte is the byte count.
						_responseCnt   = 1;						// byte count
						_responseState = 2;						// count occurence
						// First data byte, after address, function and byte count.
						_rxReadDataIdx = 3;
						break;
					case 0x04:		// 3	at 0x0002	 1		BYTE Count		2*N
						_responseCnt   = 1;						// byte count
						_responseState = 2;						// count occurence
						_rxReadDataIdx = 3;
						break;
					//
					case 0x06:
						// Six more bytes follow: address 2, value or quantity 2, CRC 2.
						_responseCnt   = 6;
						_responseState = 4;
						_rxReadDataIdx = 4;
						break;
					//
					case 0x10:
						_responseCnt   = 6;
						_responseState = 4;
						_rxReadDataIdx = 4;
						break;
					//
					case 0x14:
						// Skips the response data length and takes the file response length as the
						// count. 4 registers give a length of 9, so 11 more bytes follow:
						// reference type, 8 data bytes, CRC.
						_responseCnt   = 2;
						_responseState = 3;
						_rxReadDataIdx = 5;
						break;
					//
					case 0x83:		// 83 hex: read holding registers
					case 0x84:		// 84 hex: read       input registers
					case 0x86:		// 86 hex: write single registers
					case 0x90:		// 90 hex: write multiple registers
					case 0x94:
						// Three more bytes follow: exception code and two CRC bytes.
						_responseCnt   = 3;						// adu + function + exception code
						_responseState = 4;
						_rxReadDataIdx = 2;
						break;
					//
					default:
						// An unknown function code restarts the scan for the slave address.
						_responseState = 0;						// go to start
						_responseFunction = 0;
						break;
					}
					break;
				/*
				 * byte count
				 */
				case (2):
					_responseCnt--;
					if (_responseCnt == 0)
					{
						_responseState = 4;						// go to CRC
						// A byte count of 20 leaves 22 more bytes.
						_responseCnt   = Lbyte + 2;				// data size + CRC
					}
					break;
				/*
				 * byte count (byte plus crc)
				 */
				case (3):
					_responseCnt--;
					if (_responseCnt == 0)
					{
						_responseState = 4;						// go to CRC
						_responseCnt   = Lbyte + 2;				// data size + CRC
					}
					break;
				/*
				 * CRC
				 */
				case (4):
					_responseCnt--;
					if (_responseCnt == 0)
					{
						// The frame is complete. Busy is cleared whatever the outcome, which tells
						// doTransaction to stop waiting.
						_responseState = 0;						// go to start
						_responseTout  = 0;						// timeout stop
						_requestBusy   = false;
						//
						if (_rxCRC == 0)
						{
							// Reached only with CRC 0. An exception reply carries the function
							// code + 0x80 and is logged, not returned as success.
							if (_responseFunction == _requestFun)
							{
								if (_isTraceEnabled)
								{
									LogHelper.Message.AddInfo("Response OK");
								}
								return true;
							}
							else if (_responseFunction > 0x80)
							{
								if (_isTraceEnabled)
								{
									LogHelper.Message.AddError(String.Format("Response Exception Error : {0}", _responseFunction.ToString("X2")));
								}
							}
							else
							{
								if (_isTraceEnabled)
								{
									LogHelper.Message.AddError("Response Function Error");
								}
							}
						}
						else
						{
							if (_isTraceEnabled)
							{
								LogHelper.Message.AddInfo("Response CRC Error");
							}
						}
					}
					break;
				}
			}
			return false;
		}
	}
}
