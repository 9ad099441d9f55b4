// Stand-in for the Microsoft.VisualBasic runtime (CompilerServices.Conversions, DesignerGeneratedAttribute): Debian's Mono
// does not ship it and NuGet's build lacks most members the add-in calls. Only the members the add-in calls, behaving as
// the VB runtime does: numeric strings are read with the invariant culture, fractions round half to even.
using System;
using System.Globalization;

namespace Microsoft.VisualBasic.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DesignerGeneratedAttribute : Attribute { }

    public static class Conversions
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        static InvalidCastException Cast(object value, string type) =>
            new InvalidCastException(value is string s
                ? $"Conversion from string \"{s}\" to type '{type}' is not valid."
                : $"Conversion from type '{value.GetType().Name}' to type '{type}' is not valid.");

        /// <summary>Reads a numeric string as VB does (&amp;H / &amp;O prefixes, thousands separators, exponent).</summary>
        internal static bool TryParseNumber(string s, out double d)
        {
            d = 0;
            if (s == null) return false;
            var t = s.Trim();
            if (t.Length > 2 && t[0] == '&')
            {
                int radix = char.ToUpperInvariant(t[1]) == 'H' ? 16 : char.ToUpperInvariant(t[1]) == 'O' ? 8 : 0;
                if (radix == 0) return false;
                try { d = Convert.ToInt64(t.Substring(2), radix); return true; } catch (Exception) { return false; }
            }
            return double.TryParse(t, NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowCurrencySymbol, Inv, out d);
        }

        /// <summary>Value as a double, or throws InvalidCastException as VB does. Booleans: True = -1.</summary>
        static double ToNumber(object value, string type)
        {
            if (value == null) return 0;
            if (value is string s) return TryParseNumber(s, out var d) ? d : throw Cast(value, type);
            if (!(value is IConvertible c)) throw Cast(value, type);
            switch (c.GetTypeCode())
            {
                case TypeCode.Boolean: return c.ToBoolean(Inv) ? -1 : 0;
                case TypeCode.String: return ToNumber(c.ToString(Inv), type);
                case TypeCode.SByte: case TypeCode.Byte: case TypeCode.Int16: case TypeCode.UInt16: case TypeCode.Int32:
                case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64: case TypeCode.Single: case TypeCode.Double:
                case TypeCode.Decimal:
                    return c.ToDouble(Inv);
                default: throw Cast(value, type);
            }
        }

        public static int ToInteger(object Value) => checked((int)Math.Round(ToNumber(Value, "Integer"), MidpointRounding.ToEven));
        public static short ToShort(object Value) => checked((short)Math.Round(ToNumber(Value, "Short"), MidpointRounding.ToEven));
        public static byte ToByte(object Value) => checked((byte)Math.Round(ToNumber(Value, "Byte"), MidpointRounding.ToEven));

        /// <summary>null = False; "True"/"False" (any case) or a numeric string; a number is True unless 0.</summary>
        public static bool ToBoolean(object Value)
        {
            if (Value == null) return false;
            if (Value is bool b) return b;
            if (Value is string s)
            {
                if (bool.TryParse(s.Trim(), out b)) return b;
                return TryParseNumber(s, out var d) ? d != 0 : throw Cast(Value, "Boolean");
            }
            return ToNumber(Value, "Boolean") != 0;
        }

        public static string ToString(char Value) => Value.ToString();

        /// <summary>null stays null; numbers with the invariant culture (doubles round-trip); other values throw as VB does.</summary>
        public static string ToString(object Value)
        {
            switch (Value)
            {
                case null: return null;
                case string s: return s;
                case char[] chars: return new string(chars);
                case float f: return f.ToString("R", Inv);
                case IConvertible c when c.GetTypeCode() == TypeCode.Double: return c.ToDouble(Inv).ToString("R", Inv);
                case IConvertible c when c.GetTypeCode() != TypeCode.Object && c.GetTypeCode() != TypeCode.DBNull: return c.ToString(Inv);
                default: throw Cast(Value, "String");
            }
        }
    }
}
