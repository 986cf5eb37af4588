/*
 * Builds a tree of field descriptors from XML. Each node reads its own attributes and, if its
 * required ones are present, turns each FIELD child of its first FIELDS element into a child node
 * that shares the same SchemaObject. Callers then find a tag string by walking the tree with list
 * positions, Index1/Index2 pairs or keys, or build a dotted name path from the object down to a
 * field. Remove tears a subtree down recursively, after which its lookups return null.
 */
using Seal.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace Seal.Schema
{
    public class SchemaField
    {
        private SchemaModel _model;
        /// <summary>
        /// _object is shared by the whole tree: the child constructor copies it from the parent, so
        /// every nested field reports the root's ObjectReference and ClassReference.
        /// </summary>
        private SchemaObject _object;
        /// <summary>
        /// _parent is null only for a top-level field; AppendFieldNameToStringBuilder uses that to
        /// decide whether to recurse to a parent field or to the object.
        /// </summary>
        private SchemaField _parent;

        private List<SchemaField> _children;

        private string _tag;
        private string _tagtype;
        private string _tagvaluetype;

        /// <summary>
        /// Index1 and Index2 stay -1 when the attribute is absent, but a present, unparseable value
        /// becomes 0 because ParseS32 returns 0 on failure.
        /// </summary>
        private int _index1 = -1;
        private int _index2 = -1;
        private string _key;
        private string _name;
        private string _label;
        private string _description;

        public int Index1 { get { return _index1; } }
        public int Index2 { get { return _index2; } }
        public string Key { get { return _key; } }
        public string Name { get { return _name; } }
        public string Tag { get { return _tag; } }
        public string Label { get { return _label; } }
        public string Description { get { return _description; } }

        public SchemaClass ClassReference { get { return _object.ClassReference; } }

        public SchemaObject ObjectReference { get { return _object; } }

        public List<SchemaField> Fields { get { return _children; } }

        /// <summary>
        /// readXml runs last so that _model, _object and _children are already set when it builds
        /// children through the child constructor.
        /// </summary>
        public SchemaField(SchemaModel model, SchemaObject obj, XmlNode xml)
        {
            _model = model;
            _object = obj;
            _children = new List<SchemaField>();
            readXml(xml);
        }

        public SchemaField(SchemaModel model, SchemaField parent, XmlNode xml)
        {
            _model = model;
            _object = parent.ObjectReference;
            _parent = parent;
            _children = new List<SchemaField>();
            readXml(xml);
        }

        /// <summary>
        /// Writes the object's part first, then each ancestor's name, then this name, so a parent
        /// named A with a child named B, under an object that appends nothing, gives A.B. A
        /// separator is added only when sb already holds text, so the path never starts with a dot,
        /// though text already in sb gets joined with one. A field with a null name writes nothing,
        /// not even its ancestors.
        /// </summary>
        public void AppendFieldNameToStringBuilder(StringBuilder sb)
        {
            if (_name != null)
            {
                if (_parent != null)
                {
                    _parent.AppendFieldNameToStringBuilder(sb);
                }
                else if (_object != null)
                {
                    _object.AppendNameToStringBuilder(sb);
                }

                if (sb.Length > 0)
                {
                    sb.Append(SchemaHelper.SEPARATOR);
                }
                sb.Append(_name);
            }
        }

        /// <summary>
        /// idx is a position in Fields, not the Index1 attribute; a position past the end returns
        /// null.
        /// </summary>
        public string GetTagName(int idx)
        {
            if (_children != null && idx < _children.Count)
            {
                SchemaField f = _children[idx];
                if (f != null) return f.Tag;
            }
            return null;
        }

        /// <summary>
        /// Matches the Index1 and Index2 attributes, not list positions; the first child with both
        /// equal wins, and -1 matches children that lacked the attribute.
        /// </summary>
        public string GetTagName(int idx1, int idx2)
        {
            if (_children != null)
            {
                foreach (SchemaField f in _children)
                {
                    if (f.Index1 == idx1 && f.Index2 == idx2) return f.Tag;
                }
            }
            return null;
        }
        /// <summary>
        /// Returns the tag of the first child whose Key equals key by ordinal comparison; later
        /// children with the same key are never reached.
        /// </summary>
        public string GetTagName(string key)
        {
            if (_children != null && key != null)
            {
                foreach (SchemaField f in _children)
                {
                    if (f.Key == key) return f.Tag;
                }
            }
            return null;
        }

        public string GetTagName(int idx, string subkey)
        {
            if (_children != null && idx < _children.Count)
            {
                SchemaField f = _children[idx];
                if (f != null) return f.GetTagName(subkey);
            }
            return null;
        }

        public string GetTagName(string key, int subidx)
        {
            if (_children != null && key != null)
            {
                foreach (SchemaField f in _children)
                {
                    if (f.Key == key) return f.GetTagName(subidx);
                }
            }
            return null;
        }

        /// <summary>
        /// Each compound overload descends one level per argument and returns null on a miss at any
        /// level. Example: GetTagName(A, 2, B) takes the first child keyed A, that child's third
        /// child by position, and returns the tag of its first child keyed B.
        /// </summary>
        public string GetTagName(string key, int subidx, string subsubkey)
        {
            if (_children != null && key != null)
            {
                foreach (SchemaField f in _children)
                {
                    if (f.Key == key) return f.GetTagName(subidx, subsubkey);
                }
            }
            return null;
        }

        /// <summary>
        /// Only the first child keyed key is searched, so null comes back even when a later child
        /// with the same key holds subkey.
        /// </summary>
        public string GetTagName(string key, string subkey)
        {
            if (_children != null && key != null && subkey != null)
            {
                foreach (SchemaField f in _children)
                {
                    if (f.Key == key) return f.GetTagName(subkey);
                }
            }
            return null;
        }

        public string GetTagName(int idx, string subkey, int subidx)
        {
            if (_children != null && idx < _children.Count)
            {
                SchemaField f = _children[idx];
                if (f != null) return f.GetTagName(subkey, subidx);
            }
            return null;
        }

        public string GetTagName(int idx, string subkey, int subidx, string subsubkey)
        {
            if (_children != null && idx < _children.Count)
            {
                SchemaField f = _children[idx];
                if (f != null) return f.GetTagName(subkey, subidx, subsubkey);
            }
            return null;
        }

        /// <summary>
        /// Children go first, then _children becomes null, so Fields returns null and every
        /// GetTagName overload returns null from then on.
        /// </summary>
        public void Remove()
        {
            if (_children != null)
            {
                foreach (SchemaField child in _children) child.Remove();
                _children.Clear();
                _children = null;
            }

            _model = null;
            _object = null;
            _tag = null;
            _tagtype = null;
            _tagvaluetype = null;
            _name = null;
            _label = null;
            _description = null;
        }

        /// <summary>
        /// A null node leaves the defaults. Key, Tag, Name and Label are required; if any is absent
        /// the element is logged at debug level and its FIELDS are skipped, but the attributes that
        /// were read stay set.
        /// </summary>
        private void readXml(XmlNode xml)
        {
            if (xml == null) return;
            bool missing = false;
            XmlElement element = xml as XmlElement;
            XmlAttribute attrib;
            attrib = element.Attributes["Index1"];
            if (attrib != null && attrib.Value != null)
            {
                _index1 = SchemaHelper.ParseS32(attrib.Value);
            }
            attrib = element.Attributes["Index2"];
            if (attrib != null && attrib.Value != null)
            {
                _index2 = SchemaHelper.ParseS32(attrib.Value);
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
            attrib = element.Attributes["Tag"];
            if (attrib != null && attrib.Value != null)
            {
                _tag = attrib.Value;
            }
            else
            {
                missing = true;
            }
            attrib = element.Attributes["TagType"];
            if (attrib != null && attrib.Value != null)
            {
                _tagtype = attrib.Value;
            }
            attrib = element.Attributes["TagValueType"];
            if (attrib != null && attrib.Value != null)
            {
                _tagvaluetype = attrib.Value;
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
            attrib = element.Attributes["Label"];
            // An empty Label attribute counts as present, just as an empty Key or Name does.
            if (attrib != null)
            {
                _label = attrib.Value;
            }
            else
            {
                missing = true;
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
                //Read FIELDS
                XmlNodeList fieldlist = element.GetElementsByTagName("FIELDS");
                // GetElementsByTagName searches all descendants, so fieldlist[0] is the first
                // FIELDS element in document order below this one; the XmlNodeList indexer yields
                // null when nothing matched.
                if (fieldlist != null && fieldlist[0] != null)
                {
                    foreach (XmlNode field in fieldlist[0].ChildNodes)
                    {
                        if (field.Name == "FIELD")
                        {
                            SchemaField schemaElement = new SchemaField(_model, this, field);
                            // A child with no Key is discarded and torn down. A child that has a
                            // Key but lacks Tag, Name or Label is still kept, just without its own
                            // children.
                            if (schemaElement.Key != null)
                            {
                                _children.Add(schemaElement);
                            }
                            else schemaElement.Remove();
                        }
                    }
                }
            }
        }
    }
}
