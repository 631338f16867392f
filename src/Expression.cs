/*
 * Turns JSON text into a tree of plain dictionaries, lists, strings, doubles and bools, then reads
 * that tree by dotted paths to test conditions and fill `{path|filter}` templates. Valor is the
 * base lookup: Condicao and Texto build on it and Str, and Ligar applies Texto throughout a whole
 * tree. Cores parses and writes hex colors for the shade and alpha filters. Medidor adds up frame
 * and callback timings and reports them from Resumo at most once per 60 time units, then resets
 * them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Matchday
{
    internal static class Expr
    {
        /// <summary>
        /// Group 1 is the path, group 2 the operator, group 3 the rest of the text, which is
        /// compared literally as a string.
        /// </summary>
        private static readonly Regex Compare = new(@"^([\w.]+)\s*(==|!=)\s*(.*)$", RegexOptions.Compiled);
        /// <summary>
        /// Braces cannot nest, so the text inside `{...}` ends at the first `}`.
        /// </summary>
        private static readonly Regex Braces = new(@"\{([^}]+)\}", RegexOptions.Compiled);

        public static object LerJson(string json)
        {
            // Trailing commas and comments are accepted. The document is disposed on return, which
            // is why De copies everything into plain objects first.
            using var doc = JsonDocument.Parse(json, new() { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            return De(doc.RootElement);
        }

        /// <summary>
        /// Every JSON number becomes a double, so integers in the JSON are never boxed as int here.
        /// </summary>
        private static object De(JsonElement e) => e.ValueKind switch
        {
            JsonValueKind.Object => e.EnumerateObject().ToDictionary(p => p.Name, p => De(p.Value)),
            JsonValueKind.Array => e.EnumerateArray().Select(De).ToList(),
            JsonValueKind.String => e.GetString(),
            JsonValueKind.Number => e.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };

        public static Dictionary<string, object> Dic(object o) => o as Dictionary<string, object>;
        public static List<object> Lista(object o) => o as List<object>;

        /// <summary>
        /// Each dot-separated part is a dictionary key or a list index. For example, "times.0.nome"
        /// on {"times":[{"nome":"X"}]} gives "X". A missing key, an out-of-range or non-numeric
        /// index, or a step into a scalar gives null.
        /// </summary>
        public static object Valor(object escopo, string caminho)
        {
            var cur = escopo;
            foreach (var parte in caminho.Split('.'))
            {
                if (cur is Dictionary<string, object> d) { if (!d.TryGetValue(parte, out cur)) return null; }
                else if (cur is List<object> l && int.TryParse(parte, out var i)) cur = i >= 0 && i < l.Count ? l[i] : null;
                else return null;
                // A key that is present with a null value also ends the walk, so it looks the same
                // as a missing key.
                if (cur == null) return null;
            }
            return cur;
        }

        /// <summary>
        /// Empty lists and dictionaries count as true. Only null, false, "", 0 and 0.0 are false.
        /// </summary>
        public static bool Verdade(object v) => v switch { null => false, bool b => b, string s => s.Length > 0, double d => d != 0, int i => i != 0, _ => true };
        /// <summary>
        /// Whole doubles below 1e15 print without decimals, so 3.0 gives "3" and 2.5 gives "2.5".
        /// The invariant culture always uses a dot.
        /// </summary>
        public static string Str(object v) => v switch
        {
            null => "",
            string s => s,
            bool b => b ? "true" : "false",
            double d => d == Math.Floor(d) && Math.Abs(d) < 1e15 ? ((long)d).ToString(CultureInfo.InvariantCulture) : d.ToString(CultureInfo.InvariantCulture),
            int i => i.ToString(CultureInfo.InvariantCulture),
            _ => v.ToString(),
        };
        /// <summary>
        /// Strings are parsed with the invariant culture. Anything unparseable, including null,
        /// gives padrao.
        /// </summary>
        public static double Num(object v, double padrao = 0) => v switch
        {
            double d => d,
            int i => i,
            string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) => x,
            bool b => b ? 1 : 0,
            _ => padrao,
        };

        /// <summary>
        /// A null condition is true. A list is true only if all its items are true, so an empty
        /// list is true. One leading "!" negates the result. "a.b == casa" compares Str of the
        /// value as text, so a value of 3.0 matches "3" but not "3.0".
        /// </summary>
        public static bool Condicao(object expr, object escopo)
        {
            if (expr == null) return true;
            if (expr is List<object> l) return l.All(e => Condicao(e, escopo));
            var s = Str(expr).Trim();
            var not = false;
            if (s.StartsWith("!")) { not = true; s = s.Substring(1); }
            bool r;
            var m = Compare.Match(s);
            if (m.Success)
            {
                var a = Str(Valor(escopo, m.Groups[1].Value));
                r = m.Groups[2].Value == "==" ? a == m.Groups[3].Value : a != m.Groups[3].Value;
            }
            else r = Verdade(Valor(escopo, s));
            return not ? !r : r;
        }

        /// <summary>
        /// Each `{path|f1|f2:arg}` is looked up with Valor and passed through the filters in order.
        /// A missing path renders as "". For example, "{placar|signed}" with 2.0 gives "+2". Text
        /// without '{' is returned as it is.
        /// </summary>
        public static string Texto(string modelo, object escopo, int nivel = 0)
        {
            if (modelo == null) return "";
            if (modelo.IndexOf('{') < 0) return modelo;
            var final = Braces.Replace(modelo, m =>
            {
                var partes = m.Groups[1].Value.Split('|').Select(p => p.Trim()).ToArray();
                object v = Valor(escopo, partes[0]);
                for (var i = 1; i < partes.Length; i++) v = Filtro(partes[i], v);
                return Str(v);
            });
            // valores que contêm `{...}` (nome do time do adversário, etc.)
            if (nivel >= 1 || final == modelo || final.IndexOf('{') < 0) return final;
            // Only one extra pass is made (nivel 0 to 1). Braces that remain after it stay
            // literal, which also ends any self-reference.
            return Texto(final, escopo, nivel + 1);
        }

        private static object Filtro(string f, object v)
        {
            // The argument is the text after the first ':'. Any further colon parts are ignored.
            var partes = f.Split(':');
            var arg = partes.Length > 1 ? partes[1] : null;
            switch (partes[0])
            {
                case "upper": return Str(v).ToUpperInvariant();
                case "lower": return Str(v).ToLowerInvariant();
                case "signed":
                    // Only positive doubles get a '+'. Zero, negatives and numeric strings are
                    // left unsigned.
                    if (v is double dv) return dv > 0 ? "+" + Str(dv) : Str(dv);
                    return Str(v);
                case "shade":
                    {
                        // RGB is scaled by the factor (0.5 by default) and alpha is kept. An
                        // unparseable color falls back to gray.
                        var c = Cores.Ler(Str(v)) ?? Color.gray;
                        var fator = arg != null ? (float)Num(arg, 0.5) : 0.5f;
                        return Cores.Hex(new Color(c.r * fator, c.g * fator, c.b * fator, c.a));
                    }
                case "alpha":
                    {
                        var c = Cores.Ler(Str(v)) ?? Color.gray;
                        // The argument replaces alpha. If it is absent or unparseable, the result
                        // is fully transparent.
                        return Cores.Hex(new Color(c.r, c.g, c.b, arg != null ? (float)Num(arg, 0) : 0f));
                    }
                default: return v; // filtros desconhecidos passam inalterados
            }
        }

        /// <summary>
        /// New lists and dictionaries are built, so the input tree is not modified. Only strings
        /// containing '{' are rendered.
        /// </summary>
        public static object Ligar(object v, object escopo)
        {
            if (v is string s) return s.IndexOf('{') >= 0 ? Texto(s, escopo) : s;
            if (v is List<object> l) return l.Select(x => Ligar(x, escopo)).ToList();
            if (v is Dictionary<string, object> d) return d.ToDictionary(x => x.Key, x => Ligar(x.Value, escopo));
            return v;
        }

        /// <summary>
        /// This is a shallow copy with one key set. The caller's scope is untouched, but nested
        /// values are shared.
        /// </summary>
        public static Dictionary<string, object> Com(Dictionary<string, object> escopo, string chave, object valor)
        {
            var e = new Dictionary<string, object>(escopo);
            e[chave] = valor;
            return e;
        }
    }

    internal static class Cores
    {
        /// <summary>
        /// Accepts "#RRGGBB" (opaque) or "#RRGGBBAA". B is only called after the length check, and
        /// bad hex digits become null through the catch.
        /// </summary>
        public static Color? Ler(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            s = s.Trim();
            if (!s.StartsWith("#")) return null;
            var h = s.Substring(1);
            byte B(int i) => byte.Parse(h.Substring(i, 2), NumberStyles.HexNumber);
            if (h.Length != 6 && h.Length != 8) return null;
            try { return new Color32(B(0), B(2), B(4), h.Length == 8 ? B(6) : (byte)255); }
            catch { return null; }
        }
        /// <summary>
        /// All four channels are always written, so the output has eight hex digits.
        /// </summary>
        public static string Hex(Color c)
        {
            var o = (Color32)c;
            return $"#{o.r:X2}{o.g:X2}{o.b:X2}{o.a:X2}";
        }
        public static float Brilho(Color c) => 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
        /// <summary>
        /// Colors with a weighted brightness of at least 0.55 get dark text. Everything else,
        /// including unparseable input, gets white.
        /// </summary>
        public static string Contraste(string c) => Ler(c) is Color k && Brilho(k) >= 0.55f ? "#111111" : "#FFFFFF";
    }

    internal static class Medidor
    {
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds regardless of the timer's frequency.
        /// </summary>
        private static readonly double MsPorTick = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        public static long Agora() => System.Diagnostics.Stopwatch.GetTimestamp();
        public static double Ms(long inicio) => (System.Diagnostics.Stopwatch.GetTimestamp() - inicio) * MsPorTick;

        public static void Fim(string nome, long inicio)
        {
            var ms = Ms(inicio);
            // Warns only above 5 ms and only when the diagnostic setting is on.
            if (ms > 5 && Plugin.CfgDiagnostico.Value) Plugin.Aviso($"lento: {nome} {ms:0.0} ms");
        }

        private static double _quadroSoma, _quadroPior;
        private static double _cbSoma, _cbPior;
        private static int _quadros, _quadrosLentos, _cbs;
        /// <summary>
        /// The first summary is due once agora reaches 60.
        /// </summary>
        private static float _proximo = 60f;

        public static void Quadro(long inicio)
        {
            var ms = Ms(inicio);
            _quadros++; _quadroSoma += ms;
            if (ms > _quadroPior) _quadroPior = ms;
            // Frames over 1 ms are counted as slow.
            if (ms > 1.0) _quadrosLentos++;
        }

        public static void Callback(long inicio)
        {
            var ms = Ms(inicio);
            _cbs++; _cbSoma += ms;
            if (ms > _cbPior) _cbPior = ms;
        }

        /// <summary>
        /// At most once per 60 units of agora, the summary is logged, but only if callbacks
        /// occurred or some frame exceeded 1 ms. The counters are reset either way, even when
        /// diagnostics are off.
        /// </summary>
        public static void Resumo(float agora, string estado)
        {
            if (agora < _proximo) return;
            _proximo = agora + 60f;
            if (Plugin.CfgDiagnostico.Value && (_cbs > 0 || _quadroPior > 1.0))
                Plugin.Info($"desempenho (60 s): Update media {(_quadros > 0 ? _quadroSoma / _quadros : 0):0.000} ms, pior {_quadroPior:0.00} ms, {_quadrosLentos} quadro(s) > 1 ms; avisos do jogo {_cbs} ({_cbSoma:0.0} ms no total, pior {_cbPior:0.00} ms); {estado}");
            _cbPior = _cbSoma = _quadroPior = _quadroSoma = 0;
            _cbs = _quadrosLentos = _quadros = 0;
        }
    }
}
