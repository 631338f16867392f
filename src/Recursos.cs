/*
 * Loads and caches what the overlay draws. Fonts and images are read through Pacote and become
 * Unity SDF font assets and mipmapped textures, and gradient textures are built from colour stops.
 * A background task walks a graphics folder once per path and builds id-to-PNG maps for club
 * crests, competition logos and face portraits, using both file names and config.xml records.
 * Lookups return null until that task sets the indexed flag. The font, image and face caches also
 * store failures as null, so a broken or missing file is tried only once per key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

namespace Matchday
{
    /// Recursos do pacote matchday.pak (fontes, imagens) e da pasta graphics do FM
    /// (escudos, logos de competição, rostos). Fonte vira SDF em runtime; imagem
    /// carregada vira Texture2D.
    internal static class Recursos
    {
        /// <summary>
        /// Keyed by font name. A null value records a failed load, so that name is not retried and
        /// its warning is not logged again.
        /// </summary>
        private static readonly Dictionary<string, FontDefinition> Fontes = new Dictionary<string, FontDefinition>();
        /// Imagem carregada + brilho médio (pré-calculado, medir pixel a pixel a cada
        /// render pesaria).
        public sealed class Imagem { public Texture2D Tex; public float Brilho = 0.5f; }

        /// <summary>
        /// Keyed by the exact path string passed in, so the same file written with different case
        /// or separators gets separate entries.
        /// </summary>
        private static readonly Dictionary<string, Imagem> Imagens = new Dictionary<string, Imagem>();

        /// <summary>
        /// A cached entry is returned even when it is null. Otherwise the file path comes from
        /// Pacote.ArquivoFonte and the font is built at runtime.
        /// </summary>
        public static FontDefinition Fonte(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return null;
            if (Fontes.TryGetValue(nome, out var cache)) return cache;
            FontDefinition def = null;
            try
            {
                var caminho = Pacote.ArquivoFonte(nome);
                if (caminho != null && File.Exists(caminho))
                {
                    // Uses face 0 of the file, sampled at 90 points with 9 pixels of padding into
                    // a 1024x1024 atlas, rendered as an antialiased signed distance field.
                    var fa = UnityEngine.TextCore.Text.FontAsset.CreateFontAsset(
                        caminho, 0, 90, 9,
                        UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 1024, 1024);
                    // DontDestroyOnLoad keeps the asset alive across scene loads. FromSDFFont
                    // wraps it for UI Toolkit styles.
                    if (fa != null) { fa.name = "Matchday-" + nome; UnityEngine.Object.DontDestroyOnLoad(fa); def = FontDefinition.FromSDFFont(fa); }
                }
                // Covers three cases: a null path, a file that does not exist, and CreateFontAsset
                // returning null. In the first case the message ends with an empty path.
                if (def == null) Plugin.Aviso("fonte nao carregou: " + caminho);
            }
            catch (Exception ex) { Plugin.Aviso("fonte " + nome + ": " + ex.Message); }
            // Stored even when null, so failures are cached just like successes.
            Fontes[nome] = def;
            return def;
        }

        /// <summary>
        /// Decodes the package bytes into a texture, computes its average brightness once, and
        /// caches the pair under the given path.
        /// </summary>
        public static Imagem Carregar(string arquivo)
        {
            if (string.IsNullOrEmpty(arquivo)) return null;
            if (Imagens.TryGetValue(arquivo, out var cache)) return cache;
            Imagem img = null;
            try
            {
                var bytes = Pacote.Ler(arquivo);
                if (bytes != null)
                {
                    // The 2x2 size is only a placeholder, because LoadImage resizes the texture to
                    // the decoded image. The mip chain lets trilinear filtering blend levels when
                    // the image is drawn small.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                    { name = "Matchday-" + Pacote.Nome(arquivo) };
                    // If decoding fails, the empty texture is destroyed and null is cached for
                    // this path.
                    if (ImageConversion.LoadImage(tex, bytes))
                    {
                        tex.wrapMode = TextureWrapMode.Clamp;       // sem faixa na borda
                        tex.filterMode = FilterMode.Trilinear;      // minificação suave
                        tex.anisoLevel = 4;
                        UnityEngine.Object.DontDestroyOnLoad(tex);
                        img = new Imagem { Tex = tex, Brilho = BrilhoMedio(tex) };
                    }
                    else UnityEngine.Object.Destroy(tex);
                }
            }
            catch (Exception ex) { Plugin.Aviso("imagem " + arquivo + ": " + ex.Message); }
            // A null result is cached too, so a missing or undecodable file is read only once.
            Imagens[arquivo] = img;
            return img;
        }

        /// <summary>
        /// Returns the alpha-weighted average Rec. 709 luminance in the range 0..1, sampling about
        /// 2048 pixels at most. A 256x256 image has 65536 pixels, which gives step 32 and 2048
        /// samples; a 40x40 image gives step 1, so every pixel is read.
        /// </summary>
        private static float BrilhoMedio(Texture2D t)
        {
            try
            {
                var px = t.GetPixels32();
                var passo = Math.Max(1, px.Length / 2048);
                double soma = 0; double pesoTotal = 0;
                for (var k = 0; k < px.Length; k += passo)
                {
                    var c = px[k];
                    double a = c.a / 255.0;
                    // Pixels below 0.3 alpha are skipped so that transparent backgrounds do not
                    // pull the result towards black.
                    if (a < 0.3) continue;                       // transparência não conta
                    // peso = alpha x luminância
                    soma += a * (0.2126 * c.r + 0.7152 * c.g + 0.0722 * c.b) / 255.0;
                    pesoTotal += a;
                }
                // When no pixel passes the alpha test, the neutral 0.5 is returned. One opaque
                // white pixel yields 1.0, and one opaque pure green pixel yields 0.7152.
                return pesoTotal > 0 ? (float)(soma / pesoTotal) : 0.5f;
            }
            catch { return 0.5f; }
        }

        // === Escudos, logos de competição e rostos: arquivos PNG da pasta graphics do FM ===

        private static volatile bool _indexado;

        /// Verdadeiro quando o índice da pasta graphics terminou.
        public static bool Indexado => _indexado;

        /// <summary>
        /// Maps a club id to its crest path. This dictionary is also the lock object that guards
        /// all four index collections below.
        /// </summary>
        private static readonly Dictionary<string, string> Escudos = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> Competicoes = new Dictionary<string, string>();
        /// <summary>
        /// Faces folders in the order they were found. ArquivoRosto searches them in this order.
        /// </summary>
        private static readonly List<string> PastasRostos = new List<string>();
        /// <summary>
        /// Maps a person id to a portrait path taken from config.xml records.
        /// </summary>
        private static readonly Dictionary<string, string> RostosConfig = new Dictionary<string, string>();

        /// Subpastas que a varredura de escudos/logos não percorre.
        private static readonly HashSet<string> Pular = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "kits", "faces", "iconfaces", "fantasy", "retro", "alternatives" };

        /// <summary>
        /// Matches names like "123_club.png", case-insensitively, and captures the numeric id.
        /// </summary>
        private static readonly Regex ReClube = new Regex("^(\\d+)_club\\.png$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex ReComp = new Regex("^(\\d+)_comp\\.png$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is the from path, group 2 is club, comp or person, and group 3 is the numeric
        /// id, with an optional "r-" prefix dropped. The from attribute must come before the to
        /// attribute within a record.
        /// </summary>
        private static readonly Regex ReRecord = new Regex("<record\\s+from=\"([^\"]+)\"\\s+to=\"graphics/pictures/(club|comp|person)/(?:r-)?(\\d+)/(logo|portrait)\"", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// Pastas já indexadas (caminho completo).
        private static readonly HashSet<string> Indexadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Scans config.xml as text with ReRecord rather than parsing it as XML. TryAdd keeps the
        /// first mapping seen for an id, so folders visited earlier win. Any read error leaves out
        /// all of this folder's entries.
        /// </summary>
        private static void LerConfig(string pasta, Dictionary<string, string> esc, Dictionary<string, string> comp, Dictionary<string, string> rostos)
        {
            var cx = Path.Combine(pasta, "config.xml");
            if (!File.Exists(cx)) return;
            try
            {
                foreach (Match m in ReRecord.Matches(File.ReadAllText(cx)))
                {
                    // The from path is relative to the folder holding config.xml. For example,
                    // from="logos/123" in folder X becomes X/logos/123.png once ".png" is appended
                    // below.
                    var p = Path.Combine(pasta, m.Groups[1].Value.Replace('/', Path.DirectorySeparatorChar));
                    if (!p.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) p += ".png";
                    var id = m.Groups[3].Value;
                    // Only the kind decides the target map: any record that is neither club nor
                    // comp goes to the portraits, whatever its logo or portrait suffix.
                    var quem = m.Groups[2].Value.ToLowerInvariant();
                    if (quem == "club") esc.TryAdd(id, p);
                    else if (quem == "comp") comp.TryAdd(id, p);
                    else rostos.TryAdd(id, p);   // person/r-[id]/portrait
                }
            }
            catch { /* sem acesso/arquivo estranho -> segue sem os dessa pasta */ }
        }

        /// Pasta "graphics" do FM27: a do config, se preenchida; senão
        /// Documentos\Sports Interactive\Football Manager 27\graphics.
        public static string PastaGraphics
        {
            // A non-blank configured value is used exactly as written. Otherwise the path is built
            // under the user's Documents folder.
            get
            {
                if (!string.IsNullOrWhiteSpace(Plugin.CfgGraphics.Value)) return Plugin.CfgGraphics.Value;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "Sports Interactive", "Football Manager 27", "graphics");
            }
        }

        /// Pasta graphics informada pelo jogo: indexada se não houver pasta no config
        /// e se ainda não foi indexada.
        public static void GraphicsDoJogo(string caminho)
        {
            try
            {
                // Normalises the path: trims it, converts slashes to the platform separator and
                // drops trailing separators, so "C:/x/graphics/" becomes "C:\x\graphics" on
                // Windows.
                var c = (caminho ?? "").Trim().Replace('/', Path.DirectorySeparatorChar)
                    .TrimEnd(Path.DirectorySeparatorChar);
                // Only a path whose last segment is "graphics" is accepted.
                if (c.Length == 0 || !Path.GetFileName(c).Equals("graphics", StringComparison.OrdinalIgnoreCase)) return;
                // A folder set in the config takes precedence, and the path reported by the game
                // is ignored.
                if (!string.IsNullOrWhiteSpace(Plugin.CfgGraphics.Value)) return;
                // This early check only avoids the log line below. IndexarGraphics repeats the
                // check atomically while adding the path.
                lock (Indexadas) { if (Indexadas.Contains(Path.GetFullPath(c))) return; }
                Plugin.Info("pasta graphics registrada pelo jogo: " + c);
                IndexarGraphics(c);
            }
            catch (Exception ex) { Plugin.Aviso("graphics do jogo: " + ex.Message); }
        }

        /// Indexa em segundo plano a pasta graphics: PNGs [id]_club.png / [id]_comp.png,
        /// os config.xml (club/comp/person) e as pastas "faces". Cada pasta só uma vez;
        /// os arquivos achados pelo nome vencem os mapeados pelo config.xml.
        public static void IndexarGraphics(string pasta = null)
        {
            string raiz = pasta ?? PastaGraphics;
            // The path is registered before scanning, so a folder that does not exist or whose
            // scan fails is never retried. If GetFullPath throws, the error is swallowed and
            // indexing goes ahead without this deduplication.
            try { lock (Indexadas) { if (!Indexadas.Add(Path.GetFullPath(raiz))) return; } }
            catch { }
            // Scanning runs on a worker thread into local maps. Shared state is touched only in
            // the locked merge at the end.
            Task.Run(() =>
            {
                try
                {
                    if (!Directory.Exists(raiz)) { Plugin.Aviso("pasta graphics nao encontrada: " + raiz + " (escudos viram siglas)"); return; }

                    var esc = new Dictionary<string, string>();
                    var comp = new Dictionary<string, string>();
                    var pastasFaces = new List<string>();
                    var rostos = new Dictionary<string, string>();
                    var escConfig = new Dictionary<string, string>();
                    var compConfig = new Dictionary<string, string>();
                    // First pass: collects "faces" folders at depth 1 and 2, plus "faces" children
                    // of depth-2 folders, which are at depth 3.
                    foreach (var nivel1 in Directory.EnumerateDirectories(raiz))
                    {
                        if (Path.GetFileName(nivel1).Equals("faces", StringComparison.OrdinalIgnoreCase)) pastasFaces.Add(nivel1);
                        foreach (var nivel2 in Directory.EnumerateDirectories(nivel1))
                        {
                            if (Path.GetFileName(nivel2).Equals("faces", StringComparison.OrdinalIgnoreCase)) pastasFaces.Add(nivel2);
                            try
                            {
                                foreach (var faces in Directory.EnumerateDirectories(nivel2, "faces"))
                                    pastasFaces.Add(faces);
                            }
                            catch { }
                        }
                    }
                    // Second pass: a depth-first walk with an explicit stack. For each folder it
                    // reads config.xml and the [id]_club / [id]_comp PNG names.
                    var pilha = new Stack<string>();
                    pilha.Push(raiz);
                    while (pilha.Count > 0)
                    {
                        var dir = pilha.Pop();
                        try
                        {
                            foreach (var sub in Directory.EnumerateDirectories(dir))
                                if (!Pular.Contains(Path.GetFileName(sub))) pilha.Push(sub);
                            LerConfig(dir, escConfig, compConfig, rostos);
                            foreach (var png in Directory.EnumerateFiles(dir, "*.png"))
                            {
                                var nome = Path.GetFileName(png);
                                var m = ReClube.Match(nome);
                                // For a duplicate id, the first file found wins. Because the stack
                                // pops the last enumerated subfolder first, that depends on
                                // enumeration order.
                                if (m.Success) esc.TryAdd(m.Groups[1].Value, png);
                                else
                                {
                                    m = ReComp.Match(nome);
                                    if (m.Success) comp.TryAdd(m.Groups[1].Value, png);
                                }
                            }
                        }
                        catch { }
                    }
                    // pastas faces: só os config.xml, em toda a profundidade
                    var pastas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Third pass: a breadth-first walk through every faces folder that reads only
                    // config.xml. The pastas set stops a folder from being read twice when one
                    // listed faces folder lies inside another.
                    var fila = new Queue<string>(pastasFaces);
                    while (fila.Count > 0)
                    {
                        var dir = fila.Dequeue();
                        if (!pastas.Add(dir)) continue;
                        LerConfig(dir, escConfig, compConfig, rostos);
                        try { foreach (var sub in Directory.EnumerateDirectories(dir)) fila.Enqueue(sub); } catch { }
                    }
                    // Config mappings are added after the name-based ones and with TryAdd, so a
                    // PNG found by its name beats a config.xml record for the same id.
                    foreach (var kv in escConfig) esc.TryAdd(kv.Key, kv.Value);
                    foreach (var kv in compConfig) comp.TryAdd(kv.Key, kv.Value);
                    // The merge assigns by indexer, so indexing another folder later overwrites
                    // ids already taken from an earlier one. Faces folders are appended.
                    lock (Escudos)
                    {
                        foreach (var kv in rostos) RostosConfig[kv.Key] = kv.Value;
                        foreach (var kv in esc) Escudos[kv.Key] = kv.Value;
                        foreach (var kv in comp) Competicoes[kv.Key] = kv.Value;
                        PastasRostos.AddRange(pastasFaces);
                    }
                    // Set only after the merge. It is never reset, so while a second folder is
                    // still being indexed, lookups see only the earlier data.
                    _indexado = true;
                    Plugin.Info($"graphics: {esc.Count} escudos, {comp.Count} logos de competicao, {pastasFaces.Count} pasta(s) de rostos ({rostos.Count} pelo config.xml) em {raiz}");
                }
                catch (Exception ex) { Plugin.Aviso("graphics: " + ex.Message); }
            });
        }

        /// <summary>
        /// Returns null until the first index completes. The returned path is not checked for
        /// existence.
        /// </summary>
        public static string ArquivoEscudo(string id)
        {
            if (string.IsNullOrEmpty(id) || !_indexado) return null;
            lock (Escudos) return Escudos.TryGetValue(id, out var p) ? p : null;
        }

        public static string ArquivoCompeticao(string id)
        {
            if (string.IsNullOrEmpty(id) || !_indexado) return null;
            lock (Escudos) return Competicoes.TryGetValue(id, out var p) ? p : null;
        }

        /// Nunca cacheado enquanto o índice não terminou.
        private static readonly Dictionary<string, string> RostoAchado = new Dictionary<string, string>();
        /// <summary>
        /// Checks the config.xml mapping first, but only if that file exists. Otherwise it tries
        /// each faces folder in order, looking for face_[id].png and then [id].png. Every result,
        /// including null, is cached per id.
        /// </summary>
        public static string ArquivoRosto(string id)
        {
            // The cache is consulted only after indexing finishes, so misses before that point are
            // never cached.
            if (string.IsNullOrEmpty(id) || !_indexado) return null;
            if (RostoAchado.TryGetValue(id, out var cache)) return cache;
            string achado = null;
            List<string> pastas;
            string mapeado;
            lock (Escudos)
            {
                // The list is copied under the lock, so the file checks below run without holding
                // it.
                pastas = PastasRostos.ToList();
                RostosConfig.TryGetValue(id, out mapeado);
            }
            if (mapeado != null && File.Exists(mapeado)) achado = mapeado;
            // An empty list skips the folder search when the config mapping already found a file.
            foreach (var p in achado == null ? pastas : new List<string>())
            {
                foreach (var nome in new[] { "face_" + id + ".png", id + ".png" })
                {
                    var f = Path.Combine(p, nome);
                    if (File.Exists(f)) { achado = f; break; }
                }
                if (achado != null) break;
            }
            // Caching null means the "no photo" line is logged once per id. A faces folder indexed
            // later will not be searched for that id.
            RostoAchado[id] = achado;
            if (achado == null) Plugin.Info("sem foto: jogador id " + id + " nao esta nos config.xml nem nas pastas faces");
            return achado;
        }

        /// <summary>
        /// Keyed by direction plus each stop's hex colour and position.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Degrades = new Dictionary<string, Texture2D>();

        /// Degradê como textura 64x1 (ou 1x64 se vertical), interpolada; cache por
        /// lista de paradas.
        public static Texture2D Degrade(List<(Color cor, float pos)> paradas, bool vertical)
        {
            // For example, horizontal stops red at 0 and blue at 1 give "h", then
            // Hex(red)+"@0;"+Hex(blue)+"@1". Positions are rounded to three decimals, so 0.5 and
            // 0.5001 share one texture.
            var k = (vertical ? "v" : "h") + string.Join(";", paradas.Select(p => Cores.Hex(p.cor) + "@" + p.pos.ToString("0.###")));
            // A destroyed Unity texture compares equal to null, so it gets rebuilt instead of
            // being returned.
            if (Degrades.TryGetValue(k, out var t) && t != null) return t;
            t = new Texture2D(vertical ? 1 : 64, vertical ? 64 : 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            t.name = "Matchday-degrade";
            var px = new Color32[64];
            for (int i = 0; i < 64; i++)
            {
                // Samples at texel centres: i=0 gives v=0.0078 and i=63 gives v=0.9922.
                float v = (i + 0.5f) / 64f;
                // Unity stores texture row 0 at the bottom, so flipping v puts stop position 0 at
                // the top of a vertical gradient.
                px[i] = Amostra(paradas, vertical ? 1f - v : v);
            }
            // Uploads the pixels without generating mipmaps and keeps the texture readable.
            t.SetPixels32(px); t.Apply(false, false);
            UnityEngine.Object.DontDestroyOnLoad(t);
            Degrades[k] = t;
            return t;
        }

        /// Cor na posição x, interpolada entre as paradas vizinhas.
        public static Color Amostra(List<(Color cor, float pos)> p, float x)
        {
            // Assumes the stops are sorted by ascending position. An empty list gives a
            // transparent colour; positions before the first stop or after the last are clamped to
            // that stop's colour.
            if (p.Count == 0) return Color.clear;
            if (x <= p[0].pos) return p[0].cor;
            for (int i = 1; i < p.Count; i++)
                if (x <= p[i].pos)
                {
                    var a = p[i - 1]; var b = p[i];
                    // Two stops at the same position give v=1, which avoids a division by zero and
                    // returns the later stop's colour. With (black,0) and (white,1), x=0.25 gives
                    // v=0.25, a 25% grey.
                    float v = b.pos - a.pos <= 0f ? 1f : (x - a.pos) / (b.pos - a.pos);
                    return Color.Lerp(a.cor, b.cor, v);
                }
            return p[p.Count - 1].cor;
        }
    }
}
