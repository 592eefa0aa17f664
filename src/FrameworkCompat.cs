/*
 * Static helpers for uppercase hex hashing, integer clamping, relative paths, reading DPI and
 * quoting process arguments, plus a comparer keyed on object identity and an empty IsExternalInit
 * type that C# init-only setters need.
 */
namespace D2RMMVanillaRefManager
{
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

internal static class FrameworkCompat
{
public static string ExecutablePath
{
get { return Application.ExecutablePath; }
}

public static float GetDeviceDpi(Control control)
{
// Only the horizontal DPI is read, from a temporary Graphics that is disposed afterwards.
using (Graphics graphics = control.CreateGraphics())
{
return graphics.DpiX;
}
}

public static int Clamp(int value, int min, int max)
{
if (value < min)
{
return min;
}
if (value > max)
{
return max;
}
return value;
}

public static string ComputeSha256Hex(Stream stream)
{
using (SHA256 sha = SHA256.Create())
{
return ToHex(sha.ComputeHash(stream));
}
}

public static string ComputeSha1PrefixHex(string text, int byteCount)
{
using (SHA1 sha = SHA1.Create())
{
byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
// A byteCount of zero or less gives an empty string, and a count at or above the 20-byte SHA-1
// digest gives the whole digest; for example, 4 gives 8 hex characters.
if (byteCount <= 0) return string.Empty;
if (byteCount >= digest.Length) return ToHex(digest);
byte[] prefix = new byte[byteCount];
Buffer.BlockCopy(digest, 0, prefix, 0, byteCount);
return ToHex(prefix);
}
}

public static string ToHex(byte[] bytes)
{
StringBuilder sb = new StringBuilder(bytes.Length * 2);
// "X2" writes two uppercase digits per byte, so 10 becomes "0A".
for (int i = 0; i < bytes.Length; i++) sb.Append(bytes[i].ToString("X2", CultureInfo.InvariantCulture));
return sb.ToString();
}

public static bool Contains(string source, string value, StringComparison comparison)
{
return source != null && source.IndexOf(value, comparison) >= 0;
}

public static string GetRelativePath(string baseDirectory, string fullPath)
{
// The trailing separator makes Uri treat the base as a directory, so base C:\a and target
// C:\a\b\c.txt give b\c.txt rather than a result relative to C:\.
string baseFull = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
string targetFull = Path.GetFullPath(fullPath);
Uri baseUri = new Uri(baseFull, UriKind.Absolute);
Uri targetUri = new Uri(targetFull, UriKind.Absolute);
if (!string.Equals(baseUri.Scheme, targetUri.Scheme, StringComparison.OrdinalIgnoreCase)) return targetFull;
// MakeRelativeUri escapes spaces as %20; unescaping restores them, and forward slashes become
// native separators.
return Uri.UnescapeDataString(baseUri.MakeRelativeUri(targetUri).ToString()).Replace('/', Path.DirectorySeparatorChar);
}

public static string QuoteProcessArgument(string argument)
{
if (argument == null) return "\"\"";
// A non-empty argument with no whitespace or quote is returned unchanged, while an empty one
// becomes a pair of quotes.
if (argument.Length > 0 && argument.IndexOfAny(new char[] { ' ', '\t', '\n', '\v', '"' }) < 0) return argument;
StringBuilder sb = new StringBuilder();
sb.Append('"');
int backslashes = 0;
foreach (char c in argument)
{
if (c == '\\') { backslashes++; continue; }
// Backslashes before a quote are doubled, plus one to escape the quote, so a\"b becomes "a\\\"b".
if (c == '"') { sb.Append('\\', backslashes * 2 + 1); sb.Append('"'); backslashes = 0; continue; }
if (backslashes > 0) { sb.Append('\\', backslashes); backslashes = 0; }
sb.Append(c);
}
// Trailing backslashes are doubled so that they do not escape the closing quote.
if (backslashes > 0) sb.Append('\\', backslashes * 2);
sb.Append('"');
return sb.ToString();
}
}

internal sealed class ReferenceEqualityComparer<T> : IEqualityComparer<T> where T : class
{
public static readonly ReferenceEqualityComparer<T> Instance = new ReferenceEqualityComparer<T>();
private ReferenceEqualityComparer() { }
public bool Equals(T x, T y) { return object.ReferenceEquals(x, y); }
/// <summary>
/// RuntimeHelpers.GetHashCode ignores any override, which keeps hashing consistent with
/// ReferenceEquals.
/// </summary>
public int GetHashCode(T obj) { return RuntimeHelpers.GetHashCode(obj); }
}
}

namespace System.Runtime.CompilerServices
{
internal static class IsExternalInit
{
}
}
