/*
 * Static conversion helpers for schema text: lenient parsers turn attribute strings into numbers,
 * booleans, IP addresses, timestamps, packed version codes and enum members, returning a fixed
 * default instead of throwing on null, empty or unparseable input. Integer parsers accept decimal
 * text or a lowercase 0x-prefixed hexadecimal form. Formatters build dotted element names and turn
 * packed versions back into text, and two methods convert between DateTime and Unix epoch seconds.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace Seal.Schema
{
    public static class SchemaHelper
    {
        /// <summary>
        /// SEPARATOR joins the parts of SchemaField name paths; StringElementName writes the same
        /// dot as a literal.
        /// </summary>
        public const string SEPARATOR = ".";
        public const string UNDEF = "UNDEF";
        public const string NULL = "NULL";
        public const string ERROR = "ERROR";
        public const string NONE = "NONE";
        public const string TRUE = "T";
        public const string FALSE = "F";
        public const string IP_NULL = "0.0.0.0";

        /// <summary>
        /// Any of these characters may separate hours from minutes in ParseTimeMinutes, for example
        /// 08:30, 08.30 or 08 30.
        /// </summary>
        private static char[] _period_separators = new char[] { ' ', ':', '.', ',', '-' };

        /// <summary>
        /// Only the Ticks of this value are used, so the epoch helpers do no time zone conversion.
        /// </summary>
        public static DateTime EpochZeroDateTime = new DateTime(1970, 1, 1, 0, 0, 0);

        //The unit for epoch time is SECONDS and NOT MILLISECONDS
        //https://en.wikipedia.org/wiki/Unix_time
        public static Int64 ConvertDatetimeToEpoch(DateTime dt)
        {
            // A tick is 100 ns, so 10,000,000 ticks make one second and adding 5,000,000 rounds to
            // the nearest second. Example: 1.5 s after the epoch is 15,000,000 ticks, plus
            // 5,000,000 gives 20,000,000, which divides to 2. Before 1970 the difference is
            // negative and the division truncates toward zero.
            return (dt.Ticks - EpochZeroDateTime.Ticks + 5000000) / 10000000;
        }

        public static DateTime ConvertEpochToDatetime(int timestamp)
        {
            // The cast to long comes before the multiply, since in int 2,000,000,000 times
            // 10,000,000 would overflow. The result has DateTimeKind.Unspecified.
            return new DateTime((long)timestamp * 10000000 + EpochZeroDateTime.Ticks);
        }

        /// <summary>
        /// Unpacks major*100+minor: 1203 gives 12.3 and 1230 gives 12.30, and ParseVersion packs
        /// both strings back to the same numbers. Digits above the fourth are dropped, so 12345
        /// gives 23.45.
        /// </summary>
        public static string StringVersion(int value)
        {
            int major = (value / 100) % 100;
            int minor = value % 100;
            StringBuilder sb = new StringBuilder();
            sb.Append(major.ToString());
            sb.Append(".");
            sb.Append(minor.ToString());
            return sb.ToString();
        }

        /// <summary>
        /// Unpacks major*10+minor: 1234 gives 123.4, and ParseCode of 123.4 gives 1234 back.
        /// </summary>
        public static string StringCode(int value)
        {
            int major = (value / 10) % 1000;
            int minor = value % 10;
            StringBuilder sb = new StringBuilder();
            sb.Append(major.ToString());
            sb.Append(".");
            sb.Append(minor.ToString());
            return sb.ToString();
        }

        /// <summary>
        /// A negative idx means no index and is left out: (A, 2) gives A.2 and (A, -1) gives A.
        /// </summary>
        public static string StringElementName(string name, int idx)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(name);
            if (idx >= 0)
            {
                sb.Append(".");
                sb.Append(idx.ToString());
            }
            return sb.ToString();
        }

        public static string StringElementName(string name, string subname)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(name);
            sb.Append(".");
            sb.Append(subname);
            return sb.ToString();
        }

        public static string StringElementName(string name, string subname, int idx)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(name);
            sb.Append(".");
            sb.Append(subname);
            if (idx >= 0)
            {
                sb.Append(".");
                sb.Append(idx.ToString());
            }
            return sb.ToString();
        }
        public static string StringElementName(string name, int idx, string subname)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(name);
            if (idx >= 0)
            {
                sb.Append(".");
                sb.Append(idx.ToString());
            }
            sb.Append(".");
            sb.Append(subname);
            return sb.ToString();
        }

        /// <summary>
        /// Each negative index is omitted on its own: (A, 2, B, -1) gives A.2.B and (A, -1, B, 3)
        /// gives A.B.3.
        /// </summary>
        public static string StringElementName(string name, int idx, string subname, int subidx)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(name);
            if (idx >= 0)
            {
                sb.Append(".");
                sb.Append(idx.ToString());
            }
            sb.Append(".");
            sb.Append(subname);
            if (subidx >= 0)
            {
                sb.Append(".");
                sb.Append(subidx.ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Only the exact string T is true; t, true or 1 all give false.
        /// </summary>
        public static bool ParseBoolean(string param)
        {
            if (param != null && param == TRUE)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Hex is recognised only by a lowercase 0x prefix, so 0X10 goes to the decimal branch and
        /// fails. Decimal text is read with the current culture. Failure, overflow or a negative
        /// number returns 0, which callers cannot tell apart from a real 0.
        /// </summary>
        public static UInt32 ParseU32(string param)
        {
            if (!string.IsNullOrEmpty(param))
            {
                UInt32 res;
                if (param.StartsWith("0x"))
                {
                    param = param.Replace("0x", string.Empty);
                    if (UInt32.TryParse(param, NumberStyles.HexNumber, null, out res)) return res;
                }
                else
                {
                    if (UInt32.TryParse(param, out res)) return res;
                }
            }
            return 0;
        }

        /// <summary>
        /// Accepts an epoch second count in decimal or 0x hex, or else any date text
        /// DateTime.TryParse reads under the current culture, converted with the same rounding as
        /// ConvertDatetimeToEpoch. Example: 1970-01-02 00:00:00 gives 86400.
        /// </summary>
        public static int ParseTimestamp(string param)
        {
            if (!string.IsNullOrEmpty(param))
            {
                Int64 res;
                if (param.StartsWith("0x"))
                {
                    param = param.Replace("0x", string.Empty);
                    if (Int64.TryParse(param, NumberStyles.HexNumber, null, out res)) return (int)res;
                }
                else
                {
                    if (Int64.TryParse(param, out res)) return (int)res;
                    else
                    {
                        DateTime dt;
                        if (DateTime.TryParse(param, out dt))
                        {
                            res = (dt.Ticks - EpochZeroDateTime.Ticks + 5000000) / 10000000;
                            return (int)(res);
                        }
                    }
                }

            }
            return 0;

        }

        /// <summary>
        /// Turns hours and minutes into minutes since midnight. The text must split into exactly
        /// two parts: 08:30 gives 480 + 30 = 510, while 8:30:00 or -1:00 split into three parts and
        /// give 0. A part that fails to parse counts as 0, so x:30 gives 30, and the sum is clamped
        /// to 0..1440, so 25:00 gives 1440.
        /// </summary>
        public static int ParseTimeMinutes(string param)
        {
            if (!string.IsNullOrEmpty(param))
            {
                int iTotalMinutes = 0;
                string[] hourminutes = param.Split(_period_separators);
                if (hourminutes.Length == 2)
                {
                    int value;
                    if (int.TryParse(hourminutes[0], out value))
                    {
                        iTotalMinutes += (value) * 60;
                    }
                    if (int.TryParse(hourminutes[1], out value))
                    {
                        iTotalMinutes += value;
                    }
                    if (iTotalMinutes < 0) iTotalMinutes = 0;
                    if (iTotalMinutes > 1440) iTotalMinutes = 1440;
                    return iTotalMinutes;
                }
            }
            return 0;
        }


        public static string ParseIpAddress(string param)
        {
            if (!string.IsNullOrEmpty(param))
            {
                if (param.StartsWith("0x"))
                {
                    param = param.Replace("0x", string.Empty);
                    UInt32 value;
                    if (UInt32.TryParse(param, NumberStyles.HexNumber, null, out value))
                    {
                        return IPAddress.Parse(value.ToString()).ToString();
                    }
                }
                else
                {
                    IPAddress address;
                    if (IPAddress.TryParse(param, out address))
                    {
                        return address.ToString();
                    }
                }
            }
            return IP_NULL;

        }

        public static UInt32 ParseIpAddressToU32(string param)
        {
            if (!string.IsNullOrEmpty(param))
            {
                if (param.StartsWith("0x"))
                {
                    param = param.Replace("0x", string.Empty);
                    UInt32 value;
                    if (UInt32.TryParse(param, NumberStyles.HexNumber, null, out value))
                    {
                        return value;
                    }
                }
                else
                {
                    IPAddress address;
                    if (IPAddress.TryParse(param, out address))
                    {
                        byte[] bytes = address.GetAddressBytes();
                        return (UInt32)bytes[3] + ((UInt32)bytes[2] << 8) + ((UInt32)bytes[1] << 16) + ((UInt32)bytes[0] << 24);
                    }
                }
            }
            return 0;

        }

        /// <summary>
        /// Same as ParseIpAddressToU32 but widened to Int64, so results lie in 0..4294967295 and
        /// never turn negative.
        /// </summary>
        public static Int64 ParseIpAddressToS64(string param)
        {
            if (!string.IsNullOrEmpty(param))
            {
                if (param.StartsWith("0x"))
                {
                    param = param.Replace("0x", string.Empty);
                    UInt32 value;
                    if (UInt32.TryParse(param, NumberStyles.HexNumber, null, out value))
                    {
                        return value;
                    }
                }
                else
                {
                    IPAddress address;
                    if (IPAddress.TryParse(param, out address))
                    {
                        byte[] bytes = address.GetAddressBytes();
                        return (Int64)bytes[3] + ((Int64)bytes[2] << 8) + ((Int64)bytes[1] << 16) + ((Int64)bytes[0] << 24);
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// With NumberStyles.HexNumber, int.TryParse reads eight hex digits as a two's-complement
        /// bit pattern, so 0xFFFFFFFF gives -1; decimal text uses the current culture and failure
        /// gives 0.
        /// </summary>
        public static int ParseS32(string param)
        {
            if (!string.IsNullOrEmpty(param))
            {
                int res;
                if (param.StartsWith("0x"))
                {
                    param = param.Replace("0x", string.Empty);
                    if (int.TryParse(param, NumberStyles.HexNumber, null, out res)) return res;
                }
                else
                {
                    if (int.TryParse(param, out res)) return res;
                }
            }
            return 0;

        }

        public static UInt64 ParseU64(string param)
        {
            if (!string.IsNullOrEmpty(param))
            {
                UInt64 res;
                if (param.StartsWith("0x"))
                {
                    param = param.Replace("0x", string.Empty);
                    if (UInt64.TryParse(param, NumberStyles.HexNumber, null, out res)) return res;
                }
                else
                {
                    if (UInt64.TryParse(param, out res)) return res;
                }
            }
            return 0;

        }

        public static Int64 ParseS64(string param)
        {
            if (!string.IsNullOrEmpty(param))
            {
                Int64 res;
                if (param.StartsWith("0x"))
                {
                    param = param.Replace("0x", string.Empty);
                    if (Int64.TryParse(param, NumberStyles.HexNumber, null, out res)) return res;
                }
                else
                {
                    if (Int64.TryParse(param, out res)) return res;
                }
            }
            return 0;

        }


        /// <summary>
        /// Floating and decimal text is read with the current culture, so whether 1.5 or 1,5 parses
        /// depends on it; failure gives 0, as in ParseF64 and ParseDecimal.
        /// </summary>
        public static float ParseF32(string param)
        {
            float res;
            if (!string.IsNullOrEmpty(param))
            {
                if(float.TryParse(param, out res)) return res;
            }
            return 0;

        }


        public static double ParseF64(string param)
        {
            double res;
            if (!string.IsNullOrEmpty(param))
            {
                if (double.TryParse(param, out res)) return res;
            }
            return 0;

        }

        public static decimal ParseDecimal(string param)
        {
            decimal res;
            if (!string.IsNullOrEmpty(param))
            {
                if (decimal.TryParse(param, out res)) return res;
            }
            return 0.0m;
        }

        /// <summary>
        /// Packs major.minor as major*100+minor, keeping two digits of each: 12.3 gives 1203 and
        /// 123.456 gives 2356. A single number is returned unpacked, and three or more parts give
        /// 0.
        /// </summary>
        public static int ParseVersion(string value)
        {
            if (value != null && value != string.Empty)
            {
                string[] versions = value.Split('.');
                if (versions.Length == 1)
                {
                    int val;
                    if (int.TryParse(versions[0], out val))
                    {
                        return val;
                    }
                }
                else if (versions.Length == 2)
                {
                    int major, minor;
                    if (int.TryParse(versions[0], out major) && int.TryParse(versions[1], out minor))
                    {
                        return ((major % 100) * 100) + (minor % 100);
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Same scheme with three major digits and one minor digit: 123.4 gives 1234, and 1.23
        /// gives 10 + 3 = 13.
        /// </summary>
        public static int ParseCode(string value)
        {
            if (value != null && value != string.Empty)
            {
                string[] versions = value.Split('.');
                if (versions.Length == 1)
                {
                    int val;
                    if (int.TryParse(versions[0], out val))
                    {
                        return val;
                    }
                }
                else if (versions.Length == 2)
                {
                    int major, minor;
                    if (int.TryParse(versions[0], out major) && int.TryParse(versions[1], out minor))
                    {
                        return ((major % 1000) * 10) + (minor % 10);
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Enum.Parse runs only after an exact, case-sensitive match in Enum.GetNames, so it cannot
        /// throw; anything else gives U16.
        /// </summary>
        public static PointDataTypeKey ParsePointDataTypeKey(string key)
        {
            if (key != null && key != string.Empty && Enum.GetNames(typeof(PointDataTypeKey)).Contains(key))
            {
                return (PointDataTypeKey)Enum.Parse(typeof(PointDataTypeKey), key);
            }
            return PointDataTypeKey.U16;
        }

        /// <summary>
        /// Unknown or empty names give UNDEF here and in the next two parsers;
        /// ParseActionCodeFormat falls back to CODE.
        /// </summary>
        public static PointDataClass ParsePointDataClass(string name)
        {
            if (!string.IsNullOrEmpty(name) && Enum.GetNames(typeof(PointDataClass)).Contains(name))
            {
                return (PointDataClass)Enum.Parse(typeof(PointDataClass), name);
            }
            return PointDataClass.UNDEF;
        }

        public static PointValueType ParsePointValueType(string name)
        {
            if (!string.IsNullOrEmpty(name) && Enum.GetNames(typeof(PointValueType)).Contains(name))
            {
                return (PointValueType)Enum.Parse(typeof(PointValueType), name);
            }
            return PointValueType.UNDEF;
        }

        public static PointAggregateType ParsePointAggregateType(string name)
        {
            if (!string.IsNullOrEmpty(name) && Enum.GetNames(typeof(PointAggregateType)).Contains(name))
            {
                return (PointAggregateType)Enum.Parse(typeof(PointAggregateType), name);
            }
            return PointAggregateType.UNDEF;
        }

        public static ActionCodeFormat ParseActionCodeFormat(string value)
        {
            if (value != null && value != string.Empty && Enum.GetNames(typeof(ActionCodeFormat)).Contains(value))
            {
                return (ActionCodeFormat)Enum.Parse(typeof(ActionCodeFormat), value);
            }
            return ActionCodeFormat.CODE;
        }
    }
}
