using System;
using System.Windows.Forms;

using Seal.Schema;

namespace Seal.Target {

public class TargetDevice {
	public static int FW_OPTION_BOAT = 1;
	public static int FW_OPTION_BOAT_WR = 2;

	private static char[] _url_illegal_chars = { ' ', '!', '"', '#', '$', '%', '&', '\'', '<', '>' };
	private static char[] _xml_illegal_chars = { '"', '&', '\'', '<', '>' };

	// ---------------------------------------------------------------------

	private TargetConnection _connection;
	private SchemaModel _schemaModel;

	private CtxAdapter _adapterCtx;
	private GsmAdapter _adapterGsm;
	private AppAdapter _adapterApp;

	public bool IsBootloaderReady = false;
	public DeviceFirmwareState FirmwareState;
	public DeviceModelState ModelState;

	public string MAC = null;
	public string PSW_ID = null;
	public string APPLICATION_NAME = null;
	public string DEVICE_NAME = null;

	public System.Guid BUILD_GUID {
		get {
			return _adapterApp != null ? _adapterApp.BUILD_GUID : System.Guid.Empty;
		}
	}

	public string MODEM_IMEI {
		get {
			return _adapterCtx != null ? _adapterCtx.MODEM_IMEI : null;
		}
	}

	public string SIM_ICCID {
		get {
			return _adapterCtx != null ? _adapterCtx.SIM_ICCID : null;
		}
	}

	public string SIM_IMSI {
		get {
			return _adapterCtx != null ? _adapterCtx.SIM_IMSI : null;
		}
	}

	public CtxAdapter CTX { get { return _adapterCtx; } }
	public AppAdapter APP { get { return _adapterApp; } }
	public GsmAdapter GSM { get { return _adapterGsm; } }

	public bool IsTargetSelected { get { return _schemaModel != null && _schemaModel.IsLegal; } }
	public SchemaModel TargetSchema { get { return _schemaModel; } }
	public SchemaInfoCode TargetSchemaInfo { get { return _schemaModel != null && _schemaModel.Header != null ? _schemaModel.Header.Info : null; } }

	/// <summary>
	/// Returns 0 when any link is missing, the same value LoadSchema treats as "select option".
	/// </summary>
	public int TargetModelOption {
		get {
			return _schemaModel != null
				&& _schemaModel.Header != null
				&& _schemaModel.Header.Info != null
				? _schemaModel.Header.Info.FW_OPTION : 0;
		}
	}

	public int BOOT_CODE = 0;

	// ---------------------------------------------------------------------

	public TargetDevice(TargetConnection connection) {
		this._connection = connection;
		this.BOOT_CODE = 0;
	}

	// ---------------------------------------------------------------------

	public static bool IsValidServerName(string text, bool nullable = true) {
		// Null or empty text yields the nullable flag; otherwise any listed character rejects it.
		return string.IsNullOrEmpty(text) ? nullable : text.IndexOfAny(_url_illegal_chars) == -1;
	}

	public static bool IsSafeXMLString(string text, bool nullable = true) {
		return string.IsNullOrEmpty(text) ? nullable : text.IndexOfAny(_xml_illegal_chars) == -1;
	}

	// ---------------------------------------------------------------------

	public bool LoadSchema(int[] values) {
		// Exactly seven values are required: six schema info fields and the boot code. Any other
		// length, or null, changes nothing and returns false.
		if (values != null && values.Length == 7) {
			SchemaInfoCode dataInfo = new SchemaInfoCode();
			dataInfo.HW_CODE = values[0];
			dataInfo.FW_CODE = values[1];
			dataInfo.FW_REVISION = values[2];
			dataInfo.FW_BUILD = values[3];
			dataInfo.FW_MODEL = values[4];
			dataInfo.OPTIONS = values[5];

			// BOOT_CODE is kept even when the schema load below fails.
			this.BOOT_CODE = values[6];

			// The previous schema is dropped before the new file is tried, so a failed load leaves
			// no schema and no adapters rather than the old ones.
			if(this._schemaModel != null) {
				this._schemaModel.Remove();
				this._schemaModel = null;
				this._adapterCtx = null;
				this._adapterApp = null;
				this._adapterGsm = null;
			}

			// The file name pads code, revision and model to four digits but leaves the option
			// unpadded, e.g. FW_CODE 12, FW_REVISION 3, FW_MODEL 7, FW_OPTION 1 gives
			// "target_0012_0003_0007_1.xml".
			string filename = string.Format("target_{0}_{1}_{2}_{3}.xml", dataInfo.FW_CODE.ToString("D4"), dataInfo.FW_REVISION.ToString("D4"), dataInfo.FW_MODEL.ToString("D4"), dataInfo.FW_OPTION.ToString());
			if (!initializeSchema(filename))
				return false;

			int cmp = this._schemaModel.CompareOptions(dataInfo);
			// An option of 0 yields SelectOption whatever the comparison says. Any comparison
			// result not listed here, including 0, -1 or positive values, counts as Compatible.
			this.ModelState = dataInfo.FW_OPTION == 0 ? DeviceModelState.SelectOption
				: cmp == -5 || cmp == -4 ? DeviceModelState.IncompatibleMachine
				: cmp == -3 ? DeviceModelState.IncompatibleModel
				: cmp == -2 ? DeviceModelState.IncompatibleOption
				: cmp == -6 ? DeviceModelState.Error
				: DeviceModelState.Compatible;
			return true;
		}
		return false;
	}

	public int GetExecCommandSymbol(string symbol) {
		// Only the low 16 bits are kept, e.g. 0x00120034 gives 0x34 (52). Without a schema the
		// result is 0.
		return this._schemaModel != null ? (int)(this._schemaModel.GetSymbolValue(symbol) & 0xffff) : 0;
	}

	public uint GetSymbolValue(string symbol) {
		return this._schemaModel != null
			? this._schemaModel.GetSymbolValue(symbol) : 0;
	}

	public void SetRtuModelTagValue(string label, string value) {
		if (this._schemaModel != null) {
			this._schemaModel.SetTagValue(label, value);
		}
	}

	public string GetRtuModelTagValue(string label) {
		return this._schemaModel != null
			? this._schemaModel.GetTagValue(label)
			: "UNDEF";
	}

	public bool TryGetRtuModelTagValueU32(string label, out uint value) {
		if (this._schemaModel != null) {
			return this._schemaModel.TryGetTagValueU32(label, out value);
		}
		else {
			value = 0;
			return false;
		}
	}

	public bool TryGetRtuModelTagValueS32(string label, out int value) {
		if (this._schemaModel != null) {
			return this._schemaModel.TryGetTagValueS32(label, out value);
		}
		else {
			value = 0;
			return false;
		}
	}

	public bool TryGetRtuModelTagValueF32(string label, out float value) {
		if (this._schemaModel != null) {
			return this._schemaModel.TryGetTagValueF32(label, out value);
		}
		else {
			value = 0;
			return false;
		}
	}

	public bool TryGetRtuModelTagValueIpAddress(string label, out string value) {
		if (this._schemaModel != null) {
			return this._schemaModel.TryGetTagValueIpAddress(label, out value);
		}
		else {
			value = null;
			return false;
		}
	}

	public bool TryGetRtuModelTagValueLString(string label, out string value) {
		if (this._schemaModel != null) {
			return this._schemaModel.TryGetTagValueLString(label, out value);
		}
		else {
			value = null;
			return false;
		}
	}

	public System.Collections.Generic.List<Seal.Modbus.ModbusTagRequest> GetConfigRequests() {
		return this._schemaModel != null
			? this._schemaModel.GetConfigRequests() : null;
	}

	public void EnqueueMonitorRequests(System.Collections.Generic.Queue<Seal.Modbus.IModbusQueueItem> queue) {
		if(this._schemaModel != null) {
			this._schemaModel.EnqueueMonitorRequests(queue);
		}
	}

	public int CompareOptions(Seal.Schema.SchemaInfoCode info) {
		// -6 without a schema matches the value LoadSchema maps to DeviceModelState.Error.
		return this._schemaModel != null
			? this._schemaModel.CompareOptions(info) : -6;
	}

	public string GetFullDescription() {
		System.Text.StringBuilder sb = new System.Text.StringBuilder();

		// Without a schema or header the result is an empty string.
		if(this._schemaModel != null && this._schemaModel.Header != null)
		{
			if(this._schemaModel.Header.Info != null) {
				this._schemaModel.Header.Info.AppendMachineLabel(sb);
				this._schemaModel.Header.Info.AppendFullReleaseLabel(sb);

				sb.Append(" Boot " + this.BOOT_CODE.ToString());
			}
			else {
				sb.Append("UNDEF");
			}

			if(this.MAC != null) {
				sb.Append("\nMAC: "); sb.Append(this.MAC);
			}

			if(this.MODEM_IMEI != null) {
				sb.Append("  IMEI: "); sb.Append(this.MODEM_IMEI);
			}

			sb.Append("\nAPP: "); sb.Append(this.BUILD_GUID.ToString());
		}

		return sb.ToString();
	}

	public void Clear() {
		this.BOOT_CODE = 0;
	}

	public void Remove() {
		this.BOOT_CODE = 0;
		this._connection = null;

		// Adapters are removed before the schema they were built from.
		if(this._adapterCtx != null) {
			this._adapterCtx.Remove();
			this._adapterCtx = null;
		}

		if(this._adapterGsm != null) {
			this._adapterGsm.Remove();
			this._adapterGsm = null;
		}

		if(this._adapterApp != null) {
			this._adapterApp.Remove();
			this._adapterApp = null;
		}

		if(this._schemaModel != null) {
			this._schemaModel.Remove();
			this._schemaModel = null;
		}
	}

	private bool initializeSchema(string filename) {
		// The schema is stored even when it is not legal, so TargetSchema can be non-null while
		// IsTargetSelected is false.
		this._schemaModel = new SchemaModel(System.IO.Path.Combine(Application.StartupPath, "models", filename));

		// Adapters are built only for a legal schema; otherwise they stay null and MODEM_IMEI,
		// SIM_ICCID, SIM_IMSI return null and BUILD_GUID returns Guid.Empty.
		if(this._schemaModel.IsLegal) {
			initializeCtxAdapter();
			initializeAppAdapter();
			initializeGsmAdapter();
		}

		return this._schemaModel.IsLegal;
	}

	private void initializeCtxAdapter() {
		SchemaClass ctxClass = this._schemaModel.GetClass("CTX");

		// The adapter is created only when the class holds exactly one object; zero or several
		// leave it null.
		if(ctxClass != null
		&& ctxClass.Objects != null
		&& ctxClass.Objects.Count == 1
		&& ctxClass.Objects[0] != null)
		{
			this._adapterCtx = new CtxAdapter(this._connection, ctxClass.Objects[0]);
		}
	}

	private void initializeAppAdapter() {
		SchemaClass appClass = this._schemaModel.GetClass("APP");

		if(appClass != null
		&& appClass.Objects != null
		&& appClass.Objects.Count == 1
		&& appClass.Objects[0] != null)
		{
			this._adapterApp = new AppAdapter(this._connection, appClass.Objects[0]);
		}
	}

	private void initializeGsmAdapter() {
		SchemaClass gsmClass = this._schemaModel.GetClass("GSM");

		if(gsmClass != null
		&& gsmClass.Objects != null
		&& gsmClass.Objects.Count == 1
		&& gsmClass.Objects[0] != null)
		{
			this._adapterGsm = new GsmAdapter(this._connection, gsmClass.Objects[0]);
		}
	}
}

}
