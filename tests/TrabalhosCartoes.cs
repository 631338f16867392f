using System.IO.Compression;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

namespace Matchday.Testes;

/// <summary>
/// Os trabalhos do cartão pelo host (carga, cartões ao vivo, tabela, mata-mata, F8, demonstração,
/// som): cada rodada é o jogo aberto de novo, num processo à parte.
/// </summary>
public class TrabalhosCartoes
{
    // ---------------- apoio deste arquivo ----------------

    static JsonObject Teclas(double em, params string[] teclas) =>
        Hospedeiro.Passo(em, "keys", new JsonArray(teclas.Select(t => (JsonNode)t).ToArray()));

    static JsonObject Despejo(double em) => Hospedeiro.Passo(em, "dump", true);

    /// <summary>Um despejo a cada p segundos, de 'de' até 'a', para achar o cartão ou a tabela sem depender do instante exato.</summary>
    static IEnumerable<JsonObject> Despejos(double de, double a, double p)
    {
        for (double t = de; t <= a + 1e-9; t += p) yield return Despejo(Math.Round(t, 2));
    }

    /// <summary>As telas despejadas, em ordem; cada uma com suas linhas sem o tempo na frente.</summary>
    static List<List<string>> Telas(Corrida c)
    {
        var telas = new List<List<string>>();
        List<string> atual = null;
        foreach (var l in c.Saida.Split('\n'))
        {
            var t = l.Length > 10 ? l[10..].TrimEnd('\r') : "";
            if (t.StartsWith("[host]") && t.Contains("\"dump\":true")) telas.Add(atual = new());
            else if (atual != null && t.Length > 0 && !t.StartsWith("[")) atual.Add(t);
            else atual = null;
        }
        return telas;
    }

    /// <summary>Os textos da tela, na ordem da árvore.</summary>
    static string[] Rotulos(List<string> tela) =>
        tela.Select(l => Regex.Match(l, "^ *Label(?:#[\\w-]+)? \"([^\"]*)\"")).Where(m => m.Success)
            .Select(m => m.Groups[1].Value).ToArray();

    /// <summary>As siglas das linhas da tabela visível, de cima para baixo (a sigla da linha é fonte 16);
    /// nada enquanto a âncora ou a caixa ainda estão com opacidade 0.</summary>
    static string[] Tabela(List<string> tela) =>
        tela.TakeWhile(l => !l.TrimStart().StartsWith("Label")).Any(l => Regex.IsMatch(l, @"opacity 0(?![.\d])")) ? [] :
        tela.Select(l => Regex.Match(l, "Label#matchday-text \"([A-Z]{3})\" \\[[-\\d.]+,([-\\d.]+) [^\\]]*\\] font 16$"))
            .Where(m => m.Success).OrderBy(m => float.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture))
            .Select(m => m.Groups[1].Value).ToArray();

    /// <summary>O artilheiro de cada cartão mostrado, em ordem.</summary>
    static string[] Cartoes(Corrida c) =>
        c.Linhas("mostrando gol").Select(l => Regex.Match(l, @"\): ([^(]+?)\s*(\(|$)").Groups[1].Value).ToArray();

    /// <summary>As linhas de som tocado (as de parada ficam de fora).</summary>
    static string[] Sons(Corrida c) => c.Linhas("[audio]").Where(l => l.Contains(" volume ")).ToArray();

    // ---------------- 1. carga ----------------

    [Fact]
    public void CarregaPeloHospedeiro()
    {
        var cenario = Hospedeiro.Exemplo();
        cenario["end"] = 21;   // o motor liga aos 20 s; os gols do exemplo vêm depois
        var c = Hospedeiro.Rodar(cenario);
        var graphics = Path.Combine(Hospedeiro.Repo, "stubs", "Host", "example", "graphics");

        Assert.Matches(@"matchday\.pak: [1-9]\d* arquivos", c.Saida);
        Assert.Single(c.Linhas("skins de liga + generica"));
        // a pasta do jogo chega pelo ApplyLocalPathScan remendado e é indexada em segundo plano
        Assert.Single(c.Linhas("pasta graphics registrada pelo jogo: " + graphics));
        Assert.Single(c.Linhas("graphics: 2 escudos"), l => l.EndsWith(" em " + graphics));
        Assert.Single(c.Linhas("motor de gols ligado (inicio)"));
        // a última linha do Load vem depois de Atualizador.Iniciar: o atualizador partiu sem quebrar
        Assert.Single(c.Linhas("FM Obretix Matchday 1.0.6: "));
        Assert.Empty(c.Linhas("[Error"));
        Assert.All(c.Linhas("[Warning"), l => Assert.Contains("pasta graphics nao encontrada", l));
    }

    // ---------------- 2. cartões ao vivo ----------------

    [Fact]
    public void CartoesSoDosOutrosJogosDoExemplo()
    {
        var cenario = Hospedeiro.Exemplo();
        cenario["steps"].AsArray().Add(Despejo(61));   // o cartão do gol contra na tela
        // cor do clube em inteiros 0–1: o placar que pisca fica vermelho
        cenario["data"]["Match"]["MatchLatestScores"][2]["AwayTeam"]["Club"]["PrimaryColor"] = "RGBA(1, 0, 0, 1)";
        var c = Hospedeiro.Rodar(cenario);

        // pênalti e gol contra dos outros jogos; o gol do jogador (Tiago Serra) não; o F8 do fim
        Assert.Equal(new[] { "Rui Matos", "Diogo Lopes", "Tomás Reyes" }, Cartoes(c));
        Assert.Equal(3, Sons(c).Length);

        var telas = Telas(c);
        Assert.Equal(2, telas.Count);
        // siglas, placar depois e antes (o que rolou para fora), artilheiro, marca e minuto
        Assert.Equal(new[] { "ROUND 12", "Liga Exemplo", "POR", "1", "0", "-", "0", "SER", "SER", "Rui Matos", "PEN", "31'", "GOAL" },
            Rotulos(telas[0]));
        Assert.Equal(new[] { "ROUND 12", "Liga Exemplo", "ATC", "ATC", "0", "-", "1", "0", "UNI", "Diogo Lopes", "OG", "58'", "GOAL" },
            Rotulos(telas[1]));
        Assert.Contains(telas[1], l => l.Contains("Label#matchday-text \"1\"") && l.Contains(" bg #FF0000FF "));
    }

    // ---------------- 3. tabela ao vivo ----------------

    [Fact]
    public void TabelaDepoisDoCartaoSobeOArtilheiro()
    {
        JsonObject[] Passos() => Despejos(9, 13, 0.25).Prepend(Teclas(1, "f8")).ToArray();
        var c = Hospedeiro.Rodar(Hospedeiro.Vazio(14, Passos()));

        var tabelas = Telas(c).Select(Tabela).Where(t => t.Length > 0).ToList();
        Assert.True(tabelas.Count >= 8, "a tabela nao ficou na tela");
        Assert.All(tabelas, t => Assert.Equal(8, t.Length));
        // HAR (quem marcou) entra no 6º lugar de antes do gol e sobe ao 4º, sem nunca descer
        var lugares = tabelas.Select(t => Array.IndexOf(t, "HAR") + 1).ToList();
        Assert.Equal(6, lugares[0]);
        Assert.Equal(4, lugares[^1]);
        Assert.Equal(lugares.OrderByDescending(x => x), lugares);

        var sem = Hospedeiro.Rodar(Hospedeiro.Vazio(14, Passos()), "[General]\nShowLiveTable = false\n");
        Assert.Single(Cartoes(sem));
        Assert.All(Telas(sem), t => Assert.Empty(Tabela(t)));

        // a skin com lugar próprio: o cartão no canto de cima à direita, a tabela no de cima à esquerda
        // (sem "x", a margem da configuração)
        var lugar = Hospedeiro.Rodar(Hospedeiro.Vazio(14, Teclas(1, "f8"), Despejo(3), Despejo(11)), preparar: pasta =>
        {
            using var pak = ZipFile.Open(Path.Combine(pasta, "matchday.pak"), ZipArchiveMode.Update);
            var entrada = pak.GetEntry("skins/_generic/skin.json");
            JsonObject skin;
            using (var r = new StreamReader(entrada.Open())) skin = JsonNode.Parse(r.ReadToEnd()).AsObject();
            entrada.Delete();
            skin["place"] = JsonNode.Parse("""{"card":{"anchor":"tr","x":30,"y":50},"table":{"anchor":"tl","y":40}}""");
            using var w = new StreamWriter(pak.CreateEntry("skins/_generic/skin.json").Open());
            w.Write(skin.ToJsonString());
        });
        Assert.Equal(new[] { "[1487,50 403x109]", "[40,40 317x206]" },
            Telas(lugar).Select(t => Regex.Match(t[4], @"^ {6}VisualElement (\[[^\]]*\])").Groups[1].Value));
    }

    // ---------------- 4. mata-mata ----------------

    [Fact]
    public void MataMataMostraOConfrontoSemTabela()
    {
        // o segundo F8 troca a amostra da liga pela do jogo de volta
        var passos = Despejos(10, 14, 0.25).Concat(Despejos(15, 19, 1)).Prepend(Teclas(1.5, "f8")).Prepend(Teclas(1, "f8"));
        var c = Hospedeiro.Rodar(Hospedeiro.Vazio(19, passos.ToArray()));

        Assert.Equal(new[] { "Tomás Reyes", "Daniel Okafor" }, Cartoes(c));
        var telas = Telas(c).Select(Rotulos).ToList();
        var confronto = telas.Where(r => r.Contains("AGG")).ToList();
        Assert.NotEmpty(confronto);
        Assert.All(confronto, r => Assert.Contains("SEMI-FINAL · 2ND LEG", r));
        Assert.All(confronto, r => Assert.Contains("2 - 0", r));
        Assert.All(confronto, r => Assert.Contains("1ST LEG: KIN 2-1 WES", r));
        // agregado e situação de antes para depois do gol
        var estados = confronto.Select(r => r[Array.IndexOf(r, "AGG") + 1] + " | " + r[Array.IndexOf(r, "AGG") + 3])
            .Distinct().ToArray();
        Assert.Equal(new[] { "2 - 2 | LEVEL ON AGGREGATE", "3 - 2 | WESTFIELD THROUGH" }, estados);
        Assert.All(Telas(c), t => Assert.Empty(Tabela(t)));
        Assert.DoesNotContain("AGG", telas[^1]);   // o confronto saiu e nada veio depois
    }

    // ---------------- 6. F8 ----------------

    [Fact]
    public void F8TocaAsAmostrasEmVolta()
    {
        var cenario = Hospedeiro.Vazio(4, Teclas(1, "f8"), Teclas(2, "f8"), Teclas(3, "f8"));
        var c = Hospedeiro.Rodar(cenario);

        // só o matchday.pak vai para a pasta da rodada: as amostras saem dele
        Assert.Equal(new[] { "1_league.json", "2_cup_second_leg.json", "1_league.json" },
            c.Linhas("tocando o gol de exemplo").Select(l => l.Split(' ')[^1].Trim()));
        Assert.Equal(new[] { "Tomás Reyes", "Daniel Okafor", "Tomás Reyes" }, Cartoes(c));

        var sem = Hospedeiro.Rodar(Hospedeiro.Vazio(4, Teclas(1, "f8")), "[General]\nTestKey = false\n");
        Assert.Empty(sem.Linhas("tocando o gol de exemplo"));
        Assert.Empty(Cartoes(sem));
    }

    // ---------------- 8. demonstração ----------------

    [Fact]
    public void DemoAlternaJogadoresEParaNaSegundaVez()
    {
        // liga e para quatro vezes (quatro sorteios), liga de novo e deixa tocar, depois para
        var v = new[] { "ctrl", "shift", "v" };
        var passos = Enumerable.Range(0, 9).Select(i => Teclas(1 + 0.2 * i, v)).Append(Teclas(14.5, v)).Append(Despejo(15.5)).ToArray();
        var c = Hospedeiro.Rodar(Hospedeiro.Vazio(16, passos), "[Demo]\nDemoKey = true\n");

        string Jogador(string a) => a[..a.LastIndexOf('_')];
        var sorteios = c.Linhas("demonstracao: ").Select(l => Regex.Match(l, @"\((.*)\)").Groups[1].Value.Split(", ")).ToList();
        Assert.Equal(5, sorteios.Count);
        foreach (var s in sorteios)
        {
            Assert.Equal(new[] { "okafor_1", "okafor_2", "reyes_1", "reyes_2" }, s.Order());
            for (int i = 1; i < s.Length; i++) Assert.NotEqual(Jogador(s[i - 1]), Jogador(s[i]));
        }
        // os cartões seguem o último sorteio
        var cartoes = Cartoes(c);
        Assert.InRange(cartoes.Length, 2, 4);
        for (int i = 0; i < cartoes.Length; i++) Assert.Contains(Jogador(sorteios[^1][i]), cartoes[i], StringComparison.OrdinalIgnoreCase);
        // apertar de novo para: nenhum cartão depois da última parada
        Assert.Equal(5, c.Linhas("demonstracao parada").Length);
        Assert.True(c.Saida.LastIndexOf("mostrando gol") < c.Saida.LastIndexOf("demonstracao parada"));
        Assert.Empty(Rotulos(Assert.Single(Telas(c))));   // e o cartão que tocava saiu da tela

        var desligada = Hospedeiro.Rodar(Hospedeiro.Vazio(3, Teclas(1, v)));
        Assert.Empty(desligada.Linhas("demonstracao"));
        Assert.Empty(Cartoes(desligada));
    }

    // ---------------- 9. som do gol ----------------

    [Fact]
    public void SomDoGolUmaVezNoVolumeEscolhido()
    {
        // o cartão fica até ~9.6 s: um som só nele todo
        var c = Hospedeiro.Rodar(Hospedeiro.Vazio(10, Teclas(1, "f8")), "[Audio]\nGoalSound = Boletim\nGoalVolume = 55\n");
        Assert.Single(Cartoes(c));
        Assert.Contains("[audio] Boletim volume 0.55 ", Assert.Single(Sons(c)));

        foreach (var cfg in new[] { "[Audio]\nGoalSound = Off\n", "[Audio]\nGoalSound = Boletim\nGoalVolume = 0\n" })
        {
            var mudo = Hospedeiro.Rodar(Hospedeiro.Vazio(10, Teclas(1, "f8")), cfg);
            Assert.Single(Cartoes(mudo));
            Assert.Empty(Sons(mudo));
            // mudo por escolha, não por um audio/Off.wav que falta
            Assert.All(mudo.Linhas("[Warning"), l => Assert.Contains("pasta graphics nao encontrada", l));
        }
    }
}
