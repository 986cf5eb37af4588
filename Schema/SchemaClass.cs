using Seal.Logger;
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace Seal.Schema
{
    /// <summary>
    /// Aggregates a top-level category of definitions, collating properties such as actions, functions, objects, conditions and bitfields.
    /// </summary>
    public class SchemaClass
    {
        private bool _isstatic = true;  // if true, the class has a static group of objects; if false then the class contains objects that may change at run-time.
        private SchemaModel _model;	// Each schema class is unique in a given model

        private 	List<SchemaCondition> _conditions;
		private 	List<SchemaObject> _objects;
        private     List<SchemaAction> _actions;
        private     List<SchemaFunction> _functions;
        private     List<SchemaBitfield> _bitfields;
        private     List<SchemaEnumeration> _enumerations;
        private     Dictionary<string, uint> _options;			// Container for storing key value options by name

        /// A tag that may be associated with container's group of objects.
        private string 	_group;

        /// The class' name, this value should be used at run-time to 
        /// uniquely associated the type of this object.
        private string 	_name;

        /// The label associated with objects contained within this group, similar to the name, but not as likely to be unique (more than one group may share the same label)
        private string _label;

        /// An extended description associated with the given class.
        private string 	_description;
		
        public bool IsStatic { get { return _isstatic; } }
        public string	Group	    { get { return _group; } }
        public string	Name	    { get { return _name; } }
        public string	Label 	    { get { return _label; } }
        public string	Description		{ get { return _description; } }

		public List<SchemaObject> Objects       { get { return _objects; } }
        public List<SchemaCondition> Conditions { get { return _conditions; } }
        public List<SchemaAction> Actions       { get { return _actions; } }
        public List<SchemaFunction> Functions   { get { return _functions; } }
        public List<SchemaBitfield> Bitfields    { get { return _bitfields; } }
        public List<SchemaEnumeration> Enumerations    { get { return _enumerations; } }

        /// <summary>
        /// Collections are created before parsing, so they stay non-null until Remove, even when
        /// xnode is null or parsing stops early.
        /// </summary>
        public SchemaClass(SchemaModel model, XmlNode xnode)
        {
            _model = model;
            _objects = new List<SchemaObject>();
            _conditions = new List<SchemaCondition>();
            _actions = new List<SchemaAction>();
            _functions = new List<SchemaFunction>();
            _bitfields = new List<SchemaBitfield>();
            _enumerations = new List<SchemaEnumeration>();
            _options = new Dictionary<string,uint>();

            if (xnode != null)
            {
                bool xmlerror = false;
                // xnode must be an XmlElement; any other node type leaves xe null and the
                // attribute read below throws.
                XmlElement xe = xnode as XmlElement;
                XmlAttribute xa;

                xa = xe.Attributes["Module"];
                // Only the exact, case-sensitive value "Static" keeps the class static; any other
                // value makes it dynamic, and a missing attribute leaves the default true.
                if (xa != null && xa.Value != null) _isstatic = xa.Value == "Static";
                
                xa = xe.Attributes["Group"];
                if (xa != null && xa.Value != null) _group = xa.Value;
				
                xa = xe.Attributes["Name"];
                if (xa != null && xa.Value != null) _name = xa.Value;
                else xmlerror = true;

                xa = xe.Attributes["Label"];
                if (xa != null && xa.Value != null) _label = xa.Value;
                else xmlerror = true;

                xa = xe.Attributes["Description"];
                if (xa != null && xa.Value != null ) _description = xa.Value;

                // Name and Label are required; without either, the class keeps empty collections
                // and a null Name or Label.
                if (xmlerror)
                {
                    LogHelper.Message.AddDebug(String.Format("XML Error {0}", xnode.OuterXml));
                    return;
                }

                // Read options first
                XmlNodeList options = xe.GetElementsByTagName("OPTION");
                if (options != null)
                {
                    foreach (XmlNode node in options)
                    {
                        readXmlOption(node);
                    }
                }

                XmlNodeList bitfields = xe.GetElementsByTagName("BITFIELD");
                if (bitfields != null)
                {
                    foreach (XmlNode node in bitfields)
                    {
                        SchemaBitfield o = new SchemaBitfield(_model, this, node);
                        // Entries without a Name are dropped and released, so every stored
                        // bitfield, enumeration, function, condition and action has a non-null
                        // Name.
                        if (o.Name != null) _bitfields.Add(o);
                        else o.Remove();
                    }
                }

                XmlNodeList enumerations = xe.GetElementsByTagName("ENUM");
                if (enumerations != null)
                {
                    foreach (XmlNode node in enumerations)
                    {
                        SchemaEnumeration o = new SchemaEnumeration(_model, this, node);
                        if (o.Name != null) _enumerations.Add(o);
                        else o.Remove();
                    }
                }

                XmlNodeList functions = xe.GetElementsByTagName("FUNCTION");
                if (functions != null)
                {
                    foreach (XmlNode node in functions)
                    {
                        SchemaFunction o = new SchemaFunction(_model, this, node);
                        if (o.Name != null) _functions.Add(o);
                        else o.Remove();
                    }
                }

                XmlNodeList conditions = xe.GetElementsByTagName("CLASS_CONDITIONS");
                // Only the first CLASS_CONDITIONS element at any depth is used, and only its
                // direct CONDITION children; the XmlNodeList indexer returns null on an empty
                // list.
                if (conditions != null && conditions[0] != null)
                {
                    foreach (XmlNode node in conditions[0].ChildNodes)
                    {
                        if (node.Name == "CONDITION")
                        {
                            SchemaCondition o = new SchemaCondition(_model, this, node);
                            if (o.Name != null) _conditions.Add(o);
                            else o.Remove();
                        }
                    }
                }

                XmlNodeList actions = xe.GetElementsByTagName("CLASS_ACTIONS");
                if (actions != null && actions[0] != null)
                {
                    foreach (XmlNode node in actions[0].ChildNodes)
                    {
                        if (node.Name == "ACTION")
                        {
                            SchemaAction o = new SchemaAction(_model, this, node);
                            if (o.Name != null) _actions.Add(o);
                            else o.Remove();
                        }
                    }
                }

                XmlNodeList objects = xe.GetElementsByTagName("OBJECTS");
                if (objects != null && objects[0] != null)
                {
                    foreach (XmlNode node in objects[0].ChildNodes)
                    {
                        if (node.Name == "OBJECT")
                        {
                            // Objects are kept without a Name check and are also registered with
                            // the model, so both hold the same instance.
                            SchemaObject o = new SchemaObject(_model, this, node);
                            _objects.Add(o);
                            _model.AddObject(o);
                        }
                    }
                }

            }
        }

        /// <summary>
        /// True for an option stored with value 0 as well; falls back to the model's symbols when
        /// this class has no such option.
        /// </summary>
        public bool ExistsOption(string name)
        {
	        if(name != null)
	        {
                if (_options != null && _options.ContainsKey(name)) return true;

                return _model.ExistsSymbolValue(name);
	        }
	        return false;
        }

        /// <summary>
        /// Adds "." only when sb already holds text: an empty sb and name "A" give "A", while "X"
        /// gives "X.A". A null Name appends nothing.
        /// </summary>
        public void AppendNameToStringBuilder(StringBuilder sb)
        {
            if (_name != null)
            {
                if (sb.Length > 0) sb.Append(".");
                sb.Append(_name);
            }
        }

        public uint GetSymbolValue(string symbol)
        {
            return _model.GetSymbolValue(symbol);
        }

        /// <summary>
        /// An option stored with value 0 counts as undefined here, though ExistsOption reports it.
        /// </summary>
        public bool IsOptionDefined(string name)
        {
            return name != null && _options != null && _options.ContainsKey(name) && _options[name] != 0;
        }

        /// <summary>
        /// A null name, a missing name and a stored 0 all return 0.
        /// </summary>
        public uint GetOptionValue(string name)
        {
            if (name != null && _options != null && _options.ContainsKey(name)) return _options[name];
            return 0;
        }

        /// <summary>
        /// Linear search returning the first match; duplicate names are not rejected at load, so
        /// later ones are unreachable.
        /// </summary>
        public SchemaBitfield GetBitfield(string name)
        {
            if (_bitfields != null && name != null)
            {
                foreach (var item in _bitfields)
                {
                    if (item.Name == name) return item;
                }
            }
            return null;
        }

        public SchemaEnumeration GetEnumeration(string name)
        {
            if (_enumerations != null && name != null)
            {
                foreach (var item in _enumerations)
                {
                    if (item.Name == name) return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Releases every child and nulls the collections, so the collection properties then return
        /// null and the lookups return null, false or 0. A second call does nothing more, as each
        /// collection is checked for null.
        /// </summary>
        public void Remove()
        {
            if (_options != null)
            {
                _options.Clear();
                _options = null;
            }
            if (_objects != null)
            {
                foreach (var o in _objects) o.Remove();
                _objects.Clear();
                _objects = null;
            }
            if (_actions != null)
            {
                foreach (var o in _actions) o.Remove();
                _actions.Clear();
                _actions = null;
            }
            if (_functions != null)
            {
                foreach (var o in _functions) o.Remove();
                _functions.Clear();
                _functions = null;
            }
            if (_conditions != null)
            {
                foreach (var o in _conditions) o.Remove();
                _conditions.Clear();
                _conditions = null;
            }
            if (_bitfields != null)
            {
                foreach (var o in _bitfields) o.Remove();
                _bitfields.Clear();
                _bitfields = null;
            }
            if (_enumerations != null)
            {
                foreach (var o in _enumerations) o.Remove();
                _enumerations.Clear();
                _enumerations = null;
            }
            
            _model = null;
            _group = null;
            _name = null;
            _label = null;
            _description = null;
        }

        private void readXmlOption(XmlNode xml)
        {
            if (xml != null)
            {
                bool xmlerror = false;
                string key = null;
                uint value = 0;
                XmlElement xe = xml as XmlElement;
                XmlAttribute xa;

                xa = xe.Attributes["Name"];
                if (xa != null && xa.Value != null) key = xa.Value;
                else xmlerror = true;

                xa = xe.Attributes["Value"];
                if (xa != null && xa.Value != null) value = SchemaHelper.ParseU32(xa.Value);
                else xmlerror = true;

                if (xmlerror)
                {
                    LogHelper.Message.AddDebug(String.Format("XML Error {0}", xml.OuterXml));
                    return;
                }

                // A repeated option name, even from a nested element, makes Dictionary.Add throw
                // ArgumentException out of the constructor.
                _options.Add(key, value);
            }
        }

    }

}
