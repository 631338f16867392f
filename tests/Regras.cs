/*
 * Exercises the plugin's own rules in-process: expression paths, conditions and filters, colour
 * parsing and contrast, value clean-up, the per-goal context (sides, scorer, league table,
 * knockout tie), skin and text selection, package versus loose folders, the graphics index,
 * gradients, the goal queue, animations, drawing and the demo order. Tests that read plugin
 * folders go through Solto, which points Plugin.Pasta at a temporary tree and closes the package,
 * then restores both and reloads the skins. Tests that advance time move Time.unscaledTime by hand
 * and read the log through Jogo.Saida.
 */
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Matchday.Testes;

/// <summary>As regras em que os trabalhos se apoiam (issue 9), pelo próprio código do plugin, no processo.</summary>
public class Regras
{
    /// <summary>
    /// J parses JSON text into the dictionary form the plugin uses, and S reads a dotted path from
    /// a scope as text, so assertions compare plain strings.
    /// </summary>
    static Dictionary<string, object> J(string json) => Expr.Dic(Expr.LerJson(json));
    static string S(object escopo, string caminho) => Expr.Str(Expr.Valor(escopo, caminho));
    static Skin Pele(string json) => new() { Dados = J(json) };
    static string Temp() => Directory.CreateTempSubdirectory("matchday-regras-").FullName;

    /// <summary>
    /// Creates the parent folders first, so any relative path works; the default empty text is
    /// enough for tests that only need a file to exist.
    /// </summary>
    static void Gravar(string raiz, string rel, string texto = "")
    {
        var f = Path.Combine(raiz, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(f));
        File.WriteAllText(f, texto);
    }

    /// <summary>Roda corpo lendo as pastas soltas de pasta (pacote fechado); depois volta o pacote e as skins.</summary>
    static void Solto(string pasta, Action corpo)
    {
        // Reading the output here, before anything else, keeps lines from earlier tests out of
        // what the body reads.
        Jogo.Saida();
        // Nulling the package's private static data makes Pacote fall back to the loose folders
        // under Plugin.Pasta; the old value is kept so the real package can be put back.
        var campo = typeof(Pacote).GetField("_dados", BindingFlags.NonPublic | BindingFlags.Static);
        var (dados, antes, cultura) = (campo.GetValue(null), Plugin.Pasta, CultureInfo.CurrentUICulture);
        // The UI culture is saved as well because some bodies change it to pick a language file.
        try { campo.SetValue(null, null); Plugin.Pasta = pasta; corpo(); }
        finally
        {
            CultureInfo.CurrentUICulture = cultura;
            Plugin.Pasta = antes;
            campo.SetValue(null, dados);
            // Skins are reloaded after the package and folder are restored, so later tests see the
            // real skins again and not the temporary ones the body may have loaded.
            Skins.Carregar();
        }
    }

    [Fact]
    public void ExprCaminhosCondicoesModelosECores()
    {
        // Scope for the expression tests; "nome" and "a" hold templates themselves, to test how
        // far nested templates expand.
        var e = J("""
            {"t":[{"n":"Ana","g":2},{"n":"Bia","g":0}],"k":"pen","neg":-1,"cor":"#FF8040",
             "nome":"{t.1.n}","a":"{b}","b":"{c}","c":"x"}
            """);
        // caminhos com pontos entram nas listas pelo índice; o que falta dá nulo
        Assert.Equal("Bia", Expr.Valor(e, "t.1.n"));
        // Index 2 is past the end of the list and "n" is not a number on a list, so both paths
        // yield null and not an error.
        Assert.Null(Expr.Valor(e, "t.2.n"));
        Assert.Null(Expr.Valor(e, "t.n"));
        // lista de condições: todas valem; !, == e != comparam como texto
        Assert.True(Expr.Condicao(Expr.LerJson("""["t.0.g", "!t.1.g", "k == pen", "t.0.g == 2", "k != og", "!k == og"]"""), e));
        Assert.False(Expr.Condicao(Expr.LerJson("""["t.0.g", "k != pen"]"""), e));
        Assert.False(Expr.Condicao("!k", e));
        // An empty condition list has nothing that fails, so it holds.
        Assert.True(Expr.Condicao(new List<object>(), e));
        // filtros
        Assert.Equal("ANA +2 0 -1", Expr.Texto("{t.0.n|upper} {t.0.g|signed} {t.1.g|signed} {neg|signed}", e));
        // Shade multiplies each channel and keeps alpha: with the default 0.5, #FF8040 becomes
        // #804020, and with 0.25 it becomes 40, 20, 10 in hex.
        Assert.Equal("#804020FF #402010FF", Expr.Texto("{cor|shade} {cor|shade:0.25}", e));
        // alpha:0.5 sets the alpha byte to 0x80 (127.5 rounded up); with no argument alpha becomes
        // 0.
        Assert.Equal("#FF804080 #FF804000", Expr.Texto("{cor|alpha:0.5} {cor|alpha}", e));
        // um nível só de modelo dentro de valor
        Assert.Equal("Bia", Expr.Texto("{nome}", e));
        // "{a}" expands to the value "{b}", which is expanded once more to "{c}" and then stops,
        // so a chain of templates cannot loop.
        Assert.Equal("{c}", Expr.Texto("{a}", e));

        // cores: seis dígitos ganham alfa opaco, oito trazem o alfa; o resto não é cor
        Assert.Equal("#FF0000FF", Cores.Hex(Cores.Ler("#FF0000").Value));
        Assert.Equal("#12345678", Cores.Hex(Cores.Ler(" #12345678 ").Value));
        Assert.Null(Cores.Ler("#F00"));
        Assert.Null(Cores.Ler("FF0000"));
        Assert.Null(Cores.Ler("#GG0000"));
        // contraste: fundo claro (brilho >= 0.55) leva texto escuro
        Assert.Equal("#111111", Cores.Contraste("#FFFF00"));
        // #8D8D8D is 141/255 ≈ 0.553, at or above 0.55, so it gets dark text; #8C8C8C is 140/255 ≈
        // 0.549 and gets white.
        Assert.Equal("#111111", Cores.Contraste("#8D8D8D"));
        Assert.Equal("#FFFFFF", Cores.Contraste("#8C8C8C"));
        Assert.Equal("#FFFFFF", Cores.Contraste("#0000FF"));
        // Text that is not a colour gets white.
        Assert.Equal("#FFFFFF", Cores.Contraste("lixo"));
    }

    [Fact]
    public void ValorLimpaMarcacaoIdECor()
    {
        Assert.Equal("T. Reyes", Valor.Limpar("\u0002T. Reyes\u0001"));
        Assert.Equal("Gol de Reyes (pen)", Valor.Limpar("Gol de \u0002Reyes\u0001 (\u0002pen\u0001)"));
        Assert.Equal("Reyes", Valor.Limpar("Reyes"));

        // Id keeps the digits and drops leading zeros: "club_0042" gives "42", an all-zero run
        // gives "0", and text with no digits gives null.
        Assert.Equal("42", Valor.Id("club_0042"));
        Assert.Equal("0", Valor.Id("000"));
        Assert.Null(Valor.Id("sem"));

        // With alpha 1.000 the channels are read as 0–1: 0.410 × 255 = 104.55, which rounds to
        // 105, or 0x69. Text that is not RGBA(...) passes through unchanged.
        Assert.Equal("#FF69FF", Valor.Cor("RGBA(1.000, 0.410, 1.000, 1.000)"));
        Assert.Equal("#FF0080", Valor.Cor("RGBA(255, 0, 128, 255)"));
        // com alfa 255 é a forma 0–255, mesmo com os canais em 0 e 1
        Assert.Equal("#010101", Valor.Cor("RGBA(1, 1, 1, 255)"));
        Assert.Equal("verde", Valor.Cor("verde"));
    }

    [Fact]
    public void ContextoLadosNomesERodada()
    {
        var gol = J("""
            {"competition":{"name":"Liga","stage":"final"},
             "match":{"home":{"id":"1006","club":"206","name":"Harbour City","c1":"#FFFF00"},
                      "away":{"id":"1005","name":"Northgate","short":"nor","c2":"#FF0000"},"hs":2,"as":1},
             "goal":{"side":"home","scorer":{"name":"A. Costa Lima","kind":"og","minute":"67'"}},
             "tableAfter":[{"pos":"1","team.id":"1006","pld":"12"},{"pos":"2","team.id":"1005"}]}
            """);
        var tx = new Dictionary<string, string> { ["roundA"] = "R", ["roundB"] = "!" };
        // Montar builds the scope a skin draws from; tx holds the texts that surround the round
        // number.
        var c = Contexto.Montar(gol, Pele("{}"), tx);
        // o clube vence o time; sigla curta das três letras; sem c2, o contraste de c1; sem c1, cinza
        Assert.Equal("206|1006|HAR|#FFFF00|#111111|#111111|1|true",
            string.Join("|", new[] { "id", "teamId", "short", "c1", "c2", "fg", "scoreBefore", "scored" }.Select(k => S(c, "home." + k))));
        // away has no c1 and gets gray; its given "nor" is uppercased; it did not score, so
        // scoreBefore stays at its 1.
        Assert.Equal("1005|NOR|#808080|#FF0000|#FFFFFF|1|false",
            string.Join("|", new[] { "id", "short", "c1", "c2", "fg", "scoreBefore", "scored" }.Select(k => S(c, "away." + k))));
        Assert.Same(c["home"], c["scoring"]);
        // contra: o autor veste a camisa do outro lado
        Assert.Equal("Costa Lima|A.|67|true", S(c, "scorer.surname") + "|" + S(c, "scorer.first") + "|" + S(c, "scorer.minute") + "|" + S(c, "scorer.isOg"));
        Assert.Same(c["away"], Expr.Valor(c, "scorer.team"));
        // The round is the pld of the scoring team's table row, 12, placed between the roundA and
        // roundB texts.
        Assert.Equal("R12!", c["roundLabel"]);

        Expr.Dic(gol["goal"])["scorer"] = J("""{"name":"João Pedro Silva"}""");
        c = Contexto.Montar(gol, Pele("{}"), tx);
        // With no initial, the last word is the surname and the words before it are the first
        // name.
        Assert.Equal("Silva|João Pedro", S(c, "scorer.surname") + "|" + S(c, "scorer.first"));
        Expr.Dic(gol["goal"])["scorer"] = J("""{"name":"Tomás Reyes","surname":"T. Reyes","kind":"pen"}""");
        gol.Remove("tableAfter");
        c = Contexto.Montar(gol, Pele("{}"), tx);
        // A given surname is cleaned to "Reyes" and the first name is what remains of the full
        // name; "pen" sets isPen, and the scorer's team goes back to the scoring side.
        Assert.Equal("Reyes|Tomás|true", S(c, "scorer.surname") + "|" + S(c, "scorer.first") + "|" + S(c, "scorer.isPen"));
        Assert.Same(c["home"], Expr.Valor(c, "scorer.team"));
        // With no table there is no round number, so the label falls back to the uppercased stage.
        Assert.Equal("FINAL", c["roundLabel"]);
    }

    [Fact]
    public void ContextoZonasEJanelaDaTabela()
    {
        // Zone codes per position, with a fate name on two rows, so both the coded blocks and the
        // named overrides show up in one table.
        var zonas = new[] { ("1", ""), ("1", ""), ("2", ""), ("2", "UEFA Conference League"), ("0", ""),
                            ("0", "Relegation Play-off"), ("0", ""), ("4", ""), ("5", ""), ("5", "") };
        var linhas = zonas.Select((z, k) => (object)new Dictionary<string, object>
            { ["pos"] = (double)(k + 1), ["team.id"] = (k + 1).ToString(), ["zone"] = z.Item1, ["fate"] = z.Item2 }).ToList();
        List<Dictionary<string, object>> Janela(string modo, int n, int quem)
        {
            // Each window puts team quem at home and makes it score, so the window is built around
            // that team's row.
            var gol = J($$$"""{"match":{"home":{"id":"{{{quem}}}"},"away":{"id":"99"}},"goal":{"side":"home"}}""");
            gol["tableAfter"] = linhas;
            // The skin's table.rows sets the window mode and the number of rows.
            var c = Contexto.Montar(gol, Pele("{\"table\":{\"rows\":{\"mode\":\"" + modo + "\",\"count\":" + n + "}}}"), new());
            return Expr.Lista(c["rows"]).Select(Expr.Dic).ToList();
        }
        string Pos(string modo, int n, int quem) => string.Join(",", Janela(modo, n, quem).Select(r => S(r, "pos")));

        // o destino pelo nome vence; sem ele, os blocos: acesso na ordem, play-off na metade de baixo, o fim rebaixa
        Assert.Equal("cl,cl,el,ecl,,po,,po,rel,rel", string.Join(",", Janela("", 10, 1).Select(r => S(r, "zone"))));
        // around centra em quem marcou; topOrAround só quando ele não cabe no topo
        Assert.Equal("2,3,4,5", Pos("around", 4, 4));
        Assert.Equal("1,2,3,4", Pos("topOrAround", 4, 4));
        // Team 4 fits in the first four rows, so topOrAround keeps the top; team 8 does not, so it
        // falls back to the around window of 6 to 9.
        Assert.Equal("6,7,8,9", Pos("topOrAround", 4, 8));
        // The window is clamped to the table: team 10 gives the last four rows, team 1 the first
        // four.
        Assert.Equal("7,8,9,10", Pos("around", 4, 10));
        Assert.Equal("1,2,3,4", Pos("around", 4, 1));
        var j = Janela("around", 4, 10);
        // Each row in the window gets its index inside the window and first and last flags, which
        // is why row 7 reports index 0.
        Assert.Equal("0|true|3|true", S(j[0], "index") + "|" + S(j[0], "first") + "|" + S(j[3], "index") + "|" + S(j[3], "last"));
    }

    [Fact]
    public void ContextoMataMataAgregadoESituacao()
    {
        var pele = Pele("""{"knockout":{"tie":{"node":{}}}}""");
        // Builds a second-leg context where hs and ax are the score of this match and ah and aa
        // the aggregate sent by the game; segunda switches the second leg on or off.
        Dictionary<string, object> Tie(string lado, int hs, int ax, int ah, int aa, string segunda = "True")
        {
            var gol = J($$$"""
                {"competition":{"stage":"Semi-final","secondLeg":"{{{segunda}}}","aggHome":"{{{ah}}}","aggAway":"{{{aa}}}"},
                 "match":{"home":{"id":"1","name":"Casa"},"away":{"id":"2","name":"Fora"},"hs":{{{hs}}},"as":{{{ax}}} },
                 "goal":{"side":"{{{lado}}}"}}
                """);
            return Contexto.Montar(gol, pele, new() { ["through"] = "PASSA" });
        }
        string Agg(Dictionary<string, object> c) => string.Join("|", new[] { "aggHome", "aggAway", "aggHomeBefore", "aggAwayBefore",
            "leg1.hs", "leg1.as", "status", "statusBefore" }.Select(k => S(c, "tie." + k)));

        // o agregado já traz o jogo: fica; antes do gol, empate
        var c = Tie("home", 1, 0, 1, 0);
        // Aggregate 1–0 is not below the score 1–0, so it already includes this match and is kept;
        // without the home goal it is 0–0, level; the first leg is aggregate minus this match,
        // 0–0.
        Assert.Equal("1|0|0|0|0|0|CASA PASSA|LEVEL ON AGGREGATE", Agg(c));
        Assert.Equal("SEMI-FINAL · 2ND LEG", c["roundLabel"]);
        Assert.True((bool)Expr.Valor(c, "tie.homeAhead"));
        // o agregado ainda não traz o jogo (menor que o placar): soma-se
        Assert.Equal("3|4|2|4|3|1|FORA PASSA|FORA PASSA", Agg(Tie("home", 2, 1, 1, 3)));
        // o gol de fora empata o agregado que a casa levava
        Assert.Equal("2|2|2|1|1|2|LEVEL ON AGGREGATE|CASA PASSA", Agg(Tie("away", 0, 1, 2, 2)));
        // sem jogo de volta, nada de confronto
        c = Tie("home", 1, 0, 1, 0, "False");
        // With secondLeg "False" no tie is built and the stage label loses the second-leg suffix.
        Assert.False(c.ContainsKey("tie"));
        Assert.Equal("SEMI-FINAL", c["roundLabel"]);
    }

    [Fact]
    public void SkinsEscolhaETextosDoIdioma()
    {
        var raiz = Temp();
        // The _generic skin is what Skins.Para returns when no skin matches.
        Gravar(raiz, "skins/_generic/skin.json", """{"id":"generica"}""");
        Gravar(raiz, "skins/a/skin.json", """
            {"id":"liga","competitionIds":[7001],"competitions":["Premier Division"],
             "texts":{"goal":"GOAL","competition":"PD","agg":"AGG"}}
            """);
        Gravar(raiz, "skins/b/skin.json", """{"id":"plana","competitions":["Serie A","Liga Nos"]}""");
        Gravar(raiz, "skins/c/skin.json", """{"id":"acento","competitions":["Série A"]}""");
        Gravar(raiz, "texts/pt.json", """{"_":"nota","goal":"GOL","competition":"Liga"}""");
        Gravar(raiz, "texts/en.json", """{"goal":"GOL"}""");
        Solto(raiz, () =>
        {
            CultureInfo.CurrentUICulture = new CultureInfo("pt-BR");
            Skins.Carregar();
            // "07001" matches competition id 7001, so a numeric match is found despite the leading
            // zero, and it wins over a name that would pick another skin.
            Assert.Equal("liga", Skins.Para("07001", "Série A").Id);       // o código vem antes do nome
            Assert.Equal("acento", Skins.Para("", "Série A").Id);          // com acento antes de sem acento
            Assert.Equal("plana", Skins.Para("", "Liga Nós").Id);          // sem acento, na falta do exato
            Assert.Equal("liga", Skins.Para("8", "Premier Division").Id);
            Assert.Equal("generica", Skins.Para("9", "Outra").Id);
            var liga = Skins.Para("7001", "");
            // o idioma por cima dos textos da skin, menos "competition"
            Assert.Equal("GOL|PD|AGG|False", string.Join("|", new[] { "goal", "competition", "agg" }.Select(k => Skins.Textos(liga)[k]))
                + "|" + Skins.Textos(liga).ContainsKey("_"));
            CultureInfo.CurrentUICulture = new CultureInfo("en-US");
            Skins.Carregar();
            // Under en-US the skin's own "goal" is returned even though texts/en.json also defines
            // one.
            Assert.Equal("GOAL", Skins.Textos(Skins.Para("7001", ""))["goal"]);
        });
    }

    [Fact]
    public void PacoteEPastasSoltasRespondemIgual()
    {
        var raiz = Temp();
        // Each file's text is its own path, so reading a file shows which entry was found;
        // nota.txt and the file in demo test the extension filter and the direct-children rule.
        foreach (var f in new[] { "samples/b.json", "samples/_a.json", "samples/A1.json", "samples/demo/c.json", "samples/nota.txt",
                                  "skins/x/skin.json", "skins/_generic/skin.json" })
            Gravar(raiz, f, f);
        // The archive is built next to the tree and then moved into it under the package's file
        // name, so Pacote.Abrir finds it inside the folder it reads.
        System.IO.Compression.ZipFile.CreateFromDirectory(raiz, raiz + ".zip");
        File.Move(raiz + ".zip", Path.Combine(raiz, Pacote.Arquivo));
        string Respostas()
        {
            var skins = Pacote.Pastas("skins");
            return string.Join(",", skins.Select(Pacote.Nome)) + "|"
                + string.Join(",", Pacote.Listar("samples", ".json").Select(Pacote.Nome)) + "|"
                + Pacote.Texto(Pacote.Juntar(skins[0], "../x/./skin.json")) + "|"
                + Pacote.Existe(Pacote.Juntar(Pacote.Raiz("samples/demo"), "../b.json")) + "|"
                + Pacote.Existe(Pacote.Juntar(skins[0], "nada.json"));
        }
        string solto = null, doPacote = null;
        // The same questions are asked first of the loose folders and then of the opened package,
        // so the two answers can be compared.
        Solto(raiz, () => { solto = Respostas(); Pacote.Abrir(); Assert.True(Pacote.Aberto); doPacote = Respostas(); });
        // Listar fica nos filhos diretos (samples/demo/c.json não entra), na mesma ordem dos dois lados
        Assert.Equal("_generic,x|A1.json,b.json,_a.json|skins/x/skin.json|True|False", doPacote);
        Assert.Equal(doPacote, solto);
        // ".." na raiz não sai do pacote
        Assert.Equal("pak:samples/1_league.json", Pacote.Juntar("pak:skins/_generic", "../../../../samples/1_league.json"));
        Assert.Equal("pak:x", Pacote.Juntar("pak:skins", "..\\..\\x"));
        // After Solto has put the real package data back, this checks the joined path against the
        // plugin's own package.
        Assert.True(Pacote.Existe(Pacote.Juntar("pak:skins/_generic", "../../../samples/1_league.json")));
    }

    [Fact]
    public void RecursosIndiceDaPastaGraphics()
    {
        var g = Temp();
        foreach (var f in new[] { "clubs/9101_club.png", "clubs/logos/9102.png", "clubs/config/9101.png", "kits/9103_club.png",
                                  "deep/retro/9104_club.png", "faces/9105_club.png", "comps/9177_comp.png",
                                  "faces/face_9500.png", "faces/9500.png", "faces/9501.png", "gente/faces/x/9502.png", "a/b/faces/9503.png" })
            Gravar(g, f);
        Gravar(g, "clubs/config.xml", """
            <record from="config/9101" to="graphics/pictures/club/9101/logo"/>
            <record from="logos/9102" to="graphics/pictures/club/9102/logo"/>
            """);
        Gravar(g, "gente/faces/config.xml", """<record from="x/9502" to="graphics/pictures/person/r-9502/portrait"/>""");
        // The index is built in the background, so the test polls for up to 20 seconds until the
        // first badge is known.
        Recursos.IndexarGraphics(g);
        Assert.True(SpinWait.SpinUntil(() => Recursos.ArquivoEscudo("9101") != null, 20_000), "o índice não terminou");
        string P(string rel) => Path.Combine(g, rel);
        // o arquivo pelo nome vence o config.xml; pastas puladas (kits, retro, faces) não dão escudo
        Assert.Equal(P("clubs/9101_club.png"), Recursos.ArquivoEscudo("9101"));
        Assert.Equal(P("clubs/logos/9102.png"), Recursos.ArquivoEscudo("9102"));
        Assert.Null(Recursos.ArquivoEscudo("9103"));
        Assert.Null(Recursos.ArquivoEscudo("9104"));
        Assert.Null(Recursos.ArquivoEscudo("9105"));
        Assert.Equal(P("comps/9177_comp.png"), Recursos.ArquivoCompeticao("9177"));
        // rostos: face_<id>.png antes de <id>.png; config.xml e pastas faces em qualquer nível
        Assert.Equal(P("faces/face_9500.png"), Recursos.ArquivoRosto("9500"));
        Assert.Equal(P("faces/9501.png"), Recursos.ArquivoRosto("9501"));
        Assert.Equal(P("gente/faces/x/9502.png"), Recursos.ArquivoRosto("9502"));
        Assert.Equal(P("a/b/faces/9503.png"), Recursos.ArquivoRosto("9503"));
    }

    [Fact]
    public void RecursosAmostraDoDegradeEntreParadas()
    {
        // Worked values: 0.3 is a quarter of the way from red (0.2) to blue (0.6), giving
        // BF,00,40; at 0.6 the first stop at that position, blue, is used; 0.7 is a quarter of the
        // way from green to white, giving 40,FF,40; 0 and 1.5 clamp to red and white.
        var paradas = new List<(Color, float)> { (new Color(1, 0, 0), 0.2f), (new Color(0, 0, 1), 0.6f), (new Color(0, 1, 0), 0.6f), (Color.white, 1f) };
        // antes da primeira e depois da última, as pontas; entre duas, a mistura; na mesma posição, corte seco
        Assert.Equal("#FF0000FF #BF0040FF #0000FFFF #40FF40FF #FFFFFFFF",
            string.Join(" ", new[] { 0f, 0.3f, 0.6f, 0.7f, 1.5f }.Select(x => Cores.Hex(Recursos.Amostra(paradas, x)))));
    }

    [Fact]
    public void MostradorFilaLimiteValidadeRitmoEInterrupcao()
    {
        Jogo.Quadros(1);
        Mostrador.Parar();
        Dictionary<string, object> Gol(string n) => J($$$"""{"goal":{"scorer":{"name":"{{{n}}}"} } }""");
        // Output is read once before the update so the returned text holds only what that update
        // wrote.
        string Passo(float dt) { Time.unscaledTime += dt; Jogo.Saida(); Mostrador.Atualizar(); return Jogo.Saida(); }
        try
        {
            // The speed grows with the queue length and stops at 2.5 from six queued goals upward.
            Assert.Equal(new[] { 1f, 1.5f, 2.5f, 2.5f }, new[] { 0, 2, 6, 9 }.Select(Mostrador.Ritmo));
            Passo(0.1f);
            // Sixty-one goals go into a queue capped at 60, so g0 is dropped and g1 becomes the
            // oldest.
            for (int i = 0; i <= 60; i++) Mostrador.Enfileirar(Gol("g" + i));
            Assert.Contains("gol mais antigo descartado (fila com 60 gols)", Jogo.Saida());
            var antes = Animacao.Agora;
            var s = Passo(0.4f);
            Assert.Contains(": g1 (59 na fila, 2.5x)", s);
            // At 2.5x the 0.4 s step moves animation time by 0.4 × 2.5 = 1.
            Assert.Equal(1f, Animacao.Agora - antes, 2);
            Mostrador.Interromper();
            // After Interromper, the next update logs g1 again with the same queue count and
            // speed.
            Assert.Contains(": g1 (59 na fila, 2.5x)", Passo(0.1f));

            Mostrador.Parar();
            Mostrador.Enfileirar(Gol("velho"));
            // "velho" is 2 seconds older than "novo", so one 599 s step puts it at 601 s, past the
            // 10-minute limit, while "novo" at 599 s is still shown.
            Time.unscaledTime += 2f;
            Mostrador.Enfileirar(Gol("novo"));
            s = Passo(599f);
            Assert.Single(s.Split('\n'), l => l.Contains("gol descartado (mais de 10 min na fila)"));
            Assert.Contains(": novo", s);
        }
        finally { Mostrador.Parar(); }
    }

    [Fact]
    public void AnimacaoCurvasVaoDeZeroAUmEFimQueFalhaNaoLevaOutro()
    {
        foreach (var f in new Func<float, float>[] { Animacao.EaseIn, Animacao.EaseOut, Animacao.EaseLinha })
        {
            Assert.Equal(0f, f(0f), 3);
            Assert.Equal(1f, f(1f), 3);
        }
        Assert.True(Animacao.EaseIn(0.5f) > 0.5f && Animacao.EaseOut(0.5f) < 0.5f);

        // o fim que falha já saiu da lista: o tween mais longo, depois dele, segue
        Jogo.Quadros(1);
        Animacao.Limpar();
        try
        {
            // A zero-length tween whose end callback throws is finished on the first update; the
            // ten-second tween started after it must not be lost.
            Animacao.Valor(0f, 0f, _ => { }, () => throw new InvalidOperationException("fim"));
            Animacao.Valor(0f, 10f, _ => { });
            Time.unscaledTime += 0.1f;
            Animacao.Atualizar();
            // Ocupado stays true because the longer tween is still running after the failing
            // callback.
            Assert.True(Animacao.Ocupado);
        }
        finally { Animacao.Limpar(); }
    }

    [Fact]
    public void DesenhoWhenRepeatEQuatroLados()
    {
        var pele = Pele("{}");
        var escopo = J("""{"rows":[{"n":"x","a":true,"b":true},{"n":"y","a":true},{"n":"z"}]}""");
        // Repeat draws the node once per row, naming each row "r" and giving its position as "i";
        // every matching "when" entry is applied in order, so later ones override earlier ones.
        var els = Desenho.Desenhar(J("""
            {"type":"repeat","each":"rows","as":"r","node":{"type":"text","text":"{i}:{r.n}",
              "style":{"w":10,"bg":"#FF0000","pad":[1,2],"m":[1,2,3,4],"radius":5},
              "when":[{"if":"r.a","style":{"w":20,"bg":"#00FF00"}},{"if":"r.b","style":{"w":30}}]}}
            """), escopo, pele);
        Assert.Equal("0:x 1:y 2:z", string.Join(" ", els.Select(e => e.Texto.text)));
        // Row x matches both entries and ends at width 30, row y only the first (20), and row z
        // keeps the base 10.
        Assert.Equal("30 20 10", string.Join(" ", els.Select(e => e.El.style.width.value.value)));
        // The second entry sets no background, so x keeps the green of the first.
        Assert.Equal("#00FF00FF #00FF00FF #FF0000FF", string.Join(" ", els.Select(e => Cores.Hex(e.El.style.backgroundColor.value))));
        var st = els[0].El.style;
        // Two padding values mean vertical then horizontal, four margin values go top, right,
        // bottom, left, and one radius covers all four corners.
        Assert.Equal("1 2 1 2|1 2 3 4|5 5 5 5", string.Join("|",
            string.Join(" ", new[] { st.paddingTop, st.paddingRight, st.paddingBottom, st.paddingLeft }.Select(v => v.value.value)),
            string.Join(" ", new[] { st.marginTop, st.marginRight, st.marginBottom, st.marginLeft }.Select(v => v.value.value)),
            string.Join(" ", new[] { st.borderTopLeftRadius, st.borderTopRightRadius, st.borderBottomRightRadius, st.borderBottomLeftRadius }.Select(v => v.value.value))));
        // sem "as", o item se chama item
        Assert.Equal("x y z", string.Join(" ", Desenho.Desenhar(J("""{"type":"repeat","each":"rows","node":{"type":"text","text":"{item.n}"}}"""), escopo, pele)
            .Select(e => e.Texto.text)));
    }

    [Fact]
    public void DesenhoPiscarMantemOEscudoSemArteRedondo()
    {
        // Badge 987654 has no art, so the image shows the fallback text; the 40 by 40 box is drawn
        // round despite radius 0.
        var e = Desenho.Desenhar(J("""
            {"type":"image","src":"badge:987654","fallback":"XYZW","style":{"w":40,"h":40,"radius":0},
             "flash":{"style":{"opacity":0.5}}}
            """), new(), Pele("{}"))[0];
        foreach (var ligado in new[] { true, false })
        {
            // Turning the flash style on and off must not reset the 20 px corner radius of the
            // round fallback.
            Desenho.Piscar(e, ligado);
            var st = e.El.style;
            Assert.Equal("20 20 20 20", string.Join(" ", new[] { st.borderTopLeftRadius, st.borderTopRightRadius,
                st.borderBottomRightRadius, st.borderBottomLeftRadius }.Select(v => v.value.value)));
        }
    }

    [Fact]
    public void DesenhoFormaCoordenadasECorteDoDegrade()
    {
        var pele = Pele("{}");
        // The drawn fills are read from a private list on VisualElement, so the test can check the
        // polygon points and colours directly.
        var campo = typeof(VisualElement).GetField("preenchimentos", BindingFlags.NonPublic | BindingFlags.Instance);
        List<(Color cor, Vector2[] pontos)> Preencher(string extra)
        {
            // The shape has a 160 by 40 box; the caller adds the fill style to the same style
            // object.
            var e = Desenho.Desenhar(J("""{"style":{"abs":{"l":0,"t":0},"w":160,"h":40,"shape":[[0,0],[1,0],["100%-20",1],["12","100%"]],""" + extra + "}}"),
                new(), pele)[0];
            // The element is added to the panel only for layout and repaint, which record the
            // fills, and is removed again afterwards.
            Jogo.Painel.visualTree.Add(e.El);
            try { Jogo.Painel.Layout(); Jogo.Painel.Repaint(); }
            finally { e.El.RemoveFromHierarchy(); }
            return (List<(Color, Vector2[])>)campo.GetValue(e.El);
        }
        // número é fração do eixo, "100%-20" o eixo menos 20 px, texto sem % é pixel
        var liso = Assert.Single(Preencher("\"bg\":\"#FF0000\""));
        // [1,0] is the full width, 160; "100%-20" is 160 − 20 = 140; "12" is 12 pixels; "100%" on
        // the vertical axis is 40.
        Assert.Equal("(0, 0) (160, 0) (140, 40) (12, 40)", string.Join(" ", liso.pontos));
        Assert.Equal("#FF0000FF", Cores.Hex(liso.cor));
        // com degradê, 16 faixas de 10 px, cada uma só com a parte do polígono dentro dela
        var faixas = Preencher("\"grad\":{\"stops\":[[\"#000000\",0],[\"#FFFFFF\",1]]}");
        Assert.Equal(16, faixas.Count);
        for (int k = 0; k < 16; k++)
            Assert.All(faixas[k].pontos, p => Assert.InRange(p.x, 10f * k, 10f * (k + 1)));
        // The last band spans x 150 to 160; the edge from (160, 0) to (140, 40) crosses x 150 at y
        // 20, so the clipped polygon is a triangle.
        Assert.Equal("(150, 0) (160, 0) (150, 20)", string.Join(" ", faixas[15].pontos));
        // Each band is coloured at its centre: 155/160 × 255 ≈ 247 gives F7, and band 0 at 5/160 ×
        // 255 ≈ 8 gives 08.
        Assert.Equal("#F7F7F7FF", Cores.Hex(faixas[15].cor));
        Assert.Equal("#080808FF", Cores.Hex(faixas[0].cor));
    }

    [Fact]
    public void DemoJogadorEOrdemSemRepetir()
    {
        // Jogador drops the folder, the extension and a trailing "_number", keeping underscores
        // inside the name.
        Assert.Equal("okafor", Demo.Jogador("pak:samples/demo/okafor_2.json"));
        Assert.Equal("bia_silva", Demo.Jogador("bia_silva_3.json"));
        Assert.Equal("solo", Demo.Jogador("solo.json"));
        var raiz = Temp();
        List<string> Ordem(params string[] arquivos)
        {
            // Each call writes its samples into a fresh folder, so the demo sees only the files
            // given.
            var d = Path.Combine(raiz, Guid.NewGuid().ToString("N"));
            foreach (var a in arquivos) Gravar(d, "samples/demo/" + a + ".json", "{}");
            var linha = "";
            Solto(d, () =>
            {
                // The demo is turned on just long enough to log its order and is always stopped
                // again, even if the line is not found.
                try { Demo.Alternar(); linha = Jogo.Saida().Split('\n').First(l => l.Contains("demonstracao:")); }
                finally { Demo.Parar(); }
            });
            // The order is taken from between the first "(" and the last ")" of the log line and
            // reduced to player names.
            return linha[(linha.IndexOf('(') + 1)..linha.LastIndexOf(')')].Split(", ").Select(Demo.Jogador).ToList();
        }
        // com outro jogador sobrando, nunca o mesmo duas vezes seguidas
        var o = Ordem(Enumerable.Range(1, 6).SelectMany(i => new[] { "ana_" + i, "bia_silva_" + i }).ToArray());
        // With six files for each of two players, all twelve are played and no two neighbours are
        // the same player.
        Assert.Equal(12, o.Count);
        Assert.All(Enumerable.Range(1, 11), i => Assert.NotEqual(o[i - 1], o[i]));
        // quando só sobra o mesmo, ele segue
        o = Ordem("ana_1", "ana_2", "ana_3", "bia_1");
        Assert.Equal(4, o.Count);
        // With three files for one player and one for the other, "bia" can only break up one pair,
        // so the other player's remaining files follow each other.
        Assert.Equal(o.IndexOf("bia") == 0 ? "bia,ana,ana,ana" : "ana,bia,ana,ana", string.Join(",", o));
    }
}
