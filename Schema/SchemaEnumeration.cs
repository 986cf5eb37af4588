using System;
using System.Text;
using System.Xml;
using System.Collections.Generic;

using Seal.Logger;

namespace Seal.Schema
{
	/// <summary>
	/// Describes a named set of enumerated values for a given class type.
	/// </summary>
	public class SchemaEnumeration
	{
		private SchemaModel _model;
        private SchemaClass _class;

        private List<SchemaU32Symbol> _items;
		
		/// Name of the enumeration.
		private string 	_name;			// Variable name
		private string 	_label;		    // Message string
		private string 	_description;	// Description text

		public string	Name	{ get { return _name; } }		//  Variable name
		public string	Label 	{ get { return _label; } }		//  A string identifying the enumeration
		public string	Description { get { return _description; } }		//  A short description of the enumeration.

        public SchemaClass ClassReference { get { return _class; } }

        public List<SchemaU32Symbol> Items { get { return _items; } }

        public SchemaEnumeration(SchemaModel model, SchemaClass cls, XmlNode xml)
        {
            _model = model;
            _class = cls;
            _items = new List<SchemaU32Symbol>();

            // A null node leaves every name field null and Items empty.
            if (xml != null)
            {
                bool xmlerror = false;
                XmlElement xe = xml as XmlElement;
                XmlAttribute xa;

                xa = xe.Attributes["Name"];
                if (xa != null && xa.Value != null) _name = xa.Value;
                else xmlerror = true;

                xa = xe.Attributes["Label"];
                if (xa != null && xa.Value != null) _label = xa.Value;
                else xmlerror = true;

                xa = xe.Attributes["Description"];
                if (xa != null) _description = xa.Value;

                // The ITEMs are not read when Name or Label is missing, so Items stays empty but
                // non-null.
                if (xmlerror)
                {
                    LogHelper.Message.AddDebug(String.Format("RtuModel: XML TAG {0}", xml.OuterXml));
                    return;
                }

                // Matches every descendant named ITEM, not only direct children.
                XmlNodeList items = xe.GetElementsByTagName("ITEM");
                if (items != null)
                {
                    foreach (XmlNode node in items)
                    {
                        SchemaU32Symbol o = new SchemaU32Symbol(node);
                        // Items without a Key or Name are discarded. Kept items are registered
                        // with the model by Name, so _model must be non-null when ITEMs exist.
                        if (o.Key != null && o.Name != null)
                        {
                            _items.Add(o);
                            _model.AddSymbol(o.Name, o.Value);
                        }
                        else
                        {
                            o.Remove();
                        }
                    }
                }

                
            }

        }
        
       

        public override string ToString()
        {
            return _label;
        }

        /// <summary>
        /// Separator is added only when the builder already holds text; for example, "Cfg" plus
        /// "Mode" gives "Cfg.Mode".
        /// </summary>
        public void AppendNameToStringBuilder(StringBuilder sb)
        {
            if (_name != null)
            {
                if (sb.Length > 0) sb.Append(".");
                sb.Append(_name);
            }
        }

        /// <summary>
        /// The first match wins. An unknown key, a null key, or an enumeration that has been
        /// removed returns 0, the same as an item whose value is 0.
        /// </summary>
        public uint GetItemValue(string key)
        {
            if (_items != null && key != null)
            {
                foreach (var item in _items)
                {
                    if (item.Key == key) return item.Value;
                }
            }
            return 0;
        }

        /// <summary>
        /// After this, Items returns null and GetItemValue returns 0.
        /// </summary>
        public void Remove()
        {
            if (_items != null)
            {
                foreach (var item in _items) item.Remove();
                _items.Clear();
                _items = null;
            }
            _model = null;
            _class = null;
            _name = null;
            _label = null;
            _description = null;
        }

	}
}
