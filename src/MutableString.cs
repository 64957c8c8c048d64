using System.Globalization;
using System.Text;

/// <summary>
/// A reusable text buffer that debug output is appended to; numbers are written with the invariant culture.
/// </summary>
public class MutableString
{
    readonly StringBuilder builder = new StringBuilder ();


    public void Add (string s)
    {
        builder.Append (s);
    }


    public void Add (string s, int value)
    {
        builder.Append (s);
        AddInt (value);
    }


    public void Add (string s, float value)
    {
        builder.Append (s);
        AddFloat (value, 0, 2);
    }


    public void AddInt (int value)
    {
        builder.Append (value.ToString (CultureInfo.InvariantCulture));
    }


    public void AddIntRightJustified (int value, int width)
    {
        builder.Append (value.ToString (CultureInfo.InvariantCulture).PadLeft (width));
    }


    public void AddIntZeroPad (int value, int digits)
    {
        builder.Append (value.ToString ("D" + digits, CultureInfo.InvariantCulture));
    }


    /// <summary>
    /// Right-justified to width, with the given number of decimals.
    /// </summary>
    public void AddFloat (float value, int width, int decimals)
    {
        builder.Append (value.ToString ("F" + decimals, CultureInfo.InvariantCulture).PadLeft (width));
    }


    public void AddChar (char c)
    {
        builder.Append (c);
    }


    /// <summary>
    /// Cut or padded with spaces to exactly width characters.
    /// </summary>
    public void AddStringFixed (string s, int width)
    {
        builder.Append (s.Length > width ? s.Substring (0, width) : s.PadRight (width));
    }


    public static MutableString operator + (MutableString str, string s)
    {
        str.builder.Append (s);
        return str;
    }


    public override string ToString ()
    {
        return builder.ToString ();
    }
}
