using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Matchday;

/// <summary>
/// Atualização automática do PLUGIN (DLL + pak).
///
/// Ao abrir o jogo, o plugin olha o latest.json e, se tiver versão nova, baixa o zip,
/// confere a assinatura e o SHA-256 publicados e troca os arquivos. As DLLs não carregam
/// na sessão em que o jogo já está aberto: a troca vale no próximo start.
///
/// Segurança: a assinatura e o SHA precisam bater com o publicado; sem isso não há
/// atualização.
/// </summary>
internal static class Atualizador
{
    /// <summary>Versão recém-instalada pelo auto-update; vale quando o jogo reiniciar.</summary>
    public static volatile string? Instalada;
    // Base de PRODUÇÃO. É compilada no DLL — mudar uma string aqui exige rebuild.
    private const string BaseProducao = "https://download.updates.example/matchday/fm27/";

    private const string PastaNoZip = "FMObretixMatchday/";

    // Teste local continua dando, mas só aponta para a própria máquina.
    private static string Base
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("FMOBRETIXMATCHDAY_UPDATE_BASE");
            // The override is accepted only for a loopback address with a port. A trailing slash
            // is added so that Base + "latest.json" forms a valid path.
            if (!string.IsNullOrWhiteSpace(env) && env.StartsWith("http://127.0.0.1:", StringComparison.Ordinal))
                return env.EndsWith("/") ? env : env + "/";
            return BaseProducao;
        }
    }

    // Quem assina o latest.json. A PÚBLICA pode ficar no código — ela só verifica;
    // forjar assinatura exigiria a privada.
    // O NOME vai na mensagem assinada: sem ele, a mesma assinatura valeria para qualquer
    // coisa publicada pela chave, inclusive o auto-updater de outro projeto.
    public const string NomeAssinatura = "FMObretixMatchdayPlugin";

    // Chaves aceitas no auto-update desta versão. O plugin instalado só conhece as chaves
    // do código compilado.
    private static readonly string[] ChavesPublicas =
    {
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEqZOJEPVDSjdi7ISXl/XesW78Y/LSVbK4n1b6Ak8Dhdc9Ob+QMSG1GBTWu4i60g+Nd2xGYAuGjqs4r57acIN6ew==",
    };
    private static readonly Regex ShaRegex = new("^[0-9a-f]{64}$");

    // Pasta onde o plugin mora: a mesma do próprio assembly.
    private static string Pasta =>
        Path.GetDirectoryName(typeof(Atualizador).Assembly.Location)!;

    // O cliente manda User-Agent. HttpClient único e reutilizado.
    private static readonly HttpClient Http = CriarCliente();

    private static HttpClient CriarCliente()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("FMObretixMatchday/" + Plugin.Versao);
        return c;
    }

    // ---------------------------------------------------------------
    // Checagem no start (não bloqueia — roda em paralelo e aplica depois)

    public static void Iniciar()
    {
        // This runs before the new check, so the .old and .new files from the previous swap are
        // removed once their locks are released.
        LimparSobras();
        // This is fire-and-forget. Every failure is caught inside the task, so startup never waits
        // on the network.
        _ = VerificarEInstalarAsync();
    }

    private static async Task VerificarEInstalarAsync()
    {
        // O jogo ainda está subindo; deixa ele terminar de ligar antes de mexer nos arquivos.
        await Task.Delay(TimeSpan.FromSeconds(20)).ConfigureAwait(false);
        try
        {
            var info = await VerificarAsync();
            if (info is null) return;

            Plugin.Info($"atualizacao do plugin: baixando {info.Versao}");
            var zip = await BaixarAsync(info);
            Instalar(zip);
            // This is set only after Instalar finished without throwing.
            Instalada = info.Versao;
            Plugin.Info($"atualizacao do plugin: {info.Versao} instalada, vale quando o FM reiniciar");
        }
        catch (Exception e)
        {
            // Falha de rede ou servidor fora do ar NÃO pode quebrar o plugin: segue na versão atual.
            Plugin.Aviso($"atualizacao do plugin nao foi feita: {e.Message}");
        }
    }

    private static async Task<Info?> VerificarAsync()
    {
        using var resp = await Http.GetAsync(Base + "latest.json").ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) return null;

        var info = JsonSerializer.Deserialize<Info>(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
        if (info is null || !Version.TryParse(info.Versao, out var daRede)) return null;

        // Version compares numerically, so 1.0.10 counts as newer than 1.0.6, which a string
        // comparison would get wrong. An equal or older published version is ignored, so the same
        // version is never reinstalled.
        if (!Version.TryParse(Plugin.Versao, out var atual) || daRede <= atual) return null; // nada novo

        // Validação ANTES de baixar: sem isso, uma URL fora da base seria banda
        // gasta para ser rejeitada depois.
        var motivo = MotivoInvalida(info);
        if (motivo is not null)
        {
            Plugin.Aviso($"atualizacao {info.Versao} ignorada: {motivo}");
            return null;
        }
        return info;
    }

    private sealed class Info
    {
        [JsonPropertyName("versao")]      public string Versao { get; set; } = "";
        [JsonPropertyName("url")]         public string Url { get; set; } = "";
        [JsonPropertyName("sha256")]      public string Sha256 { get; set; } = "";
        [JsonPropertyName("assinatura")]  public string Assinatura { get; set; } = "";
        [JsonPropertyName("tamanho_bytes")] public long TamanhoBytes { get; set; }
    }

    private static readonly string[] PastasAntigas = { "skins", "fonts", "texts", "audio", "samples", "_update", "_update.tmp" };

    // Limite de tamanho do zip (60 MB).
    private const long TamanhoMaximoBytes = 62914560;

    /// <summary>Normaliza o SHA publicado e diz por que a atualização não vale (null se vale).</summary>
    private static string? MotivoInvalida(Info info)
    {
        // The SHA is normalized here, before the signature check, so the signed text and the later
        // download comparison both use lowercase hex. A published hash in uppercase still
        // verifies.
        info.Sha256 = info.Sha256.Trim().ToLowerInvariant();
        if (!ShaRegex.IsMatch(info.Sha256)) return "sha256 invalido";
        // The URL must begin with Base, including its trailing slash, so a sibling path such as
        // ".../fm27x/" does not match.
        if (!Uri.TryCreate(info.Url, UriKind.Absolute, out var uri) || !info.Url.StartsWith(Base, StringComparison.Ordinal))
            return "endereco inesperado";
        // EXIGE https, exceto no teste local.
        if (uri.Scheme != Uri.UriSchemeHttps && !Base.StartsWith("http://127.0.0.1", StringComparison.Ordinal))
            return "nao e https";
        if (info.TamanhoBytes <= 0 || info.TamanhoBytes > TamanhoMaximoBytes)
            return "tamanho inesperado";
        if (!AssinaturaValida(info)) return "assinatura nao confere";
        return null;
    }

    private static bool AssinaturaValida(Info info)
    {
        byte[] sig;
        try { sig = Convert.FromBase64String(info.Assinatura.Trim()); }
        catch (FormatException) { return false; }

        // NOME da assinatura no texto assinado: uma chave individual não separa projetos.
        var assinado = Encoding.UTF8.GetBytes($"{NomeAssinatura}|{info.Versao}|{info.Sha256}");
        // One matching key is enough. A malformed key entry is skipped and the next key is tried.
        foreach (var spki in ChavesPublicas)
        {
            try
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spki), out _);
                // Assinatura P-256 no formato concatenado r||s.
                if (ecdsa.VerifyData(assinado, sig, HashAlgorithmName.SHA256,
                        DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    return true;
            }
            catch (CryptographicException) { }
            catch (FormatException) { }
        }
        return false;
    }

    private static async Task<byte[]> BaixarAsync(Info info)
    {
        // ResponseHeadersRead lets an oversized Content-Length be rejected before the body is
        // read. Without that header, only the final length check below applies.
        using var resp = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        if (resp.Content.Headers.ContentLength is { } len && len > TamanhoMaximoBytes)
            throw new InvalidDataException("o download e maior que o esperado");

        var dados = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        var sha = Convert.ToHexString(SHA256.HashData(dados)).ToLowerInvariant();
        // Both the exact size and the hash must match the signed manifest.
        if (dados.Length != info.TamanhoBytes || sha != info.Sha256)
            throw new InvalidDataException("o arquivo baixado nao confere com o checksum publicado");
        return dados;
    }

    /// <summary>
    /// Extrai o zip por cima da instalação. Só DLL e pak viram arquivo final; tudo o que
    /// vier fora da pasta FMObretixMatchday/ é IGNORADO (zip malformado não escreve fora
    /// do alvo). As DLLs antigas são renomeadas para .old e apagadas no próximo start —
    /// o processo em execução segura seus arquivos travados.
    /// </summary>
    private static void Instalar(byte[] zip)
    {
        var raiz = Pasta;
        var novos = new List<string>();

        using (var z = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
        {
            foreach (var entry in z.Entries)
            {
                var nome = entry.FullName.Replace('\\', '/');
                if (!nome.StartsWith(PastaNoZip, StringComparison.OrdinalIgnoreCase)) continue;

                var relativo = nome[PastaNoZip.Length..];
                // Only files directly inside the folder are accepted. Subfolder entries and names
                // that are not a plain file name are skipped.
                if (relativo.Length == 0 || relativo.Contains('/') || relativo != Path.GetFileName(relativo)) continue; // sem subpastas nem path traversal
                if (!relativo.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                    && !relativo.Equals(Pacote.Arquivo, StringComparison.OrdinalIgnoreCase)) continue;

                var alvo = Path.Combine(raiz, relativo);
                // The file is extracted beside the target as .new, so nothing live is touched
                // until every entry has been written. A leftover .new is overwritten.
                entry.ExtractToFile(alvo + ".new", overwrite: true);
                novos.Add(alvo);
            }
        }

        // A zip holding only matchday.pak is rejected, because the plugin DLL is required.
        if (!novos.Any(n => n.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("o zip nao tem a DLL do plugin");

        // Troca só depois de tudo extraído: ou todos os arquivos são substituídos, ou nenhum.
        var feitos = new List<string>();
        try
        {
            foreach (var alvo in novos)
            {
                // The old file is renamed rather than deleted, because a running DLL cannot be
                // removed but can be renamed.
                if (File.Exists(alvo))
                {
                    TentarApagar(alvo + ".old");
                    File.Move(alvo, alvo + ".old");
                }
                // The target is recorded before the final move, so the rollback also restores its
                // .old if that move fails.
                feitos.Add(alvo);
                File.Move(alvo + ".new", alvo);
            }
        }
        catch
        {
            // Rollback: devolve os arquivos já trocados à versão anterior.
            foreach (var jaTroquei in feitos)
            {
                try
                {
                    var velho = jaTroquei + ".old";
                    // A file with no .old was not installed before, so it is removed.
                    if (!File.Exists(velho)) { TentarApagar(jaTroquei); continue; }
                    // The partly installed file is moved aside to .new before the .old is
                    // restored. It is deleted with the other .new files below.
                    if (File.Exists(jaTroquei)) File.Move(jaTroquei, jaTroquei + ".new", overwrite: true);
                    File.Move(velho, jaTroquei);
                }
                catch { }
            }
            // This also removes the .new files that were never moved into place.
            foreach (var novo in novos) TentarApagar(novo + ".new");
            // The rethrow keeps Instalada unset and lets VerificarEInstalarAsync log the failure.
            throw;
        }
    }

    /// <summary>
    /// Apaga as pastas de dados antigas quando o matchday.pak já está na pasta do plugin.
    /// Sem o pak, as pastas ficam.
    /// </summary>
    public static void AplicarDados()
    {
        try
        {
            // Without the pak, the old folders are kept so the data stays available.
            if (!File.Exists(Path.Combine(Pasta, Pacote.Arquivo))) return;
            foreach (var pasta in PastasAntigas)
                ApagarPasta(Path.Combine(Pasta, pasta));
        }
        catch { }
    }

    private static void ApagarPasta(string caminho)
    {
        try { if (Directory.Exists(caminho)) Directory.Delete(caminho, recursive: true); }
        catch { /* algum arquivo ainda travado: tenta no próximo start */ }
    }

    private static void LimparSobras()
    {
        try
        {
            foreach (var arq in Directory.GetFiles(Pasta, "*.old")) TentarApagar(arq);
            foreach (var arq in Directory.GetFiles(Pasta, "*.new")) TentarApagar(arq);
        }
        catch
        {
            // Pasta inacessível: segue sem limpar.
        }
    }

    private static void TentarApagar(string caminho)
    {
        try { if (File.Exists(caminho)) File.Delete(caminho); }
        catch { /* em uso agora; tenta de novo no próximo start */ }
    }

}
