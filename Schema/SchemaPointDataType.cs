using System;
using System.Xml;
using System.Collections.Generic;

using Seal.Logger;

namespace Seal.Schema
{
	/// <summary>
	/// A scalar type is a structure defining the valid data range and format conversions. 
	/// </summary>
	public class SchemaPointDataType
	{
		private SchemaModel _model;
		private List<SchemaPointDataType> _conversions;	// Known data format conversions

		private uint _code;	            // Type code, mapped onto PointDataTypeKey

        private int _maskbits;          /// The number of bits of the type that represent non-zero values, should be used for masking.
		private int _databytes;		    /// The size of the raw value representation.
        private PointDataClass _dataclass;

		private PointValueType _defaultvaluetype;
		private PointAggregateType _defaultaggregate;

        private decimal _maxvalue;		/// The maximum allowable value of this datatype
        private decimal _minvalue;		/// The minimum allowable value of this datatype
        private int _maxdecimalplaces;	/// The maximum number of decimal places that are significant from the source, typical of Float value types.

		private string _name;
		private string _label;
		private string _description;


		public uint	TypeCode		{ get { return _code; } }  // The 32-bit representation of the datatype
        /// <summary>
        /// Direct cast of the code. The constructor asserts that Name equals the name of this enum
        /// value.
        /// </summary>
        public PointDataTypeKey TypeKey { get { return (PointDataTypeKey)_code; } }  // The enum representation of the datatype

        public string Name { get { return _name; } }		/// The label name of this datatype
		public string Label		{ get { return _label; } }  /// A brief string giving useful information about the type.
		public string Description		{ get { return _description; } }  /// A short (one-line) description of the datatype.

		public int MaskBits		        { get { return _maskbits; } }  /// The number of bits of the type that represent non-zero values.
		public int Bytes		        { get { return _databytes; } }  /// The size of the raw value representation in bytes.
		/// <summary>
		/// Words truncates and ModbusQuantity rounds up. One data byte gives 0 words but 1
		/// register; 3 bytes give 1 word and 2 registers.
		/// </summary>
		public int Words		        { get { return _databytes / 2; } }  /// The size of the raw value representation in 16-bit words.
        public int ModbusQuantity       { get { return (_databytes + 1) / 2; } }  /// The size of the raw value representation in registers, given equal to bytes/2


        /// Variable data class conformance
        public bool IsUnsigned	    { get { return _dataclass == PointDataClass.Unsigned; } }           // U_INTEGER is a binary representation.
        public bool IsSigned	    { get { return _dataclass == PointDataClass.Signed; } }             // S_INTEGER is a 2's complement binary representation.
        public bool IsFloating	    { get { return _dataclass == PointDataClass.Floating; } }           // FLOAT_POINT is an IEEE standard floating-point.
        public bool IsBoolean	    { get { return _dataclass == PointDataClass.Boolean; } }            // BOOLEAN_STATE, true value=+1, false value=0.
        public bool IsBitfield	    { get { return _dataclass == PointDataClass.Bitfield; } }           // BITFIELD is a string of boolean values.
        /// <summary>
        /// True for Boolean, Unsigned, Signed and Floating.
        /// </summary>
        public bool IsScalar	    { get { return _dataclass != PointDataClass.UNDEF && _dataclass != PointDataClass.Bitfield; } }           // Any defined data class other than BITFIELD.

        // Size and conversion
        public bool IsLong	        { get { return _databytes > 2; } }                  // The scalar is more than a single register.
        /// <summary>
        /// Signed and Floating types are never bitfield-convertible, whatever their size. An
        /// Unsigned type with 16 mask bits passes this check and the 32-bit one.
        /// </summary>
        public bool IsConvertibleToU16Bitfield   { get { return _maskbits <= 16 && _dataclass != PointDataClass.Signed && _dataclass != PointDataClass.Floating; } }
        public bool IsConvertibleToU32Bitfield   { get { return _maskbits <= 32 && _dataclass != PointDataClass.Signed && _dataclass != PointDataClass.Floating; } }

        // Boundaries
		public decimal MaxValue						{ get { return _maxvalue; } } // Maximum value of a scalar representation.
		public decimal MinValue						{ get { return _minvalue; } }  // Minimum value of a scalar representation.
		public int	   MaxDecimalPlaces				{ get { return _maxdecimalplaces; } }  // Maximum number of Decimal Places of an output value.


	    // defaults

        public PointDataClass DataClass { get { return _dataclass; } }

        public PointValueType DefaultValueType { get { return _defaultvaluetype; } }

        public PointAggregateType DefaultAggregate { get { return _defaultaggregate; } }  /// Default type code used for operations

        /// <summary>
        /// Code, Name, MaskBits, DataBytes, DataClass, DefaultValueType and DefaultAggregate are
        /// required; DataType is read when DataClass is absent. If any is missing or does not
        /// parse, the XML is logged and the constructor returns early. Label then stays null, so
        /// ToString returns null, and the value range stays 0..0.
        /// </summary>
        public SchemaPointDataType(SchemaModel model, XmlNode xnode)
        {
            _model = model;
            _conversions = new List<SchemaPointDataType>();

            if (xnode != null)
            {
                bool xmlerror = false;
                XmlElement xe = xnode as XmlElement;
                XmlAttribute xa;

                xa = xe.Attributes["Code"];
                if (xa != null && xa.Value != null) _code = SchemaHelper.ParseU32(xa.Value);
                else xmlerror = true;

                xa = xe.Attributes["Name"];
                if (xa != null && xa.Value != null)
                {
                    _name = xa.Value;
                    PointDataTypeKey key = (PointDataTypeKey)_code;
                    // The XML has to keep each Code consistent with the PointDataTypeKey name that
                    // Name gives.
                    LogHelper.Assert(_name, String.Format("Code {0} != Key {1}", _code.ToString(), key.ToString()), _name == key.ToString());
                }
                else xmlerror = true;

                int maskbits;
                xa = xe.Attributes["MaskBits"];
                if (xa != null && xa.Value != null && int.TryParse(xa.Value, out maskbits)) _maskbits = maskbits;
                else xmlerror = true;

                int databytes;
                xa = xe.Attributes["DataBytes"];
                if (xa != null && xa.Value != null && int.TryParse(xa.Value, out databytes)) _databytes = databytes;
                else xmlerror = true;

                xa = xe.Attributes["DataClass"];
                if (xa == null || xa.Value == null) xa = xe.Attributes["DataType"];
                if (xa != null && xa.Value != null) _dataclass = SchemaHelper.ParsePointDataClass(xa.Value);
                else xmlerror = true;

                xa = xe.Attributes["DefaultValueType"];
                if (xa != null && xa.Value != null) _defaultvaluetype = SchemaHelper.ParsePointValueType(xa.Value);
                else xmlerror = true;

                xa = xe.Attributes["DefaultAggregate"];
                if (xa != null && xa.Value != null) _defaultaggregate = SchemaHelper.ParsePointAggregateType(xa.Value);
                else xmlerror = true;

                if (xmlerror)
                {
                    LogHelper.Message.AddDebug(String.Format("RtuModel: XML TAG {0}", xnode.OuterXml));
                    return;
                }

                // Label is set only once every required attribute is known.
                _label = _name;

                // Range by class. Boolean and UNDEF: 0..1 with no decimals. Floating: the full
                // decimal range with 5 places. Unsigned and Bitfield: unsigned range by size with
                // no decimals. Everything else: signed range by size with 3 places.
                if (_dataclass == PointDataClass.UNDEF || _dataclass == PointDataClass.Boolean)
                {
                    _maxvalue = 1;
                    _minvalue = 0;
                    _maxdecimalplaces = 0;
                }
                else if (_dataclass == PointDataClass.Floating)
                {
                    // decimal cannot hold the full float range, so the decimal limits are the
                    // widest bounds that can be given.
                    _maxvalue = decimal.MaxValue;
                    _minvalue = decimal.MinValue;
                    _maxdecimalplaces = 5;
                }
                else if (_dataclass == PointDataClass.Bitfield || _dataclass == PointDataClass.Unsigned)
                {
                    switch (_databytes)
                    {
                        case 2:
                            _maxvalue = ushort.MaxValue;
                            _minvalue = 0;
                            _maxdecimalplaces = 0;
                            break;
                        case 4:
                            _maxvalue = uint.MaxValue;
                            _minvalue = 0;
                            _maxdecimalplaces = 0;
                            break;
                        case 8:
                            // ulong.MaxValue fits exactly in a decimal.
                            _maxvalue = ulong.MaxValue;
                            _minvalue = 0;
                            _maxdecimalplaces = 0;
                            break;
                        // A size other than 2, 4 or 8 bytes is logged and leaves the range at
                        // 0..0.
                        default:
                            LogHelper.Message.AddDebug(String.Format("RtuModel: TYPEDEF {0} Data Error", _name));
                            break;
                    }
                }
                else
                {
                    switch (_databytes)
                    {
                        case 2:
                            _maxvalue = short.MaxValue;
                            _minvalue = short.MinValue;
                            _maxdecimalplaces = 3;
                            break;
                        case 4:
                            _maxvalue = int.MaxValue;
                            _minvalue = int.MinValue;
                            _maxdecimalplaces = 3;
                            break;
                        case 8:
                            _maxvalue = long.MaxValue;
                            _minvalue = long.MinValue;
                            _maxdecimalplaces = 3;
                            break;
                        default:
                            LogHelper.Message.AddDebug(String.Format("RtuModel: TYPEDEF {0} Data Error", _name));
                            break;
                    }
                }
            }
        }

        public override string ToString()
        {
            return _label;
        }

        /// <summary>
        /// Duplicates are ignored. Conversions go one way: adding B to A does not make B
        /// convertible to A.
        /// </summary>
        public void AddConversionTo(SchemaPointDataType datatype)
        {
            if (_conversions != null && !_conversions.Contains(datatype)) _conversions.Add(datatype);
        }

        /// <summary>
        /// A type is always convertible to itself. The list compares by reference, because Equals
        /// is not overridden.
        /// </summary>
        public bool IsConvertibleTo(SchemaPointDataType datatype)
        {
            if (datatype == this) return true;
            if (_conversions != null && _conversions.Contains(datatype)) return true;
            return false;
        }

        /// <summary>
        /// After this call AddConversionTo does nothing, and IsConvertibleTo is true only for the
        /// same instance.
        /// </summary>
        public void Remove()
        {
            if (_conversions != null)
            {
                _conversions.Clear();
                _conversions = null;
            }
            _model = null;
            _name = null;
            _label = null;
            _description = null;
            _code = 0;
            _databytes = 0;
            _dataclass = PointDataClass.UNDEF;
            _defaultvaluetype = PointValueType.UNDEF;
            _defaultaggregate = PointAggregateType.UNDEF;
        }
    }
}
