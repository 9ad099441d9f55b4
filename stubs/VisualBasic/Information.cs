// Stand-in for the Microsoft.VisualBasic runtime (Information, Conversion, DateAndTime, Interaction): Debian's Mono does
// not ship it and NuGet's build lacks most members the add-in calls. Only the members the add-in calls.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.VisualBasic.CompilerServices;

namespace Microsoft.VisualBasic
{
    public static class Information
    {
        public static bool IsNothing(object Expression) => Expression == null;

        /// <summary>As VB: numbers and Booleans are numeric; strings and chars when they read as a number.</summary>
        public static bool IsNumeric(object Expression)
        {
            switch (Expression)
            {
                case null: return false;
                case string s: return Conversions.TryParseNumber(s, out _);
                case char c: return Conversions.TryParseNumber(c.ToString(), out _);
                case char[] chars: return Conversions.TryParseNumber(new string(chars), out _);
                case IConvertible conv:
                    var code = conv.GetTypeCode();
                    if (code == TypeCode.String || code == TypeCode.Char)
                        return Conversions.TryParseNumber(conv.ToString(System.Globalization.CultureInfo.InvariantCulture), out _);
                    return code >= TypeCode.Boolean && code <= TypeCode.Decimal;
                default: return false;
            }
        }
    }

    public static class Conversion
    {
        /// <summary>Integer part, truncated toward zero.</summary>
        public static double Fix(double Number) => Math.Truncate(Number);
    }

    public static class DateAndTime
    {
        public static DateTime Now => DateTime.Now;
    }

    public enum MsgBoxResult { Ok = 1, Cancel = 2, Abort = 3, Retry = 4, Ignore = 5, Yes = 6, No = 7 }

    [Flags]
    public enum MsgBoxStyle
    {
        OkOnly = 0, OkCancel = 1, AbortRetryIgnore = 2, YesNoCancel = 3, YesNo = 4, RetryCancel = 5,
        Critical = 16, Question = 32, Exclamation = 48, Information = 64,
        DefaultButton1 = 0, DefaultButton2 = 256, DefaultButton3 = 512,
    }

    public static class Interaction
    {
        /// <summary>Shows a WinForms MessageBox (default title: the calling assembly's title, else its name).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static MsgBoxResult MsgBox(object Prompt, MsgBoxStyle Buttons = MsgBoxStyle.OkOnly, object Title = null)
        {
            var icon = (MessageBoxIcon)((int)Buttons & 0x70);
            var defaultButton = (MessageBoxDefaultButton)((int)Buttons & 0x300);
            var caller = Assembly.GetCallingAssembly();
            var title = Title != null ? Conversions.ToString(Title) : caller.GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? caller.GetName().Name;
            var result = MessageBox.Show(Conversions.ToString(Prompt), title, (MessageBoxButtons)((int)Buttons & 0x7), icon, defaultButton);
            return (MsgBoxResult)(int)result;
        }
    }
}
