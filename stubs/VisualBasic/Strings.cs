// Stand-in for the Microsoft.VisualBasic runtime (Strings, CompareMethod, Constants): Debian's Mono does not ship it and
// NuGet's build lacks most members the add-in calls. Only the members the add-in calls, behaving as the VB runtime does.
using System;
using System.Globalization;
using System.Text;
using Microsoft.VisualBasic.CompilerServices;

namespace Microsoft.VisualBasic
{
    public enum CompareMethod { Binary = 0, Text = 1 }

    public static class Constants
    {
        public const CompareMethod vbBinaryCompare = CompareMethod.Binary;
        public const CompareMethod vbTextCompare = CompareMethod.Text;
    }

    public static class Strings
    {
        const CompareOptions TextOptions = CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth;
        static readonly char[] Spaces = { ' ', '\u3000' };

        static int IndexOf(string source, string find, int start, CompareMethod compare) =>
            compare == CompareMethod.Text
                ? CultureInfo.CurrentCulture.CompareInfo.IndexOf(source, find, start, TextOptions)
                : source.IndexOf(find, start, StringComparison.Ordinal);

        /// <summary>1-based position of <paramref name="String2"/> in <paramref name="String1"/>; 0 when absent or String1 is empty.</summary>
        public static int InStr(string String1, string String2, CompareMethod Compare = CompareMethod.Binary)
        {
            if (string.IsNullOrEmpty(String1)) return 0;
            if (string.IsNullOrEmpty(String2)) return 1;
            return IndexOf(String1, String2, 0, Compare) + 1;
        }

        /// <summary>Length of the value's text: 0 for null, the string's length, a number's text length.</summary>
        public static int Len(object Expression) =>
            Expression == null ? 0 : Expression is string s ? s.Length : (Conversions.ToString(Expression) ?? "").Length;

        public static string Trim(string str) => str == null ? "" : str.Trim(Spaces);
        public static string LTrim(string str) => str == null ? "" : str.TrimStart(Spaces);
        public static string UCase(string Value) => Value == null ? null : CultureInfo.CurrentCulture.TextInfo.ToUpper(Value);
        public static string LCase(string Value) => Value == null ? null : CultureInfo.CurrentCulture.TextInfo.ToLower(Value);

        public static string Left(string str, int Length)
        {
            if (Length < 0) throw new ArgumentException("Argument 'Length' must be greater or equal to zero.", nameof(Length));
            if (str == null || Length == 0) return "";
            return Length >= str.Length ? str : str.Substring(0, Length);
        }

        public static string Mid(string str, int Start) => str == null ? null : Mid(str, Start, str.Length);

        public static string Mid(string str, int Start, int Length)
        {
            if (Start <= 0) throw new ArgumentException("Argument 'Start' must be greater than zero.", nameof(Start));
            if (Length < 0) throw new ArgumentException("Argument 'Length' must be greater or equal to zero.", nameof(Length));
            if (str == null || Length == 0 || Start > str.Length) return "";
            return Start - 1 + Length >= str.Length ? str.Substring(Start - 1) : str.Substring(Start - 1, Length);
        }

        /// <summary>As VB: null when Expression is null/empty or Start is past its end; the result starts at Start.</summary>
        public static string Replace(string Expression, string Find, string Replacement, int Start = 1, int Count = -1,
            CompareMethod Compare = CompareMethod.Binary)
        {
            if (Count < -1) throw new ArgumentException("Argument 'Count' must be greater or equal to -1.", nameof(Count));
            if (Start <= 0) throw new ArgumentException("Argument 'Start' must be greater than zero.", nameof(Start));
            if (Expression == null || Start > Expression.Length) return null;
            if (Start != 1) Expression = Expression.Substring(Start - 1);
            if (string.IsNullOrEmpty(Find) || Count == 0) return Expression;
            var sb = new StringBuilder();
            int pos = 0, done = 0, hit;
            while ((Count == -1 || done < Count) && pos <= Expression.Length && (hit = IndexOf(Expression, Find, pos, Compare)) >= 0)
            {
                sb.Append(Expression, pos, hit - pos).Append(Replacement);
                pos = hit + Find.Length;
                done++;
            }
            return sb.Append(Expression, pos, Expression.Length - pos).ToString();
        }

        /// <summary>As VB: { "" } for a null/empty Expression, { Expression } for an empty Delimiter.</summary>
        public static string[] Split(string Expression, string Delimiter = " ")
        {
            if (string.IsNullOrEmpty(Expression)) return new[] { "" };
            if (string.IsNullOrEmpty(Delimiter)) return new[] { Expression };
            return Expression.Split(new[] { Delimiter }, StringSplitOptions.None);
        }
    }
}
