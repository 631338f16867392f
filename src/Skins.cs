/*
 * Loads skin definitions from the package's "skins" folders, reading skin.json or a gzipped
 * skin.json.gz into Skin objects indexed by competition id. It chooses a skin for a competition by
 * id, then by normalised name, and finally falls back to the "_generic" skin. Carregar has to run
 * before Para: it clears and refills the list, the id map and the generic skin, then loads the
 * UI-language texts that Textos lays over a skin's own texts. Para logs its choice once per id and
 * name pair.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Matchday
{
    /// Skin = pasta com skin.json (ou skin.json.gz) no pacote: id, name, colors, fonts,
    /// texts, competitions e competitionIds.
    internal sealed class Skin
    {
        public string Pasta;
        public string Id;
        public string Nome;
        /// <summary>
        /// The parsed root JSON object. Textos reads its "texts" section on every call.
        /// </summary>
        public Dictionary<string, object> Dados;
        /// Cores nomeadas (seção "colors"); "$nome" em Cor() busca aqui.
        public Dictionary<string, string> CoresSkin = new Dictionary<string, string>();
        /// <summary>
        /// A "$name" value is looked up in CoresSkin, and an unknown name passes null on to
        /// Cores.Ler. Any other string goes to Cores.Ler unchanged.
        /// </summary>
        public UnityEngine.Color? Cor(object v) { var s = Expr.Str(v); if (s.StartsWith("$")) s = CoresSkin.TryGetValue(s.Substring(1), out var c) ? c : null; return Cores.Ler(s); }
        public Dictionary<string, string> FontesSkin = new Dictionary<string, string>();
        /// familia: alias (seção "fonts" do skin.json) -> arquivo; sem alias, a própria chave.
        public string Fonte(string chave) { return string.IsNullOrEmpty(chave) ? null : (FontesSkin.TryGetValue(chave, out var f) ? f : chave); }
        public List<string> Competicoes = new List<string>();
        /// <summary>
        /// Each id here is registered in Skins.PorCodigo. The names in Competicoes are matched by
        /// Skins.Para.
        /// </summary>
        public List<string> CompeticoesIds = new List<string>();
        /// Textos da skin (seção "texts").
        public Dictionary<string, string> Textos() { var d = Expr.Dic(Dados.GetValueOrDefault("texts")); return (d ?? new Dictionary<string, object>()).ToDictionary(x => x.Key, x => Expr.Str(x.Value)); }
    }

    internal static class Skins
    {
        /// <summary>
        /// League skins in the order Pacote.Pastas returns them, without the generic skin. When
        /// names tie, the first skin in this list wins.
        /// </summary>
        private static readonly List<Skin> Lista = new List<Skin>();
        private static readonly Dictionary<string, Skin> PorCodigo = new Dictionary<string, Skin>();
        /// <summary>
        /// Id and name pairs already logged by Para. Carregar never clears this set, so a reload
        /// does not log those pairs again.
        /// </summary>
        private static readonly HashSet<string> Anotadas = new HashSet<string>();

        private static Skin _generica;

        /// <summary>
        /// Counts league skins only; the generic skin is not included.
        /// </summary>
        public static int Total => Lista.Count;

        public static void Carregar()
        {
            Lista.Clear();
            PorCodigo.Clear();
            _generica = null;
            var todas = Pacote.Pastas("skins");
            // When no folder exists, this returns before CarregarIdioma, so the language texts
            // from any earlier load stay in place.
            if (todas.Count == 0) { Plugin.Aviso("nenhuma skin encontrada (matchday.pak ausente?)"); return; }
            foreach (var s in todas)
            {
                // skin.json is preferred over skin.json.gz, and a folder with neither file is
                // skipped.
                var arq = Pacote.Juntar(s, "skin.json"); if (!Pacote.Existe(arq)) arq = Pacote.Juntar(s, "skin.json.gz"); if (!Pacote.Existe(arq)) continue;
                try
                {
                    var dados = Expr.Dic(Expr.LerJson(LerSkin(arq)));
                    var skin = new Skin
                    {
                        Pasta = s,
                        Dados = dados,
                        Id = Expr.Str(dados.GetValueOrDefault("id")),
                        Nome = Expr.Str(dados.GetValueOrDefault("name")),
                        CoresSkin = (Expr.Dic(dados.GetValueOrDefault("colors")) ?? new Dictionary<string, object>()).ToDictionary(x => x.Key, x => Expr.Str(x.Value)),
                        FontesSkin = (Expr.Dic(dados.GetValueOrDefault("fonts")) ?? new Dictionary<string, object>()).ToDictionary(x => x.Key, x => Expr.Str(x.Value)),
                        Competicoes = (Expr.Lista(dados.GetValueOrDefault("competitions")) ?? new List<object>()).Select(Expr.Str).ToList(),
                        CompeticoesIds = (Expr.Lista(dados.GetValueOrDefault("competitionIds")) ?? new List<object>()).Select(Expr.Str).ToList(),
                    };
                    // The generic skin's ids are registered too, because this runs before the
                    // "_generic" check below.
                    foreach (var id in skin.CompeticoesIds) PorCodigo.TryAdd(id, skin);   // 1ª skin com o código vence
                    // The generic skin is kept out of Lista, so name matching never selects it
                    // directly.
                    if (Pacote.Nome(s) == "_generic") _generica = skin; else Lista.Add(skin);
                }
                catch (Exception ex) { Plugin.Aviso("skin " + arq + ": " + ex.Message); }
            }
            CarregarIdioma();
            Plugin.Info($"{Lista.Count} skins de liga + {(_generica != null ? "generica" : "SEM generica")}");
        }

        /// skin.json.gz: descompacta em memória.
        private static string LerSkin(string arq)
        {
            // The ".gz" check is case-sensitive. Gzipped files are decompressed in memory and read
            // as UTF-8.
            if (!arq.EndsWith(".gz", StringComparison.Ordinal)) return Pacote.Texto(arq);
            using (var src = new MemoryStream(Pacote.Ler(arq)))
            using (var gz = new System.IO.Compression.GZipStream(src, System.IO.Compression.CompressionMode.Decompress))
            using (var tr = new StreamReader(gz, Encoding.UTF8)) return tr.ReadToEnd();
        }

        /// Textos do idioma da interface (texts/[idioma].json). Inglês ou idioma ausente
        /// -> ficam só os textos do skin.json.
        private static Dictionary<string, string> _idioma = new Dictionary<string, string>();

        private static void CarregarIdioma()
        {
            _idioma = new Dictionary<string, string>();
            try
            {
                // For example, a Portuguese UI gives "pt" and the file texts/pt.json. The entry
                // under key "_" is skipped.
                var lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                var arq = Pacote.Juntar(Pacote.Raiz("texts"), lang + ".json");
                if (lang == "en" || !Pacote.Existe(arq)) return;
                foreach (var kv in Expr.Dic(Expr.LerJson(Pacote.Texto(arq))) ?? new Dictionary<string, object>())
                    if (kv.Key != "_") _idioma[kv.Key] = Expr.Str(kv.Value);
            }
            catch (Exception ex) { Plugin.Aviso("textos do idioma: " + ex.Message); }
        }

        /// Textos da skin com os do idioma por cima (exceto "competition").
        public static Dictionary<string, string> Textos(Skin s)
        {
            var d = s.Textos();
            // "competition" keeps the skin's own text even when the language file defines it.
            foreach (var kv in _idioma) if (kv.Key != "competition") d[kv.Key] = kv.Value;
            return d;
        }

        /// Só letras e dígitos, em minúsculas; com semAcento, sem os acentos.
        private static string Normal(string s, bool semAcento = true)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // FormD splits a character such as "ã" into "a" plus a combining tilde, which the mark
            // check then drops. "São Paulo" becomes "saopaulo", or "sãopaulo" when semAcento is
            // false.
            var texto = semAcento ? s.Normalize(NormalizationForm.FormD) : s;
            var sb = new StringBuilder();
            foreach (var ch in texto)
            {
                if (semAcento && CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
                if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
            }
            return sb.ToString();
        }

        /// Resolução de skin: código da competição -> nome normalizado (com acento, depois
        /// sem) -> genérica. Registra o motivo no log uma vez por combinação.
        public static Skin Para(string codigo, string competicao)
        {
            Skin skin = null;
            var motivo = "generica";
            var cod = Valor.Id(codigo);
            // A match by code wins outright, and the name matching below is then skipped.
            if (!string.IsNullOrEmpty(cod) && PorCodigo.TryGetValue(cod, out var doCodigo)) { skin = doCodigo; motivo = "codigo"; }
            // Nome (fallback): primeiro a grafia com acento, depois sem acento.
            var compComAcento = Normal(competicao, false);
            var compSemAcento = Normal(competicao);
            if (skin == null && compSemAcento.Length > 0)
            {
                // Every skin is tried with accented spelling before any skin is tried without
                // accents, so an exact spelling match beats an accent-insensitive one.
                skin = Lista.FirstOrDefault(s => s.Competicoes.Any(c => Normal(c, false) == compComAcento))
                    ?? Lista.FirstOrDefault(s => s.Competicoes.Any(c => Normal(c) == compSemAcento));
                if (skin != null) motivo = "nome";
            }
            // The log key joins the code after Valor.Id with the raw competition name.
            if (Anotadas.Add(cod + "|" + competicao)) Plugin.Info($"competicao {competicao} ({cod}): skin {skin?.Id ?? _generica?.Id ?? "-"} (por {motivo})");
            // Falls back to the generic skin, then to the first league skin, and returns null only
            // when nothing was loaded.
            return skin ?? _generica ?? Lista.FirstOrDefault();
        }
    }
}
