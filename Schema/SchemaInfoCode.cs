/*
 * Holds a unit's hardware and firmware identity and turns it into codes, labels, compatibility
 * checks and ordering results. The hardware code packs a machine id in its second byte and a
 * revision in its low byte. The options value packs a firmware option in its low byte and a kit
 * option in the next byte, with -1 meaning no options. Any constructor, or setting FW_REVISION or
 * FW_BUILD, recomputes FirmwareFullVersion and FirmwareBuildCount, which the comparisons read.
 * Every label method writes UNDEF unless the hardware code, firmware code and revision are all
 * positive.
 */
using System.Text;

namespace Seal.Schema
{
  public class SchemaInfoCode
  {
    /// <summary>
    /// Thresholds on FW_BUILD that pick the tier in AppendFullReleaseLabel, tested from the highest
    /// down; a build below FW_BUILD_BETA is shown as Alpha.
    /// </summary>
    public const int FW_BUILD_FIX = 40000;
    public const int FW_BUILD_RELEASE = 30000;
    public const int FW_BUILD_RC = 20000;
    public const int FW_BUILD_BETA = 10000;

    //ex: 802
    private int _hw_code;
    public int HW_CODE
    {
      get { return _hw_code; }
      set { _hw_code = value; }
    }

    /// <summary>
    /// The second byte of the hardware code, so 0x0802 gives 8. The setter replaces only that byte,
    /// keeps the low revision byte and drops any bits above the second byte.
    /// </summary>
    public int MACHINE_ID
    {
      get { return ((_hw_code >> 8) & 0xFF); }
      set { _hw_code = ((value & 0xFF) << 8) + (_hw_code & 0xFF); }
    }
    public int MACHINE_REVISION
    {
      get { return (_hw_code & 0xFF); }
    }

    //ex: 3600
    private int _fw_code;
    public int FW_CODE
    {
      get { return _fw_code; }
      set { _fw_code = value; }
    }

    private int _fw_revision;
    public int FW_REVISION
    {
      get { return _fw_revision; }
      set { _fw_revision = value; updateVersion(); }
    }
    private int _fw_build; //x100 + build
    /// <summary>
    /// One number carries tier, minor version and build count: 31205 is in the release tier (at
    /// least 30000), has minor (31205/100)%100 = 12 and build count 31205%100 = 5.
    /// </summary>
    public int FW_BUILD
    {
      get { return _fw_build; }
      set { _fw_build = value; updateVersion(); }
    }
    private int _fw_model;
    public int FW_MODEL
    {
      get { return _fw_model; }
      set { _fw_model = value; }
    }
    //revision * 100 + release
    private int _fullVersion;
    /// <summary>
    /// Set by updateVersion to revision*100 + minor, so revision 36 with build 31205 gives 3612.
    /// </summary>
    public int FirmwareFullVersion
    {
      get { return _fullVersion; }
    }
    //ex: 99 
    private int _buildCount;
    public int FirmwareBuildCount
    {
      get { return _buildCount; }
    }

    /// <summary>
    /// -1 means no options are defined. FW_OPTION then reads -1, which the compatibility checks
    /// treat as matching any option, and KIT_OPTION reads 0.
    /// </summary>
    private int _options = -1;
    //Shortcuts
    public int FW_OPTION
    {
      get { return _options > -1 ? _options & 0x00FF : _options; }
      // With no options defined this starts from 0, so the kit byte becomes 0. Otherwise only the
      // low byte is replaced, and bits above the kit byte are dropped.
      set { _options = (_options > -1 ? _options & 0xFF00 : 0) + (value & 0x00FF); }
    }
    public int KIT_OPTION
    {
      get { return _options > -1 ? ((_options >> 8) & 0x00FF) : 0; }
      // Does nothing while no options are defined, so FW_OPTION has to be set before a kit option
      // can be stored.
      set { if (_options > -1) _options = ((value & 0x00FF) << 8) + (_options & 0x00FF); }
    }

    //Whole value
    public int OPTIONS
    {
      get { return _options; } 
      set { _options = value ; }
    }

    public SchemaInfoCode()
    {
    }

    /// <summary>
    /// machineid is stored as the whole hardware code, revision byte included; options stay -1.
    /// </summary>
    public SchemaInfoCode(int machineid, int code, int revision, int build, int model)
    {
      _hw_code = machineid;
      _fw_code = code;
      _fw_revision = revision;
      _fw_build = build;
      _fw_model = model;
      updateVersion();
    }

    public SchemaInfoCode(int machineid, int code, int revision, int build, int model, int options)
    {
      _hw_code = machineid;
      _fw_code = code;
      _fw_revision = revision;
      _fw_build = build;
      _fw_model = model;
      _options = options;
      updateVersion();
    }

    public SchemaInfoCode(string machineid, string code, string revision, string build, string model, string options)
    {
      _hw_code = SchemaHelper.ParseS32(machineid);
      _fw_code = SchemaHelper.ParseCode(code);
      _fw_revision = SchemaHelper.ParseVersion(revision);
      _fw_build = SchemaHelper.ParseVersion(build);
      _fw_model = SchemaHelper.ParseVersion(model);
      if (options != null && options != string.Empty) _options = SchemaHelper.ParseS32(options);
      else _options = -1;
      updateVersion();
    }

    /// <summary>
    /// Hardware code 0x0802 and firmware code 3600 give RTU_0802_3600, in hex and then four-digit
    /// decimal. An incomplete identity gives RTU_UNDEF.
    /// </summary>
    public string GetRtuCode()
    {
      StringBuilder sb = new StringBuilder();
      sb.Append("RTU_");
      if (_hw_code > 0 && _fw_code > 0 && _fw_revision > 0)
      {
        sb.Append(_hw_code.ToString("X4"));
        sb.Append("_");
        sb.Append(_fw_code.ToString("D4"));
      }
      else sb.Append("UNDEF");

      return sb.ToString();
    }

    /// <summary>
    /// Code 3600, revision 36 and model 2 append 3600_0036_0002, plus _option when options are
    /// defined. It adds no leading space and writes nothing for an incomplete identity.
    /// </summary>
    public void AppendRevision(StringBuilder sb)
    {
      if (_hw_code > 0 && _fw_code > 0 && _fw_revision > 0)
      {
        sb.Append(_fw_code.ToString("D4"));
        sb.Append("_");
        sb.Append(_fw_revision.ToString("D4"));
        sb.Append("_");
        sb.Append(_fw_model.ToString("D4"));
        if (_options != -1)
        {
          int option = _options & 0xFF;
          sb.Append("_");
          sb.Append(option.ToString());
        }
      }
    }

    /// <summary>
    /// Each label method puts a space first when the builder already holds text, so several labels
    /// can be chained.
    /// </summary>
    public void AppendMachineLabel(StringBuilder sb)
    {
      if (sb.Length > 0) sb.Append(" ");
      if (_hw_code > 0 && _fw_code > 0 && _fw_revision > 0)
      {
        sb.Append("0x");
        sb.Append(_hw_code.ToString("X4"));
        sb.Append(" ");
        sb.Append(SchemaHelper.StringCode(_fw_code));
      }
      else sb.Append("UNDEF");
    }

    public void AppendReleaseLabel(StringBuilder sb)
    {
      if (sb.Length > 0) sb.Append(" ");
      if (_hw_code > 0 && _fw_code > 0 && _fw_revision > 0)
      {
        sb.Append(SchemaHelper.StringVersion(_fw_revision));
        sb.Append(".");
        sb.Append((_fw_build / 100) % 100);
      }
      else sb.Append("UNDEF");
    }

    /// <summary>
    /// The top tier shows only the minor part of the build, as AppendReleaseLabel does; the lower
    /// tiers pass the whole build value to StringVersion.
    /// </summary>
    public void AppendFullReleaseLabel(StringBuilder sb)
    {
      if (sb.Length > 0) sb.Append(" ");
      if (_hw_code > 0 && _fw_code > 0 && _fw_revision > 0)
      {
        if (_fw_build >= FW_BUILD_FIX)
        {
          sb.Append("fix");
          sb.Append(SchemaHelper.StringVersion(_fw_revision));
          sb.Append(".");
          sb.Append((_fw_build / 100) % 100);
        }
        else if (_fw_build >= FW_BUILD_RELEASE)
        {
          sb.Append("v");
          sb.Append(SchemaHelper.StringVersion(_fw_revision));
          sb.Append(".");
          sb.Append(SchemaHelper.StringVersion(_fw_build));
        }
        else if (_fw_build >= FW_BUILD_RC)
        {
          sb.Append("GA ");
          sb.Append(SchemaHelper.StringVersion(_fw_revision));
          sb.Append(".");
          sb.Append(SchemaHelper.StringVersion(_fw_build));
        }
        else if (_fw_build >= FW_BUILD_BETA)
        {
          sb.Append("Beta ");
          sb.Append(SchemaHelper.StringVersion(_fw_revision));
          sb.Append(".");
          sb.Append(SchemaHelper.StringVersion(_fw_build));
        }
        else
        {
          sb.Append("Alpha ");
          sb.Append(SchemaHelper.StringVersion(_fw_revision));
          sb.Append(".");
          sb.Append(SchemaHelper.StringVersion(_fw_build));
        }
      }
      else sb.Append("UNDEF");
    }

    /// <summary>
    /// An options value of 0x0203 appends :3, since only the low byte is shown.
    /// </summary>
    public void AppendModelLabel(StringBuilder sb)
    {
      if (sb.Length > 0) sb.Append(" ");
      if (_hw_code > 0 && _fw_code > 0 && _fw_revision > 0)
      {
        sb.Append(SchemaHelper.StringVersion(_fw_model));
        if (_options >= 0)
        {
          int option = _options & 0xFF;
          sb.Append(":");
          sb.Append(option.ToString());
        }
      }
      else sb.Append("UNDEF");
    }

    //Machineid and code are equals
    public bool IsMachineCompatibleWith(SchemaInfoCode info)
    {
      // info must not be null here. Only the machine byte is compared, so different hardware
      // revisions of one machine still match.
      if (info.MACHINE_ID != MACHINE_ID) return false;
      if (info.FW_CODE != FW_CODE) return false;
      return true;
    }

    //Machineid, code and model are equals
    public bool IsModelCompatibleWith(SchemaInfoCode info)
    {
      if (info.MACHINE_ID != MACHINE_ID) return false;
      if (info.FW_CODE != FW_CODE) return false;
      if (info.FW_MODEL != FW_MODEL) return false;
      return true;
    }

    //Machineid, code, model and options are equal
    public bool IsOptionCompatibleWith(SchemaInfoCode info)
    {
      if (info.MACHINE_ID != MACHINE_ID) return false;
      if (info.FW_CODE != FW_CODE) return false;
      if (info.FW_MODEL != FW_MODEL) return false;
      if (info.FW_OPTION != -1 && FW_OPTION != -1 && info.FW_OPTION != FW_OPTION) return false;
      return true;
    }

    //Machineid, code, model, options are equals and this version is newer than info
    public bool IsVersionNewerThan(SchemaInfoCode info)
    {
      // Only FirmwareFullVersion is compared, so two builds that differ only in build count are
      // never newer than each other.
      if (info == null) return false;
      if (info.MACHINE_ID != MACHINE_ID) return false;
      if (info.FW_CODE != FW_CODE) return false;
      if (info.FW_MODEL != FW_MODEL) return false;
      if (info.FW_OPTION != -1 && FW_OPTION != -1 && info.FW_OPTION != FW_OPTION) return false;
      return (FirmwareFullVersion > info.FirmwareFullVersion);
    }

    //Machineid and code are equals and this model is older than info
    public bool IsModelOlderThan(SchemaInfoCode info)
    {
      if (info == null) return false;
      if (info.MACHINE_ID != MACHINE_ID) return false;
      if (info.FW_CODE != FW_CODE) return false;
      return (FW_MODEL < info.FW_MODEL);
    }

    //All fields are identical
    public bool IsEqualTo(SchemaInfoCode info)
    {
      if (info == null) return false;
      if (info.MACHINE_ID != MACHINE_ID) return false;
      if (info.FW_CODE != FW_CODE) return false;
      // Build count is ignored, so builds 31205 and 31207 with the same revision count as equal.
      if (info.FirmwareFullVersion != FirmwareFullVersion) return false;
      if (info.FW_MODEL != FW_MODEL) return false;
      if (info.FW_OPTION != -1 && FW_OPTION != -1 && info.FW_OPTION != FW_OPTION) return false;
      return true;
    }

    //Full revision and build compare
    public int CompareBuildRevision(SchemaInfoCode info)
    {
      // Returns -1 when this identity is newer, 1 when info is newer and 0 when they are equal.
      // -6, -5 and -4 mean a null info, another machine or another firmware code, so callers must
      // tell -1 apart from the lower codes.
      if (info == null) return -6;
      if (info.MACHINE_ID != MACHINE_ID) return -5;
      if (info.FW_CODE != FW_CODE) return -4;
      if (FirmwareFullVersion != info.FirmwareFullVersion)
      {
        if (FirmwareFullVersion > info.FirmwareFullVersion) return -1; else if (FirmwareFullVersion < info.FirmwareFullVersion) return 1;
      }
      // Reached only when the full versions are equal; the build count breaks the tie.
      if (FirmwareBuildCount > info.FirmwareBuildCount) return -1;
      if (FirmwareBuildCount < info.FirmwareBuildCount) return 1;
      return 0;
    }

    //Full revision compare
    public int CompareVersion(SchemaInfoCode info)
    {
      if (info == null) return -6;
      if (info.MACHINE_ID != MACHINE_ID) return -5;
      if (info.FW_CODE != FW_CODE) return -4;
      if (FirmwareFullVersion > info.FirmwareFullVersion) return -1;
      if (FirmwareFullVersion < info.FirmwareFullVersion) return 1;
      return 0;
    }

    //Full revision and model compare
    public int CompareOptions(SchemaInfoCode info)
    {
      // Ordering results match CompareVersion. A different model returns -3 and conflicting
      // options return -2; both are checked before the version.
      if (info == null) return -6;
      if (info.MACHINE_ID != MACHINE_ID) return -5;
      if (info.FW_CODE != FW_CODE) return -4;
      if (info.FW_MODEL != FW_MODEL) return -3;
      if (info.FW_OPTION != -1 && FW_OPTION != -1 && info.FW_OPTION != FW_OPTION) return -2;
      if (FirmwareFullVersion > info.FirmwareFullVersion) return -1;
      if (FirmwareFullVersion < info.FirmwareFullVersion) return 1;
      return 0;
    }

    /// <summary>
    /// Returns to the incomplete state, so labels print UNDEF and options read as undefined.
    /// </summary>
    public void Clear()
    {
      _hw_code = 0;
      _fw_code = 0;
      _fw_revision = 0;
      _fw_build = 0;
      _fw_model = 0;
      _options = -1;
      _fullVersion = 0;
      _buildCount = 0;
    }

    private void updateVersion()
    {
      _fullVersion = _fw_revision * 100 + ((_fw_build / 100) % 100);
      _buildCount = _fw_build % 100;
    }
  }
}
