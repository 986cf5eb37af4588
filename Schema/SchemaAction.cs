using System;
using System.Xml;

using Seal.Logger;

namespace Seal.Schema
{
	/// <summary>
	/// Describes the process for accessing the device to write-back bytes, which may allow execution of commands and configuration changes.
	/// </summary>
	public class SchemaAction
	{
        /// <summary>
        /// GetCode overloads return this value when the format does not match, so a caller can test
        /// the result against it.
        /// </summary>
        public const uint NONE_CODE = 0;  // NONE_CODE an action is equal to zero, and is not a valid request for a device action.

		private SchemaModel 		_model;
        private SchemaClass         _class;
        private SchemaObject        _object;            // Object definition if any

		private uint                _code;				// Encoded command code
        private ActionCodeFormat	_codeformat;		// Defines the format that must be applied to the DataRange
		
		/// Name of the action.
		private string 	_key;		    // Unique key
		private string 	_name;			// Variable name, example "RESET"
		private string 	_label;		    // Message string, example "ACKNOWLEDGE_BUTTON"
		private string 	_description;	// Description text

        /// <summary>
        /// CODE is also the format that Remove resets to, so a removed action reports IsExecutable
        /// as true.
        /// </summary>
        public bool IsExecutable { get { return _codeformat == ActionCodeFormat.CODE; } }   /// A code of type CODE requires the explicit request of an execution
        public bool IsFlag { get { return _codeformat == ActionCodeFormat.FLG; } }     /// A code of type FLG can be ORed together with other FLAG codes in a single request
        /// <summary>
        /// Only these formats are handled by the GetCode(idx) and GetCode(idx2, idx1) overloads.
        /// </summary>
        public bool IsIndexed { get { return _codeformat == ActionCodeFormat.U16 || _codeformat == ActionCodeFormat.U8 || _codeformat == ActionCodeFormat.U8U8; } }
        public ActionCodeFormat CodeFormat { get { return _codeformat; } }

		public string	Key	    { get { return _key; } }		//  Unique action identifier.
		public string	Name	{ get { return _name; } }		//  Variable name, example "RESET"  
		public string	Label 	{ get { return _label; } }		//  A string representing various action identifiers
		public string	Description { get { return _description; } }		//  A short description of the action.

        public SchemaClass ClassReference { get { return _class; } }
        public SchemaObject ObjectReference { get { return _object; } }

        public SchemaAction(SchemaModel model, SchemaClass cls, XmlNode xnode)
        {
            _model = model;
            _class = cls;
            readXml(xnode);
        }

        /// <summary>
        /// obj must be non-null, because the class reference is taken from it.
        /// </summary>
        public SchemaAction(SchemaModel model, SchemaObject obj, XmlNode xnode)
        {
            _model = model;
            _object = obj;
            _class = obj.ClassReference;
            readXml(xnode);
        }

        /// <summary>
        /// Returns the code exactly as read, with no index substituted into the low 16 bits.
        /// </summary>
        public uint GetCode() 
		{
            return _code;
		}

        /// <summary>
        /// Keeps the upper 16 bits of the code. For U8, the low byte of idx goes into bits 8-15 and
        /// bits 0-7 become zero; for example, code 0x0A0B00FF with idx 0x1F5 gives 0x0A0BF500. For
        /// U16, the low 16 bits of idx replace the low half. Any other format yields NONE_CODE.
        /// </summary>
        public uint GetCode(uint idx)
        {
	        if(_codeformat == ActionCodeFormat.U8)
		        return (_code & 0xffff0000) + ((idx&0xff) << 8);
	        if(_codeformat == ActionCodeFormat.U16)
		        return (_code & 0xffff0000) + (idx & 0xffff);
	        return 0;
        }

        /// <summary>
        /// idx2 goes into bits 8-15 and idx1 into bits 0-7, each masked to one byte; for example,
        /// code 0x00120000 with 3 and 7 gives 0x00120307. Any format other than U8U8 yields
        /// NONE_CODE.
        /// </summary>
        public uint GetCode(uint idx2, uint idx1)
        {
	        if(_codeformat == ActionCodeFormat.U8U8)
		        return (_code & 0xffff0000) + ((idx2&0xff) << 8) + (idx1&0xff);
	        return 0;
        }

        public void Remove()
        {
            _model = null;
            _object = null;
            _class = null;
            _code = 0;
            _codeformat = ActionCodeFormat.CODE;
            _name = null;
            _label = null;
            _description = null;
        }

        public override string ToString()
        {
            // May be null if the Label attribute was missing.
            return _label;
        }

        /// <summary>
        /// The node must be an XmlElement, because any other node type makes xe null and the first
        /// Attributes access throws. A missing required attribute is only logged, and the field
        /// keeps its default (null, or 0 for Code).
        /// </summary>
        private void readXml(XmlNode xnode)
        {
            if (xnode != null)
            {
                bool xmlerror = false;
                XmlElement xe = xnode as XmlElement;
                XmlAttribute xa;

                xa = xe.Attributes["Key"];
                if (xa != null && xa.Value != null) _key = xa.Value;
                else xmlerror = true;

                xa = xe.Attributes["CodeFormat"];
                if (xa != null && xa.Value != null) _codeformat = SchemaHelper.ParseActionCodeFormat(xa.Value);
                else xmlerror = true;

                xa = xe.Attributes["Code"];
                if (xa != null && xa.Value != null) _code = SchemaHelper.ParseU32(xa.Value);
                else xmlerror = true;
                
                xa = xe.Attributes["Name"];
                if (xa != null && xa.Value != null) _name = xa.Value;
                else xmlerror = true;

                xa = xe.Attributes["Label"];
                if (xa != null && xa.Value != null) _label = xa.Value;
                else xmlerror = true;

                xa = xe.Attributes["Description"];
                // Description is optional, so its absence does not count as an error.
                if (xa != null) _description = xa.Value;

                if (xmlerror) LogHelper.Message.AddDebug(String.Format("RtuModel: XML TAG {0}", xnode.OuterXml));
            }
        }

	}
}
