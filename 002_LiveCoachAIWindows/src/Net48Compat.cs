/*
 * C# extension blocks attach static and instance members to existing framework types, so calls
 * written against newer APIs, such as ArgumentNullException.ThrowIfNull, nint.Zero or
 * string.Split(char, options), resolve here without changing the call sites.
 */
using System.Runtime.CompilerServices;

namespace LiveCoachAI.Windows;

/// <summary>
/// The few newer framework members the sources call that net48 and the polyfill packages lack.
/// </summary>
internal static class Net48Compat
{
    extension(ArgumentNullException)
    {
        public static void ThrowIfNull(object? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
        {
            if (argument is null)
            {
                throw new ArgumentNullException(paramName);
            }
        }
    }

    extension(ObjectDisposedException)
    {
        public static void ThrowIf(bool condition, object instance)
        {
            if (condition)
            {
                // The exception is named after the runtime type of the instance, not the declared
                // type.
                throw new ObjectDisposedException(instance.GetType().FullName);
            }
        }
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(StringSplitOptions)
    {
        /// <summary>Trimming is done by <see cref="Split(string, char, StringSplitOptions)"/>.</summary>
        public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
    }

    extension(string text)
    {
        public string[] Split(char separator, StringSplitOptions options)
        {
            // The framework overload is passed only the RemoveEmptyEntries bit, because it does
            // not know the TrimEntries value. For example, with both flags set, "a, ,b" split on
            // ',' gives "a", " ", "b", and trimming then gives "a", "", "b".
            var parts = text.Split(new[] { separator }, options & StringSplitOptions.RemoveEmptyEntries);
            if ((options & StringSplitOptions.TrimEntries) == 0)
            {
                return parts;
            }

            var trimmed = parts.Select(part => part.Trim());
            // Empty entries are removed again after trimming, because an entry holding only spaces
            // becomes empty only once it is trimmed; this turns "a", "", "b" into "a", "b".
            return (options & StringSplitOptions.RemoveEmptyEntries) != 0 ? trimmed.Where(part => part.Length > 0).ToArray() : trimmed.ToArray();
        }

        public string Replace(string oldValue, string newValue, StringComparison comparison)
        {
            var builder = new System.Text.StringBuilder();
            var start = 0;
            int index;
            // An empty oldValue returns the text unchanged. For example, "aAa" with "a" replaced
            // by "x" under OrdinalIgnoreCase matches at 0, 1 and 2, giving "xxx".
            while (oldValue.Length > 0 && (index = text.IndexOf(oldValue, start, comparison)) >= 0)
            {
                builder.Append(text, start, index - start).Append(newValue);
                start = index + oldValue.Length;
            }

            return builder.Append(text, start, text.Length - start).ToString();
        }
    }

    extension(BinaryWriter writer)
    {
        public void Write(ReadOnlySpan<byte> bytes) => writer.Write(bytes.ToArray());
    }
}
