using System;
using System.Xml;

using Seal.Logger;

namespace Seal.Schema
{
	/// <summary>
	/// A condition represents a unique class characteristics that can be observed during runtime.
	/// </summary>
	public class SchemaCondition
	{
        public const uint UNDEF_CODE = 0xff; // UNDEF_CODE the condition code is an 8-bit value (0-255)
        
        private SchemaModel 		_model;
        private SchemaClass         _class;
        private SchemaObject        _object;

		/// Unique Key of this condition.
		private string 	_key;

        /// The condition code is an 8-bit value, giving up to 256 conditions that may be configured for a given class.
        private uint	_code = UNDEF_CODE;

        /// A string identifying the corresponding MODEL_PROPERTY tag
		private string 	_tag;

        /// A unique identifier associated with this condition in the context of its Class.
		private string 	_name;

        /// A non-unique label of the condition.
		private string 	_shortlabel;

        /// The object label and short label returned as a single string.
        private string _label;

        /// A string of characters that can be presented to the user, describing the condition type
		private string 	_description;

        public bool IsStatic  { get { return _class != null && _class.IsStatic; } }

        public uint	Code		{ get { return _code; } }           // Condition code for the class, unique number used to identify the condition
        public string	Key		{ get { return _key; } }         // KeyName for this Condition
        public string	Name    { get { return _name; } }            // Variable name, extend KeyName with information useful for Condition Class description 
        public string	Tag	    { get { return _tag; } }        // Command line token, example "ACK"
        public string	ShortLabel              { get { return _shortlabel; } }          // Non-unique string identifier
        public string	Label
        {
            get
            {
                // Built on first read and cached; Remove does not clear it. For an object
                // condition whose object label differs from the short label it is "ObjectLabel
                // ShortLabel", e.g. "Pump Fault"; otherwise "ShortLabel Key", e.g. "Fault K1". A
                // null part formats as empty text.
                if (_label == null)
                {
                    if (_object != null && _object.Label != _shortlabel) 
                        _label = String.Format("{0} {1}", _object.Label, _shortlabel);
                    else
                        _label = String.Format("{0} {1}", _shortlabel, _key);
                }
                return _label;
            }
        }

        public string	Description { get { return _description; } }		//  Description text

        public SchemaClass ClassReference { get { return _class; } }
        public SchemaObject ObjectReference { get { return _object; } }

        public SchemaCondition(SchemaModel model, SchemaClass cls, XmlNode xml)
        {
            _model = model;
            _class = cls;
            readXml(xml);
        }

        /// <summary>
        /// obj must be non-null; the class reference is taken from it.
        /// </summary>
        public SchemaCondition(SchemaModel model, SchemaObject obj, XmlNode xml)
        {
            _model = model;
            _object = obj;
            _class = obj.ClassReference;
            readXml(xml);
        }

        /// <summary>
        /// Key, Code, the class reference and a cached Label survive; Name becomes null.
        /// </summary>
        public void Remove()
        {
            _model = null;
            _object = null;
            _tag = null;
            _name = null;
            _shortlabel = null;
            _description = null;
        }

        private void readXml(XmlNode xml)
        {
            if (xml != null)
            {
                bool xmlerror = false;
                XmlElement xe = xml as XmlElement;
                XmlAttribute xa;

                xa = xe.Attributes["Key"];
                if (xa != null && xa.Value != null) _key = xa.Value;
                else xmlerror = true;

                xa = xe.Attributes["Code"];
                // Stored as parsed with no check against the 8-bit range; Code keeps UNDEF_CODE
                // only when the attribute is absent.
                if (xa != null && xa.Value != null) _code = SchemaHelper.ParseU32(xa.Value);
                else xmlerror = true;

                xa = xe.Attributes["Tag"];
                if (xa != null && xa.Value != null) _tag = xa.Value;
                else xmlerror = true;
                
                xa = xe.Attributes["Name"];
                if (xa != null && xa.Value != null) _name = xa.Value;
                else xmlerror = true;

                xa = xe.Attributes["Label"];
                if (xa != null) _shortlabel = xa.Value;
                else xmlerror = true;

                xa = xe.Attributes["Description"];
                if (xa != null) _description = xa.Value;

                // Missing attributes are only logged and parsing goes on, so a condition with a
                // Name but no Code is still kept by its class with UNDEF_CODE.
                if (xmlerror) LogHelper.Message.AddDebug(String.Format("RtuModel: XML TAG {0}", xml.OuterXml));
            }
        }

	}
}
