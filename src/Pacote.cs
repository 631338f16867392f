using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Matchday;

// O matchday.pak e a mesma coisa que as pastas soltas, guardada num arquivo so.
// Quando nao ha pacote, lemos o que esta solto no disco, do jeito de
// sempre. O resto do mod nem fica sabendo em qual dos dois mundos esta morando, porque tudo aqui passa
// pelas mesmas funcoes: existe, ler, texto, listar.
internal static class Pacote
{
    public const string Arquivo = "matchday.pak";
    public const string Prefixo = "pak:";  // caminho que aponta para dentro do pacote, nao para o disco

    /// <summary>
    /// Keys are entry paths with "/" separators, matched case-insensitively and stored without the
    /// "pak:" prefix. While this is null, every function here reads the loose folders on disk.
    /// </summary>
    private static Dictionary<string, byte[]> _dados;

    public static bool Aberto => _dados != null;

    public static void Abrir()
    {
        var caminho = Path.Combine(Plugin.Pasta, Arquivo);
        if (!File.Exists(caminho))
        {
            Plugin.Info("sem matchday.pak: lendo as pastas soltas");
            return;
        }

        var mapa = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // The whole file is read into memory and each entry copied out before the archive is
        // disposed, so later reads never touch the zip.
        using (var zip = new ZipArchive(new MemoryStream(File.ReadAllBytes(caminho)), ZipArchiveMode.Read))
        {
            foreach (var entrada in zip.Entries)
            {
                // Directory entries end in "/" and hold no data. Only files become keys.
                if (entrada.FullName.EndsWith("/"))
                    continue;
                using var origem = entrada.Open();
                using var mem = new MemoryStream((int)Math.Max(0, entrada.Length));
                origem.CopyTo(mem);
                // Backslashes become "/" so lookups written with "/" match. If two entries map to
                // the same key, the later one wins.
                mapa[entrada.FullName.Replace('\\', '/')] = mem.ToArray();
            }
        }

        // This is assigned only after every entry has been read, so an exception while reading
        // leaves Aberto false.
        _dados = mapa;
        // 1048576 bytes per MB. For example, 3145728 bytes in total prints "3.0 MB".
        Plugin.Info($"{Arquivo}: {mapa.Count} arquivos ({mapa.Values.Sum(x => (long)x.Length) / 1048576.0:0.0} MB)");
    }

    // Junta um caminho relativo a uma pasta, aceitando ".." para andar ate um diretorio irmao.
    // No pacote, as partes sao resolvidas a mao (trata "\" e "/") e "pak:" e re-anexado so depois;
    // no disco, quem normaliza e o Path.
    public static string Juntar(string pasta, string relativo)
    {
        if (pasta.StartsWith(Prefixo, StringComparison.Ordinal))
        {
            var partes = new List<string>(pasta.Substring(Prefixo.Length)
                .Split('/', StringSplitOptions.RemoveEmptyEntries));
            foreach (var p in relativo.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (p == "..")
                {
                    // A ".." at the root is dropped instead of leaving the pack. Juntar("pak:a",
                    // "../../b") gives "pak:b".
                    if (partes.Count > 0) partes.RemoveAt(partes.Count - 1);
                }
                else if (p != ".")
                    partes.Add(p);
            }
            // Example: Juntar("pak:ui/sons", "../fonts/x.ttf") gives "pak:ui/fonts/x.ttf".
            return Prefixo + string.Join("/", partes);
        }
        return Path.GetFullPath(Path.Combine(pasta, relativo));
    }

    // a pasta-raiz do matchday dentro do mundo da vez: pak: + sub no pacote,
    // o caminho de sempre no disco
    public static string Raiz(string sub)
    {
        if (!Aberto)
            return Path.Combine(Plugin.Pasta, sub.Replace('/', Path.DirectorySeparatorChar));

        // sub is appended unchanged, so it must use "/" to match the keys.
        return Prefixo + sub;
    }

    public static bool Existe(string caminho)
    {
        if (caminho == null) return false;
        return caminho.StartsWith(Prefixo, StringComparison.Ordinal)
            ? _dados != null && _dados.ContainsKey(caminho.Substring(Prefixo.Length))
            : File.Exists(caminho);
    }

    public static byte[] Ler(string caminho)
    {
        if (caminho.StartsWith(Prefixo, StringComparison.Ordinal))
            return _dados != null && _dados.TryGetValue(caminho.Substring(Prefixo.Length), out var b) ? b : null;

        return File.Exists(caminho) ? File.ReadAllBytes(caminho) : null;
    }

    public static string Texto(string caminho)
    {
        var dados = Ler(caminho);
        return dados == null ? null : System.Text.Encoding.UTF8.GetString(dados).TrimStart('\uFEFF');
    }

    // arquivos soltos numa pasta do matchday (so um nivel, sem descer em subpasta)
    public static List<string> Listar(string sub, string extensao)
    {
        if (Aberto)
        {
            var pre = sub.TrimEnd('/') + "/";
            // The IndexOf check keeps only direct children. With sub "sons", "sons/a.wav" passes
            // and "sons/x/a.wav" does not.
            return _dados.Keys
                .Where(k => k.StartsWith(pre, StringComparison.OrdinalIgnoreCase)
                            && k.IndexOf('/', pre.Length) < 0
                            && k.EndsWith(extensao, StringComparison.OrdinalIgnoreCase))
                .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
                .Select(k => Prefixo + k)
                .ToList();
        }

        var pasta = Path.Combine(Plugin.Pasta, sub.Replace('/', Path.DirectorySeparatorChar));
        return Directory.Exists(pasta)
            ? Directory.GetFiles(pasta, "*" + extensao).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList()
            : new List<string>();
    }

    // subpastas de uma pasta do matchday
    public static List<string> Pastas(string sub)
    {
        if (Aberto)
        {
            var pre = sub.TrimEnd('/') + "/";
            // The pack has no folder entries, so a folder exists only as a prefix of some file
            // key. "sons/a/x.wav" yields "pak:sons/a".
            return _dados.Keys
                .Where(k => k.StartsWith(pre, StringComparison.OrdinalIgnoreCase))
                .Select(k => k.Substring(pre.Length))
                .Where(k => k.Contains('/'))
                .Select(k => k.Substring(0, k.IndexOf('/')))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(k => k)
                .Select(k => Prefixo + pre + k)
                .ToList();
        }

        var pasta = Path.Combine(Plugin.Pasta, sub.Replace('/', Path.DirectorySeparatorChar));
        return Directory.Exists(pasta) ? Directory.GetDirectories(pasta).OrderBy(x => x).ToList() : new List<string>();
    }

    public static string Nome(string caminho)
    {
        // Pack paths always use "/", so the name is whatever follows the last one.
        return caminho.StartsWith(Prefixo, StringComparison.Ordinal)
            ? caminho.Substring(caminho.LastIndexOf('/') + 1)
            : Path.GetFileName(caminho);
    }

    // arquivo de fonte: no pacote vira arquivo no cache, porque o caminho que o jogo
    // carrega tem de ser um caminho de disco de verdade. Na copia solta, o proprio arquivo.
    public static string ArquivoFonte(string nome)
    {
        if (!Aberto)
            return Path.Combine(Plugin.Pasta, "fonts", nome + ".ttf");

        var dados = Ler(Prefixo + "fonts/" + nome + ".ttf");
        if (dados == null) return null;

        var pasta = Path.Combine(BepInEx.Paths.CachePath, "FMObretixMatchday", "fonts");
        var arq = Path.Combine(pasta, nome + ".ttf");
        try
        {
            // so reescreve se o tamanho mudou (pacote novo por cima de cache velho)
            if (!File.Exists(arq) || new FileInfo(arq).Length != dados.Length)
            {
                Directory.CreateDirectory(pasta);
                File.WriteAllBytes(arq, dados);
            }
            // On any failure the result is null, the same as a font missing from the pack.
            return arq;
        }
        catch (Exception ex)
        {
            Plugin.Aviso($"fonte {nome}: nao extraiu para o cache: {ex.Message}");
            return null;
        }
    }
}
