/*
 * Manages a Modbus serial link to a target device and the device model built from it. A connection
 * test opens a port, reads a 7-word schema block, loads it into the TargetDevice and reads each
 * present module's parameters, remembering the port in _lastPort. One-shot reads, writes and
 * executive commands then open that port, issue the request and close it again. While the monitor
 * flag is set, commands and writes are pushed onto queues and the semaphore is released instead of
 * touching the port. Longer jobs (config upload, batch read, firmware option set or reset) share
 * one BackgroundWorker: handlers are attached just before RunWorkerAsync and detached by that
 * job's completion handler.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.ComponentModel;
using System.Threading;
using Seal;
using Seal.Properties;
using Seal.Modbus;
using Seal.Logger;
using System.CodeDom.Compiler;
using System.Windows.Forms;
using System.Diagnostics;
using System.Collections;

namespace Seal.Target
{
	/// <summary>
	/// Foreground calls and background jobs share the single _localModbusPort and _bw, which is why
	/// most entry points check IsBusy or the monitor flag first.
	/// </summary>
	public class TargetConnection
	{
		/// <summary>
		/// Holding register that receives executive command symbols; multi-word commands (action,
		/// RTC/UTC, firmware block) place their extra words in the registers that follow it.
		/// </summary>
		const int REQ_EXE_ADDR = 0x2328;
		const int CMD_EXE_RESET_CONFIG = 0x2328;
		const int CMD_EXE_FW_START = 0xFB00;
		/// <summary>
		/// First word of every block written by sendUpdateBlock.
		/// </summary>
		const int CMD_EXE_FW_WRITE = 0xFB01;
		const int CMD_EXE_FW_END = 0xFB02;

		const long K60_FW_START = 0x1000;
		const long K60_FW_LENGTH = 0x7F000;
		const long K60_FW_INFO = 0x7EFF0;
		const long K64_FW_START = 0x2000;
		const long K64_FW_LENGTH = 0xFE000;
		const long K64_FW_INFO = 0xFDFF0;

		MainForm _mainForm = null;

		TargetDevice _device = null;
		/// <summary>
		/// The only Modbus master used for requests; it is opened per operation and closed
		/// afterwards.
		/// </summary>
		ModbusMasterPort _localModbusPort = null;

		BackgroundWorker _bw;
		/// <summary>
		/// Overwritten by every testConnectionOnPort and by updateConnection; most public
		/// operations refuse to run while it is false.
		/// </summary>
		bool _isDeviceConnect = false;
		/// <summary>
		/// True when the last schema load left the model in SelectOption state; StartDefineSet
		/// requires it and the define completion handlers update it.
		/// </summary>
		bool _isOptionUndef = false;
		/// <summary>
		/// When true, commands, actions and writes are queued instead of sent, and reads return
		/// false. CloseConnection and Remove clear it before cancelling the worker.
		/// </summary>
		bool _isMonitorRunning = false;
		/// <summary>
		/// Port that last loaded a schema; the parameterless openSerialPort opens it, and it is
		/// reset to null on disconnect.
		/// </summary>
		string _lastPort = null;
		/// <summary>
		/// Modbus unit address placed in every request.
		/// </summary>
		byte _localDeviceAdu = 1;

		/// <summary>
		/// Each queued "CTX.EXE.ACTION" entry in _commands has one matching code here, enqueued in
		/// the same order.
		/// </summary>
		Queue<UInt32> _actions;
		/// <summary>
		/// Command names queued while the monitor flag is set.
		/// </summary>
		Queue<string> _commands;
		/// <summary>
		/// Filled by StartBatchRead, drained by background_DoBatchRead, and cleared by the
		/// completion handler so a failed or cancelled batch leaves nothing behind.
		/// </summary>
		Queue<IModbusQueueItem> _read_requests;
		/// <summary>
		/// Writes queued by SendWriteRequest while the monitor flag is set.
		/// </summary>
		Queue<IModbusQueueItem> _write_requests;
		/// <summary>
		/// Set by SendDateTime on every call, including when the command is only queued.
		/// </summary>
		DateTime _syncRtc;
		/// <summary>
		/// 0 sends no erase; 1 sends CTX.EXE.ERASE.LOG before the config writes; 2 ends the upload
		/// with CTX.EXE.ERASE instead of CTX.EXE.RESET.
		/// </summary>
		int _eraseMode;
		/// <summary>
		/// Kept so background_BatchReadCompleted can unsubscribe the same delegate after raising
		/// the event.
		/// </summary>
		TargetModbusConnectionBatchCompleteEventHandler _batchHandler;

		string _firmwarePath = null;
		long _firmwareSize = -1;

		/// <summary>
		/// Static, yet every constructor replaces it with a fresh count-0 semaphore; each queued
		/// command, action or write releases it once.
		/// </summary>
		static Semaphore _monitorSync;

		public event TargetModbusConnectionBatchCompleteEventHandler BatchCompleteEvent;
		/// <summary>
		/// Called from background_BatchReadCompleted with the worker's RunWorkerCompletedEventArgs,
		/// so handlers can cast e to read Error or Cancelled.
		/// </summary>
		protected virtual void OnBatchComplete(EventArgs e)
		{
			if (this.BatchCompleteEvent != null)
				this.BatchCompleteEvent(this, e);
		}

		public bool IsDeviceConnected
		{
			get { return _isDeviceConnect; }
		}

		public bool IsOptionUndef
		{
			get { return _isOptionUndef; }
		}

		public string Port
		{
			get { return _lastPort; }
		}

		public TargetDevice Device
		{
			get { return _device; }
		}

		/// <summary>
		/// Builds the device model, port, worker and queues without opening the port or attaching
		/// any worker handlers.
		/// </summary>
		public TargetConnection(MainForm mainform)
		{
			_mainForm = mainform;

			_device = new TargetDevice(this);

			_localModbusPort = new ModbusMasterPort();
			_bw = new BackgroundWorker();
			_bw.WorkerSupportsCancellation = true;
			_bw.WorkerReportsProgress = true;

            _actions = new Queue<uint>();
            _commands = new Queue<string>();
            _read_requests = new Queue<IModbusQueueItem>();
			_write_requests = new Queue<IModbusQueueItem>();

			// Starts at zero so a waiter blocks until the first Release; releasing past the 99999
			// cap throws SemaphoreFullException.
			_monitorSync = new Semaphore(0, 99999);
		}

		/// <summary>
		/// Runs the full probe on the named port; the port ends closed and _isDeviceConnect holds
		/// the result.
		/// </summary>
		public bool TestConnection(String port)
		{
			return testConnectionOnPort(port);
		}

        public bool UpdateConnection()
        {
            // Short-circuits: the remembered port is re-probed only when already connected and no
            // job holds the worker; a failed probe clears _isDeviceConnect.
            return _isDeviceConnect && _lastPort != null && !_bw.IsBusy && testConnectionOnPort(_lastPort);
        }

        public bool SearchConnection()
		{
			// Ports are tried in reverse sorted order, e.g. COM9 before COM3; the first successful
			// probe wins and leaves its port in _lastPort, while each failed probe clears the
			// connection flag.
			string[] ports = SerialPort.GetPortNames();
            Array.Sort(ports);
            Array.Reverse(ports);
            if (ports != null)
			{
				foreach (String p in ports)
				{
					if (testConnectionOnPort(p))
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Does not touch the port: true marks the device connected and keeps _lastPort, false
		/// marks it disconnected and forgets _lastPort.
		/// </summary>
		public void OpenConnection(bool supported)
		{
			if (supported)
				updateConnection(true);
			else
				updateConnection(false);
		}

		/// <summary>
		/// With a cancellable job running, only cancellation is requested and the job's completion
		/// handler closes the port; otherwise the port is closed here. Either way the state is
		/// marked disconnected at once.
		/// </summary>
		public void CloseConnection()
		{
			if (_bw.WorkerSupportsCancellation && _bw.IsBusy == true)
			{
				_isMonitorRunning = false;
				_bw.CancelAsync();
			}
			else
				closeSerialPort();

			updateConnection(false);
		}

		/// <summary>
		/// Requires CTX and GSM modules and an idle worker. Both modules are read even if the first
		/// read fails, and the result is true only when the port opened and both reads succeeded.
		/// </summary>
		public bool SendReadConfig()
		{
			bool ret = false;
			if (_isDeviceConnect && _device != null && _lastPort != null && _bw.IsBusy == false && _device.CTX != null && _device.GSM != null)
			{
				if (openSerialPort())
				{
					ret = true;
					if (!_device.CTX.ReadParams())
						ret = false;
					if (!_device.GSM.ReadParams())
						ret = false;

					closeSerialPort();
				}
			}

			return ret;
		}

		public bool SendWriteConfig()
		{
			bool ret = false;
			if (_isDeviceConnect && _device != null && _lastPort != null && _bw.IsBusy == false && _device.CTX != null && _device.GSM != null)
			{
				if (openSerialPort())
				{

					// Short-circuit order: GSM parameters are written only after the CTX IMSI
					// reset succeeds, and SAVE.CONFIG is sent only when both succeed.
					if (_device.CTX.ResetImsiParam() && _device.GSM.WriteParams())
					{
						ret = true;
						sendWriteSingleRequest(ModbusEntityTable.HoldingRegister, REQ_EXE_ADDR, _device.GetExecCommandSymbol("CTX.EXE.SAVE.CONFIG"));
					}

					// RESET is sent whether or not the save happened, and its result does not
					// affect the return value.
					sendWriteSingleRequest(ModbusEntityTable.HoldingRegister, REQ_EXE_ADDR, _device.GetExecCommandSymbol("CTX.EXE.RESET"));

					closeSerialPort();
				}
			}
			return ret;
		}

		public void StartConfigUpload(bool eraselogs)
		{
			if (_isDeviceConnect && _device != null && _lastPort != null && _bw.IsBusy == false)
			{
				// A symbol of 0 means the device has no such command: mode 2 if CTX.EXE.ERASE
				// exists, else mode 1 if CTX.EXE.RESET.CONFIG exists, else 0.
				if (eraselogs)
				{
					if (_device.GetExecCommandSymbol("CTX.EXE.ERASE") != 0)
						_eraseMode = 2;
					else if (_device.GetExecCommandSymbol("CTX.EXE.RESET.CONFIG") != 0)
						_eraseMode = 1;
					else
						_eraseMode = 0;
				}
				else
					_eraseMode = 0;

				_bw.WorkerReportsProgress = true;
				_bw.WorkerSupportsCancellation = true;
				// The IsBusy guard keeps just one job's handler set attached at a time;
				// background_ConfigCompleted detaches these three.
				_bw.DoWork += new DoWorkEventHandler(background_DoConfig);
				_bw.ProgressChanged += new ProgressChangedEventHandler(background_ConfigProgressChanged);
				_bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(background_ConfigCompleted);
				_bw.RunWorkerAsync();
			}
		}

		public void StartBatchRead(string message, List<ModbusTagRequest> regs, TargetModbusConnectionBatchCompleteEventHandler handler)
		{
			if (_isDeviceConnect && _lastPort != null && _bw.IsBusy == false)
			{
				// If the guard fails nothing is queued and the handler is not subscribed.
				foreach (ModbusTagRequest request in regs)
					_read_requests.Enqueue(request);
				_batchHandler = handler;
				BatchCompleteEvent += handler;

				_bw.WorkerReportsProgress = true;
				_bw.WorkerSupportsCancellation = true;
				_bw.DoWork += new DoWorkEventHandler(background_DoBatchRead);
				_bw.ProgressChanged += new ProgressChangedEventHandler(background_BatchReadProgressChanged);
				_bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(background_BatchReadCompleted);
				_bw.RunWorkerAsync();
			}
		}


		public void StartDefineSet()
		{
			// Only allowed while the option is undefined; cancellation is switched off for this
			// job, so AbortBackgroundWork does not stop it.
			if (_isDeviceConnect && _isOptionUndef && _lastPort != null && _bw.IsBusy == false)
			{
				_bw.WorkerReportsProgress = true;
				_bw.WorkerSupportsCancellation = false;
				_bw.DoWork += new DoWorkEventHandler(background_DoDefineSet);
				_bw.ProgressChanged += new ProgressChangedEventHandler(background_DefineProgressChanged);
				_bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(background_DefineSetCompleted);
				_bw.RunWorkerAsync();
			}
		}

		/// <summary>
		/// Same sequence as StartDefineSet, but with no requirement on the option state.
		/// </summary>
		public void StartDefineReset()
		{
			if (_isDeviceConnect && _lastPort != null && _bw.IsBusy == false)
			{
				_bw.WorkerReportsProgress = true;
				_bw.WorkerSupportsCancellation = false;
				_bw.DoWork += new DoWorkEventHandler(background_DoDefineReset);
				_bw.ProgressChanged += new ProgressChangedEventHandler(background_DefineProgressChanged);
				_bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(background_DefineResetCompleted);
				_bw.RunWorkerAsync();
			}
		}

		/// <summary>
		/// Only signals; config upload and batch read check CancellationPending between requests,
		/// and their completion handlers close the port.
		/// </summary>
		public void AbortBackgroundWork()
		{
			if (_bw.WorkerSupportsCancellation && _bw.IsBusy == true)
				_bw.CancelAsync();
		}

		/// <summary>
		/// Unlike SendReadRequest it neither opens nor closes the port. Refused while monitoring;
		/// the delay is applied only after a successful read.
		/// </summary>
		public bool QueueReadRequest(IModbusQueueItem request, int delay = 0)
		{
			bool ret = false;
			if (request != null && !_isMonitorRunning)
			{
				int[] data = sendReadRequest(request.RequestEntity, request.RequestAddress, request.RequestQuantity);
				if (data != null && data.Length > 0)
				{
					request.SetReadBuffer(ref data);
					if (request.IsChanged)
						request.NotifyUpdate();

					ret = true;

					if (delay > 0)
                        Thread.Sleep(delay);
				}
			}

			return ret;
		}

        /// <summary>
        /// Always writes holding registers whatever RequestEntity says, without opening or closing
        /// the port; the delay applies whether or not the write succeeded.
        /// </summary>
        public bool QueueWriteRequest(IModbusQueueItem request, int delay = 0)
        {
            bool ret = false;
            if (request != null && !_isMonitorRunning)
            {
                ret = sendWriteMultipleRequest(ModbusEntityTable.HoldingRegister, request.RequestAddress, request.RequestQuantity, request.GetWriteBuffer());

                if (delay > 0)
                    Thread.Sleep(delay);
            }

            return ret;
        }

        public bool SendCommand(string cmd)
		{
			bool ret = false;

			if (cmd != null)
            {
                // Commands that need extra data words are rejected here and must go through
                // SendCommandAction or SendDateTime.
                if (cmd != "CTX.EXE.ACTION" && cmd != "CTX.EXE.SET.RTC" && cmd != "CTX.EXE.SET.UTC")
                {
                    if (_isMonitorRunning)
                    {
                        // While monitoring, true means only that the command was queued; no device
                        // contact happens here.
                        _commands.Enqueue(cmd);
                        _monitorSync.Release();
                        ret = true;
                    }
                    else if (openSerialPort())
                    {
                        ret = sendWriteSingleRequest(ModbusEntityTable.HoldingRegister, REQ_EXE_ADDR, _device.GetExecCommandSymbol(cmd));
                        closeSerialPort();
                    }
                }
            }
			return ret;
		}

		public bool SendCommandAction(UInt32 act)
		{
			bool ret = false;
			if (act != 0)
			{
				if (_isMonitorRunning)
				{
					_actions.Enqueue(act);
					_commands.Enqueue("CTX.EXE.ACTION");
					_monitorSync.Release();
					ret = true;
				}
				else if (openSerialPort())
				{
					// Three words from REQ_EXE_ADDR: the ACTION symbol, then the 32-bit action low
					// word first; e.g. act 0x00012345 sends 0x2345 then 0x0001.
					int[] data = { _device.GetExecCommandSymbol("CTX.EXE.ACTION"), (int)(act & 0x0000FFFF), (int)((act & 0xFFFF0000) >> 16) } ;
					ret = sendWriteMultipleRequest(ModbusEntityTable.HoldingRegister, REQ_EXE_ADDR, data.Length, data);
					closeSerialPort();
				}
			}
			return ret;
		}

		public bool SendReadRequest(ModbusTagRequest request)
		{
			bool ret = false;
			// Opens the port, reads, stores the buffer, notifies only if the value changed, then
			// closes; refused while monitoring.
			if (request != null && !_isMonitorRunning)
			{
				if (openSerialPort())
				{
					int[] data = sendReadRequest(request.RequestEntity, request.RequestAddress, request.RequestQuantity);
					if (data != null && data.Length > 0)
					{
						request.SetReadBuffer(ref data);
						if (request.IsChanged)
							request.NotifyUpdate();

						ret = true;
					}
					closeSerialPort();
				}
			}

			return ret;
		}

		public bool SendWriteRequest(ModbusTagRequest request)
		{
			bool ret = false;
			if (request != null)
			{
				// Unlike reads, writes are accepted while monitoring and queued for later.
				if (_isMonitorRunning)
				{
					_write_requests.Enqueue(request);
					_monitorSync.Release();
					ret = true;
				}
				else if (openSerialPort())
				{
					ret = sendWriteMultipleRequest(ModbusEntityTable.HoldingRegister, request.RequestAddress, request.RequestQuantity, request.GetWriteBuffer());
					closeSerialPort();
				}
			}
			return ret;
		}

		public bool SendDateTime(DateTime datetime)
		{
			bool ret = false;
            _syncRtc = datetime;

			// A non-zero UTC symbol selects the UTC form, which sends the time converted by
			// ToUniversalTime (an Unspecified Kind is treated as local); the RTC form sends it as
			// given.
			if (_device.GetExecCommandSymbol("CTX.EXE.SET.UTC") != 0)
			{
                if (_isMonitorRunning)
                {
                    _commands.Enqueue("CTX.EXE.SET.UTC");
                    _monitorSync.Release();
                    ret = true;
                }
                else if (openSerialPort())
                {

                    // Five words: command, year, month, day low byte plus hour high byte, minute
                    // low plus second high; e.g. day 7 at 14:05:30 gives 7 + (14<<8) = 3591 and 5
                    // + (30<<8) = 7685.
                    int[] data = { _device.GetExecCommandSymbol("CTX.EXE.SET.UTC"), _syncRtc.ToUniversalTime().Year, _syncRtc.ToUniversalTime().Month, _syncRtc.ToUniversalTime().Day + (_syncRtc.ToUniversalTime().Hour << 8), _syncRtc.ToUniversalTime().Minute + (_syncRtc.ToUniversalTime().Second << 8) };
                    ret = sendWriteMultipleRequest(ModbusEntityTable.HoldingRegister, REQ_EXE_ADDR, data.Length, data);
                    closeSerialPort();
                }
            }
            else
            {
                if (_isMonitorRunning)
                {
                    _commands.Enqueue("CTX.EXE.SET.RTC");
                    _monitorSync.Release();
                    ret = true;
                }
                else if (openSerialPort())
                {
                    int[] data = { _device.GetExecCommandSymbol("CTX.EXE.SET.RTC"), _syncRtc.Year, _syncRtc.Month, _syncRtc.Day + (_syncRtc.Hour << 8), _syncRtc.Minute + (_syncRtc.Second << 8) };
                    ret = sendWriteMultipleRequest(ModbusEntityTable.HoldingRegister, REQ_EXE_ADDR, data.Length, data);
                    closeSerialPort();
                }
            }

			return ret;
		}


		/// <summary>
		/// Cancels a cancellable running job, drops the worker, closes an open port, removes the
		/// device and releases the form; afterwards _bw and _device are null, so the object cannot
		/// run further operations.
		/// </summary>
		public void Remove()
		{
			if (_bw != null)
			{
				if (_bw.WorkerSupportsCancellation && _bw.IsBusy == true)
				{
					_isMonitorRunning = false;
					_bw.CancelAsync();
				}

				_bw = null;
			}

			if (_localModbusPort != null && _localModbusPort.IsOpen)
			{
				closeSerialPort();
			}

			if (_device != null)
			{
				_device.Remove();
				_device = null;
			}

			_mainForm = null;
		}

		#region methods

		/// <summary>
		/// Success needs at least one of CTX, APP or GSM present and every present module read;
		/// e.g. CTX and GSM present with the GSM read failing gives nb_mod 2, nb_mod_ok 1, false.
		/// </summary>
		private bool testConnectionOnPort(string port)
		{
			bool ret = false;
			if (_localModbusPort != null)
			{
				// A port left open is closed first so the requested one is opened fresh.
				if (_localModbusPort.IsOpen) closeSerialPort();
                if (openSerialPort(port))
				{
					int nb_mod = 0, nb_mod_ok = 0;
					int[] dataCTX = sendReadRequest(ModbusEntityTable.HoldingRegister, 0, 7);
					if (_device.LoadSchema(dataCTX))
					{

						// The port is remembered as soon as the schema loads, even if module reads
						// then fail.
						_lastPort = port;

						_isOptionUndef = _device.ModelState == DeviceModelState.SelectOption;

						if (_device.CTX != null)
						{
							nb_mod++;
							if (_device.CTX.ReadParams())
								nb_mod_ok++;
						}

						if (_device.APP != null) 
						{
							nb_mod++;
							if (_device.APP.ReadParams())
								nb_mod_ok++;
						}

                        if (_device.GSM != null)
						{
							nb_mod++;
							if (_device.GSM.ReadParams())
								nb_mod_ok++;
						}
					}
					closeSerialPort();
					// If LoadSchema fails both counters stay 0 and the probe fails.
					ret = nb_mod > 0 && nb_mod == nb_mod_ok;
				}
			}

            // Every probe overwrites the flag, so failing on another port disconnects a previously
            // found device.
            _isDeviceConnect = ret;
            return ret;
		}

		private void updateConnection(bool connect)
		{
			if (connect)
				_isDeviceConnect = true;
			else
			{
				_isDeviceConnect = false;
				_lastPort = null;
			}
		}

		private bool openSerialPort()
		{
			// Reuses an open port; otherwise opens _lastPort through the one-argument Open,
			// whereas the probe overload passes 115200 baud, 8 data bits, no parity, one stop bit.
			if (_localModbusPort.IsOpen) return true;

			if (_localModbusPort.Open(_lastPort))
				return true;

			return false;
		}

		private bool openSerialPort(string port)
		{
			bool ret = false;
			if (_localModbusPort != null)
			{
				// Success is judged by IsOpen after the call, not by Open's return value.
				_localModbusPort.Open(port, 115200, 8, Parity.None, StopBits.One);
				if (_localModbusPort.IsOpen)
					ret = true;
			}
			return ret;
		}

		private int[] sendReadRequest(ModbusEntityTable table, int addr, int qty)
		{
			// Null is returned for any table other than holding or input registers and for a
			// failed request; callers treat null or empty as failure.
			int[] data = null;
			if (_localModbusPort != null)
			{
				if (table == ModbusEntityTable.HoldingRegister)
				{
					if (_localModbusPort.RequestReadHoldingRegisters(_localDeviceAdu, addr, qty))
						data = _localModbusPort.ResponseGetData();
				}
				else if (table == ModbusEntityTable.InputRegister)
				{
					if (_localModbusPort.RequestReadInputRegisters(_localDeviceAdu, addr, qty))
						data = _localModbusPort.ResponseGetData();
				}
			}
			return data;
		}

		/*Does not handle MODBUS Exception */
		private bool sendWriteSingleRequest(ModbusEntityTable table, int addr, int value)
		{
			// Only holding registers are written; any other table returns false.
			if (_localModbusPort != null)
			{
				if (table == ModbusEntityTable.HoldingRegister)
				{
					if (_localModbusPort.RequestWriteSingleRegister(_localDeviceAdu, addr, value))
						return true;
				}
			}
			return false;
		}

		/*Does not handle MODBUS Exception */
		private bool sendWriteMultipleRequest(ModbusEntityTable table, int addr, int qty, int[] values)
		{
			// qty is passed through unchanged; callers pass the buffer length or the request's own
			// quantity.
			if (_localModbusPort != null)
			{
				if (table == ModbusEntityTable.HoldingRegister)
				{
					if (_localModbusPort.RequestWriteMultipleRegisters(_localDeviceAdu, addr, qty, ref values))
					return true;
				}
			}
			return false;
		}

		/* send the bloc content only if there is one data set in */
		private bool sendUpdateBlock(int addr, int chunkidx, byte[] chunk)
		{
			bool isEmpty = true;
            int data = 0xFFFF;
			// Three header words plus 64 data words built from 128 bytes, so chunk must hold at
			// least chunkidx + 128 bytes.
			int[] cmd_data = new int[3+64];

			cmd_data[0] = CMD_EXE_FW_WRITE;
			// On a little-endian host b[0] is the least significant byte, so word 1 is the low
			// half of addr and word 2 the high; e.g. 0x00012000 gives 0x2000, 0x0001.
			byte[] b = BitConverter.GetBytes(addr);
			cmd_data[1] = (b[1] << 8) + b[0];
			cmd_data[2] = (b[3] << 8) + b[2];

			for (int i = 0; i < 64; ++i)
			{
				// First byte becomes the high byte, e.g. 0x12, 0x34 gives 0x1234; chunkidx is a
				// parameter copy, so the caller's index does not advance.
				data = chunk[chunkidx++] << 8;
				data += chunk[chunkidx++] & 0xFF;
				if (data != 0xFFFF) isEmpty = false;
                cmd_data[i+3] = data;
			}

			// A block whose 64 words are all 0xFFFF is not sent and counts as success.
			if (isEmpty) return true;

			if (_localModbusPort != null)
			{
				if (_localModbusPort.RequestWriteMultipleRegisters(_localDeviceAdu, REQ_EXE_ADDR, 3+64, ref cmd_data))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Returns false only when the port exists but is already closed; an exception from Close
		/// goes to debug output and still returns true.
		/// </summary>
		private bool closeSerialPort()
		{
			if (_localModbusPort != null)
			{
				if (_localModbusPort.IsOpen)
				{
					try
					{
						_localModbusPort.Close();
					}
					catch (System.Exception ex)
					{
						Debug.WriteLine(ex);
					}
				}
				else
					return false;
			}
			return true;
		}

		#endregion // Methods

		#region Background_Thread_Upload_Config

		// Open -> Send All writes -> Close
		// Do not read device EEPROM, only MEMORY block
		private void background_DoConfig(object sender, DoWorkEventArgs e)
		{
			BackgroundWorker worker = sender as BackgroundWorker;
            List<ModbusTagRequest> requests =  _device.GetConfigRequests();
            if (requests != null && requests.Count > 0)
                {
				int totRequest = requests.Count;
				int nbRequest = 0;

				worker.ReportProgress(0);

				if (!openSerialPort()) throw new Exception(Resources.TargetCommError);

                // Fixed 500 ms gaps before and after RESET.CONFIG.
                Thread.Sleep(500);

                if (!sendWriteSingleRequest(ModbusEntityTable.HoldingRegister, REQ_EXE_ADDR, _device.GetExecCommandSymbol("CTX.EXE.RESET.CONFIG"))) throw new Exception(Resources.TargetCommSendingError);

                Thread.Sleep(500);

                if (_eraseMode == 1)
                {
                    if (!sendWriteSingleRequest(ModbusEntityTable.HoldingRegister, REQ_EXE_ADDR, _device.GetExecCommandSymbol("CTX.EXE.ERASE.LOG"))) throw new Exception(Resources.TargetCommSendingError);
                    // Mode 1 waits 15 s in 30 steps of 500 ms, reporting (c*100+15)/30: 0 at c=0,
                    // 50 at c=15, 97 at c=29.
                    for (int c = 0; c < 30; ++c)
                    {
                        Thread.Sleep(500);
                        worker.ReportProgress((c*100+15)/30);
                    }
                }

                foreach (ModbusTagRequest request in requests)
				{
					if (worker.CancellationPending)
					{
						e.Cancel = true;
						break;
					}

					if (sendWriteMultipleRequest(request.RequestEntity, request.RequestAddress, request.RequestQuantity, request.GetWriteBuffer()))
					{
						nbRequest++;
						// Adding totRequest/2 rounds to the nearest percent, e.g. 1 of 3 gives
						// (100+1)/3 = 33 and 2 of 3 gives 67.
						worker.ReportProgress((nbRequest * 100 + (totRequest/2)) / totRequest); 
					}
					else
						throw new Exception(Resources.TargetCommSendingError + " : " + request.Name);
				}

				// On cancellation the save and final command are skipped, but the port is still
				// closed and the list cleared.
				if (!e.Cancel)
				{

					if (!sendWriteSingleRequest(ModbusEntityTable.HoldingRegister, REQ_EXE_ADDR, _device.GetExecCommandSymbol("CTX.EXE.SAVE.CONFIG"))) throw new Exception(Resources.TargetCommSendingError);

					if (_eraseMode == 2)
					{
						if (!sendWriteSingleRequest(ModbusEntityTable.HoldingRegister, REQ_EXE_ADDR, _device.GetExecCommandSymbol("CTX.EXE.ERASE"))) throw new Exception(Resources.TargetCommSendingError);
					}
					else
					{
						if (!sendWriteSingleRequest(ModbusEntityTable.HoldingRegister, REQ_EXE_ADDR, _device.GetExecCommandSymbol("CTX.EXE.RESET"))) throw new Exception(Resources.TargetCommSendingError);
					}

				}
				closeSerialPort();

				requests.Clear();
			}
		}

		private void background_ConfigProgressChanged(object sender, ProgressChangedEventArgs e)
		{
		}

		/// <summary>
		/// Runs on the thread that started the worker; removes this job's handlers so the next
		/// Start method can attach its own, and closes the port on every outcome.
		/// </summary>
		private void background_ConfigCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			BackgroundWorker worker = sender as BackgroundWorker;
			if (e.Error != null)
			{
				LogHelper.Message.AddError(e.Error.Message);
				closeSerialPort();
			}

			// A new delegate instance removes the attached one because delegate equality compares
			// target and method.
			worker.DoWork -= new DoWorkEventHandler(background_DoConfig);
			worker.ProgressChanged -= new ProgressChangedEventHandler(background_ConfigProgressChanged);
			worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(background_ConfigCompleted);

			closeSerialPort();
		}

		#endregion  // bg_thread_Config

		#region Background_Thread_Define

		// Open -> Send write FW OPTION -> Send Command Save Config -> Reset -> Close
		// Do not read device EEPROM, only MEMORY block
		private void background_DoDefineSet(object sender, DoWorkEventArgs e)
		{
			BackgroundWorker worker = sender as BackgroundWorker;

			if (_device != null)
			{
				ModbusTagRequest request = _device.CTX.GetFwOptionRequest();

				if (request != null)
				{

                    worker.ReportProgress(0);

                    if (!openSerialPort()) throw new Exception(Resources.TargetCommError);

					if (!sendWriteSingleRequest(request.RequestEntity, request.RequestAddress, TargetDevice.FW_OPTION_BOAT)) throw new Exception(Resources.TargetCommSendingError);
					worker.ReportProgress(25);
					if (!sendWriteSingleRequest(ModbusEntityTable.HoldingRegister, REQ_EXE_ADDR, _device.GetExecCommandSymbol("CTX.EXE.SAVE.CONFIG"))) throw new Exception(Resources.TargetCommSendingError);
					worker.ReportProgress(50);
					if (!sendWriteSingleRequest(ModbusEntityTable.HoldingRegister, REQ_EXE_ADDR, _device.GetExecCommandSymbol("CTX.EXE.RESET"))) throw new Exception(Resources.TargetCommSendingError);
					worker.ReportProgress(75);
					closeSerialPort();

                    Thread.Sleep(1000);
                    worker.ReportProgress(80);
                    Thread.Sleep(1000);
                    worker.ReportProgress(90);
                    Thread.Sleep(1000);
                    worker.ReportProgress(100);
				}
			}
		}

		/// <summary>
		/// Same steps as DefineSet but writes 0 to the option register, and runs only when the
		/// device reports a selected target.
		/// </summary>
		private void background_DoDefineReset(object sender, DoWorkEventArgs e)
		{
			BackgroundWorker worker = sender as BackgroundWorker;
			if (_device.IsTargetSelected)
			{

				ModbusTagRequest request = _device.CTX.GetFwOptionRequest();

				if (request != null)
				{

                    worker.ReportProgress(0);

                    if (!openSerialPort()) throw new Exception(Resources.TargetCommError);

					if (!sendWriteSingleRequest(request.RequestEntity, request.RequestAddress, 0/*reset*/)) throw new Exception(Resources.TargetCommSendingError);
					worker.ReportProgress(25);
					if (!sendWriteSingleRequest(ModbusEntityTable.HoldingRegister, REQ_EXE_ADDR, _device.GetExecCommandSymbol("CTX.EXE.SAVE.CONFIG"))) throw new Exception(Resources.TargetCommSendingError);
					worker.ReportProgress(50);
					if (!sendWriteSingleRequest(ModbusEntityTable.HoldingRegister, REQ_EXE_ADDR, _device.GetExecCommandSymbol("CTX.EXE.RESET"))) throw new Exception(Resources.TargetCommSendingError);
					worker.ReportProgress(75);
					closeSerialPort();

                    Thread.Sleep(1000);
                    worker.ReportProgress(80);
                    Thread.Sleep(1000);
                    worker.ReportProgress(90);
                    Thread.Sleep(1000);
                    worker.ReportProgress(100);
				}
			}
		}

		private void background_DefineProgressChanged(object sender, ProgressChangedEventArgs e)
		{
		}

		/// <summary>
		/// _isOptionUndef is cleared only on success; the port is closed either way.
		/// </summary>
		private void background_DefineSetCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			BackgroundWorker worker = sender as BackgroundWorker;
			if (e.Error != null)
				LogHelper.Message.AddError(e.Error.Message);
			else
				_isOptionUndef = false;

			worker.DoWork -= new DoWorkEventHandler(background_DoDefineSet);
			worker.ProgressChanged -= new ProgressChangedEventHandler(background_DefineProgressChanged);
			worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(background_DefineSetCompleted);
			closeSerialPort();
		}

		private void background_DefineResetCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			BackgroundWorker worker = sender as BackgroundWorker;
			worker.DoWork -= new DoWorkEventHandler(background_DoDefineReset);
			worker.ProgressChanged -= new ProgressChangedEventHandler(background_DefineProgressChanged);
			worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(background_DefineResetCompleted);

			closeSerialPort();
			// Success sets _isOptionUndef, so StartDefineSet is allowed again.
			if (e.Error != null)
				LogHelper.Message.AddError(e.Error.Message);
			else
				_isOptionUndef = true;
		}

		#endregion  // bg_thread_define


		#region Background_Thread_BatchRead

		// Open -> Read registers as fast as possible -> Update Views -> Close
		// Do not read device EEPROM, only MEMORY block
		private void background_DoBatchRead(object sender, DoWorkEventArgs e)
		{
			BackgroundWorker worker = sender as BackgroundWorker;
			int totRequest;
			int nbRequest = 0;

			if (_read_requests != null && _read_requests.Count > 0)
			{
				if (!openSerialPort()) throw new Exception(Resources.TargetCommError);
				totRequest = _read_requests.Count;
				nbRequest = 0;
				worker.ReportProgress(0);

				#region execution only request until all inputRequest is done

				// e.Cancel ends the loop at the next check, so cancellation takes effect between
				// requests.
				while (!e.Cancel && _read_requests.Count > 0)
				{
					if (worker.CancellationPending)
					{
						e.Cancel = true;
					}
					else
					{
						IModbusQueueItem qitem = _read_requests.Dequeue();

						int[] data = sendReadRequest(qitem.RequestEntity, qitem.RequestAddress, qitem.RequestQuantity);
						if (data != null && data.Length > 0)
						{
							qitem.SetReadBuffer(ref data);
							nbRequest++;
							worker.ReportProgress((nbRequest*100+(totRequest/2))/totRequest, qitem);
						}
						else
							throw new Exception(Resources.TargetCommSendingError);
					}
				}
				// Final report carries null state, which the progress handler ignores.
				worker.ReportProgress(100, null);
				#endregion  //execution

				closeSerialPort();
			}
		}

		private void background_BatchReadProgressChanged(object sender, ProgressChangedEventArgs e)
		{
            // Runs on the thread that started the worker, so NotifyUpdate subscribers run there;
            // only changed values notify.
            ModbusTagRequest request = (ModbusTagRequest)e.UserState;
            if (request != null && request.IsChanged) request.NotifyUpdate();
		}

		/// <summary>
		/// Order: log any error, clear leftover requests, raise BatchCompleteEvent, unsubscribe the
		/// batch handler so it fires once per batch, then detach worker handlers and close the
		/// port.
		/// </summary>
		private void background_BatchReadCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			BackgroundWorker worker = sender as BackgroundWorker;
			if (e.Error != null)
				LogHelper.Message.AddError(e.Error.Message);
			_read_requests.Clear();
			OnBatchComplete(e);
			BatchCompleteEvent -= _batchHandler;

			worker.DoWork -= new DoWorkEventHandler(background_DoBatchRead);
			worker.ProgressChanged -= new ProgressChangedEventHandler(background_BatchReadProgressChanged);
			worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(background_BatchReadCompleted);
			closeSerialPort();
		}

		#endregion
	}
}
