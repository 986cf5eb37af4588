/*
 * Enumerations shared across the schema model: action code formats, function signature kinds,
 * point aggregation, point data types and classes, point value types and RTU tag value types.
 */
namespace Seal.Schema
{
    public enum ActionCodeFormat
    {
        CODE,
        FLG,
        U16,
        U8,
        U8U8,
        U8U16
    }

    public enum FunctionInSignatureType
    {
        Single,
        Binary,
        Multi,
        Range,
        MultiRange
    }

    public enum FunctionOutSignatureType
    {
        None,
        P2,
        P5,
        P6,
        P4P5P6
    }
   
    public enum FunctionReturnSignatureType
    {
        None,
        State,
        Range
    }

    public enum PointAggregateType
    {
        Sample,
        Average,
        Maximum,
        Minimum,
        Total,
        Partial,
        Delta,
        Rate,
        Integrate,
        Derivate,
        Energy,
        Power,
        Flow,
        Span,
        UNDEF
    }

    /// <summary>
    /// Only this enum fixes its values: BOOL through F64 run 0 to 8, B01 through B32 run 32 to 63
    /// so that Bn has value 31 + n (B10 = 41), NONE is 255, and no member uses 9 to 31.
    /// </summary>
    public enum PointDataTypeKey
    {
        BOOL = 0,
        U16 = 1,
        S16 = 2,
        U32 = 3,
        S32 = 4,
        U64 = 5,
        S64 = 6,
        F32 = 7,
        F64 = 8,
        B01 = 32,
        B02 = 33,
        B03 = 34,
        B04 = 35,
        B05 = 36,
        B06 = 37,
        B07 = 38,
        B08 = 39,
        B09 = 40,
        B10 = 41,
        B11 = 42,
        B12 = 43,
        B13 = 44,
        B14 = 45,
        B15 = 46,
        B16 = 47,
        B17 = 48,
        B18 = 49,
        B19 = 50,
        B20 = 51,
        B21 = 52,
        B22 = 53,
        B23 = 54,
        B24 = 55,
        B25 = 56,
        B26 = 57,
        B27 = 58,
        B28 = 59,
        B29 = 60,
        B30 = 61,
        B31 = 62,
        B32 = 63,
        NONE = 255
    }

    public enum PointDataClass
    {
        Boolean,
        Bitfield,
        Unsigned,
        Signed,
        Floating,
        UNDEF
    }

    /// <summary>
    /// No explicit values here, so members number from 0 in declaration order (Flag 0, Variant 4,
    /// dBm 17, UNDEF 18), and inserting or reordering a member shifts every later number.
    /// </summary>
    public enum PointValueType
    {
        // base
        Flag,
        Flags,
        Enum,
        State,

        // variant
        Variant,

        // value type
        Temperature,
        Value,
        Counter,
        Epoch,
        Hours,
        Minutes,
        Seconds,
        Latitude,
        Longitude,
        Speed,
        Altitude,
        Distance,
        dBm,
        UNDEF
    }

    /// <summary>
    /// Also numbered implicitly from RegHex 0, which puts GROUP at 20, UNDEF at 21 and ERROR at 22,
    /// after all concrete value types.
    /// </summary>
    public enum RtuTagValueType
    {
        RegHex,
        DRegHex,
        Bit,
        U8,
        U8LSB,
        U8MSB,
        U16,
        S16,
        U32,
        S32,
        F32,
        U64,
        S64,
        F64,
        IpAddress,
        Timestamp,
        Lstring,
        String,
        RTC,
        EXEC,
        GROUP,
        UNDEF,
        ERROR
    }
}
