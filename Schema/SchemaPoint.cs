/*
 * Reads one data point's description from an XML element: code, data type resolved through the
 * model, labels, group, sync flag, value kind and aggregate kind. Missing required attributes are
 * logged but the point is still built. The owning object discards a point whose Name is null. The
 * full label is composed on first use from the owning object's label.
 */
using System;
using System.Xml;

namespace Seal.Schema
{
  public class SchemaPoint
  {
    private SchemaModel _model;
    private SchemaObject _object;
    public SchemaClass ClassReference { get { return _object.ClassReference; } }
    public SchemaObject ObjectReference { get { return _object; } }
    
    /// <summary>
    /// Kept as the code when the XML has no Code attribute.
    /// </summary>
    public const uint UNDEF_CODE = 0xFF;
    private uint _code = UNDEF_CODE;
    public uint Code { get { return _code; } }
    private string _labeltag;
    public string LabelTag { get { return _labeltag; } }
    /// <summary>
    /// False when the point has no owning object or that object has no class.
    /// </summary>
    public bool IsStatic { get { return _object != null && _object.ClassReference != null ? _object.ClassReference.IsStatic : false; } }
  
    private bool _islogsynced;
    public bool IsLogSynced { get { return _islogsynced; } }

    private SchemaPointDataType _datatype;
    public SchemaPointDataType DataType { get { return _datatype; } }
    public string DataTypeName { get { return _datatype.Name; } }

    private string _enablegroup;
    public string Group { get { return _enablegroup; } }

    private string _parentname;
    public string ParentName { get { return _parentname; } }

    private string _key;
    public string Key { get { return _key; } }

    private string _name;
    public string Name { get { return _name; } }

    private string _shortlabel;
    public string ShortLabel { get { return _shortlabel; } }

    private string _valuelabel;
    /// <summary>
    /// Falls back to the short label when no ValueLabel attribute was given.
    /// </summary>
    public string ValueLabel { get { return _valuelabel == null ? _shortlabel : _valuelabel; } }

    private string _label;
    public string Label
    { 
      get 
      {
        // Built once on first read and then cached. Object label Pump with short label Speed gives
        // Pump Speed. When both labels are equal the key is used, so Speed with key spd gives
        // Speed spd.
        if(_label == null)
        {
          if(_object.Label != _shortlabel) _label = string.Format("{0} {1}", _object.Label, _shortlabel);
          else _label = string.Format("{0} {1}", _shortlabel, _key);
        }
        return _label;
      }
    }

    private string _description;
    public string Description { get { return _description; } }

    private PointValueType _valuetype;
    public PointValueType ValueType { get { return _valuetype; } }

    private PointAggregateType _aggregate;
    public PointAggregateType Aggregate { get { return _aggregate; } }

    public SchemaPoint(SchemaModel model, SchemaObject obj, XmlNode xml)
    {
      _model = model;
      _object = obj;
      if (xml != null)
      {
        bool missing = false;
        XmlElement node = xml as XmlElement;
        XmlAttribute attr;
        attr = node.Attributes["Key"];
        if (attr != null && attr.Value != null) _key = attr.Value; else missing = true;
        attr = node.Attributes["Code"];
        if (attr != null && attr.Value != null) _code = SchemaHelper.ParseU32(attr.Value); else missing = true;
        attr = node.Attributes["Type"];
        // The type name is resolved through the model while the point is parsed.
        if (attr != null && attr.Value != null) _datatype = _model.GetPointDataType(attr.Value); else missing = true;
        attr = node.Attributes["EnableGroup"];
        if (attr != null && attr.Value != null) _enablegroup = attr.Value;
        attr = node.Attributes["ParentName"];
        if (attr != null && attr.Value != null) _parentname = attr.Value;
        attr = node.Attributes["Name"];
        if (attr != null && attr.Value != null) _name = attr.Value; else missing = true;
        attr = node.Attributes["Label"];
        if (attr != null && attr.Value != null) _shortlabel = attr.Value; else missing = true;
        attr = node.Attributes["ValueLabel"];
        if (attr != null && attr.Value != null) _valuelabel = attr.Value;
        attr = node.Attributes["LabelTag"];
        if (attr != null && attr.Value != null) _labeltag = attr.Value;
        attr = node.Attributes["Sync"];
        // Only the exact value DataLogger turns log syncing on; any other value, or no attribute,
        // leaves it off.
        if (attr != null && attr.Value != null) _islogsynced = (attr.Value == "DataLogger");
        attr = node.Attributes["ValueType"];
        if (attr != null && attr.Value != null) _valuetype = SchemaHelper.ParsePointValueType(attr.Value); else missing = true;
        attr = node.Attributes["Aggregate"];
        if (attr != null && attr.Value != null) _aggregate = SchemaHelper.ParsePointAggregateType(attr.Value); else missing = true;
        attr = node.Attributes["Description"];
        if (attr != null) _description = attr.Value;
        // Unlike SchemaObject, missing attributes do not stop parsing, and every attribute read so
        // far is kept.
        if (missing) Seal.Logger.LogHelper.Message.AddDebug(string.Format("RtuModel: XML TAG {0}", xml.OuterXml));
      }
    }

    public void Remove()
    {
      _model = null;
      _object = null;
      _labeltag = null;
      _name = null;
      _shortlabel = null;
      _description = null;
    }
  }
}
