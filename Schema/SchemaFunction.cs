/*
 * Holds one function definition read from an XML element: visibility, multiplex and logging flags,
 * three signature kinds, naming attributes, and a map from interface Type to numeric Id taken from
 * INTERFACE elements. The constructor does all parsing, and enum-valued attributes go through
 * helpers that fall back to a fixed member for unrecognised names. Callers then read the
 * properties or resolve an interface Id by type name with GetInterfaceIndex, which answers -1 when
 * none is known.
 */
using Seal.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Seal.Schema
{
    public class SchemaFunction
    {
        private SchemaModel _model;
        private SchemaClass _class;

        /// <summary>
        /// Visibility defaults to true and is cleared only by a Visible attribute equal to False.
        /// </summary>
        private bool _isVisible = true;
        private bool _isMultiplexable;
        private bool _isLoggable;
        /// <summary>
        /// When the InSignature attribute is absent this keeps the enum's default value rather than
        /// passing through the parser; the out and return signatures behave the same way.
        /// </summary>
        private FunctionInSignatureType _inSignature;

        /// <summary>
        /// Maps an INTERFACE Type string to its Id; the default comparer is ordinal and
        /// case-sensitive, so types differing only in case are separate keys.
        /// </summary>
        private Dictionary<string, int> _interfaces;

        private FunctionOutSignatureType _outSignature;
        private FunctionReturnSignatureType _returnSignature;

        private string _key;
        private string _name;
        private string _alias;
        private string _label;
        private string _description;

        public bool IsVisible { get { return _isVisible; } }
        public bool IsMultiplexable { get { return _isMultiplexable; } }
        public bool IsLoggable { get { return _isLoggable; } }

        public FunctionInSignatureType InSignature { get { return _inSignature; } }
        public FunctionOutSignatureType OutSignature { get { return _outSignature; } }
        public FunctionReturnSignatureType ReturnSignature { get { return _returnSignature; } }



        public string Key { get { return _key; } }
        public string Name { get { return _name; } }
        public string Alias { get { return _alias; } }
        public string Label { get { return _label; } }
        public string Description { get { return _description; } }

        public SchemaClass ClassReference { get { return _class; } }

        /// <summary>
        /// A null xml leaves only the defaults and an empty interface map. Key, Name and Label are
        /// required; if any is absent the element is logged at debug level and no interfaces are
        /// read, though attributes already read stay set.
        /// </summary>
        public SchemaFunction(SchemaModel model, SchemaClass cls, XmlNode xml)
        {
            _model = model;
            _class = cls;
            _interfaces = new Dictionary<string, int>();
            if (xml != null)
            {
                bool missing = false;
                XmlElement element = xml as XmlElement;
                XmlAttribute attrib;
                attrib = element.Attributes["Visible"];
                // The comparison is exact and case-sensitive: false or FALSE leaves the function
                // visible.
                if (attrib != null && attrib.Value != null && attrib.Value == "False")
                {
                    _isVisible = false;
                }
                attrib = element.Attributes["Key"];
                if (attrib != null && attrib.Value != null)
                {
                    _key = attrib.Value;
                }
                else
                {
                    missing = true;
                }
                attrib = element.Attributes["Name"];
                if (attrib != null && attrib.Value != null)
                {
                    _name = attrib.Value;
                }
                else
                {
                    missing = true;
                }
                attrib = element.Attributes["Alias"];
                if (attrib != null && attrib.Value != null)
                {
                    _alias = attrib.Value;
                }
                attrib = element.Attributes["Label"];
                if (attrib != null && attrib.Value != null)
                {
                    _label = attrib.Value;
                }
                else
                {
                   missing = true;
                }
                attrib = element.Attributes["InSignature"];
                if (attrib != null && attrib.Value != null)
                {
                    _inSignature = parseFunctionInSignatureType(attrib.Value);
                }
                attrib = element.Attributes["OutSignature"];
                if (attrib != null && attrib.Value != null)
                {
                    _outSignature = parseFunctionOutSignatureType(attrib.Value);
                }
                attrib = element.Attributes["ReturnSignature"];
                if (attrib != null && attrib.Value != null)
                {
                     _returnSignature = parseFunctionReturnSignatureType(attrib.Value);
                }
                attrib = element.Attributes["Multiplexable"];
                if (attrib != null && attrib.Value != null)
                {
                    // Only the exact value Enabled turns the flag on; Disabled, enabled or any
                    // other text leaves it false, and the Loggable flag below follows the same
                    // rule.
                    if(attrib.Value == "Enabled") _isMultiplexable = true;
                }
                attrib = element.Attributes["Loggable"];
                if (attrib != null && attrib.Value != null)
                {
                    if (attrib.Value == "Enabled") _isLoggable = true;
                }
                attrib = element.Attributes["Description"];
                if (attrib != null)
                {
                    _description = attrib.Value;
                }
                if (missing)
                {
                    LogHelper.Message.AddDebug(string.Format("RtuModel: XML TAG {0}", xml.OuterXml));
                }
                else
                {
                    //Read INTERFACES
                    XmlNodeList interfacelist = element.GetElementsByTagName("INTERFACE");
                    // GetElementsByTagName matches INTERFACE elements at any depth below this
                    // element, not only direct children, and they are read in document order.
                    if(interfacelist != null)
                    {
                        foreach (XmlNode item in interfacelist)
                        {
                            readInterfaceFromXml(item);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the label, which is null when the Label attribute was missing.
        /// </summary>
        public override string ToString()
        {
            return _label;
        }


        /// <summary>
        /// Returns -1 for a null name without logging. A name not in the map, or any name after
        /// Remove has dropped the map, is logged at debug level and also gives -1.
        /// </summary>
        public int GetInterfaceIndex(string name)
        {
            if ((name != null))
            {
                if ((_interfaces != null) && _interfaces.ContainsKey(name))
                {
                    return _interfaces[name];
                }
                else
                {
                    LogHelper.Message.AddDebug(string.Format("RtuModel: Function Interface {0} Not Found", name));
                }
            }
            return -1;
        }

        /// <summary>
        /// After this the interface map is gone, so GetInterfaceIndex returns -1 for every name.
        /// </summary>
        public void Remove()
        {
            if (_interfaces != null)
            {
                _interfaces.Clear();
                _interfaces = null;
            }

            _model = null;
            _class = null;
            _name = null;
            _label = null;
            _description = null;
        }

        /// <summary>
        /// Reads one INTERFACE element. Id must be plain decimal text for int.TryParse, with no 0x
        /// form as in SchemaHelper, and Type must be present; if either check fails the element is
        /// logged and skipped.
        /// </summary>
        private void readInterfaceFromXml(XmlNode xml)
        {
            if (xml != null)
            {
                bool missing = false;
                XmlElement element = xml as XmlElement;
                XmlAttribute attrib;
                string typeValue = null;
                int idValue = -1;
                attrib = element.Attributes["Id"];
                if (attrib != null && attrib.Value != null)
                {
                    int idValueLocal;
                    if (int.TryParse(attrib.Value, out idValueLocal))
                    {
                        idValue = idValueLocal;
                    }
                    else
                    {
                        missing = true;
                    }
                }
                else
                {
                    missing = true;
                }
                attrib = element.Attributes["Type"];
                if (attrib != null && attrib.Value != null)
                {
                    typeValue = attrib.Value;
                }
                else
                {
                    missing = true;
                }
                if (missing)
                {
                    LogHelper.Message.AddDebug(string.Format("RtuModel: XML TAG {0}", xml.OuterXml));
                }
                else
                {
                    // Dictionary.Add throws ArgumentException when an earlier INTERFACE already
                    // added this Type, and that exception leaves the constructor.
                    _interfaces.Add(typeValue, idValue);
                }
            }
        }

        /// <summary>
        /// Enum.Parse runs only for a name found in Enum.GetNames, so it cannot throw here. The
        /// match is exact and case-sensitive, and a numeric string such as 1 is not a name, so it
        /// falls back to Binary.
        /// </summary>
        private FunctionInSignatureType parseFunctionInSignatureType(string name)
        {
            if (!string.IsNullOrEmpty(name) && Enum.GetNames(typeof(FunctionInSignatureType)).Contains(name))
            {
                return (FunctionInSignatureType)Enum.Parse(typeof(FunctionInSignatureType), name);
            }
            return FunctionInSignatureType.Binary;

        }

        /// <summary>
        /// Same checked parse as above; an unrecognised name gives None.
        /// </summary>
        private FunctionOutSignatureType parseFunctionOutSignatureType(string name)
        {
            if (!string.IsNullOrEmpty(name) && Enum.GetNames(typeof(FunctionOutSignatureType)).Contains(name))
            {
                return (FunctionOutSignatureType)Enum.Parse(typeof(FunctionOutSignatureType), name);
            }
            return FunctionOutSignatureType.None;

        }

        private FunctionReturnSignatureType parseFunctionReturnSignatureType(string name)
        {
            if (!string.IsNullOrEmpty(name) && Enum.GetNames(typeof(FunctionReturnSignatureType)).Contains(name))
            {
                return (FunctionReturnSignatureType)Enum.Parse(typeof(FunctionReturnSignatureType), name);
            }
            return FunctionReturnSignatureType.None;

        }

    }


}
