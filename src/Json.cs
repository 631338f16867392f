/*
 * Turns a tree of nulls, strings, bools, numbers, string-keyed dictionaries and other enumerables
 * into indented JSON text. The public entry point starts a recursive writer at depth zero, and
 * every level appends into one shared StringBuilder. Each entry or item goes on its own line,
 * indented two spaces per depth level, and all strings pass through one escaper.
 */
using System.Globalization;
using System.Text;

namespace Matchday;

/// <summary>
/// JSON mínimo, só de saída: objetos com as chaves na ordem dada, listas
/// e valores simples, indentado com dois espaços.
/// </summary>
internal static class Json
{
    public static string Escrever(object? o)
    {
        var sb = new StringBuilder();
        Escrever(sb, o, 0);
        return sb.ToString();
    }

    private static void Escrever(StringBuilder sb, object? o, int nivel)
    {
        switch (o)
        {
            case null: sb.Append("null"); return;
            case string s: Texto(sb, s); return;
            case bool b: sb.Append(b ? "true" : "false"); return;
            // Invariant culture keeps '.' as the decimal separator, so 1.5 never comes out as 1,5.
            // Other numeric types, such as decimal, fall through to the default case and come out
            // quoted.
            case int or long or double or float: sb.Append(Convert.ToString(o, CultureInfo.InvariantCulture)); return;
            // This case must stay before the IEnumerable case, because a dictionary is also
            // enumerable and would otherwise be written as a list of pairs.
            case IDictionary<string, object?> dic:
                sb.Append('{');
                var primeiro = true;
                foreach (var kv in dic)
                {
                    if (!primeiro) sb.Append(',');
                    primeiro = false;
                    sb.Append('\n').Append(' ', (nivel + 1) * 2);
                    Texto(sb, kv.Key);
                    sb.Append(": ");
                    Escrever(sb, kv.Value, nivel + 1);
                }
                // Empty containers come out as {} or [] with no line break. For example, {"a": 1}
                // at depth 0 gives "{\n  \"a\": 1\n}".
                if (!primeiro) sb.Append('\n').Append(' ', nivel * 2);
                sb.Append('}');
                return;
            case System.Collections.IEnumerable lista:
                sb.Append('[');
                var primeiroL = true;
                foreach (var v in lista)
                {
                    if (!primeiroL) sb.Append(',');
                    primeiroL = false;
                    sb.Append('\n').Append(' ', (nivel + 1) * 2);
                    Escrever(sb, v, nivel + 1);
                }
                if (!primeiroL) sb.Append('\n').Append(' ', nivel * 2);
                sb.Append(']');
                return;
            default: Texto(sb, o.ToString() ?? ""); return;
        }
    }

    private static void Texto(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                // Carriage returns are dropped rather than escaped, so "a\r\nb" becomes "a\nb".
                case '\r': break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append($"\\u{(int)c:x4}");
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }
}
