// The .NET Core APIs that the code calls and that neither Polyfill nor Microsoft.Bcl.* give net48,
// kept in this one file.

using System.Diagnostics.CodeAnalysis;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions
{
    /// <summary>Marks a partial method as a regex source; net48 has no generator, so each such method is implemented by hand.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    internal sealed class GeneratedRegexAttribute : Attribute
    {
        public GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None)
        {
            Pattern = pattern;
            Options = options;
        }

        public string Pattern { get; }

        public RegexOptions Options { get; }
    }
}

namespace SELVILOR.App
{
    internal static class NetFrameworkCompat
    {
        extension(nint)
        {
            public static nint Zero => IntPtr.Zero;
        }

        extension(Environment)
        {
            /// <summary>Milliseconds of a monotonic clock that does not wrap as the 32-bit TickCount does.</summary>
            public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
        }

        extension(string text)
        {
            public string Replace(string oldValue, string? newValue, StringComparison comparisonType)
            {
                if (oldValue.Length == 0)
                    throw new ArgumentException("String cannot be of zero length.", nameof(oldValue));
                var builder = new StringBuilder(text.Length);
                int start = 0;
                int index;
                while ((index = text.IndexOf(oldValue, start, comparisonType)) >= 0)
                {
                    builder.Append(text, start, index - start).Append(newValue);
                    start = index + oldValue.Length;
                }
                return start == 0 ? text : builder.Append(text, start, text.Length - start).ToString();
            }
        }

        extension(MatchCollection matches)
        {
            /// <summary>MatchCollection is an IEnumerable&lt;Match&gt; only from .NET Core 2.0 on.</summary>
            public IEnumerable<TResult> Select<TResult>(Func<Match, TResult> selector) => matches.Cast<Match>().Select(selector);
        }

        extension(MailAddress)
        {
            public static bool TryCreate(string? address, [NotNullWhen(true)] out MailAddress? result)
            {
                result = null;
                if (string.IsNullOrEmpty(address))
                    return false;
                try
                {
                    result = new MailAddress(address);
                    return true;
                }
                catch (FormatException)
                {
                    return false;
                }
            }
        }

        private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

        extension(TextBox box)
        {
            /// <summary>The cue text shown while the box is empty: a cue banner where Windows draws one.</summary>
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(box, out var text) ? text : string.Empty;
                set
                {
                    Placeholders.Remove(box);
                    Placeholders.Add(box, value ?? string.Empty);
                    if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                        return;
                    if (box.IsHandleCreated)
                        SetCueBanner(box);
                    else
                        box.HandleCreated += (_, _) => SetCueBanner(box);
                }
            }
        }

        extension(FolderBrowserDialog dialog)
        {
            /// <summary>net48's dialog always shows its description inside the dialog, so there is nothing to switch.</summary>
            public bool UseDescriptionForTitle
            {
                get => false;
                set { }
            }
        }

        private static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;

        extension(Control control)
        {
            /// <summary>Control.DeviceDpi where the runtime has it; Mono's WinForms lacks it, so there the DPI its Graphics reports.</summary>
            public int GetDeviceDpi()
            {
                if (!IsMono)
                    return ReadDeviceDpi(control);
                using var graphics = control.CreateGraphics();
                return (int)graphics.DpiX;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int ReadDeviceDpi(Control control) => control.DeviceDpi;

        private const int EM_SETCUEBANNER = 0x1501;

        private static void SetCueBanner(TextBox box)
            => SendMessage(box.Handle, EM_SETCUEBANNER, (IntPtr)1, box.PlaceholderText);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
    }
}
