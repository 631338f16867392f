using System;
using System.Collections.Generic;
using System.Linq;

namespace Matchday
{
    internal static class Contexto
    {
        // Traduz o sinal de gol no escopo das skins. Os times e o jogador são
        // pré-achatados com aliases, e um valor que voltou nulo vira "", nunca um nulo.
        public static Dictionary<string, object?> Montar(Dictionary<string, object?> gol, Skin skin, Dictionary<string, string> textos)
        {
            // Missing sections become empty dictionaries, so every later lookup falls back to its
            // default instead of failing.
            var jogo = Expr.Dic(gol.GetValueOrDefault("match")) ?? [];
            var fato = Expr.Dic(gol.GetValueOrDefault("goal")) ?? [];
            var comp = Expr.Dic(gol.GetValueOrDefault("competition")) ?? [];
            var quem = Expr.Dic(fato.GetValueOrDefault("scorer")) ?? [];
            var lado = Expr.Str(fato.GetValueOrDefault("side"));

            Dictionary<string, object?> Lado(Dictionary<string, object?> time, int placar, string qual)
            {
                // Sem a primeira cor, cinza; sem a segunda, o contraste da primeira.
                var cor1 = Expr.Str(time.GetValueOrDefault("c1"));
                if (cor1.Length == 0) cor1 = "#808080";
                var cor2 = Expr.Str(time.GetValueOrDefault("c2"));
                if (cor2.Length == 0) cor2 = Cores.Contraste(cor1);
                var nome = Expr.Str(time.GetValueOrDefault("name"));
                return new()
                {
                    ["id"] = Id(time, "club", "id"),
                    ["teamId"] = Expr.Str(time.GetValueOrDefault("id")),
                    ["name"] = nome,
                    ["mid"] = nome,
                    ["short"] = Curto(Expr.Str(time.GetValueOrDefault("short")), nome),
                    ["c1"] = cor1,
                    ["c2"] = cor2,
                    ["fg"] = Cores.Contraste(cor1),
                    ["score"] = (double)placar,
                    ["side"] = qual,
                    ["scored"] = lado == qual,
                    ["scoreBefore"] = (double)(lado == qual ? placar - 1 : placar),
                };
            }

            int hs = (int)Expr.Num(jogo.GetValueOrDefault("hs"), 0), ax = (int)Expr.Num(jogo.GetValueOrDefault("as"), 0);
            var home = Lado(Expr.Dic(jogo.GetValueOrDefault("home")) ?? [], hs, "home");
            var away = Lado(Expr.Dic(jogo.GetValueOrDefault("away")) ?? [], ax, "away");

            // Quem marcou, entregue achatado para as skins. O sobrenome sai de
            // `surname` ou, sem ele, do nome; o primeiro nome é o que sobra antes dele.
            var tipo = Expr.Str(quem.GetValueOrDefault("kind"));
            var nome = Expr.Str(quem.GetValueOrDefault("name"));
            var sobrenome = Sobrenome(Expr.Str(quem.GetValueOrDefault("surname")), nome);
            // The first name is whatever precedes the surname. "A. Costa Lima" gives "A.". When
            // `surname` does not end the full name, the first name is "".
            var primeiro = nome.EndsWith(sobrenome, StringComparison.Ordinal) ? nome[..^sobrenome.Length].Trim() : "";
            var minuto = Expr.Str(quem.GetValueOrDefault("minute")).Replace("'", "").Trim();

            // A rodada é o maior número de jogos na tabela; sem tabela, a fase nomeia a linha.
            var linhas = Linhas(gol.GetValueOrDefault("tableAfter"));
            // Rows without "pld" count as 0. With no rows, the round is 0 and the label falls back
            // to the stage.
            int rodada = linhas.Count > 0 ? linhas.Max(r => (int)Expr.Num(r.GetValueOrDefault("pld"), 0)) : 0;
            var name = Expr.Str(comp.GetValueOrDefault("name"));
            var tx = textos.ToDictionary(x => x.Key, x => (object?)x.Value);
            // Example: round 12 produces roundA + "12" + roundB. A missing text piece adds
            // nothing.
            string roundLabel = rodada > 0
                ? $"{textos.GetValueOrDefault("roundA")}{rodada}{textos.GetValueOrDefault("roundB")}"
                : Expr.Str(comp.GetValueOrDefault("stage")).ToUpperInvariant();
            var escopo = new Dictionary<string, object?>
            {
                ["comp"] = new Dictionary<string, object?> { ["id"] = Expr.Str(comp.GetValueOrDefault("id")), ["name"] = name, ["round"] = (double)rodada },
                ["texts"] = tx,
                ["minute"] = minuto,
                ["side"] = lado,
                ["roundLabel"] = roundLabel,
                ["home"] = home,
                ["away"] = away,
                ["teams"] = new List<object?> { home, away },
                ["scoring"] = lado == "home" ? home : away,
            };
            escopo["scorer"] = new Dictionary<string, object?>
            {
                ["name"] = nome,
                ["first"] = primeiro,
                ["surname"] = sobrenome,
                ["minute"] = minuto,
                ["kind"] = tipo,
                ["id"] = Expr.Str(quem.GetValueOrDefault("id")),
                ["number"] = Expr.Str(quem.GetValueOrDefault("number")),
                // Contra o adversário o autor joga com a outra camisa — a skin usa isto.
                ["team"] = tipo == "og" ? (lado == "home" ? away : home) : (lado == "home" ? home : away),
                ["isPen"] = tipo == "pen", ["isOg"] = tipo == "og",
            };
            escopo["flash"] = false;
            escopo["rows"] = MontarTabela(gol, home, away, lado, skin);
            MataMata(escopo, comp, home, away, lado, textos, skin);
            return escopo;
        }

        // Mata-mata no jogo de volta: o marcador sai do agregado. Sem agregado legível,
        // ou sem a chave no skin, nada se desenha.
        private static void MataMata(Dictionary<string, object?> escopo, Dictionary<string, object?> comp,
            Dictionary<string, object?> home, Dictionary<string, object?> away, string lado, Dictionary<string, string> textos, Skin skin)
        {
            // This returns the home or away dictionary itself, so homeAhead and awayAhead can test
            // by reference. It returns null when the aggregate is level.
            object? Lider(int p, int q) => p > q ? home : q > p ? away : null;
            string Status(object? n)
            {
                if (n is Dictionary<string, object?> time) return Expr.Str(time["mid"]).ToUpperInvariant()
                                                                 + " " + (textos.GetValueOrDefault("through") ?? "THROUGH");
                return textos.GetValueOrDefault("levelAgg") ?? "LEVEL ON AGGREGATE";
            }
            var segunda = Expr.Str(comp.GetValueOrDefault("secondLeg"));
            // This is a text comparison, so only a value reading "True" (any case) marks a second
            // leg.
            if (!string.Equals(segunda, "True", StringComparison.OrdinalIgnoreCase)) return;
            // Only skins that define knockout.tie.node get tie data. Without it, the scope keeps
            // the league round label and no "tie" entry.
            if (Expr.Valor(skin.Dados, "knockout.tie.node") == null) return; // sem a chave, nada a desenhar
            int hs = (int)Expr.Num(home["score"], 0), ax = (int)Expr.Num(away["score"], 0);
            // Se o agregado ainda não inclui o placar deste jogo, ele é somado.
            if (!int.TryParse(Expr.Str(comp.GetValueOrDefault("aggHome")).Trim(), out int ah)
                || !int.TryParse(Expr.Str(comp.GetValueOrDefault("aggAway")).Trim(), out int aa))
            { Plugin.Info($"mata-mata sem agregado: '{Expr.Str(comp.GetValueOrDefault("aggHome"))}'-'{Expr.Str(comp.GetValueOrDefault("aggAway"))}'"); return; }
            // If the aggregate is smaller than this match's score on either side, it does not yet
            // include this match, so both of this match's scores are added. Example: match 2-1
            // with aggregate 1-3 becomes 3-4.
            if (ah < hs || aa < ax) { ah += hs; aa += ax; } // não cresceu com este gol: o jogo não somou
            Plugin.Info($"mata-mata: jogo {hs}-{ax}, agregado {ah}-{aa} (do jogo: {Expr.Str(comp.GetValueOrDefault("aggHome"))}-{Expr.Str(comp.GetValueOrDefault("aggAway"))})");
            // The first-leg goals are the aggregate minus this match. With aggregate 3-4 and match
            // 2-1, this home team had 1 and this away team had 3, and leg1 swaps the venues.
            int idaCasa = ah - hs, idaFora = aa - ax;          // da ida, na ordem deste jogo
            // One goal comes off the scoring side to give the aggregate before this goal. This is
            // what lets statusBefore differ from status when the goal changes who leads.
            int aggHB = lado == "home" ? ah - 1 : ah;          // o agregado sem este gol
            int aggAB = lado == "away" ? aa - 1 : aa;
            var leader = Lider(ah, aa);
            var leaderBefore = Lider(aggHB, aggAB);
            escopo["knockout"] = true;
            escopo["stage"] = Expr.Str(comp.GetValueOrDefault("stage")).ToUpperInvariant();
            // This replaces the league-style label set in Montar for every second leg that reaches
            // this point.
            escopo["roundLabel"] = escopo["stage"] + " · " + (textos.GetValueOrDefault("secondLeg") ?? "2ND LEG");
            escopo["tie"] = new Dictionary<string, object?>
            {
                ["home"] = home, ["away"] = away,
                ["hs"] = (double)hs, ["as"] = (double)ax,
                ["twoLegs"] = true,
                ["leg1"] = new Dictionary<string, object?> { ["home"] = away, ["away"] = home, ["hs"] = (double)idaFora, ["as"] = (double)idaCasa },
                ["aggHome"] = (double)ah, ["aggAway"] = (double)aa,
                ["aggHomeBefore"] = (double)aggHB, ["aggAwayBefore"] = (double)aggAB,
                ["leader"] = leader ?? "",
                ["leaderBefore"] = leaderBefore ?? "",
                ["level"] = leader == null,
                ["status"] = Status(leader),
                ["statusBefore"] = Status(leaderBefore),
                ["homeAhead"] = ReferenceEquals(leader, home),
                ["awayAhead"] = ReferenceEquals(leader, away),
                ["live"] = true,
            };
        }

        private static string Id(Dictionary<string, object?> t, params string[] chaves)
        {
            // The first key with a non-empty value wins, so the club id takes precedence over the
            // team id.
            foreach (var c in chaves) { var v = Expr.Str(t.GetValueOrDefault(c)); if (v.Length > 0) return v; }
            return "";
        }

        // Sigla curta: a do clube quando vier; se não, as três primeiras letras.
        private static string Curto(string sigla, string nome)
            => sigla.Length > 0 ? sigla.ToUpperInvariant() : (nome.Length > 3 ? nome[..3] : nome).ToUpperInvariant();

        // "A. Costa Lima" -> "Costa Lima"; sem a inicial abreviada, a última palavra.
        // Sem `surname`, vale o nome.
        private static string Sobrenome(string informado, string nome)
        {
            if (informado.Length == 0) informado = nome;
            int i = informado.IndexOf(". ", StringComparison.Ordinal);
            // An abbreviation counts only if ". " sits at index 1 to 3, which covers one to three
            // leading characters. "A. Costa Lima" gives "Costa Lima".
            if (i > 0 && i <= 3) return informado[(i + 2)..].Trim();
            informado = informado.Trim();
            int sp = informado.LastIndexOf(' ');
            // The text is already trimmed, so a space is never at index 0. A single word comes
            // back whole.
            return sp > 0 ? informado[(sp + 1)..] : informado;
        }

        // As linhas de uma tabela: só as que chegam como dicionário.
        private static List<Dictionary<string, object?>> Linhas(object? o)
            => (Expr.Lista(o) ?? []).Select(Expr.Dic).Where(d => d != null).ToList()!;

        // A tabela: o lugar de agora, o de antes do gol e o do início, uma linha pronta
        // por time para o slot.repeat do skin.
        private static List<object?> MontarTabela(Dictionary<string, object?> gol,
            Dictionary<string, object?> home, Dictionary<string, object?> away, string lado, Skin skin)
        {
            var depois = Linhas(gol.GetValueOrDefault("tableAfter"));
            if (depois.Count == 0) return [];
            // ToDictionary throws on a repeated key. Each team id, including "" for rows with no
            // id, may appear only once in these tables.
            var antes = Linhas(gol.GetValueOrDefault("tableBefore")).ToDictionary(r => Valor.Id(Expr.Str(r.GetValueOrDefault("team.id"))) ?? "", r => r);
            var inicio = Linhas(gol.GetValueOrDefault("tableStart")).ToDictionary(r => Valor.Id(Expr.Str(r.GetValueOrDefault("team.id"))) ?? "", r => r);
            var idCasa = Expr.Str(home["teamId"]); var idFora = Expr.Str(away["teamId"]);
            var quem = lado == "home" ? idCasa : idFora;

            // Os outros jogos em andamento: o placar de cada um, para os dois times.
            var aoVivo = new Dictionary<string, (string? live, string? liveBefore)>();
            foreach (var m in (Expr.Lista(gol.GetValueOrDefault("matches")) ?? []).Select(Expr.Dic).Where(d => d != null))
            {
                // Matches with no time, or with live "False", are not drawn as in progress.
                if (string.IsNullOrEmpty(Expr.Str(m!.GetValueOrDefault("time"))) || string.Equals(Expr.Str(m.GetValueOrDefault("live")), "False", StringComparison.OrdinalIgnoreCase)) continue;
                var mh = Expr.Str(m.GetValueOrDefault("home")); var ma = Expr.Str(m.GetValueOrDefault("away"));
                var ph = Expr.Str(m.GetValueOrDefault("hs")) + "-" + Expr.Str(m.GetValueOrDefault("as"));
                // This goal did not change other matches, so their score before and after is the
                // same.
                aoVivo[mh] = (ph, ph); aoVivo[ma] = (ph, ph);
            }
            int hs = (int)Expr.Num(home["score"], 0), ax = (int)Expr.Num(away["score"], 0);
            var live = $"{hs}-{ax}";
            // For a home goal at 2-1, liveBefore is "1-1".
            var liveBefore = lado == "home" ? $"{hs - 1}-{ax}" : $"{hs}-{ax - 1}";
            // This runs after the loop so the goal match overrides any entry from "matches" and
            // carries the score from before the goal.
            aoVivo[idCasa] = (live, liveBefore); aoVivo[idFora] = (live, liveBefore);
            var zonas = Zonas(depois);

            var linhas = new List<Dictionary<string, object?>>();
            foreach (var r in depois)
            {
                var id = Valor.Id(Expr.Str(r.GetValueOrDefault("team.id"))) ?? "";
                // With no row before the goal, the row after stands in, so that team shows no
                // movement. With no start row, the before row stands in.
                var antes0 = antes.GetValueOrDefault(id) ?? r;
                var inicio0 = inicio.GetValueOrDefault(id) ?? antes0;
                int pos = (int)Expr.Num(r.GetValueOrDefault("pos"), 0);
                int anterior = (int)Expr.Num(antes0.GetValueOrDefault("pos"), pos);
                int primeira = (int)Expr.Num(inicio0.GetValueOrDefault("pos"), anterior);
                var noJogo = id == idCasa || id == idFora;
                var nomeLinha = Expr.Str(r.GetValueOrDefault("team.name"));
                // Only the two teams in this match carry their own colours. Every other row gets
                // grey with white.
                var time = id == idCasa ? home : id == idFora ? away : null;
                if (!aoVivo.TryGetValue(id, out var v)) v = (null, null);
                linhas.Add(new Dictionary<string, object?>
                {
                    // o clube quando vier; se não, o próprio time
                    ["id"] = Valor.Id(Expr.Str(r.GetValueOrDefault("team.club"))) ?? id,
                    ["teamId"] = id,
                    ["name"] = nomeLinha,
                    ["mid"] = nomeLinha,
                    ["short"] = Curto(Expr.Str(r.GetValueOrDefault("team.short")), nomeLinha),
                    ["c1"] = time?["c1"] ?? "#808080",
                    ["c2"] = time?["c2"] ?? "#FFFFFF",
                    ["fg"] = time?["fg"] ?? "#FFFFFF",
                    ["pos"] = (double)pos, ["posBefore"] = (double)anterior,
                    ["pts"] = Expr.Num(r.GetValueOrDefault("pts"), 0), ["ptsBefore"] = Expr.Num(antes0.GetValueOrDefault("pts"), 0),
                    ["p"] = Expr.Num(r.GetValueOrDefault("pld"), 0),
                    ["gd"] = Sinal((int)Expr.Num(r.GetValueOrDefault("gd"), 0)), ["gdBefore"] = Sinal((int)Expr.Num(antes0.GetValueOrDefault("gd"), 0)),
                    ["gf"] = Expr.Num(r.GetValueOrDefault("gf"), 0), ["ga"] = Expr.Num(r.GetValueOrDefault("ga"), 0),
                    // o movimento conta desde a tabela de início
                    ["move"] = pos < primeira ? "up" : pos > primeira ? "down" : "same",
                    ["playing"] = v.live != null, ["live"] = v.live ?? "", ["liveBefore"] = v.liveBefore ?? "",
                    ["zone"] = zonas.GetValueOrDefault(id) ?? "",
                    ["inGoalMatch"] = noJogo, ["scoringTeam"] = id == quem,
                    ["climbed"] = anterior > pos, ["dropped"] = anterior < pos,
                });
            }

            return EscolherLinhas(linhas, Expr.Dic(Expr.Valor(skin.Dados, "table.rows")));
        }

        // A zona de cada time: o destino pelo nome quando vier; se não, deduzido dos
        // blocos de zona da tabela — o que toca o fim é rebaixamento, o que começa na
        // metade de baixo é play-off, e os de cima são acesso, na ordem.
        private static Dictionary<string, string> Zonas(List<Dictionary<string, object?>> linhas)
        {
            var zonas = new Dictionary<string, string>();
            if (linhas.Count == 0) return zonas;
            // n is the lowest place shown, and it decides which block touches the bottom.
            int n = linhas.Max(l => (int)Expr.Num(l.GetValueOrDefault("pos"), 0));
            var times = linhas.Select(l => (id: Valor.Id(Expr.Str(l.GetValueOrDefault("team.id"))) ?? "",
                                            chave: Expr.Str(l.GetValueOrDefault("zone")),
                                             pos: (int)Expr.Num(l.GetValueOrDefault("pos"), 0),
                                            fate: Expr.Str(l.GetValueOrDefault("fate")))).ToList();
            var blocos = times
                .Where(x => x.chave != "" && x.chave != "0")
                .GroupBy(x => x.chave)
                .Select(g => (g.Key, Min: g.Min(x => x.pos), Max: g.Max(x => x.pos)))
                .OrderBy(g => g.Min)
                .ToList();
            var ranking = new[] { "cl", "el", "ecl", "po" };
            var nomes = new Dictionary<string, string>();
            int i = 0;
            // Blocks are visited top-down. One reaching place n is "rel" unless it starts at 1.
            // One starting below n/2 is "po". The rest take cl, el, ecl, then po for any further
            // block. Example with 20 teams: blocks 1-4, 5, 6 and 18-20 become cl, el, ecl and rel.
            foreach (var (chave, min, max) in blocos)
                if (max == n && min > 1) nomes[chave] = "rel";
                else if (min > n / 2) nomes[chave] = "po";        // blocos na zona baixa: não é acesso
                else nomes[chave] = ranking[Math.Min(i++, ranking.Length - 1)];

            foreach (var (id, chave, _, fate) in times)
                zonas[id] = PeloNome(fate) ?? nomes.GetValueOrDefault(chave) ?? "";
            return zonas;
        }

        // Os termos de cada destino, em várias línguas; o primeiro que casar decide.
        private static readonly (string[] termos, string zona)[] _destinos =
        {
            (new[] { "play-off", "playoff", "play off", "repesca", "barrage", "relegation play", "promotion play", "liguilla" }, "po"),
            (new[] { "releg", "rebaix", "despromo", "descen", "abstieg", "retroc", "retrograd", "degrad", "relég", "küm" }, "rel"),
            (new[] { "libertadores" }, "lib"),
            (new[] { "sudamericana", "sul-americana" }, "sula"),
            (new[] { "conference" }, "ecl"), // antes da Europa: "Conference League" também tem "europa"
            (new[] { "europa" }, "el"),
            (new[] { "champions", "campeões", "campeones", "champion", "meister" }, "cl"),
            (new[] { "promo", "acesso", "ascen", "aufstieg", "subida", "promu" }, "cl"), // acesso vale como a zona de cima
        };

        // O destino pelo nome; null quando nenhum termo casa.
        private static string? PeloNome(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return null;
            var n = nome.ToLowerInvariant();
            // Order matters. Each substring is tested against the lowercased name, and "relegation
            // play-off" resolves to "po" because play-off terms are checked first.
            foreach (var (termos, zona) in _destinos)
                if (termos.Any(n.Contains)) return zona;
            return null;
        }

        // Saldo com sinal: o positivo leva "+".
        private static string Sinal(int n) => n > 0 ? $"+{n}" : n.ToString();

        // A janela de linhas do skin (table.rows): `count` linhas; "around" centra em
        // quem marcou, "topOrAround" só quando ele não cabe no topo.
        private static List<object?> EscolherLinhas(List<Dictionary<string, object?>> tabela, Dictionary<string, object?>? cfg)
        {
            var modo = Expr.Str(cfg?.GetValueOrDefault("mode"));
            // count defaults to 10 and never exceeds the table length.
            int n = Math.Min((int)Expr.Num(cfg?.GetValueOrDefault("count"), 10), tabela.Count);
            // The result is -1 when the scoring team is not in the table, which keeps the window
            // at the top.
            int idx = tabela.FindIndex(r => Expr.Verdade(r["scoringTeam"]));
            int primeiraLinha = 0;
            // topOrAround moves only when the scorer sits beyond the first n rows.
            if (modo == "around" || (modo == "topOrAround" && idx >= n))
                primeiraLinha = Math.Max(0, Math.Min(tabela.Count - n, idx - n / 2));
            var janela = new List<object?>();
            // Each row is copied so index, odd, first and last stay on the window copy and leave
            // the shared table row unchanged. odd is true for the 2nd, 4th and later even-numbered
            // rows.
            for (int k = 0; k < n; k++) { var l = new Dictionary<string, object?>(tabela[primeiraLinha + k]); l["index"] = (double)k; l["odd"] = k % 2 == 1; l["first"] = k == 0; l["last"] = k == n - 1; janela.Add(l); }
            return janela;
        }
    }
}
