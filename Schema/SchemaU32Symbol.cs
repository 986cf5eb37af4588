/*
 * Reads one named unsigned value from an XML element. Value, Key and Name are required, and a
 * missing one is only logged; Label, Option and Description are optional.
 */
using System.Xml;

namespace Seal.Schema
{
  public class SchemaU32Symbol
  {
    private uint _value;
    public uint Value { get { return _value; } }

    private string _option;
    private string _key;
    public string Key { get { return _key; } }

    private string _name;
    public string Name { get { return _name; } }

    private string _label;
    public string Label { get { return _label; } }

    private string _description;
    public string Description { get { return _description; } }

    public SchemaU32Symbol(XmlNode xml)
    {
      if (xml != null)
      {
        bool missing = false;
        XmlElement node = xml as XmlElement;
        XmlAttribute attr;
        attr = node.Attributes["Value"];
        // Parsed as an unsigned 32-bit number; without it the value stays 0.
        if (attr != null && attr.Value != null) _value = SchemaHelper.ParseU32(attr.Value); else missing = true;
        attr = node.Attributes["Key"];
        if (attr != null && attr.Value != null) _key = attr.Value; else missing = true;
        attr = node.Attributes["Name"];
        if (attr != null && attr.Value != null) _name = attr.Value; else missing = true;
        attr = node.Attributes["Label"];
        if (attr != null && attr.Value != null) _label = attr.Value;
        attr = node.Attributes["Option"];
        if (attr != null && attr.Value != null) _option = attr.Value;
        attr = node.Attributes["Description"];
        if (attr != null) _description = attr.Value;
        if (missing) Seal.Logger.LogHelper.Message.AddDebug(string.Format("RtuModel: XML TAG {0}", xml.OuterXml));
      }
    }

    /// <summary>
    /// Returns the label, which is null when no Label attribute was given.
    /// </summary>
    public override string ToString()
    {
      return _label;
    }

    /// <summary>
    /// Clears the text fields but keeps Value.
    /// </summary>
    public void Remove()
    {
      _option=null;
      _key=null;
      _name=null;
      _label=null;
      _description=null;
    }
  }
}
