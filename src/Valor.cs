using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime;
using SI.Core;

namespace Matchday;

/// <summary>
/// Leitura dos valores que chegam do jogo.
/// </summary>
internal static class Valor
{
    /// <summary>
    /// Copia uma lista do jogo para uma lista gerenciada; null se o valor
    /// não for uma lista.
    /// </summary>
    public static List<TypedValue>? Lista(TypedValue valor)
    {
        if (valor == null || valor.IsNull) return null;
        var lista = valor.Get()?.TryCast<Il2CppSystem.Collections.Generic.List<TypedValue>>();
        if (lista == null) return null;

        var copia = new List<TypedValue>(lista.Count);
        for (var i = 0; i < lista.Count; i++) copia.Add(TypedValue.CreateCopyFrom(lista[i]));
        return copia;
    }

    public static string Tipo(TypedValue valor)
    {
        if (valor == null || valor.IsNull) return "(nulo)";
        try { return valor.DataType?.Name + " (" + valor.Get()?.GetIl2CppType()?.FullName + ")"; }
        catch { return "?"; }
    }

    public static string? Texto(TypedValue valor)
    {
        if (valor == null || valor.IsNull) return null;
        try { return Limpar(valor.AsString()); }
        catch { return null; }
    }

    /// <summary>
    /// Tira as dicas de composição do texto. Um texto em base64 que traz
    /// "Click to view " é cortado até depois do objeto serializado, cujo
    /// tamanho vem nos 4 bytes antes desse trecho. Onde nada casa, devolve
    /// o texto como veio.
    /// </summary>
    public static string? Limpar(string? texto)
    {
        if (string.IsNullOrEmpty(texto)) return texto;
        if (texto.IndexOf('\u0002') >= 0) return Regex.Replace(texto, "\u0002([^\u0002\u0001]*)\u0001", "$1").Trim('\u0001');
        if (texto.Length < 16
            || !(texto.StartsWith("AwAAAC") || texto.StartsWith("BAAAAC") || texto.StartsWith("AgAAAC")
                 || texto.StartsWith("AQAAAC") || texto.StartsWith("BQAAAC"))) return texto;

        try
        {
            var marca = Encoding.ASCII.GetBytes("Click to view ");
            for (var quartetos = 8; quartetos <= texto.Length; quartetos += 4)
            {
                byte[] bytes;
                try { bytes = Convert.FromBase64String(texto[..quartetos]); }
                catch { continue; }

                var at = Procurar(bytes, marca);
                if (at >= 4)
                {
                    var len = BitConverter.ToInt32(bytes, at - 4);
                    var depois = ((at + len + 2) / 3) * 4;
                    if (depois <= texto.Length) return texto[depois..];
                    return texto;
                }
            }
        }
        catch { /* sem perigo: devolve o texto sem mexer */ }
        return texto;
    }

    /// <summary>posição da primeira ocorrência de oQue em onde, ou -1</summary>
    private static int Procurar(byte[] onde, byte[] oQue)
    {
        for (var i = 0; i + oQue.Length <= onde.Length; i++)
        {
            var bateu = true;
            for (var j = 0; j < oQue.Length && bateu; j++) bateu = onde[i + j] == oQue[j];
            if (bateu) return i;
        }
        return -1;
    }

    /// <summary>
    /// só os dígitos do texto, sem zeros à esquerda ("0" se só houver
    /// zeros); null se não houver dígito.
    /// </summary>
    public static string? Id(string? texto)
    {
        if (string.IsNullOrEmpty(texto)) return null;
        var nums = new string(texto.Where(char.IsDigit).ToArray());
        if (nums.Length == 0) return null;
        var limpo = nums.TrimStart('0');
        return limpo.Length > 0 ? limpo : "0";
    }

    /// <summary>
    /// TeamColor.ToString() sai como "RGBA(1, 0.41, 1, 1)" (0–1) ou
    /// "RGBA(255, 0, 255, 255)" dependendo do jogo. Em qualquer outra forma,
    /// devolve como veio.
    /// </summary>
    public static string? Cor(string? texto)
    {
        if (string.IsNullOrEmpty(texto)) return null;
        var i = texto.IndexOf('(');
        var f = texto.IndexOf(')');
        if (i < 0 || f < i) return texto;

        var partes = texto[(i + 1)..f].Split(',').Select(x => x.Trim()).ToArray();
        if (partes.Length < 3) return texto;

        var n = partes.Take(3).Select(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : -1).ToArray();
        if (n.Any(x => x < 0)) return texto;

        // Whole numbers that are all 0 or 1, alpha included, are the 0–1 form, as in "RGBA(1, 0, 1, 1)".
        var flutuante = partes.Take(3).Any(x => x.Contains('.'))
            || partes.All(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v <= 1);
        return "#" + string.Concat(n.Select(x => ((int)Math.Round(flutuante ? x * 255 : x)).ToString("X2")));
    }
}
