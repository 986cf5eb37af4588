/*
 * Builds one schema object from an XML element and answers lookups against the conditions, points,
 * fields and actions it owns. The constructor reads the object's attributes and then its child
 * lists, passing the model and itself to each child it creates. Symbol queries go to the model and
 * option queries go to the class the object was given. Each list lookup walks its list in order
 * and acts on the first entry whose Key matches. Remove tears down every child and nulls the
 * lists, after which list lookups return false, null or 0 instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Text;

namespace Seal.Schema
{
  public class SchemaObject
  {
    private SchemaModel _model;
    public SchemaModel ModelReference{get{return _model;}}

    private SchemaClass _class;
    public SchemaClass ClassReference{get{return _class;}}


    /// <summary>
    /// Stays -1 when the XML has no Index attribute.
    /// </summary>
    private int _idx = -1;
    //Object Index
    public int Index { get { return _idx; } }
    private string _tag;
    public string LabelTag { get { return _labeltag; } }
    private string _labeltag;
    public string Tag { get { return _tag; } }

    private string _name;
    public string Name { get { return _name; } }

    private string _label;
    public string Label { get { return _label; } }
    
    private string _description;
    public string Description { get { return _description; } }

    private List<SchemaCondition> _conditions;
    public List<SchemaCondition> Conditions { get { return _conditions; } }

    private List<SchemaAction> _actions;
    public List<SchemaAction> Actions { get { return _actions; } }

    private List<SchemaPoint> _points;
    public List<SchemaPoint> Points { get { return _points; } }

    private List<SchemaField> _fields;
    public List<SchemaField> Fields { get { return _fields; } }

    public SchemaObject(SchemaModel model, SchemaClass cls, XmlNode xml)
    {
      _model=model;
      _class=cls;
      _conditions = new List<SchemaCondition>();
      _actions = new List<SchemaAction>();
      _points = new List<SchemaPoint>();
      _fields = new List<SchemaField>();

      if (xml != null)
      {
        // Name and Label are required. If either is missing, the element is logged and the object
        // keeps empty child lists.
        bool missing = false;
        XmlElement node = xml as XmlElement;
        XmlAttribute attr;
        attr = node.Attributes["Index"];
        if(attr != null && attr.Value != null) _idx = SchemaHelper.ParseS32(attr.Value);
        attr = node.Attributes["Tag"];
        if (attr != null && attr.Value != null) _tag = attr.Value;
        attr = node.Attributes["LabelTag"];
        if (attr != null && attr.Value != null) _labeltag = attr.Value;
        attr = node.Attributes["Name"];
        if (attr != null && attr.Value != null) _name = attr.Value; else missing = true;
        attr = node.Attributes["Label"];
        if (attr != null) _label = attr.Value; else missing = true;
        attr = node.Attributes["Description"];
        if (attr != null) _description = attr.Value;
        if (missing)
        {
          Seal.Logger.LogHelper.Message.AddDebug(string.Format("RtuModel: XML TAG {0}", xml.OuterXml));
          return;
        }
        // GetElementsByTagName searches all descendants, so the first CONDITIONS element at any
        // depth is used and only its direct CONDITION children are read. A child whose Name comes
        // out null is removed, not kept. Points, fields and actions below follow the same pattern.
        XmlNodeList node_list = node.GetElementsByTagName("CONDITIONS");
        if (node_list != null && node_list[0] != null)
        {
          foreach (XmlNode c in node_list[0].ChildNodes)
          {
            if (c.Name == "CONDITION")
            {
              SchemaCondition cond = new SchemaCondition(_model, this, c);
              if (cond.Name != null) _conditions.Add(cond);
              else cond.Remove();
            }
          }
        }

        node_list = node.GetElementsByTagName("POINTS");
        if (node_list != null && node_list[0] != null)
        {
          foreach (XmlNode p in node_list[0].ChildNodes)
          {
            if (p.Name == "POINT")
            {
              SchemaPoint point = new SchemaPoint(_model, this, p);
              if (point.Name != null) _points.Add(point);
              else point.Remove();
            }
          }
        }

        node_list = node.GetElementsByTagName("FIELDS");
        if (node_list != null && node_list[0] != null)
        {
          foreach (XmlNode f in node_list[0].ChildNodes)
          {
            if (f.Name == "FIELD")
            {
              SchemaField field = new SchemaField(_model, this, f);
              if (field.Name != null) _fields.Add(field);
              else field.Remove();
            }
          }
        }

        node_list = node.GetElementsByTagName("ACTIONS");
        if (node_list != null && node_list[0] != null)
        {
          foreach (XmlNode a in node_list[0].ChildNodes)
          {
            if (a.Name == "ACTION")
            {
              SchemaAction action = new SchemaAction(_model, this, a);
              if (action.Name != null) _actions.Add(action);
              else action.Remove();
            }
          }
        }
      }
    }

    //Model 
    public bool ExistsSymbolValue(string symbol)
    {
      return _model.ExistsSymbolValue(symbol);
    }

    public bool ExistsOption(string symbol)
    {
      return _class.ExistsOption(symbol);
    }

    /// <summary>
    /// A null key, or a null list after Remove, gives false.
    /// </summary>
    public bool ExistsCondition(string key)
    {
      if (_conditions != null && key != null)
      {
        foreach (SchemaCondition c in _conditions)
        {
          if (c.Key == key) return true;
        }
      }
      return false;
    }

    public bool ExistsPoint(string key)
    {
      if (_points != null && key != null)
      {
        foreach (SchemaPoint p in _points)
        {
          if (p.Key == key) return true;
        }
      }
      return false;
    }

    /// <summary>
    /// The search stops at the first field with this key and reports whether that field has a tag,
    /// even if a later field with the same key differs.
    /// </summary>
    public bool ExistsTag(string key)
    {
      if (_fields != null && key != null)
      {
        foreach (SchemaField f in _fields)
        {
          if (f.Key == key) return f.Tag != null;
        }
      }
      return false;
    }

    /// <summary>
    /// idx selects an entry in the matching field's sub-field list. An index past the end, or a
    /// null entry, gives false.
    /// </summary>
    public bool ExistsTag(string key, int idx, string subkey)
    {
      if (_fields != null && key != null)
      {
        foreach (SchemaField f in _fields)
        {
          if (f.Key == key)
          {
            if (f.Fields != null && idx < f.Fields.Count && f.Fields[idx] != null) return f.Fields[idx].GetTagName(subkey)!=null;
            return false;
          }
        }
      }
      return false;
    }

    public bool ExistsTag(string key, string subkey)
    {
      if (_fields != null && key != null)
      {
        foreach (SchemaField f in _fields)
        {
          if (f.Key == key) return f.GetTagName(subkey) != null;
        }
      }
      return false;
    }



    public uint GetSymbolValue(string symbol)
    {
      return _model.GetSymbolValue(symbol);
    }

    public bool IsOptionDefined(string symbol)
    {
      return _class.IsOptionDefined(symbol);
    }

    public uint GetOptionValue(string symbol)
    {
       return _class.GetOptionValue(symbol);
    }

    //Object
    public uint GetActionCode(string key)
    {
      // An action with this key that is not executable is skipped and the search continues. 0 is
      // returned when no executable match exists.
      if (_actions != null && key != null)
      {
        foreach (SchemaAction i in _actions)
        {
          if (i.Key == key && i.IsExecutable) return i.GetCode();
        }
      }
      return 0;
    }

    public SchemaField GetField(string key)
    {
      if (_fields != null && key != null)
      {
        foreach (SchemaField f in _fields)
        {
          if (f.Key == key) return f;
        }
      }
      return null;
    }


    /// <summary>
    /// Each overload finds the first field with this key and passes the index and subkey path on to
    /// SchemaField.GetTagName. It returns null when no field matches.
    /// </summary>
    public string GetFieldTagName(string key)
    {
      if (_fields != null && key != null)
      {
        foreach (SchemaField f in _fields)
        {
          if (f.Key == key) return f.Tag;
        }
      }
      return null;
    }

    public string GetFieldTagName(string key, int idx)
    {
      if (_fields != null && key != null)
      {
        foreach (SchemaField f in _fields)
        {
          if (f.Key == key) return f.GetTagName(idx);
        }
      }
      return null;
    }

    public string GetFieldTagName(string key, int idx1, int idx2)
    {
      if (_fields != null && key != null)
      {
        foreach (SchemaField f in _fields)
        {
          if (f.Key == key) return f.GetTagName(idx1, idx2);
        }
      }
      return null;
    }

    /// <summary>
    /// This overload and the next two also return null, without searching, when a subkey argument
    /// is null.
    /// </summary>
    public string GetFieldTagName(string key, string subkey)
    {
      if (_fields != null && key != null && subkey != null)
      {
        foreach (SchemaField f in _fields)
        {
          if (f.Key == key) return f.GetTagName(subkey);
        }
      }
      return null;
    }

    public string GetFieldTagName(string key, int idx, string subkey)
    {
      if (_fields != null && key != null && subkey != null)
      {
        foreach (SchemaField f in _fields)
        {
          if (f.Key == key) return f.GetTagName(idx, subkey);
        }
      }
      return null;
    }

    public string GetFieldTagName(string key, string subkey, string subsubkey)
    {
      if (_fields != null && key != null && subkey != null && subsubkey != null)
      {
        foreach (SchemaField f in _fields)
        {
          if (f.Key == key) return f.GetTagName(subkey, subsubkey);
        }
      }
      return null;
    }

    public string GetFieldTagName(string key, int idx, string subkey, int subidx)
    {
      if (_fields != null && key != null)
      {
        foreach (SchemaField f in _fields)
        {
          if (f.Key == key) return f.GetTagName(idx, subkey, subidx);
        }
      }
      return null;
    }

    public string GetFieldTagName(string key, int idx, string subkey, int subidx, string subsubkey)
    {
      if (_fields != null && key != null)
      {
        foreach (SchemaField f in _fields)
        {
          if (f.Key == key) return f.GetTagName(idx, subkey, subidx, subsubkey);
        }
      }
      return null;
    }


    /// <summary>
    /// Builds a dotted path: with Pump already in the builder and name Speed, the result is
    /// Pump.Speed. A null name appends nothing.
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
    /// Each child is removed before its list is cleared and set to null, and then the model and
    /// text fields are dropped.
    /// </summary>
    public void Remove()
    {
      if (_conditions != null)
      {
        foreach (SchemaCondition c in _conditions)
        {
          c.Remove();
        }
        _conditions.Clear();
        _conditions = null;
      }

      if (_actions != null)
      {
        foreach (SchemaAction p in _actions)
        {
          p.Remove();
        }
        _actions.Clear();
        _actions = null;
      }

      if (_points != null)
      {
        foreach (SchemaPoint p in _points)
        {
          p.Remove();
        }
        _points.Clear();
        _points = null;
      }

      if (_fields != null)
      {
        foreach (SchemaField f in _fields)
        {
          f.Remove();
        }
        _fields.Clear();
        _fields = null;
      }

      _model = null;
      _tag = null;
      _labeltag = null;
      _name = null;
      _label = null;
      _description = null;
    }
  }
}
