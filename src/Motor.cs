using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SI.Core;
using UnityEngine;

namespace Matchday;

/// <summary>
/// O coração do Matchday: vigia o placar ao vivo, reconhece gol e monta os dados do card.
/// </summary>
sealed class Motor
{
    // Campos do que me contam sobre as partidas (prefixo "HomeTeam."/"AwayTeam.")
    static readonly (string Chave, string Campo)[] CamposPartida =
    {
        ("home.id", "HomeTeam.UniqueId"), ("away.id", "AwayTeam.UniqueId"),
        ("home.club", "HomeTeam.Club.UniqueId"), ("away.club", "AwayTeam.Club.UniqueId"),
        ("home.name", "HomeTeam.Name"), ("away.name", "AwayTeam.Name"),
        ("home.short", "HomeTeam.AbbreviatedName"), ("away.short", "AwayTeam.AbbreviatedName"),
        ("home.c1", "HomeTeam.Club.PrimaryColor"), ("home.c2", "HomeTeam.Club.SecondaryColor"),
        ("home.c3", "HomeTeam.Club.TertiaryColor"),
        ("away.c1", "AwayTeam.Club.PrimaryColor"), ("away.c2", "AwayTeam.Club.SecondaryColor"),
        ("away.c3", "AwayTeam.Club.TertiaryColor"),
        ("hs", "HomeScore"), ("as", "AwayScore"),
        ("time", "LatestScoreTime"), ("kickoff", "KickoffTime"),
        ("comp.id", "Competition.UniqueId"), ("comp.name", "Competition.Name"),
        ("stage", "StageName.Name"), ("secondLeg", "IsSecondLeg"),
        ("agg.h", "AggregateHomeScore"), ("agg.a", "AggregateAwayScore"),
        ("scorers", "GoalscorersString"),
        ("involvesHuman", "InvolvesHumanTeam"), ("live", "IsLiveMatch"),
    };
    static readonly (string Chave, string Campo)[] CamposGol =
    {
        ("eventType", "EventType"), ("time", "TimeString"), ("slice", "MatchTimeSlice"),
        ("player.id", "Player.UniqueId"), ("player.name", "Player.Name"),
        ("player.number", "Player.SquadNumber"), ("player.surname", "Player.InitialSurname"),
    };
    static readonly (string Chave, string Campo)[] CamposLinha =
    {
        ("pos", "TablePosition"), ("team.id", "Team.UniqueId"),
        ("team.club", "Team.Club.UniqueId"),
        ("team.name", "Team.Name"), ("team.short", "Team.AbbreviatedName"),
        ("pts", "LeaguePoints"), ("pld", "LeagueGamesPlayed"),
        ("w", "LeagueGamesWon"), ("d", "LeagueGamesDrawn"), ("l", "LeagueGamesLost"),
        ("gf", "LeagueGoalsFor"), ("ga", "LeagueGoalsAgainst"), ("gd", "LeagueGoalDifference"),
        ("zone", "LeagueTableColorGroupId"), ("fate", "LeagueFate.Name"),
    };
    static readonly (string Chave, string Campo)[] CamposUsuario =
    {
        ("team.id", "Match.MatchHumanTeam.UniqueId"), ("team.name", "Match.MatchHumanTeam.Name"),
        ("comp.id", "Match.Competition.UniqueId"), ("comp.name", "Match.Competition.Name"),
        ("stage", "Match.StageName.Name"), ("round", "Match.MatchdayNumber"),
        ("hasLiveTable", "Match.MatchHasLiveLeagueTable"),
    };

    sealed class Partida
    {
        public readonly Grupo Grupo = new();
        public TypedValue Valor;
        public readonly Dictionary<string, string> V = new();
        public List<TypedValue> GolsCasa;
        public List<TypedValue> GolsFora;
        /// <summary>
        /// Null until both team ids have arrived; such a match is never checked for goals.
        /// </summary>
        public string Chave => V.TryGetValue("home.id", out var c) && V.TryGetValue("away.id", out var f) ? c + "x" + f : null;
    }

    sealed class Linha
    {
        public string No;
        public TypedValue Valor;
        public readonly Dictionary<string, string> V = new();
    }

    sealed class GolPendente
    {
        public string Chave;
        public string Lado;
        public int Hs;
        public int As;
        public float Desde;
        public List<Dictionary<string, string>> TabelaAntes;
        public Dictionary<string, string> PartidaAntes;
        public object UltimaFotoNoGol;
        public Grupo Grupo;
        public List<Dictionary<string, string>> Gols;
        public List<Dictionary<string, string>> GolsOutroLado;
        public bool Lendo;
    }

    readonly Grupo _raiz = new();
    readonly Dictionary<string, string> _usuario = new();
    List<Partida> _partidas = new();
    List<Linha> _linhas = new();
    Grupo _grupoTabela = new();
    readonly Dictionary<string, (int hs, int @as)> _placares = new();
    readonly List<GolPendente> _pendentes = new();
    List<Dictionary<string, string>> _inicio;
    List<Dictionary<string, string>> _ultimaCompleta = new();
    readonly List<List<Dictionary<string, string>>> _historico = new();
    string _assinatura;
    string _rodadaAtual;
    readonly HashSet<string> _mostrados = new();
    float _proximaFoto;
    int _gols;
    bool _assistindo, _posJogo, _comecou;
    bool _emPartidaAntes;
    /// <summary>
    /// True only on the match screen, while watching or after watching has started there.
    /// </summary>
    bool EmPartida => Tela.NaPartida && (_assistindo || _comecou);

    /// <summary>gols já emitidos</summary>
    public int Gols => _gols;

    /// <summary>partidas que chegaram</summary>
    public int Partidas => _partidas.Count;

    /// <summary>código e nome da competição e times da rodada em cache</summary>
    public (string Codigo, string Competicao, List<string> Times) Rodada()
    {
        string comp = _partidas.Select(p => p.V.GetValueOrDefault("comp.name")).FirstOrDefault(c => !string.IsNullOrEmpty(c));
        string id = _partidas.Select(p => p.V.GetValueOrDefault("comp.id")).FirstOrDefault(c => !string.IsNullOrEmpty(c));
        var times = _partidas
            .SelectMany(p => new[] { p.V.GetValueOrDefault("home.club"), p.V.GetValueOrDefault("away.club") })
            .Select(Valor.Id).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
        return (id, comp, times);
    }

    /// <summary>linhas da tabela em cache</summary>
    public int LinhasTabela => _linhas.Count;
    public long Recebidos { get; private set; }

    public Motor(Motor anterior = null)
    {
        // Reconectar não zera tabela, histórico nem o último gol: a mesma partida segue ao vivo.
        if (anterior != null) Herdar(anterior);
        try { Pedir(); }
        catch
        {
            // Tudo o que já pedi cai na hora.
            Desligar();
            throw;
        }
    }

    void Herdar(Motor m)
    {
        // Scores are carried over as baselines, so a reconnect does not treat the current scores
        // as new goals.
        foreach (var (k, v) in m._placares) _placares[k] = v;
        _historico.AddRange(m._historico);
        _mostrados.UnionWith(m._mostrados);
        _ultimaCompleta = m._ultimaCompleta;
        _inicio = m._inicio; _assinatura = m._assinatura; _rodadaAtual = m._rodadaAtual;
        _gols = m._gols; _comecou = m._comecou;
    }

    /// <summary>quem recebe os dados do card a cada gol</summary>
    public Action<Dictionary<string, object>> AoGol;

    void Pedir()
    {
        foreach (var (chave, c) in CamposUsuario)
        {
            _raiz.Pedir(c, v => Guardar(_usuario, chave, v));
        }
        _raiz.Pedir("Match.MatchLatestScores", ReceberPartidas);
        // A tabela ao vivo do jogo.
        _raiz.Pedir("Match.MatchLiveLeagueTable", ReceberTabela);
        _raiz.Pedir("Match.MatchClientStatus", v =>
        {
            string s = Valor.Texto(v);
            bool estava = EmPartida;
            _assistindo = s == "WatchingMatch";
            if (_assistindo && Tela.NaPartida) _comecou = true;
            // Saiu da partida: as leituras de gols em curso não valem mais.
            if (estava && !EmPartida) EncerrarGols("estado da partida: " + (s ?? "ausente"));
        });
        // Read only by the log line for goals seen off the match screen.
        _raiz.Pedir("continue.State", v => _posJogo = Valor.Texto(v) == "FullTimeTeamTalk");
    }

    /// <summary>desliga tudo do que pedi (troca de motor, ou motor que não ligou)</summary>
    public void Desligar()
    {
        _raiz.Limpar();
        foreach (var p in _partidas) p.Grupo.Limpar();
        _grupoTabela.Limpar();
        LimparPendentes();
    }

    void LimparPendentes()
    {
        // Grupo is still null for goals whose reads have not started.
        foreach (var g in _pendentes) g.Grupo?.Limpar(); // as leituras em curso não valem mais
        _pendentes.Clear();
    }

    /// <summary>
    /// Fim de partida ao vivo. Gol que ainda está em leitura quando ela acaba não vale.
    /// </summary>
    void EncerrarGols(string motivo)
    {
        LimparPendentes();
        AoEncerrar?.Invoke();
        Plugin.Info("avisos de gol encerrados (" + motivo + ")");
    }

    /// <summary>quem vai tirar os avisos de tela quando uma partida ao vivo acaba</summary>
    public Action AoEncerrar;

    static void Guardar(Dictionary<string, string> d, string chave, TypedValue v)
    {
        string texto = Valor.Texto(v);
        // A null text removes the key, so a field that disappears does not keep its old value.
        if (texto == null) d.Remove(chave); else d[chave] = texto;
    }

    static bool Iguais(List<TypedValue> a, IReadOnlyList<TypedValue> b)
    {
        // A null list never matches, nor one of another length, so the first list is always
        // processed.
        if (a == null || a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
        {
            // An Equals that throws counts as a difference.
            try { if (!a[i].Equals(b[i])) return false; }
            catch { return false; }
        }
        return true;
    }

    // --- partidas do dia ---

    void ReceberPartidas(TypedValue valor)
    {
        long t = Medidor.Agora();
        try { ProcessarPartidas(valor); }
        finally { Medidor.Fim("rodada do jogo", t); }
    }

    void ProcessarPartidas(TypedValue valor)
    {
        var lista = Valor.Lista(valor);
        // Vazio depois de ter tido partida: recomeço de temporada ou fim da rodada. Solto tudo.
        if (lista == null || lista.Count == 0)
        {
            // An empty or missing list drops every match read and all state tied to the round.
            bool tinha = _partidas.Count > 0;
            foreach (var p in _partidas) p.Grupo.Limpar();
            _partidas = new List<Partida>();
            _placares.Clear();
            _historico.Clear();
            _inicio = null; // a tabela do começo é da rodada
            if (tinha && EmPartida) EncerrarGols("rodada indisponível");
            return;
        }
        var atuais = _partidas.Select(p => p.Valor).ToList();
        // Same items in the same order: the reads in place keep their values.
        if (Iguais(lista, atuais)) return; // a mesma rodada chegando de novo

        // Rodada nova (ela pode vir sem jogo ao vivo): solta a antiga
        foreach (var p in _partidas) p.Grupo.Limpar();
        _partidas = new List<Partida>();

        foreach (var item in lista)
        {
            var p = new Partida { Valor = item };
            _partidas.Add(p);
            string no = p.Grupo.No(item);
            foreach (var (chave, c) in CamposPartida)
            {
                // Every field update re-checks the score, so a goal is detected whichever of "hs"
                // or "as" arrives last.
                p.Grupo.Pedir($"{no}.{c}", v => { Guardar(p.V, chave, v); Verificar(p); });
            }
            // Os gols de cada time
            p.Grupo.Pedir($"{no}.HomeEventInfos", v => p.GolsCasa = Valor.Lista(v));
            p.Grupo.Pedir($"{no}.AwayEventInfos", v => p.GolsFora = Valor.Lista(v));
        }
        Plugin.Info($"rodada: {lista.Count} partidas");
    }

    /// <summary>
    /// Número da camisa; zero ou negativo não é número de verdade e vira nulo.
    /// </summary>
    static string NumeroCamisa(string t)
        => int.TryParse(t?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n <= 0
            ? null
            : t;

    /// <summary>
    /// Null when the dictionary is null, the key is missing or the text is not an integer.
    /// </summary>
    static int? Numero(Dictionary<string, string> d, string chave)
        => d != null && d.TryGetValue(chave, out var t) && int.TryParse(t.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : null;

    void Verificar(Partida p)
    {
        string chave = p.Chave;
        int? hs = Numero(p.V, "hs"), @as = Numero(p.V, "as");
        if (chave == null || hs == null || @as == null) return;
        Recebidos++;
        // The first score seen for a match is only a baseline, so goals already on the board when
        // reading starts never produce a card.
        if (!_placares.TryGetValue(chave, out var antes)) { _placares[chave] = (hs.Value, @as.Value); return; } // 1ª leitura: marca base
        if (antes.hs == hs && antes.@as == @as) return;
        _placares[chave] = (hs.Value, @as.Value);
        // The baseline is already updated here, so goals seen off the match screen are not
        // replayed on return.
        if (!EmPartida)
        {
            // Fora da partida não há card: o gol só vai para o log.
            if (hs > antes.hs || @as > antes.@as)
                if (p.V.GetValueOrDefault("involvesHuman") != "True")
                    Plugin.Info($"gol sem card: {p.V.GetValueOrDefault("home.short")} {hs}-{@as} {p.V.GetValueOrDefault("away.short")} (tela {Tela.Painel}, assistindo {_assistindo}, fim de jogo {_posJogo})");
            return;
        }
        // A lower score only moves the baseline; the next increase is counted from the corrected
        // value.
        if (hs < antes.hs || @as < antes.@as) return; // correção do placar
        if (p.V.GetValueOrDefault("involvesHuman") == "True") return; // o do usuário já tem seu próprio aviso

        // Calling Tabela here also records a snapshot when the table has already changed.
        var tabelaAntes = Tabela();
        // Latest snapshot at goal time. Atualizar compares it by reference with the newest
        // snapshot to tell whether the table has moved since the goal.
        var ultFoto = _historico.Count > 0 ? _historico[^1] : null;
        // Each pending goal keeps the match values as they were when the score changed.
        GolPendente Novo(string lado, int h, int a) => new()
        {
            Chave = chave, Lado = lado, Hs = h, As = a, Desde = UnityEngine.Time.unscaledTime,
            TabelaAntes = tabelaAntes, PartidaAntes = new(p.V), UltimaFotoNoGol = ultFoto,
        };
        // Um aviso para cada gol novo de cada lado
        for (int i = antes.hs; i < hs; i++) _pendentes.Add(Novo("home", i + 1, antes.@as));
        for (int i = antes.@as; i < @as; i++) _pendentes.Add(Novo("away", hs.Value, i + 1));
        Plugin.Info($"gol: {p.V.GetValueOrDefault("home.short")} {hs}-{@as} {p.V.GetValueOrDefault("away.short")} ({p.V.GetValueOrDefault("time")})");
    }

    // --- frame: decide o que ler e emite o que ficou pronto ---

    public void Atualizar()
    {
        // Once watching has started on the match screen, _comecou stays true until the screen is
        // left, so a status change alone does not end the match view.
        if (_assistindo && Tela.NaPartida) _comecou = true;
        bool emPartidaAgora = EmPartida;
        if (_emPartidaAntes && !emPartidaAgora)
        {
            _comecou = false; // saiu da partida: a próxima começa do zero
            EncerrarGols("saiu da tela da partida");
        }
        _emPartidaAntes = emPartidaAgora;
        if (!emPartidaAgora) return; // fora da tela da partida: nada é mostrado nem lido

        if (UnityEngine.Time.unscaledTime >= _proximaFoto)
        {
            // Snapshots and the round check run at most every 0.5 s of real time, not game time.
            _proximaFoto = UnityEngine.Time.unscaledTime + 0.5f;
            NovaRodada();
            // Uma foto da tabela por meio segundo.
            if (_linhas.Count > 0) Tabela();
        }

        // Walks backwards because entries are removed inside the loop; a forward walk would skip
        // the item after each removal.
        for (int i = _pendentes.Count - 1; i >= 0; i--)
        {
            var g = _pendentes[i];
            float idade = UnityEngine.Time.unscaledTime - g.Desde;
            // Event lists are read once per goal, and only after 2 s.
            if (!g.Lendo && idade > 2f) LerGols(g);

            // Lido há mais de 4,5 s: sai quando a tabela mudou desde o gol, depois de 9 s
            // ou quando não há tabela.
            bool virou = _historico.Count > 0 && !ReferenceEquals(_historico[^1], g.UltimaFotoNoGol);
            // A pending goal leaves only after its event reads have started and more than 4.5 s
            // have passed since the score changed. It then goes out as soon as a table snapshot
            // newer than the one seen at the goal exists, at 9 s regardless, or at once when there
            // is no table. Reads start at 2 s, so the event lists get at least 2.5 s to arrive.
            if (g.Lendo && (idade > 4.5f && (virou || idade > 9f || _linhas.Count == 0)))
            {
                _pendentes.RemoveAt(i);
                // The goal is removed before emitting, so one that fails to build is logged and
                // not retried; its reads are cleared in either case.
                try { Emitir(g); }
                catch (Exception ex) { Plugin.Aviso("gol nao montado: " + ex.Message); }
                g.Grupo?.Limpar();
            }
        }
    }

    void NovaRodada()
    {
        // Só vale com todas as partidas identificadas.
        var chaves = _partidas.Select(p => p.Chave).Where(c => c != null).OrderBy(c => c).ToList();
        // Waits until every match has both team ids. The keys are sorted, so the signature does
        // not depend on list order.
        if (chaves.Count == 0 || chaves.Count < _partidas.Count) return;
        string assinatura = string.Join(",", chaves);
        if (assinatura == _rodadaAtual) return;
        if (_rodadaAtual != null) Plugin.Info("rodada nova: tabela do comeco recomecada");
        // A different set of matches resets the start table, history, table signature and shown
        // events, so a card never mixes tables from two rounds.
        _rodadaAtual = assinatura;
        _inicio = null;          // a tabela do começo é da rodada
        _historico.Clear();
        _assinatura = null;
        _mostrados.Clear();
    }

    void LerGols(GolPendente g)
    {
        // Set before reading, so the reads are requested once. The group is cleared when the goal
        // is emitted or the pending goals are dropped.
        g.Lendo = true;
        g.Grupo = new Grupo();
        var partida = _partidas.FirstOrDefault(x => x.Chave == g.Chave);
        // If the match is gone, both lists come back empty and the card falls back to the scorers
        // text.
        g.Gols = LerTime(g, partida == null ? null : g.Lado == "home" ? partida.GolsCasa : partida.GolsFora);
        g.GolsOutroLado = LerTime(g, partida == null ? null : g.Lado == "home" ? partida.GolsFora : partida.GolsCasa);
    }

    static List<Dictionary<string, string>> LerTime(GolPendente g, List<TypedValue> lista)
    {
        var feitos = new List<Dictionary<string, string>>();
        // At most 30 events are read per team.
        foreach (var item in (lista ?? new List<TypedValue>()).Take(30))
        {
            var d = new Dictionary<string, string>();
            feitos.Add(d);
            string no = g.Grupo.No(item);
            foreach (var (chave, c) in CamposGol)
            {
                g.Grupo.Pedir($"{no}.{c}", v => Guardar(d, chave, v));
            }
        }
        return feitos;
    }

    /// <summary>
    /// Cada minuto de cada lance (lance sem minuto legível entra com -1).
    /// </summary>
    static IEnumerable<(Dictionary<string, string> D, string Como, double Min)> Minutos(IEnumerable<Dictionary<string, string>> lances)
    {
        foreach (var d in lances)
        {
            bool achou = false;
            foreach (Match m in Regex.Matches(d.GetValueOrDefault("time") ?? "", @"(\d+)(?:\+(\d+))?'"))
            {
                achou = true;
                // Stoppage time is kept as hundredths: "90+3'" gives 90.03, so it sorts after 90
                // and before 91. One entry may yield several minutes, one per match of the
                // pattern.
                yield return (d, m.Value, int.Parse(m.Groups[1].Value) + (m.Groups[2].Success ? int.Parse(m.Groups[2].Value) / 100.0 : 0));
            }
            // Entries with no readable minute get -1 and sort first, so they are picked only when
            // nothing else is left.
            if (!achou) yield return (d, d.GetValueOrDefault("time"), -1);
        }
    }

    void Emitir(GolPendente g)
    {
        _gols++;
        var partida = _partidas.FirstOrDefault(x => x.Chave == g.Chave);
        // Current match values are used; if the match has left the list, the copy taken at the
        // goal stands in.
        var depois = partida != null ? new Dictionary<string, string>(partida.V) : g.PartidaAntes;
        string lado = g.Lado;
        // quem tomou o gol tem o outro lado dele
        string contra = lado == "home" ? "away" : "home";

        // Identifies one event across the cards of one match by match key, player id, event type
        // and minute text.
        string Chv((Dictionary<string, string> D, string Como, double Min) x)
            => $"{g.Chave}|{x.D.GetValueOrDefault("player.id")}|{x.D.GetValueOrDefault("eventType")}|{x.Como}";

        // Gols do time que marcou e gols contra do outro lado, sem os já mostrados, em ordem de minuto.
        var lances = Minutos((g.Gols ?? new()).Where(d => d.GetValueOrDefault("eventType") is null or "0" or "1" or "2"))
            .Concat(Minutos((g.GolsOutroLado ?? new()).Where(d => d.GetValueOrDefault("eventType") == "1")))
            .Where(x => !_mostrados.Contains(Chv(x)))
            .OrderBy(x => x.Min)
            .ThenBy(x => Numero(x.D, "slice") ?? -1)
            .ToList();
        // O gol do card é o lance mais tardio.
        var escolhido = lances.Count > 0 ? lances[^1] : default;

        // Events are ordered by minute, then slice, so the last one is the latest. Events used by
        // an earlier card are excluded, so two quick goals by one side get different scorers. From
        // the scoring side, types null, 0, 1 and 2 count; from the other side only type 1, which
        // is labelled "og" below.
        Dictionary<string, object> scorer;
        if (escolhido.D != null)
        {
            // Marked before the card is built, so a later goal in the same match skips this event.
            _mostrados.Add(Chv(escolhido));
            scorer = new Dictionary<string, object>
            {
                ["name"] = escolhido.D.GetValueOrDefault("player.name"),
                ["surname"] = escolhido.D.GetValueOrDefault("player.surname"),
                ["id"] = Valor.Id(escolhido.D.GetValueOrDefault("player.id")),
                ["number"] = NumeroCamisa(escolhido.D.GetValueOrDefault("player.number")),
                ["minute"] = escolhido.Como,
                ["eventType"] = escolhido.D.GetValueOrDefault("eventType"),
            };
            // Type "1" becomes "og", "2" becomes "pen", anything else an empty kind.
            scorer["kind"] = escolhido.D.GetValueOrDefault("eventType") switch { "1" => "og", "2" => "pen", _ => "" };
        }
        else
        {
            // Sem lance lido: o último nome com minuto da lista de marcadores do placar.
            var achados = Regex.Matches(depois.GetValueOrDefault("scorers") ?? "", @"([^,']+?)\s+(\d+(?:\+\d+)?)'");
            // Fallback from the scorers text: in "A 12', B 45+1'" the last match gives name "B"
            // and minute "45+1'". With no match, the name stays null and the minute comes from the
            // match clock.
            var ultimo = achados.Count > 0 ? achados[achados.Count - 1] : null;
            scorer = new Dictionary<string, object>
            {
                ["name"] = ultimo != null ? ultimo.Groups[1].Value.Trim() : null,
                ["surname"] = ultimo != null ? ultimo.Groups[1].Value.Trim() : null,
                ["id"] = null,
                ["number"] = null,
                ["minute"] = ultimo != null ? ultimo.Groups[2].Value + "'" : depois.GetValueOrDefault("time"),
                ["eventType"] = null,
                ["kind"] = "",
            };
        }

        var tabela = Tabela();
        // Prefers the latest snapshot in which the scoring team had fewer goals for than now.
        // Without one, the table captured when the score changed is used.
        var antes = TabelaAntesDoGol(depois.GetValueOrDefault(lado + ".id"), tabela) ?? g.TabelaAntes;

        var payload = new Dictionary<string, object>
        {
            ["user"] = _usuario.ToDictionary(x => x.Key, x => (object)x.Value),
            ["competition"] = new Dictionary<string, object>
            {
                ["id"] = Valor.Id(depois.GetValueOrDefault("comp.id")),
                ["name"] = depois.GetValueOrDefault("comp.name"),
                ["stage"] = depois.GetValueOrDefault("stage"),
                ["round"] = _usuario.GetValueOrDefault("round"),
                ["secondLeg"] = depois.GetValueOrDefault("secondLeg"),
                ["aggHome"] = depois.GetValueOrDefault("agg.h"), ["aggAway"] = depois.GetValueOrDefault("agg.a"),
            },
            ["match"] = new Dictionary<string, object>
            {
                ["home"] = Time(depois, "home"), ["away"] = Time(depois, "away"),
                ["hs"] = g.Hs, ["as"] = g.As, ["minute"] = depois.GetValueOrDefault("time"),
            },
            ["goal"] = new Dictionary<string, object>
            {
                ["side"] = lado, ["scoringTeam"] = Valor.Id(depois.GetValueOrDefault(lado + ".id")),
                ["concedingTeam"] = Valor.Id(depois.GetValueOrDefault(contra + ".id")), ["scorer"] = scorer,
            },
            ["matches"] = _partidas.Select(x => (object)new Dictionary<string, object>
            {
                ["home"] = Valor.Id(x.V.GetValueOrDefault("home.id")),
                ["away"] = Valor.Id(x.V.GetValueOrDefault("away.id")),
                ["hs"] = Numero(x.V, "hs"), ["as"] = Numero(x.V, "as"),
                ["kickoff"] = x.V.GetValueOrDefault("kickoff"),
                ["time"] = x.V.GetValueOrDefault("time"), ["live"] = x.V.GetValueOrDefault("live"),
            }).ToList(),
            ["tableStart"] = Lista(_inicio),
            ["tableBefore"] = Lista(antes),
            ["tableAfter"] = Lista(tabela),
        };
        Plugin.Info($"gol pronto: {scorer["name"] ?? "?"} {scorer["minute"]} ({scorer["kind"]}) nº {scorer["number"]}, id {scorer.GetValueOrDefault("id")}, tabela {tabela.Count}");
        AoGol?.Invoke(payload);
    }

    // --- a montagem do dicionário do card ---

    static Dictionary<string, object> Time(Dictionary<string, string> d, string lado) => new()
    {
        ["id"] = Valor.Id(d.GetValueOrDefault($"{lado}.id")), ["club"] = Valor.Id(d.GetValueOrDefault($"{lado}.club")),
        ["name"] = d.GetValueOrDefault($"{lado}.name"), ["short"] = d.GetValueOrDefault($"{lado}.short"),
        ["c1"] = Valor.Cor(d.GetValueOrDefault($"{lado}.c1")), ["c2"] = Valor.Cor(d.GetValueOrDefault($"{lado}.c2")),
        ["c3"] = Valor.Cor(d.GetValueOrDefault($"{lado}.c3")),
    };

    static List<object> Lista(List<Dictionary<string, string>> l) => (l ?? new()).Select(d => (object)d.ToDictionary(x => x.Key, x => (object)x.Value)).ToList();

    /// <summary>maior minuto entre vários (ex.: "70'(42'), 84'")</summary>
    internal static double MaiorMinuto(string texto)
    {
        if (string.IsNullOrEmpty(texto)) return -1;
        double max = -1;
        foreach (Match m in Regex.Matches(texto, @"(\d+)(?:\+(\d+))?'"))
        {
            // "70'(42'), 84'" gives 84; text with no minute gives -1.
            double v = int.Parse(m.Groups[1].Value) + (m.Groups[2].Success ? int.Parse(m.Groups[2].Value) / 100.0 : 0);
            if (v > max) max = v;
        }
        return max;
    }

    /// <summary>o minuto que aparece: o mais tardio de todos os que estiverem no texto</summary>
    internal static string UltimoMinuto(string texto)
    {
        if (string.IsNullOrEmpty(texto)) return null;
        string melhor = null;
        double max = -1;
        foreach (Match m in Regex.Matches(texto, @"(\d+)(?:\+(\d+))?'"))
        {
            double v = int.Parse(m.Groups[1].Value) + (m.Groups[2].Success ? int.Parse(m.Groups[2].Value) / 100.0 : 0);
            if (v > max) { max = v; melhor = m.Value; }
        }
        // With no minute in the text, the text itself is returned.
        return melhor ?? texto;
    }

    // --- tabela ao vivo ---

    void ReceberTabela(TypedValue valor)
    {
        long t = Medidor.Agora();
        var lista = Valor.Lista(valor);
        if (lista == null) return;
        // Mesmo conteúdo: a tabela do cache já é a mesma, não há o que tocar.
        var atuais = _linhas.Select(l => l.Valor).ToList();
        if (Iguais(lista, atuais)) return;
        // A shorter table rebuilds every row. Otherwise changed rows are repointed in place with
        // Trocar and extra rows are appended with their own reads.
        if (lista.Count < _linhas.Count)
        {
            _grupoTabela.Limpar();
            _grupoTabela = new Grupo();
            _linhas = new List<Linha>();
        }
        for (int i = 0; i < lista.Count; i++)
        {
            if (i < _linhas.Count)
            {
                if (!_linhas[i].Valor.Equals(lista[i]))
                {
                    _linhas[i].Valor = lista[i];
                    _grupoTabela.Trocar(_linhas[i].No, lista[i]);
                }
                continue;
            }
            var linha = new Linha { Valor = lista[i] };
            _linhas.Add(linha);
            linha.No = _grupoTabela.No(lista[i]);
            foreach (var (chave, c) in CamposLinha)
            {
                _grupoTabela.Pedir($"{linha.No}.{c}", v => Guardar(linha.V, chave, v));
            }
        }
        Medidor.Fim("tabela do jogo", t);
    }

    /// <summary>tabela ao vivo de verdade → foto atual (guarda no histórico quando muda)</summary>
    List<Dictionary<string, string>> Tabela()
    {
        // Rows without a readable position sort last (999).
        var foto = _linhas.Select(l => new Dictionary<string, string>(l.V)).OrderBy(d => Numero(d, "pos") ?? 999).ToList();
        // Only a table whose every row has position, team id and points counts; a partial read
        // returns the previous complete table.
        if (foto.Count > 0 && foto.All(d => d.ContainsKey("pos") && d.ContainsKey("team.id") && d.ContainsKey("pts")))
        {
            // A snapshot is added only when a team's position, points or goals for change; other
            // fields changing alone never add one.
            string assinatura = string.Join("|", foto.Select(d => $"{d["team.id"]}:{d["pos"]}:{d["pts"]}:{d.GetValueOrDefault("gf")}"));
            if (assinatura != _assinatura)
            {
                _assinatura = assinatura;
                _historico.Add(foto);
                // At most 12 snapshots are kept, the oldest dropped first.
                if (_historico.Count > 12) _historico.RemoveAt(0);
                // Set only by the first complete table after _inicio was cleared by a new or empty
                // round.
                _inicio ??= foto; // a primeira tabela desta rodada
            }
            _ultimaCompleta = foto;
        }
        return _ultimaCompleta;
    }

    /// <summary>
    /// A tabela como estava antes de o time ter marcado: a foto mais recente do histórico
    /// em que ele tinha menos gols a favor do que agora.
    /// </summary>
    List<Dictionary<string, string>> TabelaAntesDoGol(string idTime, List<Dictionary<string, string>> depois)
    {
        // With no readable goals for the team, this returns null and the caller uses the goal-time
        // table.
        int? gf = Numero(depois.FirstOrDefault(r => Valor.Id(r.GetValueOrDefault("team.id")) == idTime), "gf");
        if (gf == null) return null;
        for (int i = _historico.Count - 1; i >= 0; i--)
        {
            var d = _historico[i].FirstOrDefault(r => Valor.Id(r.GetValueOrDefault("team.id")) == idTime);
            if (d != null && Numero(d, "gf") is { } a && a < gf.Value) return _historico[i];
        }
        return null;
    }
}
