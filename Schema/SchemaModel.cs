/*
 * Loads a device model from an XML file and keeps it as lookup tables: a header, tag trees with a
 * flat tag index, point data types with their conversions, classes, objects, named symbols and
 * Modbus requests keyed by table and address. The constructor or ReadXml builds the tables once
 * from the first MODEL element, and the public Add methods insert into the same tables, keeping
 * the first entry for any key. Lookups by tag name, symbol or address read these tables, and
 * EnqueueMonitorRequests turns the stored requests into a polling queue. Remove empties and
 * releases the tables.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;

using Seal.Modbus;
using Seal.Logger;

namespace Seal.Schema
{
    public class SchemaModel
    {
        #region ReadOnlyAttributes

        public SchemaModelHeader Header
        {
            get { return _header; }
        }

        /// <summary>
        /// These text properties fall back to "UNDEF" when no header was read, for example when the
        /// file failed to load.
        /// </summary>
        public string TargetName
        {
            get
            {
                if (_header != null) return _header.TargetName;
                return "UNDEF";
            }
        }

        public string TargetLabel
        {
            get
            {
                if (_header != null) return _header.TargetLabel;
                return "UNDEF";
            }
        }

        public string Description
        {
            get
            {
                if (_header != null) return _header.Description;
                return "UNDEF";
            }
        }

        /// <summary>
        /// Null until a MODEL element has been read.
        /// </summary>
        public Dictionary<string, SchemaPointDataType> DataTypeDictionary
        {
            get { return _types; }
        }

        #endregion

        /// <summary>
        /// A model whose file cannot be loaded or has no MODEL element keeps IsLegal false and its
        /// tables null.
        /// </summary>
        public SchemaModel(string path)
        {
            readXml(path);
        }

        /// <summary>
        /// Requests are stored under ModbusHelper.GetSortOrder(table, addr), so there is one
        /// request per table and start address; a second request for the same key is dropped
        /// without a message, and addresses outside 0 to 0xFFFF are ignored.
        /// </summary>
        public void AddModbusRequest(ModbusEntityTable table, int addr, ModbusTagRequest request)
        {
            // addr is zero-based
            if ((addr >= 0x0000) && (addr <= 0xFFFF))
            {
              int order = ModbusHelper.GetSortOrder(table, addr);

              if (!_requests.ContainsKey(order))
              {
                _requests.Add(order, request);
              }
            }
        }

        /// <summary>
        /// Tries the request stored for exactly this table and address first, then scans all
        /// requests for one whose range includes addr via OwnAddress; returns null when none
        /// matches or addr is out of range.
        /// </summary>
        public ModbusTagRequest GetModbusRequest(ModbusEntityTable table, int addr)
        {
            // addr is zero-based
            if ((addr >= 0x0000) && (addr <= 0xFFFF))
            {
              int order = ModbusHelper.GetSortOrder(table, addr);

              if (_requests.ContainsKey(order)) return _requests[order];

              foreach (ModbusTagRequest req in _requests.Values)
              {
                  if (req.OwnAddress(table, addr)) return req;
              }
            }
            return null;
        }

        /// <summary>
        /// Finds one request covering the span addr to addr + qty - 1: for addr 10 and qty 4 the
        /// match must own both 10 and 13. The exact-key entry is only taken if it also owns the
        /// last address.
        /// </summary>
        public ModbusTagRequest GetModbusRequest(ModbusEntityTable table, int addr, int qty)
        {
            // addr is zero-based
            if ((addr >= 0x0000) && (addr <= 0xFFFF))
            {
              int order = ModbusHelper.GetSortOrder(table, addr);

              if (_requests.ContainsKey(order) && _requests[order].OwnAddress(table, addr + qty - 1)) return _requests[order];

              foreach (ModbusTagRequest req in _requests.Values)
              {
                  if (req.OwnAddress(table, addr) && req.OwnAddress(table, addr + qty - 1)) return req;
              }
            }
            return null;
        }

        /// <summary>
        /// Looks the name up among tags, not symbols, and returns that tag's first request; an
        /// unknown name is logged as an error, while a null name returns null without a message.
        /// </summary>
        public ModbusTagRequest GetModbusRequest(string name)
        {
            if (name != null)
            {
              if (_tags.ContainsKey(name)) return _tags[name].GetFirstRequest();
              LogHelper.Message.AddError(string.Format("Unknown Register {0}", name), false);
            }
            return null;
        }

        /// <summary>
        /// Collects the requests whose IsToUpdate, IsReadOnly and IsToMonitor are all false, into a
        /// new list on each call; returns null once Remove has cleared the table.
        /// </summary>
        public List<ModbusTagRequest> GetConfigRequests()
        {
            // query data to configure unit
            if (_requests != null)
            {
                List<ModbusTagRequest> requests = new List<ModbusTagRequest>();

                foreach (ModbusTagRequest req in _requests.Values)
                {
                    if (!req.IsToUpdate && !req.IsReadOnly && !req.IsToMonitor) requests.Add(req);
                }
                return requests;
            }
            return null;
        }

        /// <summary>
        /// Every stored request is offered to the current batch in dictionary order; when
        /// AddRequest refuses one, the batch is queued and a new batch starts from that request.
        /// </summary>
        public void EnqueueMonitorRequests(Queue<IModbusQueueItem> queue)
        {
            if (_requests != null)
            {
                // combine request to optimize transfer
                ModbusTagCombineRequest combined = new ModbusTagCombineRequest();
                foreach (ModbusTagRequest req in _requests.Values)
                {
                    if (!combined.AddRequest(req))
                    {
                        queue.Enqueue(combined);
                        combined = new ModbusTagCombineRequest(req);
                    }
                }
                // The last batch is queued after the loop, so with no stored requests one empty
                // ModbusTagCombineRequest is still queued.
                queue.Enqueue(combined);


                // requests that contains exec 
                foreach (ModbusTagRequest req in _requests.Values)
                {
                    // These requests are queued individually after all batches, although each was
                    // already offered to the batches in the first pass.
                    if (req.IsToMonitor)
                    {
                        queue.Enqueue(req);
                    }
                }
            }
        }

        /// <summary>
        /// The first tag under a key wins; a later one, or a call while the table does not exist,
        /// only produces a debug message.
        /// </summary>
        public void AddTag(string key, SchemaRtuTag tag)
        {
            if ((_tags != null) && !_tags.ContainsKey(key))
            {
                _tags.Add(key, tag);
            }
            else
            {
                LogHelper.Message.AddDebug(string.Format("RtuModel: Duplicate Tag {0}", key));
            }
        }

        /// <summary>
        /// Delegates parsing to the tag's own ParseValue; a null key or value does nothing, and an
        /// unknown key is logged at Notice level.
        /// </summary>
        public void SetTagValue(string key, string value)
        {
            if ((key != null) && (value != null))
            {
                if (_tags.ContainsKey(key))
                {
                    _tags[key].ParseValue(value);
                }
                else
                {
                    LogHelper.Message.AddItem(LogLevel.Notice, LogFacility.None, string.Format("RtuModel: Not Found Tag {0}", key));
                }
            }
        }

        public SchemaRtuTag GetTag(string key)
        {
            if (key == null) return null;

            if (_tags.ContainsKey(key))
            {
                return _tags[key];
            }
            return null;
        }
    
        /// <summary>
        /// Returns "NULL" for a null key and "UNDEF" for an unknown one instead of a tag value.
        /// </summary>
        public string GetTagValue(string key)
        {
            if (key == null) return "NULL";

            if (_tags.ContainsKey(key))
            {
                return _tags[key].GetValue();
            }
            return "UNDEF";
        }

        /// <summary>
        /// Each TryGet method leaves the conversion to the tag; a null or unknown key gives false
        /// with 0 (the string variants give null).
        /// </summary>
        public bool TryGetTagValueU32(string key, out uint value)
        {
            if ((key != null) && _tags.ContainsKey(key))
            {
                return _tags[key].TryGetValueU32(out value);
            }
            value = 0;
            return false;
        }

        public bool TryGetTagValueS32(string key, out int value)
        {
            if ((key != null) && _tags.ContainsKey(key))
            {
                return _tags[key].TryGetValueS32(out value);
            }
            value = 0;
            return false;
        }

        public bool TryGetTagValueF32(string key, out float value)
        {
            if ((key != null) && _tags.ContainsKey(key))
            {
                return _tags[key].TryGetValueF32(out value);
            }
            value = 0.0f;
            return false;
        }

        public bool TryGetTagValueIpAddress(string label, out string value)
        {
            if ((label != null) && _tags.ContainsKey(label))
            {
                return _tags[label].TryGetValueIpAddress(out value);
            }
            value = null;
            return false;
        }

        public bool TryGetTagValueLString(string label, out string value)
        {
            if ((label != null) && _tags.ContainsKey(label))
            {
                return _tags[label].TryGetValueLString(out value);
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Both this and GetTagRequestAddress return -1 for a null or unknown key.
        /// </summary>
        public int GetTagModiconEntityNumber(string key)
        {
            if ((key != null) && _tags.ContainsKey(key))
            {
                return _tags[key].GetModiconEntityNumber();
            }
            return -1;
        }

        public int GetTagRequestAddress(string key)
        {
            if ((key != null) && _tags.ContainsKey(key))
            {
                return _tags[key].GetRequestAddress();
            }
            return -1;
        }


        /// <summary>
        /// The first value for a name wins; duplicates are logged at debug level and keep the
        /// earlier value.
        /// </summary>
        public void AddSymbol(string key, UInt32 value)
        {
            if ((_symbols != null) && !_symbols.ContainsKey(key))
            {
                _symbols.Add(key, value);
            }
            else
            {
                LogHelper.Message.AddDebug(string.Format("RtuModel: Duplicate Symbol {0}", key));
            }
        }

        /// <summary>
        /// A null name, a duplicate or a missing table all log the same debug message, and the
        /// class is not stored.
        /// </summary>
        public void AddClass(SchemaClass cls)
        {
            if ((_classes != null) && (cls.Name != null) && !_classes.ContainsKey(cls.Name))
            {
                _classes.Add(cls.Name, cls);
            }
            else
            {
                LogHelper.Message.AddDebug(string.Format("RtuModel: Class {0} Definition Error", cls.Name));
            }
        }

        /// <summary>
        /// Same rules as AddClass, for objects keyed by name.
        /// </summary>
        public void AddObject(SchemaObject obj)
        {
            if ((_objects != null) && (obj.Name != null) &&  !_objects.ContainsKey(obj.Name))
            {
                _objects.Add(obj.Name, obj);
            }
            else
            {
                LogHelper.Message.AddDebug(string.Format("Duplicate Definition {0}", obj.Name));
            }
        }

        /// <summary>
        /// Returns -6 when this model has no header or the other model is null; otherwise the
        /// header decides, and it also returns -6 unless both headers are legal.
        /// </summary>
        public int CompareRevision(SchemaModel model)
        {
            if ((_header != null) && (model != null))
            {
                return _header.CompareRevision(model.Header);
            }
            return -6;
        }

        /// <summary>
        /// The SchemaInfoCode overloads follow the same pattern: -6 without a header or argument,
        /// otherwise the header's result.
        /// </summary>
        public int CompareRevision(SchemaInfoCode info)
        {
            if ((_header != null) && (info != null))
            {
                return _header.CompareRevision(info);
            }
            return -6;
        }

        public int CompareBuildRevision(SchemaInfoCode info)
        {
            if ((_header != null) && (info != null))
            {
                return _header.CompareBuildRevision(info);
            }
            return -6;
        }

        public int CompareOptions(SchemaInfoCode info)
        {
            if ((_header != null) && (info != null))
            {
                return _header.CompareOptions(info);
            }
            return -6;
        }

        /// <summary>
        /// GetSymbolValue returns 0 for a missing name after logging an error, and 0 can also be a
        /// stored value, so this silent test is the way to tell absence apart.
        /// </summary>
        public bool ExistsSymbolValue(string name)
        {
            // no alert
            if ((name != null) && (_symbols != null) && _symbols.ContainsKey(name))
            {
                return true;
            }
            return false;
        }

        public UInt32 GetSymbolValue(string name)
        {
            if (name != null)
            {
              if ((_symbols != null) && _symbols.ContainsKey(name))
              {
                  return _symbols[name];
              }
              LogHelper.Message.AddError(string.Format("Unknown Symbol {0}", name), false);
            }
            return 0;
        }

        /// <summary>
        /// Returns null without logging, unlike GetPointDataType, which logs unknown names.
        /// </summary>
        public SchemaClass GetClass(string name)
        {
            if ((name != null) && (_classes != null) && _classes.ContainsKey(name))
            {
                return _classes[name];
            }
            return null;
        }

        public SchemaPointDataType GetPointDataType(string name)
        {
            if (name != null)
            {
              if ((_types != null) && _types.ContainsKey(name))
              {
                  return _types[name];
              }
              LogHelper.Message.AddError(string.Format("Unknown Type {0}", name), false);
            }
            return null;
        }

        /// <summary>
        /// Only the first call loads; later calls just set IsLegal by comparing the header's
        /// FileName with the file-name part of path.
        /// </summary>
        public void ReadXml(string path)
        {
            readXml(path);
        }

        /// <summary>
        /// Erases the values held by each tag but keeps tags, requests and definitions, so new
        /// values can be set again through SetTagValue.
        /// </summary>
        public void Clean()
        {
            foreach (SchemaRtuTag tag in _tags.Values)
            {
                tag.EraseValues();
            }
        }

        /// <summary>
        /// Tag roots and classes get their own Remove before their tables are cleared; the flat tag
        /// index, requests, symbols and objects are only cleared. Each of these tables is then set
        /// to null.
        /// </summary>
        public void Remove()
        {
            IsLegal = false;

            if (_requests != null)
            {
                _requests.Clear();
                _requests = null;
            }

            if (_tags != null)
            {
                _tags.Clear();
                _tags = null;
            }

            if (_tagroots != null)
            {
                foreach (SchemaRtuTag tag in _tagroots)
                {
                    tag.Remove();
                }
                _tagroots.Clear();
                _tagroots = null;
            }

            if (_symbols != null)
            {
                _symbols.Clear();
                _symbols = null;
            }
            
            if (_objects != null)
            {    
                _objects.Clear();
                _objects = null;
            }

            if (_classes != null)
            {
                foreach (SchemaClass cls in _classes.Values)
                {
                    cls.Remove();
                }
                _classes.Clear();
                _classes = null;
            }

            if (_header != null)
            {
                _header.Remove();
            }
        }

        private void readXml(string path)
        {
            // Data members re-use control
            if (_header != null)
            {
                // With a header present nothing is reloaded: a path whose file name equals
                // FileName ("rtu_" plus the revision text and ".xml") marks the model legal, any
                // other path marks it not legal.
                IsLegal = (_header.FileName == Path.GetFileName(path));
                return;
            }

            if (path != null)
            {
                // XML
                bool error = false;
                XmlDocument xdoc = new XmlDocument();
                // A load failure is logged and leaves every table null and IsLegal unchanged.
                try
                {
                    xdoc.Load(path);
                }
                catch (System.Exception e)
                {
                    error = true;
                    LogHelper.Message.AddError(e.Message, false);
                }

                if (!error)
                {
                    // Only the first MODEL element in the document is used.
                    XmlNodeList xnodel = xdoc.GetElementsByTagName("MODEL");
                    if ((xnodel != null) && (xnodel[0] != null))
                    {
                        XmlElement node = xnodel[0] as XmlElement;

                        // build data members
                        _classes = new Dictionary<string, SchemaClass>();
                        _objects = new Dictionary<string, SchemaObject>();
                        _types = new Dictionary<string, SchemaPointDataType>();
                        _tagroots = new List<SchemaRtuTag>();
                        _tags = new Dictionary<string, SchemaRtuTag>();
                        _requests = new Dictionary<int, ModbusTagRequest>();
                        _symbols = new Dictionary<string, UInt32>();

                        // scan header
                        _header = new SchemaModelHeader(xnodel[0]);

                        // scan tags root
                        xnodel = node.GetElementsByTagName("TAGS");
                        // Each child of the first TAGS element becomes a root tag built with a
                        // reference to this model; tags are built before any type or class is
                        // read.
                        if ((xnodel != null) && (xnodel[0] != null))
                        {
                            foreach (XmlNode cnode in xnodel[0].ChildNodes)
                            {
                                _tagroots.Add(new SchemaRtuTag(this, null, cnode));
                            }
                        }

                        // scan definitions
                        xnodel = node.GetElementsByTagName("DEFS");
                        // DEFS children are handled in document order, so a CNVTYPE can only link
                        // types whose TYPEDEF appeared earlier; children with other names are
                        // ignored.
                        if ((xnodel != null) && (xnodel[0] != null))
                        {
                            foreach (XmlNode cnode in xnodel[0].ChildNodes)
                            {
                                if (cnode.Name == "TYPEDEF")
                                {
                                    SchemaPointDataType type = new SchemaPointDataType(this, cnode);
                                    // A duplicate or unnamed type is released through Remove and
                                    // not stored, so the first definition of a name stays.
                                    if (type.Name != null && _types.ContainsKey(type.Name))
                                    {
                                        LogHelper.Message.AddDebug(string.Format("RtuModel: TYPEDEF {0} Duplicate Error", type.Name));
                                        type.Remove();
                                    }
                                    else if (type.Name != null)
                                    {
                                        _types.Add(type.Name, type);
                                    }
                                    else
                                        {
                                            LogHelper.Message.AddDebug(string.Format("RtuModel: TYPEDEF {0} Definition Error", "NULL"));
                                            type.Remove();
                                        }
                                }
                                else if (cnode.Name == "CNVTYPE")
                                {
                                    readTypeConversionFromXml(cnode);
                                }
                            }
                        }

                        // scan classes
                        xnodel = node.GetElementsByTagName("CLASS");
                        // GetElementsByTagName searches all descendants, so every CLASS element
                        // anywhere under MODEL is read, not only direct children; the first class
                        // of a name is kept.
                        if (xnodel != null)
                        {
                            foreach (XmlNode cnode in xnodel)
                            {
                                SchemaClass cls = new SchemaClass(this, cnode);
                                if (cls.Name == null)
                                {
                                    LogHelper.Message.AddDebug(string.Format("RtuModel: CLASS {0} Definition Error", "NULL"));
                                    cls.Remove();
                                }
                                else if (_classes.ContainsKey(cls.Name))
                                {
                                    LogHelper.Message.AddDebug(string.Format("RtuModel: CLASS {0} Duplicate Error", cls.Name));
                                    cls.Remove();
                                }
                                else
                                {
                                    _classes.Add(cls.Name, cls);
                                }
                            }
                        }
                        // Set once a MODEL element has been parsed; the header keeps its own
                        // separate IsLegal.
                        IsLegal = true;
                    }
                }
            }
        }

        /// <summary>
        /// Reads a CNVTYPE node: From and To are both required, otherwise the node's XML is logged
        /// and skipped. With From="A" and To="B", type A gets B added through AddConversionTo; if
        /// either name is not yet in _types, an error naming both is logged instead.
        /// </summary>
        private void readTypeConversionFromXml(XmlNode xnode)
        {
            if (xnode != null)
            {
                bool error = false;
                XmlElement node = xnode as XmlElement;
                XmlAttribute at;
                string from = null;
                string to = null;

                at = node.Attributes["From"];
                if ((at != null) && (at.Value != null))
                {
                    from = at.Value;
                }
                else
                {
                    error = true;
                }

                at = node.Attributes["To"];
                if ((at != null) && (at.Value != null))
                {
                    to = at.Value;
                }
                else
                {
                    error = true;
                }
                
                if (error)
                {
                    LogHelper.Message.AddError( "XML Error " + xnode.OuterXml, false);
                    return;
                }

                SchemaPointDataType xfrom = null;
                SchemaPointDataType xto = null;
                if (_types.ContainsKey(from))
                {
                    xfrom = _types[from];
                }
                
                if (_types.ContainsKey(to))
                {
                    xto = _types[to];
                }

                if ((xfrom != null) && (xto != null))
                {
                    xfrom.AddConversionTo(xto);
                }
                else
                {
                    LogHelper.Message.AddError(string.Format("Type Conversion Error {0} --> {1}", from, to), false);
                }
            }
        }

        /// <summary>
        /// These tables stay null until a MODEL element is read.
        /// </summary>
        private SchemaModelHeader _header;
        private Dictionary<string, SchemaClass> _classes;
        private Dictionary<string, SchemaObject> _objects;
        private Dictionary<string, SchemaPointDataType> _types;
        private List<SchemaRtuTag> _tagroots;
        private Dictionary<string, SchemaRtuTag> _tags;
        private Dictionary<string, UInt32> _symbols;
        /// <summary>
        /// Keyed by ModbusHelper.GetSortOrder(table, addr), one request per key.
        /// </summary>
        private Dictionary<int, ModbusTagRequest> _requests;
        /// <summary>
        /// True after a successful load or a repeated ReadXml with the matching file name; false
        /// after Remove.
        /// </summary>
        public bool IsLegal;
    }
}
