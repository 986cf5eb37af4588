/*
 * Models one node of a tag schema read from XML. A GRP element becomes a group that holds child
 * nodes. A TAG element becomes a leaf bound to a Modbus register request, which it either creates
 * or shares through the SchemaModel with other tags at the same table, address and quantity. The
 * constructor reads the node, recurses into group children and registers each named node with the
 * model; groups pack their descendants' requests into combined requests for a queue. Each leaf
 * maps its typed value onto an index in its request's register data and converts it to and from
 * text or numbers according to the value type parsed from the Type attribute.
 */
#region using

using Seal.Modbus;
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.Net;

#endregion

namespace Seal.Schema
{

    /// <summary>
    /// Every XML node passed to the constructor becomes one instance, so text or comment nodes
    /// inside a GRP also become children, with UNDEF type, no name and no request.
    /// </summary>
    public class SchemaRtuTag
    {
        #region Members

        /// <summary>
        /// Registers tags by name and holds the requests, so tags that look up the same table,
        /// address and quantity get one shared request object.
        /// </summary>
        SchemaModel _model;
        /// <summary>
        /// Set only from the constructor argument and cleared by Remove.
        /// </summary>
        SchemaRtuTag _parent;
        /// <summary>
        /// Filled only for GRP nodes; Remove sets it to null, which is why every traversal checks
        /// it for null first.
        /// </summary>
        List<SchemaRtuTag> _children;

        /// <summary>
        /// Raw Type attribute text, turned into _valueType by parseValueType.
        /// </summary>
        string _typename;
        string _name;
        /// <summary>
        /// Stays UNDEF for nodes that are neither TAG nor GRP elements and for TAG elements missing
        /// a required attribute; readGroupXML sets GROUP.
        /// </summary>
        RtuTagValueType _valueType = RtuTagValueType.UNDEF;
        public RtuTagValueType ValueType { get { return _valueType; } }

        /// <summary>
        /// Null for groups, invalid tags and non-element nodes; may be the same object as another
        /// tag's request when the model already held a matching one.
        /// </summary>
        ModbusTagRequest _request;
        /// <summary>
        /// Counted in units of the value width, because the GetReg/SetReg calls are bounds-checked
        /// as element indexes; setRequestValueOffset does the conversion from a register offset.
        /// </summary>
        int _valueOffset;      // byteposition in request (INT16 or FLOAT REGISTER based only)
        /// <summary>
        /// Only read as a zero check in WriteValuesToCSV.
        /// </summary>
        int _valueBytes;      // 4 bytes for floating point numbers !
        /// <summary>
        /// Number of values of this type that fit the request quantity; above 1, text input and
        /// output become space separated and the TryGetValue methods refuse.
        /// </summary>
        int _values;           // Equals 1, not for buble groups

        public string Name { get { return _name; } }

        #endregion

        #region Constructor

        /// <summary>
        /// Dispatches on the element name only; for a GRP this builds the whole subtree
        /// recursively, and the model must be non-null because named nodes are added to it.
        /// </summary>
        public SchemaRtuTag(SchemaModel model, SchemaRtuTag parent, XmlNode xnode)
        {
            _model = model;
            _parent = parent;
            _children = new List<SchemaRtuTag>();

            // Non-element nodes such as text or comments keep the defaults: UNDEF type, no name,
            // no request and an empty child list.
            if (xnode is XmlElement)
            {
                XmlElement element = xnode as XmlElement;
                if (element.Name == "TAG")
                {
                    readTagXML(xnode);
                }
                else if (element.Name == "GRP")
                {
                    readGroupXML(xnode);
                }
            }
        }

        #endregion

        #region Services

        /// <summary>
        /// A tag with its own request enqueues it wrapped alone. A group flattens all descendant
        /// requests in depth-first order and packs consecutive ones into combined requests for as
        /// long as AddRequest accepts them.
        /// </summary>
        public void EnqueueRequests(Queue<IModbusQueueItem> queue)
        {
            if (_request != null)
            {
                queue.Enqueue(new ModbusTagCombineRequest(_request));  // null or empty array-request
            }
            else if (_children != null && _children.Count > 0)
            {
                // A request shared by several tags appears once per tag in this list, because
                // AddRequestsToList adds it for every tag that references it.
                List<ModbusTagRequest> reqlist = new List<ModbusTagRequest>();

                foreach (SchemaRtuTag child in _children)
                {
                    child.AddRequestsToList(reqlist);
                }

                // Starts empty; when reqlist is empty, as for a group whose children hold no
                // requests, this empty combined request is still enqueued below.
                ModbusTagCombineRequest cr = new ModbusTagCombineRequest();

                foreach (ModbusTagRequest req in reqlist)
                {
                    // When the current batch refuses a request, the batch is queued and a new one
                    // starts with that request, so nothing is dropped. Example: with A, B, C where
                    // C is refused after A and B, the queue receives [A,B], then [C] from the
                    // final enqueue.
                    if (!cr.AddRequest(req))
                    {
                        queue.Enqueue(cr);
                        cr = new ModbusTagCombineRequest(req);
                    }
                }

                // Flushes the last batch; without this the requests added since the last refusal
                // would never be queued.
                queue.Enqueue(cr);
            }
        }

        /// <summary>
        /// Returns only this node's own request, so a group returns null; GetFirstRequest searches
        /// descendants.
        /// </summary>
        public ModbusTagRequest GetRequest()
        {
            return _request;
        }
        /// <summary>
        /// Own request's entity number, else that of the first request found depth-first among the
        /// descendants, else -1.
        /// </summary>
        public int GetModiconEntityNumber()
        {
            if (_request != null)
            {
                return _request.ModiconEntityNumber;
            }
            else if (_children != null && _children.Count > 0)
            {
                foreach (SchemaRtuTag child in _children)
                {
                    ModbusTagRequest f = child.GetFirstRequest();
                    if (f != null) return f.ModiconEntityNumber;
                }
            }
            return -1;
        }

        /// <summary>
        /// Same search order as GetModiconEntityNumber: own request, then the first descendant
        /// request depth-first, and -1 when the subtree has none.
        /// </summary>
        public int GetRequestAddress()
        {
            if (_request != null)
            {
                return _request.RequestAddress;
            }
            else if (_children != null && _children.Count > 0)
            {
                foreach (SchemaRtuTag child in _children)
                {
                    ModbusTagRequest f = child.GetFirstRequest();
                    if (f != null) return f.RequestAddress;
                }
            }
            return -1;
        }

        /// <summary>
        /// Children are searched in XML order, and the first child subtree that yields a request
        /// wins; returns null for a subtree without requests.
        /// </summary>
        public ModbusTagRequest GetFirstRequest()
        {
            if (_request != null)
            {
                return _request;
            }
            else if (_children != null && _children.Count > 0)
            {
                foreach (SchemaRtuTag child in _children)
                {
                    ModbusTagRequest f = child.GetFirstRequest();
                    if (f != null) return f;
                }
            }
            return null;
        }

        /// <summary>
        /// Stops at any node that owns a request without looking at its children; group nodes add
        /// nothing themselves.
        /// </summary>
        public void AddRequestsToList(List<ModbusTagRequest> list)
        {
            if (_request != null)
            {
                list.Add(_request);
            }
            else if (_children != null && _children.Count > 0)
            {
                foreach (SchemaRtuTag child in _children)
                {
                    child.AddRequestsToList(list);
                }
            }
        }

        /// <summary>
        /// Collects the request-owning tags in depth-first order, not the groups; invalid tags and
        /// non-element nodes contribute nothing.
        /// </summary>
        public void AddChildrenToList(List<SchemaRtuTag> list)
        {
            if (_request != null)
            {
                list.Add(this);
            }
            else if (_children != null && _children.Count > 0)
            {
                foreach (SchemaRtuTag child in _children)
                {
                    child.AddChildrenToList(list);
                }
            }
        }

        /// <summary>
        /// Pre-order walk with this node first, adding every node, including groups, invalid tags
        /// and non-element child nodes.
        /// </summary>
        public void AddAllChildrenToList(List<SchemaRtuTag> list)
        {
            list.Add(this);

            if (_children != null && _children.Count > 0)
            {
                foreach (SchemaRtuTag child in _children)
                {
                    child.AddAllChildrenToList(list);
                }
            }

        }

        // Clear current array values (mark uninitialized !)
        public void EraseValues()
        {
            // Acts on the request object, which other tags sharing it through the model also read,
            // so the Clear call affects those tags as well; groups do nothing.
            if (_request != null)
            {
                _request.Clear();
            }
        }

        /// <summary>
        /// Returns NULL without a request. Example: a U8 tag with quantity 2 has four byte values
        /// and gives text such as 0x01 0x02 0x03 0x04; any index beyond the request data shows as
        /// UNDEF.
        /// </summary>
        public string GetValue()
        {
            if (_request == null)
            {
                return "NULL";
            }
            else if (_values > 1)
            { // followup values must be separated by white spaces

                // Values are joined by single spaces so ParseValue can split them back in the same
                // order.
                StringBuilder vstr = new StringBuilder();

                for (int i = 0; i < _values; i++)
                {
                    if (i > 0) vstr.Append(" ");
                    vstr.Append(getRegStringValue(_valueOffset + i));
                }

                return vstr.ToString();
            }
            else
            {
                return getRegStringValue(_valueOffset);
            }
        }
        /// <summary>
        /// Fails for tags without a request and for multi-value tags. A U8 tag has two values per
        /// register, so even with quantity 1 _values is 2 and this returns false with 0.
        /// </summary>
        public bool TryGetValueU32(out UInt32 value)
        {
            if (_request != null && _values <= 1)
            { // not for groups
                return tryGetRegValueU32(_valueOffset, out value);
            }

            value = 0;
            return false;
        }
        /// <summary>
        /// Same guards as TryGetValueU32; sign handling depends on the value type, see
        /// tryGetRegValueS32.
        /// </summary>
        public bool TryGetValueS32(out Int32 value)
        {
            if (_request != null && _values <= 1)
            { // not for groups
                return tryGetRegValueS32(_valueOffset, out value);
            }

            value = 0;
            return false;
        }
        /// <summary>
        /// Succeeds only for single-value F32 tags, since tryGetRegValueF32 rejects every other
        /// type.
        /// </summary>
        public bool TryGetValueF32(out float value)
        {
            if (_request != null && _values <= 1)
            { // not for groups
                return tryGetRegValueF32(_valueOffset, out value);
            }

            value = 0;
            return false;
        }
        /// <summary>
        /// Succeeds only for IpAddress tags whose stored address is not zero.
        /// </summary>
        public bool TryGetValueIpAddress(out string value)
        {
            if (_request != null && _values <= 1)
            { // not for groups
                return tryGetRegValueIpAddress(_valueOffset, out value);
            }

            value = null;
            return false;
        }

        /// <summary>
        /// For Lstring tags _values is 1, so this passes straight through; stored &lt;NULL&gt; text
        /// comes back as null with true.
        /// </summary>
        public bool TryGetValueLString(out string value)
        {
            if (_request != null && _values <= 1)
            { // not for groups
                return tryGetRegValueLString(_valueOffset, out value);
            }

            value = null;
            return false;
        }

        // Parse array values, set array members and mark initialized
        public void ParseValue(string token)
        {
            // Null or empty input leaves the values untouched. For multi-value tags the text is
            // split at single spaces; extra tokens are ignored and missing ones leave the rest
            // unchanged. Example: a U16 tag with quantity 3 and input 1 2 sets the first two
            // registers and keeps the third.
            if (token != null && token != String.Empty)
            {
                if (_values > 1)
                { // followup values have to be separated by white spaces

                    // Two adjacent spaces produce an empty token, which the numeric parsers
                    // reject, so that value keeps its old content.
                    string[] pdata = token.Split(' ');

                    for (int i = 0; i < _values; i++)
                    {
                        if (i >= pdata.Length) break;
                        parseRegValue(_valueOffset + i, pdata[i]);
                    }
                }
                else
                {
                    // Single-value tags get the whole text, so an Lstring may contain spaces.
                    parseRegValue(_valueOffset, token);
                }
            }
        }


        /// <summary>
        /// Every SetValue overload writes only the first value at _valueOffset; this string
        /// overload changes only Lstring tags.
        /// </summary>
        public void SetValue(string value)
        {
            setRegValue(_valueOffset, value);
        }
        /// <summary>
        /// Routes by value type through setRegValue(int, int); Lstring and types without a case,
        /// such as GROUP, are ignored.
        /// </summary>
        public void SetValue(int value)
        {
            setRegValue(_valueOffset, value);
        }
        /// <summary>
        /// Same type routing and index bounds as the int overload, through setRegValue(int,
        /// UInt32).
        /// </summary>
        public void SetValue(UInt32 value)
        {
            setRegValue(_valueOffset, value);
        }


        // Prepare uploadfile (csv-file) -> #;<rtuname>;<regvalue> [# indicates the beginning of a tagvalue chunk!]
        public void WriteValuesToCSV(TextWriter w)
        {
            // Writes at most one line, for this node alone, and does not visit children, so
            // writing a tree needs a call per node. Markers flag groups, invalid types and tags
            // without data; read-only requests and EXEC tags write nothing. Example: a writable
            // U16 tag named Speed holding 5 writes #;Speed;5.
            if (_valueType == RtuTagValueType.GROUP)
            {
                w.WriteLine(String.Format("#;{0}", _name));
            }
            else if (_valueType == RtuTagValueType.ERROR)
            {
                w.WriteLine(String.Format("#;{0};ERROR!!!", _name));
            }
            else if (_valueType == RtuTagValueType.UNDEF)
            {
                // A null name, as on non-element nodes, prints as an empty field: #;;UNDEF!!!.
                w.WriteLine(String.Format("#;{0};UNDEF!!!", _name));
            }
            else if (_request == null || _values == 0 || _valueBytes == 0)
            {
                // Also reached by a typed tag whose quantity is too small for one value: U32 with
                // quantity 1 gives bytes 2, and 2 / 4 makes _values 0.
                w.WriteLine(String.Format("#;{0};VOID!!!", _name));
            }
            else if (_valueType != RtuTagValueType.EXEC && !_request.IsReadOnly)
            {
                // remove step from STRUCT & EXEC (write only for command execution and @notification control)
                if (_values > 1)
                { // followup values chunks have to be separated by white spaces

                    // Same space-separated format as GetValue, so ParseValue can read the line's
                    // value field back.
                    StringBuilder vstr = new StringBuilder();

                    for (int i = 0; i < _values; i++)
                    {
                        if (i > 0) vstr.Append(" ");
                        vstr.Append(getRegStringValue(_valueOffset + i));
                    }
                    w.WriteLine(String.Format("#;{0};{1}", _name, vstr.ToString()));
                }
                else
                {
                    w.WriteLine(String.Format("#;{0};{1}", _name, getRegStringValue(_valueOffset)));
                }
            }
        }

        /// <summary>
        /// Tears down depth-first: children first, then the request. Each tag sharing a request
        /// calls Remove on it. Afterwards the node has no model, name or request, so GetValue
        /// returns NULL.
        /// </summary>
        public void Remove()
        {
            if (_children != null && _children.Count > 0)
            {
                foreach (SchemaRtuTag child in _children)
                {
                    child.Remove();
                }

                // Setting the list to null makes later traversals skip this node's children
                // through their null checks.
                _children.Clear();
                _children = null;
            }

            if (_request != null)
            {
                _request.Remove();
                _request = null;
            }

            _model = null;
            _parent = null;
            _name = null;
            _typename = null;
        }
        #endregion

        #region Helper Methods

        /// <summary>
        /// Marks the node as a group with no values; only the Name attribute is needed. Without a
        /// name the group is neither registered nor given children, so its whole XML subtree is
        /// skipped.
        /// </summary>
        void readGroupXML(XmlNode xnode)
        {
            if (xnode != null)
            {
                bool haserror = false;
                XmlElement element = xnode as XmlElement;

                _valueType = RtuTagValueType.GROUP;
                _valueOffset = 0;
                _valueBytes = 0;
                _values = 0;

                XmlAttribute attr = element.Attributes["Name"];
                if (attr != null)
                {
                    _name = attr.Value;
                }
                else haserror = true;

                if (!haserror)
                {
                    // Registered before the children are built, so a group name is in the model
                    // ahead of any of its tags.
                    _model.AddTag(_name, this);

                    // add Children ...
                    foreach (XmlNode cnode in element.ChildNodes)
                    {
                        // Every child node, including text and comments, becomes a child object;
                        // only TAG and GRP elements get content.
                        SchemaRtuTag child = new SchemaRtuTag(_model, this, cnode);
                        _children.Add(child);
                    }
                }
            }
        }


        /// <summary>
        /// Resolves the register location and reads Quantity, Name, Type and Mode; only when all
        /// required attributes are present is the tag registered and bound to a request. A number
        /// that fails to parse is not an error: it leaves the address at -1 or the quantity at 0,
        /// and the tag is still bound.
        /// </summary>
        void readTagXML(XmlNode xnode)
        {
            if (xnode != null)
            {
                bool haserror = false;
                XmlElement element = xnode as XmlElement;
                XmlAttribute attr;

                bool readOnly = false;
                ModbusEntityTable table = default(ModbusEntityTable);

                // -1 marks no entity number; it stays -1 on the Table path and then appears in the
                // request name, as Name:-1.
                int modiconEntityNumber = -1;
                int requestAddress = -1;  // zero based request address
                int requestQuantity = 0;  // one, or more in case of structs

                // Resolution order: ModiconEntityNumber wins. Otherwise Table plus Address gives a
                // zero-based address used as is. Otherwise Address alone is read as an entity
                // number and converted like ModiconEntityNumber.
                attr = element.Attributes["ModiconEntityNumber"];
                if (attr != null)
                {
                    int tmpAddr;
                    if (Int32.TryParse(attr.Value, out tmpAddr) == true)
                    {
                        modiconEntityNumber = tmpAddr;
                        // Both entity-number paths pass and keep the default table value, so only
                        // the Table path selects a table explicitly.
                        requestAddress = ModbusHelper.GetRequestAddressFromModiconEntityNumber(default(ModbusEntityTable), modiconEntityNumber);
                    }
                }
                else
                {
                    attr = element.Attributes["Table"];
                    if (attr != null)
                    {
                        table = ModbusHelper.ParseModbusEntityTable(attr.Value);
                        attr = element.Attributes["Address"];
                        if (attr != null)
                        {
                            int tmpAddr;
                            if (Int32.TryParse(attr.Value, out tmpAddr) == true)
                            {
                                requestAddress = tmpAddr;
                            }
                        }
                        else haserror = true;
                    }
                    else
                    {
                        attr = element.Attributes["Address"];
                        if (attr != null)
                        {
                            int tmpAddr;
                            if (Int32.TryParse(attr.Value, out tmpAddr) == true)
                            {
                                modiconEntityNumber = tmpAddr;
                                requestAddress = ModbusHelper.GetRequestAddressFromModiconEntityNumber(default(ModbusEntityTable), modiconEntityNumber);
                            }
                        }
                        else haserror = true;
                    }
                }

                // Quantity counts 16-bit registers; setRequestValueOffset turns it into bytes as
                // quantity * 2.
                attr = element.Attributes["Quantity"];
                if (attr != null)
                {
                    int tmpQuant;
                    if (Int32.TryParse(attr.Value, out tmpQuant) == true)
                    {
                        requestQuantity = tmpQuant;
                    }
                }
                else haserror = true;

                attr = element.Attributes["Name"];
                if (attr != null)
                {
                    _name = attr.Value;
                }
                else haserror = true;

                attr = element.Attributes["Type"];
                if (attr != null)
                {
                    _typename = attr.Value;
                }
                else haserror = true;

                // Mode is required, but only the exact text Read-Only sets readOnly; any other
                // value leaves the request writable, and WriteValuesToCSV skips read-only
                // requests.
                attr = element.Attributes["Mode"];
                if (attr != null)
                {
                    if (attr.Value != null && attr.Value == "Read-Only")
                    {
                        readOnly = true;
                    }
                }
                else haserror = true;

                if (!haserror)
                {
                    _model.AddTag(_name, this);

                    // request-alg.
                    // FAIL
                    // if no request for group and no request of address and quantity to list
                    //  1. add single tag_request to model and to global list (with all infos)

                    // FOUND
                    // else if request for group found
                    //  2. add existing tag_request to model and to list, but take existing request


                    _valueType = parseValueType(_typename);
                    // Runs after _valueType is set, which setRequestValueOffset depends on in both
                    // branches; a null result means the model has no request to reuse for this
                    // table, address and quantity.
                    ModbusTagRequest existingReq = _model.GetModbusRequest(table, requestAddress, requestQuantity);

                    if (existingReq == null)
                    {
                        // New requests start at value offset 0 and are named from the tag name and
                        // entity number, e.g. Temp:12.
                        _request = new ModbusTagRequest(readOnly, String.Format("{0}:{1}", _name, modiconEntityNumber.ToString()), table, requestAddress, requestQuantity);
                        setRequestValueOffset(0, requestQuantity);

                        // Registered so later tags whose lookup finds this request share it
                        // instead of creating their own.
                        _model.AddModbusRequest(table, requestAddress, _request);
                    }
                    else
                    {
                        _request = existingReq;
                        // The register offset of this tag's address inside the shared request
                        // becomes a value index; register offset 4 for a U32 tag gives index 2.
                        setRequestValueOffset(existingReq.GetOffsetOfAddress(table, requestAddress), requestQuantity);
                    }
                }
            }
        }


        /// <summary>
        /// Only the text before the first dot picks the family, and suffixes refine U8, U16 and
        /// U32; null gives ERROR and an unknown family gives UNDEF. Examples: U16.CRC gives RegHex,
        /// U32.IP gives IpAddress, and S16 with any suffix gives S16.
        /// </summary>
        RtuTagValueType parseValueType(string typename)
        {
            if (typename == null) return RtuTagValueType.ERROR;

            string[] parts = typename.Split('.');

            if (parts[0] == "STRUCT")
            {
                return RtuTagValueType.RegHex; // structs are interpreted as hex-register-chains!
            }
            else if (parts[0] == "EXEC")
            {
                return RtuTagValueType.EXEC;
            }
            else if (parts[0] == "U8")
            {
                if (parts.Length > 1)
                {
                    // For U8 the last part decides, so U8.X.MSB gives U8MSB while U8.MSB.X gives
                    // plain U8.
                    if (parts[parts.Length - 1] == "LSB")
                    {
                        return RtuTagValueType.U8LSB;
                    }
                    else if (parts[parts.Length - 1] == "MSB")
                    {
                        return RtuTagValueType.U8MSB;
                    }
                    else
                    {
                        return RtuTagValueType.U8;
                    }
                }
                else
                {
                    return RtuTagValueType.U8;
                }
            }
            else if (parts[0] == "U16")
            {
                if (parts.Length > 1)
                {
                    // For U16 and U32 only the second part is checked, unlike U8.
                    if (parts[1] == "FLAGS" || parts[1] == "CHK" || parts[1] == "CRC")
                    {
                        return RtuTagValueType.RegHex;
                    }
                    else
                    {
                        return RtuTagValueType.U16;
                    }
                }
                else
                {
                    return RtuTagValueType.U16;
                }
            }
            else if (parts[0] == "S16")
            {
                return RtuTagValueType.S16;
            }
            else if (parts[0] == "U32")
            {
                if (parts.Length > 1)
                {
                    if (parts[1] == "FLAGS") return RtuTagValueType.DRegHex; //error-flags
                    else if (parts[1] == "NTFY") return RtuTagValueType.DRegHex; //notify-flags
                    else if (parts[1] == "ACT") return RtuTagValueType.DRegHex; //action flags
                    else if (parts[1] == "GRP") return RtuTagValueType.DRegHex; //group mask
                    else if (parts[1] == "RTC") return RtuTagValueType.Timestamp;
                    else if (parts[1] == "IP") return RtuTagValueType.IpAddress;
                    else return RtuTagValueType.U32;
                }
                else
                {
                    return RtuTagValueType.U32;
                }
            }
            else if (parts[0] == "S32")
            {
                return RtuTagValueType.S32;
            }
            else if (parts[0] == "U64")
            {
                return RtuTagValueType.U64;
            }
            else if (parts[0] == "S64")
            {
                return RtuTagValueType.S64;
            }
            else if (parts[0] == "F32")
            {
                return RtuTagValueType.F32;
            }
            else if (parts[0] == "F64")
            {
                return RtuTagValueType.F64;
            }
            else if (parts[0] == "LSTRING")
            {
                return RtuTagValueType.Lstring;
            }
            else
            {
                return RtuTagValueType.UNDEF;
            }
        }

        /// <summary>
        /// Turns a register offset and register quantity into the first value index and the number
        /// of values, in units of the value width. Without a request, or with an UNDEF or ERROR
        /// type, all three fields become zero, which makes WriteValuesToCSV print a marker.
        /// </summary>
        void setRequestValueOffset(int offset, int quantity)
        {
            if (_request == null || (_valueType == RtuTagValueType.UNDEF || _valueType == RtuTagValueType.ERROR))
            {
                _valueOffset = 0;
                _valueBytes = 0;
                _values = 0;
            }
            else
            {
                // Quantity counts 16-bit registers, so bytes is twice the register count.
                int bytes = quantity * 2;

                switch (_valueType)
                {
                    case RtuTagValueType.U8:
                        // Each byte is its own value: offset 2 and quantity 3 give byte index 4
                        // and six values.
                        _valueOffset = offset * 2;
                        _valueBytes = 1;
                        _values = bytes;
                        break;
                    case RtuTagValueType.U8LSB:
                        // Both single-byte types take one byte of the register at offset, and
                        // U8MSB is one byte further: offset 3 gives byte index 6 for U8LSB and 7
                        // for U8MSB.
                        _valueOffset = offset * 2;
                        _valueBytes = 1;
                        _values = 1;
                        break;
                    case RtuTagValueType.U8MSB:
                        _valueOffset = (offset * 2) + 1; // odd byte -> 1 shift !
                        _valueBytes = 1;
                        _values = 1;
                        break;
                    case RtuTagValueType.RegHex:
                    case RtuTagValueType.U16:
                    case RtuTagValueType.S16:
                    case RtuTagValueType.UNDEF:
                        // Register and value index are the same: offset 3 and quantity 2 give
                        // index 3 and two values.
                        _valueOffset = offset;
                        _valueBytes = 2;
                        _values = bytes / 2;
                        break;
                    case RtuTagValueType.DRegHex:
                    case RtuTagValueType.U32:
                    case RtuTagValueType.S32:
                    case RtuTagValueType.F32:
                    case RtuTagValueType.EXEC:
                    case RtuTagValueType.Timestamp:
                    case RtuTagValueType.IpAddress:
                        // Two registers per value: offset 4 and quantity 4 give index 2 and two
                        // values. Integer division drops a remainder, so offset 5 also gives index
                        // 2 and quantity 3 gives one value.
                        _valueOffset = offset / 2;
                        _valueBytes = 4;
                        _values = bytes / 4;
                        break;
                    case RtuTagValueType.U64:
                    case RtuTagValueType.S64:
                    case RtuTagValueType.F64:
                        // Four registers per value: offset 8 gives index 2, and quantity 6 gives
                        // one value.
                        _valueOffset = offset / 4;
                        _valueBytes = 8;
                        _values = bytes / 8;
                        break;
                    default: //Bit, String, Lstring, etc.
                        // Types without a fixed width, such as Lstring, treat the whole request as
                        // one value at index 0, whatever the offset.
                        _valueOffset = 0;
                        _valueBytes = bytes;
                        _values = 1;
                        break;
                }
            }
        }

        /// <summary>
        /// Writes one text token at value index idx. Numeric branches accept hex with a 0x prefix
        /// or decimal and check idx against the register quantity scaled to the value width; an
        /// unparsable token or out-of-range idx changes nothing and reports nothing.
        /// </summary>
        void parseRegValue(int idx, string token)
        {
            if (_request == null || (token == null && token == String.Empty)) return;

            switch (_valueType)
            {
                case RtuTagValueType.U8:
                case RtuTagValueType.U8MSB:
                case RtuTagValueType.U8LSB:
                    {
                        if (idx < _request.RequestQuantity * 2)
                        {
                            if (token.StartsWith("0x")) //HEX
                            {
                                // Replace strips every 0x occurrence, not only the prefix; the
                                // rest is parsed as hex, so 0xFF gives 255.
                                token = token.Replace("0x", String.Empty);
                                int num;
                                if (Int32.TryParse(token, System.Globalization.NumberStyles.HexNumber, null, out num))
                                {
                                    _request.SetRegByte(idx, num, false);
                                }
                            }
                            else
                            {
                                int num;
                                if (Int32.TryParse(token, out num))
                                {
                                    _request.SetRegByte(idx, num, false);
                                }
                            }
                        }
                    }
                    break;

                case RtuTagValueType.RegHex:
                case RtuTagValueType.U16:
                case RtuTagValueType.S16:
                case RtuTagValueType.EXEC:
                    {
                        if (idx < _request.RequestQuantity)
                        {
                            if (token.StartsWith("0x")) //HEX
                            {
                                token = token.Replace("0x", String.Empty);
                                int num;
                                if (Int32.TryParse(token, System.Globalization.NumberStyles.HexNumber, null, out num))
                                {
                                    _request.SetReg(idx, num, false);
                                }
                            }
                            else
                            {
                                int num;
                                if (Int32.TryParse(token, out num))
                                {
                                    _request.SetReg(idx, num, false);
                                }
                            }
                        }
                    }
                    break;

                case RtuTagValueType.DRegHex:
                case RtuTagValueType.U32:
                case RtuTagValueType.S32:
                    {
                        // Parsing into Int64 accepts both the full unsigned 32-bit range, such as
                        // 0xFFFFFFFF, and negative S32 text such as -1.
                        if (idx < _request.RequestQuantity / 2)
                        {
                            if (token.StartsWith("0x")) //HEX
                            {
                                token = token.Replace("0x", String.Empty);
                                Int64 num;
                                if (Int64.TryParse(token, System.Globalization.NumberStyles.HexNumber, null, out num))
                                {
                                    _request.SetRegU32(idx, num, false);
                                }
                            }
                            else
                            {
                                Int64 num;
                                if (Int64.TryParse(token, out num))
                                {
                                    _request.SetRegU32(idx, num, false);
                                }
                            }
                        }
                    }
                    break;

                case RtuTagValueType.Timestamp:
                    {
                        if (idx < _request.RequestQuantity / 2)
                        {
                            if (token.StartsWith("0x")) //HEX
                            {
                                token = token.Replace("0x", String.Empty);
                                Int64 num;
                                if (Int64.TryParse(token, System.Globalization.NumberStyles.HexNumber, null, out num))
                                {
                                    _request.SetRegU32(idx, num, false);
                                }
                            }
                            else
                            {
                                Int64 num;
                                if (Int64.TryParse(token, out num))
                                {
                                    _request.SetRegU32(idx, num, false);
                                }
                                else
                                {
                                    // Text that is not a number is tried as a date and stored as
                                    // seconds since SchemaHelper.EpochZeroDateTime.
                                    DateTime dtime;
                                    if (DateTime.TryParse(token, out dtime))
                                    {
                                        // Adding half a second of ticks before the integer
                                        // division rounds to the nearest second: 1.6 s after the
                                        // epoch is 16,000,000 ticks, plus 5,000,000 gives
                                        // 21,000,000, and dividing by 10,000,000 gives 2.
                                        num = (dtime.Ticks - SchemaHelper.EpochZeroDateTime.Ticks + TimeSpan.TicksPerSecond / 2) / TimeSpan.TicksPerSecond;
                                        _request.SetRegU32(idx, num, false);
                                    }
                                }
                            }
                        }
                    }
                    break;

                case RtuTagValueType.IpAddress:
                    {
                        if (idx < _request.RequestQuantity / 2)
                        {
                            if (token.StartsWith("0x")) //HEX
                            {
                                token = token.Replace("0x", String.Empty);
                                Int64 num;
                                if (Int64.TryParse(token, System.Globalization.NumberStyles.HexNumber, null, out num))
                                {
                                    _request.SetRegU32(idx, num, false);
                                }
                            }
                            else
                            {
                                IPAddress ipAdr;
                                if (IPAddress.TryParse(token, out ipAdr))
                                {
                                    byte[] bytes = ipAdr.GetAddressBytes();
                                    _request.SetRegU32(idx, (Int64)bytes[3] + ((Int64)bytes[2] << 8) + ((Int64)bytes[1] << 16) + ((Int64)bytes[0] << 24), false);
                                }
                            }
                        }
                    }
                    break;

                case RtuTagValueType.F32:
                    {
                        if (idx < _request.RequestQuantity / 2)
                        {
                            float num;
                            // float.TryParse without a format provider uses the current culture,
                            // the same culture ToString uses in getRegStringValue.
                            if (float.TryParse(token, out num)) // c# decimal point
                            {
                                _request.SetRegF32(idx, num, false);
                            }
                        }
                    }
                    break;

                case RtuTagValueType.F64:
                    {
                        if (idx < _request.RequestQuantity / 4)
                        {
                            double num;
                            if (Double.TryParse(token, out num)) // c# decimal point
                            {
                                _request.SetRegF64(idx, num, false);
                            }
                        }
                    }
                    break;

                case RtuTagValueType.Lstring:
                    {
                        // All double quotes are removed, and the exact text <NULL> stores a null
                        // string; there is no index check because the string spans the whole
                        // request.
                        string lstr = token.Replace("\"", String.Empty);

                        if (lstr == "<NULL>")
                        {
                            _request.SetRegLStringUTF8(null, false);
                        }
                        else
                        {
                            _request.SetRegLStringUTF8(lstr, false);
                        }
                    }
                    break;

            }// switch
        }


        /// <summary>
        /// Only Lstring tags react, and idx is not used because the string fills the whole request.
        /// Null or empty input stores null, and double quotes are stripped as in parseRegValue.
        /// </summary>
        void setRegValue(int idx, string value)
        {
            if (_request == null) return;

            switch (_valueType)
            {
                case RtuTagValueType.Lstring:
                    {

                        if (String.IsNullOrEmpty(value))
                        {
                            _request.SetRegLStringUTF8(null, false);
                        }
                        else
                        {
                            string cstr = value.Replace("\"", String.Empty);
                            _request.SetRegLStringUTF8(cstr, false);
                        }
                    }
                    break;

            }// switch
        }

        /// <summary>
        /// Mirrors the numeric branches of parseRegValue without text parsing, with the same index
        /// bounds per width; Lstring and types without a case are ignored.
        /// </summary>
        void setRegValue(int idx, UInt32 value)
        {
            if (_request == null) return;

            switch (_valueType)
            {
                case RtuTagValueType.U8:
                case RtuTagValueType.U8MSB:
                case RtuTagValueType.U8LSB:
                    {
                        if (idx < _request.RequestQuantity * 2)
                        {
                            // The unchecked int cast keeps the bit pattern, so values above
                            // Int32.MaxValue arrive as negative numbers.
                            _request.SetRegByte(idx, (int)value, false);
                        }
                    }
                    break;

                case RtuTagValueType.RegHex:
                case RtuTagValueType.U16:
                case RtuTagValueType.S16:
                case RtuTagValueType.EXEC:
                    {
                        if (idx < _request.RequestQuantity)
                        {
                            _request.SetReg(idx, (int)value, false);
                        }
                    }
                    break;

                case RtuTagValueType.DRegHex:
                case RtuTagValueType.U32:
                case RtuTagValueType.S32:
                    {
                        if (idx < _request.RequestQuantity / 2)
                        {
                            _request.SetRegU32(idx, value, false);
                        }
                    }
                    break;
                case RtuTagValueType.Timestamp:
                    {
                        if (idx < _request.RequestQuantity / 2)
                        {
                            _request.SetRegU32(idx, value, false);
                        }
                    }
                    break;
                case RtuTagValueType.IpAddress:
                    {
                        if (idx < _request.RequestQuantity / 2)
                        {
                            _request.SetRegU32(idx, value, false);
                        }
                    }
                    break;

                case RtuTagValueType.F32:
                    {
                        if (idx < _request.RequestQuantity / 2)
                        {
                            _request.SetRegF32(idx, value, false);
                        }
                    }
                    break;

                case RtuTagValueType.F64:
                    {
                        if (idx < _request.RequestQuantity / 4)
                        {
                            _request.SetRegF64(idx, value, false);
                        }
                    }
                    break;
            }// switch
        }

        /// <summary>
        /// Same routing and bounds as the UInt32 overload; Timestamp and IpAddress tags take the
        /// raw 32-bit number with no date or address conversion.
        /// </summary>
        void setRegValue(int idx, int value)
        {
            if (_request == null) return;

            switch (_valueType)
            {
                case RtuTagValueType.U8:
                case RtuTagValueType.U8MSB:
                case RtuTagValueType.U8LSB:
                    {
                        if (idx < _request.RequestQuantity * 2)
                        {
                            _request.SetRegByte(idx, value, false);
                        }
                    }
                    break;

                case RtuTagValueType.RegHex:
                case RtuTagValueType.U16:
                case RtuTagValueType.S16:
                case RtuTagValueType.EXEC:
                    {
                        if (idx < _request.RequestQuantity)
                        {
                            _request.SetReg(idx, value, false);
                        }
                    }
                    break;

                case RtuTagValueType.DRegHex:
                case RtuTagValueType.U32:
                case RtuTagValueType.S32:
                    {
                        if (idx < _request.RequestQuantity / 2)
                        {
                            _request.SetRegU32(idx, value, false);
                        }
                    }
                    break;
                case RtuTagValueType.Timestamp:
                    {
                        if (idx < _request.RequestQuantity / 2)
                        {
                            _request.SetRegU32(idx, value, false);
                        }
                    }
                    break;
                case RtuTagValueType.IpAddress:
                    {
                        if (idx < _request.RequestQuantity / 2)
                        {
                            _request.SetRegU32(idx, value, false);
                        }
                    }
                    break;

                case RtuTagValueType.F32:
                    {
                        if (idx < _request.RequestQuantity / 2)
                        {
                            _request.SetRegF32(idx, value, false);
                        }
                    }
                    break;

                case RtuTagValueType.F64:
                    {
                        if (idx < _request.RequestQuantity / 4)
                        {
                            _request.SetRegF64(idx, value, false);
                        }
                    }
                    break;
            }// switch
        }
        #endregion

        #region Returns the value in string representation depending on the valuetype

        /// <summary>
        /// Formats the value at index idx by type. An index beyond the request gives UNDEF, and so
        /// does a type without a case, such as GROUP or ERROR. Hex types print fixed widths: 2
        /// digits for bytes, 4 for RegHex and EXEC, 8 for DRegHex, e.g. 0x00FF.
        /// </summary>
        string getRegStringValue(int idx)
        {

            if (_request == null) return "NULL";

            switch (_valueType)
            {
                case RtuTagValueType.U8:
                case RtuTagValueType.U8MSB:
                case RtuTagValueType.U8LSB:
                    return (idx < _request.RequestQuantity * 2) ? ("0x" + (_request.GetRegU8(idx)).ToString("X2")) : "UNDEF";

                case RtuTagValueType.RegHex:
                case RtuTagValueType.EXEC:
                    return (idx < _request.RequestQuantity) ? ("0x" + (_request.GetRegU16(idx)).ToString("X4")) : "UNDEF";

                case RtuTagValueType.U16:
                    // U16 and S16 read the same register; S16 reinterprets the 16 bits as signed,
                    // so 0xFFFF shows as 65535 for U16 and -1 for S16.
                    return (idx < _request.RequestQuantity) ? ((UInt16)_request.GetRegU16(idx)).ToString() : "UNDEF";

                case RtuTagValueType.S16:
                    return (idx < _request.RequestQuantity) ? ((Int16)_request.GetRegU16(idx)).ToString() : "UNDEF";

                case RtuTagValueType.DRegHex:
                    return (idx < _request.RequestQuantity / 2) ? ("0x" + (_request.GetRegU32(idx)).ToString("X8")) : "UNDEF";

                case RtuTagValueType.U32:
                    return (idx < _request.RequestQuantity / 2) ? ((UInt32)_request.GetRegU32(idx)).ToString() : "UNDEF";

                case RtuTagValueType.S32:
                    // The casts keep the 32 bits and change only the sign reading, so 0xFFFFFFFF
                    // shows as 4294967295 for U32 and -1 for S32.
                    return (idx < _request.RequestQuantity / 2) ? ((Int32)_request.GetRegU32(idx)).ToString() : "UNDEF";

                case RtuTagValueType.F32:
                    // ToString uses the current culture, matching the parser in parseRegValue.
                    return (idx < _request.RequestQuantity / 2) ? (_request.GetRegF32(idx)).ToString() : "UNDEF";

                case RtuTagValueType.F64:
                    return (idx < _request.RequestQuantity / 4) ? (_request.GetRegF64(idx)).ToString() : "UNDEF";

                case RtuTagValueType.IpAddress:
                    return (idx < _request.RequestQuantity / 2) ? System.Net.IPAddress.Parse((_request.GetRegU32(idx)).ToString()).ToString() : "UNDEF";

                case RtuTagValueType.Timestamp:
                    {
                        if (idx < _request.RequestQuantity / 2)
                        {
                            // Reverses the Timestamp parse: stored seconds are scaled to ticks and
                            // added to SchemaHelper.EpochZeroDateTime, then printed in the current
                            // culture.
                            Int64 num = _request.GetRegU32(idx) * TimeSpan.TicksPerSecond + SchemaHelper.EpochZeroDateTime.Ticks;
                            DateTime dt = new DateTime(num);
                            return dt.ToString();
                        }
                        else
                        {
                            return "UNDEF";
                        }
                    }

                case RtuTagValueType.Lstring:
                    {
                        // Returns the whole request's string whatever idx is; the text comes back
                        // as read, while tryGetRegValueLString maps <NULL> to null.
                        return _request.GetRegLStringUTF8();
                    }

                case RtuTagValueType.RTC:
                    {
                        // Ignores idx and _valueOffset and always reads registers 0 to 3: year;
                        // month in the low byte; hour high and day low; second high and minute
                        // low. Example: register 2 holding 0x0E1F gives hour 14 and day 31.
                        bool error = false;
                        int year = _request.GetRegU16(0);
                        int month = _request.GetRegU16(1) & 0xFF;
                        int temp = _request.GetRegU16(2);
                        int hour = (temp & 0xFF00) >> 8;
                        int day = temp & 0xFF;
                        temp = _request.GetRegU16(3);
                        int second = (temp & 0xFF00) >> 8;
                        int minute = temp & 0xFF;

                        // Any field out of range, or a year before 2000, yields ERROR instead of a
                        // date.
                        if (year < 2000) error = true;
                        if (month < 1 || month > 12) error = true;
                        if (day < 1 || day > 31) error = true;
                        if (hour < 0 || hour > 23) error = true;
                        if (minute < 0 || minute > 59) error = true;
                        if (second < 0 || second > 59) error = true;

                        if (error)
                        {
                            return "ERROR";
                        }
                        else
                        {
                            return (new DateTime(year, month, day, hour, minute, second)).ToString();
                        }
                    }

            }

            return "UNDEF";
        }

        #endregion

        #region Returns the value in proper data representation depending on the valuetype
        
        /// <summary>
        /// Returns the raw number for byte, 16-bit and 32-bit types without sign extension, so a
        /// stored 0xFFFF arrives as 65535 even for S16; floating, string and other types fail with
        /// 0.
        /// </summary>
        bool tryGetRegValueU32(int idx, out UInt32 value)
        {
            if (_request != null)
            {
                switch (_valueType)
                {
                    case RtuTagValueType.U8:
                    case RtuTagValueType.U8MSB:
                    case RtuTagValueType.U8LSB:
                        {
                            if (idx < _request.RequestQuantity * 2)
                            {
                                value = (UInt32)_request.GetRegU8(idx);
                                return true;
                            }
                            break;
                        }
                    case RtuTagValueType.RegHex:
                    case RtuTagValueType.U16:
                    case RtuTagValueType.S16:
                    case RtuTagValueType.EXEC:
                        {
                            if (idx < _request.RequestQuantity)
                            {
                                value = (UInt32)_request.GetRegU16(idx);
                                return true;
                            }
                            break;
                        }
                    case RtuTagValueType.DRegHex:
                    case RtuTagValueType.U32:
                    case RtuTagValueType.S32:
                    case RtuTagValueType.IpAddress:
                    case RtuTagValueType.Timestamp:
                        {
                            if (idx < _request.RequestQuantity / 2)
                            {
                                value = (UInt32)_request.GetRegU32(idx);
                                return true;
                            }
                            break;
                        }
                }//switch
            }

            value = 0;
            return false;
        }
        /// <summary>
        /// DRegHex, Bit and U32 fall through to false, so an unsigned 32-bit tag cannot be read as
        /// signed. S16 is sign-extended, 0xFFFF giving -1, while U16, RegHex and EXEC stay within 0
        /// to 65535.
        /// </summary>
        bool tryGetRegValueS32(int idx, out int value)
        {
            if (_request != null)
            {
                switch (_valueType)
                {
                    case RtuTagValueType.DRegHex:
                    case RtuTagValueType.Bit:
                    case RtuTagValueType.U32:
                        break;

                    case RtuTagValueType.U8:
                    case RtuTagValueType.U8MSB:
                    case RtuTagValueType.U8LSB:
                        {
                            if (idx < _request.RequestQuantity * 2)
                            {
                                value = _request.GetRegU8(idx);
                                return true;
                            }
                            break;
                        }
                    case RtuTagValueType.RegHex:
                    case RtuTagValueType.U16:
                    case RtuTagValueType.S16:
                    case RtuTagValueType.EXEC:
                        {
                            if (idx < _request.RequestQuantity)
                            {
                                value = _valueType == RtuTagValueType.S16 ? (Int16)_request.GetRegU16(idx) : _request.GetRegU16(idx);
                                return true;
                            }
                            break;
                        }
                    case RtuTagValueType.S32:
                        {
                            if (idx < _request.RequestQuantity / 2)
                            {
                                // The cast keeps the 32 bits, so 0xFFFFFFFF gives -1.
                                value = (int)_request.GetRegU32(idx);
                                return true;
                            }
                            break;
                        }
                }//switch
            }

            value = 0;
            return false;
        }

        /// <summary>
        /// Only F32 tags, with idx inside the request counted in 32-bit values.
        /// </summary>
        bool tryGetRegValueF32(int idx, out float value)
        {
            if (_request != null && _valueType == RtuTagValueType.F32 && idx < _request.RequestQuantity / 2)
            {
                value = (float)_request.GetRegF32(idx);
                return true;
            }

            value = 0;
            return false;
        }

        /// <summary>
        /// Timestamp values decode as in getRegStringValue, and RTC values use the same register
        /// layout and range checks; on failure the out value is SchemaHelper.EpochZeroDateTime.
        /// </summary>
        bool tryGetRegValueDateTime(int idx, out DateTime value)
        {
            if (_request != null) // the rest is unknown to us ...
            {
                switch (_valueType)
                {
                    case RtuTagValueType.Timestamp:
                        {
                            if (idx < _request.RequestQuantity / 2)
                            {
                                Int64 num = _request.GetRegU32(idx) * TimeSpan.TicksPerSecond + SchemaHelper.EpochZeroDateTime.Ticks;
                                value = new DateTime(num);
                                return true;
                            }
                            break;
                        }
                    case RtuTagValueType.RTC:
                        {
                            bool error = false;
                            int year = _request.GetRegU16(0);
                            int month = _request.GetRegU16(1) & 0xFF;
                            int temp = _request.GetRegU16(2);
                            int hour = (temp & 0xFF00) >> 8;
                            int day = temp & 0xFF;
                            temp = _request.GetRegU16(3);
                            int second = (temp & 0xFF00) >> 8;
                            int minute = temp & 0xFF;

                            if (year < 2000) error = true;
                            if (month < 1 || month > 12) error = true;
                            if (day < 1 || day > 31) error = true;
                            if (hour < 0 || hour > 23) error = true;
                            if (minute < 0 || minute > 59) error = true;
                            if (second < 0 || second > 59) error = true;

                            if (!error)
                            {
                                value = new DateTime(year, month, day, hour, minute, second);
                                return true;
                            }
                            break;
                        }

                }//switch
            }

            value = SchemaHelper.EpochZeroDateTime;
            return false;
        }

        bool tryGetRegValueIpAddress(int idx, out string value)
        {
            if (_request != null) // the rest is unknown to us ...
            {
                if (_valueType == RtuTagValueType.IpAddress && idx < _request.RequestQuantity / 2)
                {
                    Int64 num = _request.GetRegU32(idx);
                    if (num != 0)
                    {
                        // Same decimal-to-address conversion as getRegStringValue.
                        value = System.Net.IPAddress.Parse(num.ToString()).ToString();
                        return true;
                    }
                }
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Only Lstring tags; the &lt;NULL&gt; text maps to null, mirroring how parseRegValue
        /// handles &lt;NULL&gt;, and the result is true even when the value is null.
        /// </summary>
        bool tryGetRegValueLString(int idx, out string value)
        {
            if (_request != null) // the rest is unknown to us ...
            {
                if (_valueType == RtuTagValueType.Lstring)
                {
                    value = _request.GetRegLStringUTF8();
                    if (value == "<NULL>") value = null;
                    return true;
                }
            }

            value = null;
            return false;
        }
        #endregion
    } // end class
} // end ns
