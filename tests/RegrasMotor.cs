using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using SI.Core;
using Xunit;
using Lista = Il2CppSystem.Collections.Generic.List<SI.Core.TypedValue>;

namespace Matchday.Testes;

/// <summary>
/// O motor de gols sobre os dados de mentira do jogo (uma rodada de três partidas e a tabela ao vivo),
/// o vigia da troca de motor, o atualizador e o registro de desempenho.
/// </summary>
public class RegrasMotor : IDisposable
{
    const BindingFlags Privado = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    readonly List<Dictionary<string, object>> _gols = new();
    int _encerrados;
    Motor _motor;

    public void Dispose() => _motor?.Desligar();

    // --- a rodada de mentira ---

    static Dictionary<string, object> Equipe(int id) => new()
    {
        ["UniqueId"] = id, ["Name"] = "Time " + id, ["AbbreviatedName"] = "T" + id,
        ["Club"] = new Dictionary<string, object> { ["UniqueId"] = id },
    };

    static Dictionary<string, object> Partida(int casa, int fora, int hs = 0, int @as = 0, bool humano = false) => new()
    {
        ["HomeTeam"] = Equipe(casa), ["AwayTeam"] = Equipe(fora), ["HomeScore"] = hs, ["AwayScore"] = @as,
        ["InvolvesHumanTeam"] = humano, ["GoalscorersString"] = "",
        ["Competition"] = new Dictionary<string, object> { ["UniqueId"] = 900, ["Name"] = "Liga" },
        ["HomeEventInfos"] = new List<object>(), ["AwayEventInfos"] = new List<object>(),
    };

    /// <summary>Os lances de um lado: tipo ("0" gol, "1" contra, "2" pênalti), minuto e id do jogador (nome "J&lt;id&gt;").</summary>
    static List<object> Lances(params (string Tipo, string Minuto, int Id)[] l) => l.Select(x => (object)new Dictionary<string, object>
    {
        ["EventType"] = x.Tipo, ["TimeString"] = x.Minuto,
        ["Player"] = new Dictionary<string, object> { ["UniqueId"] = x.Id, ["Name"] = "J" + x.Id, ["SquadNumber"] = 9 },
    }).ToList();

    static Dictionary<string, object> Linha(int pos, int id, int pts, int gf) => new()
    { ["TablePosition"] = pos, ["Team"] = Equipe(id), ["LeaguePoints"] = pts, ["LeagueGoalsFor"] = gf };

    /// <summary>
    /// Dados novos (101x102 é a partida do jogador; 103x104 começa 0-1) e um motor com AoGol e AoEncerrar anotando.
    /// </summary>
    void Ligar(string status = "WatchingMatch")
    {
        var m1 = Partida(103, 104, 0, 1);
        m1["AwayEventInfos"] = Lances(("0", "20'", 5041));
        Jogo.NovosDados(new Dictionary<string, object>
        {
            ["Match"] = new Dictionary<string, object>
            {
                ["MatchLatestScores"] = new List<object> { Partida(101, 102, humano: true), m1, Partida(105, 106) },
                ["MatchLiveLeagueTable"] = new List<object>
                {
                    Linha(1, 103, 25, 20), Linha(2, 101, 23, 18), Linha(3, 106, 23, 16),
                    Linha(4, 104, 16, 14), Linha(5, 102, 15, 12), Linha(6, 105, 8, 8),
                },
                ["MatchClientStatus"] = status,
            },
            ["Navigation"] = new Dictionary<string, object> { ["CurrentPanel"] = "Match" },
        });
        _ = Tela.NaPartida; // a Tela já leu o painel quando as partidas chegam
        Jogo.Dados.Pass();
        _motor = new Motor { AoGol = _gols.Add, AoEncerrar = () => _encerrados++ };
        Rodar(1);
    }

    static void Por(string caminho, object valor) => Jogo.Dados.SetValue(caminho, valor);

    /// <summary>Quadros de 0,05 s: o tempo, a passada dos dados do jogo e o Atualizar do motor.</summary>
    void Rodar(double segundos)
    {
        for (int i = 0; i < segundos / 0.05; i++)
        {
            UnityEngine.Time.unscaledTime += 0.05f;
            Jogo.Dados.Pass();
            _motor.Atualizar();
        }
    }

    static string S(Dictionary<string, object> g, string caminho) => Expr.Str(Expr.Valor(g, caminho));

    /// <summary>Um campo da linha de um time numa das tabelas do aviso (tableStart/Before/After).</summary>
    static string Celula(Dictionary<string, object> g, string tabela, string time, string campo)
        => ((List<object>)g[tabela]).Cast<Dictionary<string, object>>().First(r => (string)r["team.id"] == time)[campo] as string;

    // --- issue 5: o motor sobre o armazém de dados do jogo ---

    [Fact]
    public void GolDeOutraPartidaViraUmAvisoComMarcadorETabelas()
    {
        Ligar();
        Assert.Empty(_gols); // o 0-1 visto primeiro é só a base

        // Pênalti do mandante, e a tabela muda depois do gol.
        Por("Match.MatchLatestScores.1.HomeEventInfos", Lances(("2", "31'", 5031)));
        Por("Match.MatchLatestScores.1.HomeScore", 1);
        Rodar(1);
        Por("Match.MatchLiveLeagueTable.0.LeagueGoalsFor", 21);
        Por("Match.MatchLiveLeagueTable.0.LeaguePoints", 26);
        Rodar(9);
        var g = Assert.Single(_gols);
        Assert.Equal(("home", "103", "1", "1"), (S(g, "goal.side"), S(g, "goal.scoringTeam"), S(g, "match.hs"), S(g, "match.as")));
        Assert.Equal(("J5031", "pen", "31'"), (S(g, "goal.scorer.name"), S(g, "goal.scorer.kind"), S(g, "goal.scorer.minute")));
        Assert.Equal(("20", "21"), (Celula(g, "tableBefore", "103", "gf"), Celula(g, "tableAfter", "103", "gf")));

        // Gol contra: o visitante marca, o lance está na lista do mandante. Ao mesmo tempo, um placar
        // menor e um gol na partida do jogador, que não dão aviso.
        Por("Match.MatchLatestScores.2.HomeEventInfos", Lances(("1", "58'", 5051)));
        Por("Match.MatchLatestScores.2.AwayScore", 1);
        Por("Match.MatchLatestScores.1.HomeScore", 0);
        Por("Match.MatchLatestScores.0.HomeScore", 1);
        Rodar(10);
        Assert.Equal(2, _gols.Count);
        g = _gols[1];
        Assert.Equal(("away", "106", "J5051", "og"), (S(g, "goal.side"), S(g, "goal.scoringTeam"), S(g, "goal.scorer.name"), S(g, "goal.scorer.kind")));

        // A mesma lista de partidas (os mesmos itens numa lista nova) chegando de novo não muda nada.
        var atual = (TypedValue)typeof(SI.Bindable.Bindings).GetMethod("Resolve", Privado).Invoke(Jogo.Dados, new object[] { "Match.MatchLatestScores" });
        var antiga = (Lista)atual.Get();
        var nova = new Lista();
        for (int i = 0; i < antiga.Count; i++) nova.Add(antiga[i]);
        var valor = Activator.CreateInstance(typeof(TypedValue), Privado, null, new object[] { nova }, null);
        int nos = Jogo.Dados.NodeCount, vinculos = Jogo.Dados.BindingCount;
        Jogo.Saida();
        typeof(SI.Bindable.Bindings).GetMethod("Write", Privado).Invoke(Jogo.Dados, new[] { "Match.MatchLatestScores", valor });
        Rodar(10);
        Assert.DoesNotContain("rodada:", Jogo.Saida());
        Assert.Equal((2, nos, vinculos), (_gols.Count, Jogo.Dados.NodeCount, Jogo.Dados.BindingCount));

        // Desligar com um gol em leitura: nenhum vínculo nem nó fica (só o vínculo da Tela).
        Por("Match.MatchLatestScores.2.HomeScore", 1);
        Rodar(3);
        Assert.True(Jogo.Dados.NodeCount > nos);
        _motor.Desligar();
        _motor = null;
        Assert.Equal((1, 0), (Jogo.Dados.BindingCount, Jogo.Dados.NodeCount));
    }

    // --- issue 4: só na tela da partida, assistindo; sair encerra ---

    [Fact]
    public void MotorSoAvisaNaTelaDaPartidaAssistindoESairEncerra()
    {
        Ligar(status: "PreMatch");
        Por("Match.MatchLatestScores.2.HomeScore", 1);
        Rodar(10);
        Assert.Empty(_gols); // na tela da partida, mas sem assistir

        Por("Match.MatchClientStatus", "WatchingMatch");
        Rodar(1);
        Por("Match.MatchLatestScores.2.HomeScore", 2);
        Rodar(10);
        Assert.Single(_gols);

        // Gol em leitura e o jogador sai da tela: o aviso cai e os cards são encerrados.
        Por("Match.MatchLatestScores.2.AwayScore", 1);
        Rodar(3);
        Por("Navigation.CurrentPanel", "Inbox");
        Rodar(10);
        Assert.Equal((1, 1), (_gols.Count, _encerrados));

        // Fora da tela, ainda com WatchingMatch: nada.
        Por("Match.MatchLatestScores.2.AwayScore", 2);
        Rodar(10);
        Assert.Single(_gols);
    }

    [Fact]
    public void VigiaTrocaAoEntrarNaPartidaEComOJogoFalandoSemPartidas()
    {
        var v = new Vigia();
        (string, bool) nada = (null, false);
        Assert.Equal(nada, v.Passo(0, true, "Match", 0, 0, 0)); // a primeira chamada só anota
        Assert.Equal(nada, v.Passo(1, true, "Match", 0, 0, 0)); // já estava na partida
        Assert.Equal(nada, v.Passo(2, false, "Inbox", 0, 0, 0));
        Assert.Equal(("partida nova (Match)", true), v.Passo(3, true, "Match", 5, 0, 0));
        Assert.Equal(nada, v.Passo(34, true, "Match", 5, 0, 0));   // 30 s com o jogo calado
        Assert.Equal(nada, v.Passo(65, true, "Match", 9, 0, 1));   // o motor tem partida
        Assert.Equal(nada, v.Passo(96, true, "Match", 12, 3, 0));  // chegou placar
        Assert.Equal(nada, v.Passo(125, true, "Match", 14, 3, 0)); // menos de 30 s
        Assert.Equal(("sem partidas do jogo ha 30 s", false), v.Passo(127, true, "Match", 15, 3, 0));
        Assert.Equal(nada, v.Passo(128, true, "Match", 20, 3, 0)); // conta 30 s de novo
    }

    // --- issue 9: regras do motor ---

    [Fact]
    public void VariosGolsDeUmaVezUmAvisoCadaComMarcadoresDistintos()
    {
        Ligar();
        // Dois gols do mesmo lado de uma vez e, em outra partida, um gol sem lista de lances.
        Por("Match.MatchLatestScores.1.HomeEventInfos", Lances(("0", "10'", 5031), ("0", "12'", 5032)));
        Por("Match.MatchLatestScores.1.HomeScore", 2);
        Por("Match.MatchLatestScores.2.GoalscorersString", "J. Sete 3', J. Oito 40'");
        Por("Match.MatchLatestScores.2.AwayScore", 1);
        Rodar(10);
        Assert.Equal(3, _gols.Count);
        var marcadores = _gols.Select(g => S(g, "match.home.id") + " " + S(g, "match.hs") + "-" + S(g, "match.as") + " "
            + S(g, "goal.scorer.name") + " " + S(g, "goal.scorer.minute")).OrderBy(x => x);
        Assert.Equal(new[] { "103 1-1 J5031 10'", "103 2-1 J5032 12'", "105 0-1 J. Oito 40'" }, marcadores);
    }

    [Fact]
    public void TabelaAntesEhAUltimaFotoComMenosGolsERodadaNovaRecomecaOInicio()
    {
        Ligar();
        Por("Match.MatchLiveLeagueTable.2.LeaguePoints", 24); // outra partida mexe na tabela
        Rodar(1);
        Por("Match.MatchLiveLeagueTable.0.LeagueGoalsFor", 21); // a tabela já conta o gol antes do placar
        Rodar(1);
        Por("Match.MatchLatestScores.1.HomeScore", 1);
        Rodar(10);
        var g = Assert.Single(_gols);
        Assert.Equal(("20", "24"), (Celula(g, "tableBefore", "103", "gf"), Celula(g, "tableBefore", "106", "pts")));
        Assert.Equal(("21", "23"), (Celula(g, "tableAfter", "103", "gf"), Celula(g, "tableStart", "106", "pts")));

        // Rodada nova: a tabela do começo passa a ser a de agora.
        Por("Match.MatchLatestScores", new List<object> { Partida(103, 106), Partida(105, 104) });
        Rodar(2);
        Por("Match.MatchLatestScores.1.HomeScore", 1);
        Rodar(10);
        Assert.Equal(2, _gols.Count);
        Assert.Equal(("24", "21"), (Celula(_gols[1], "tableStart", "106", "pts"), Celula(_gols[1], "tableStart", "103", "gf")));
    }

    // --- issue 9: o atualizador ---

    [Fact]
    public async Task AtualizacaoInvalidaParaAntesDeBaixarComOMotivo()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var raiz = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}/";
        l.Stop();
        var pedidos = new List<string>();
        string manifesto = "";
        using var http = new HttpListener();
        http.Prefixes.Add(raiz);
        http.Start();
        _ = Task.Run(async () =>
        {
            try
            {
                while (http.IsListening)
                {
                    var c = await http.GetContextAsync();
                    lock (pedidos) pedidos.Add(c.Request.Url.AbsolutePath);
                    c.Response.StatusCode = c.Request.Url.AbsolutePath == "/base/latest.json" ? 200 : 404;
                    c.Response.OutputStream.Write(Encoding.UTF8.GetBytes(manifesto));
                    c.Response.Close();
                }
            }
            catch (HttpListenerException) { } // o servidor parou
            catch (ObjectDisposedException) { }
        });
        Jogo.Saida();
        const string Variavel = Hospedeiro.Atualizacao;
        var antes = Environment.GetEnvironmentVariable(Variavel);
        Environment.SetEnvironmentVariable(Variavel, raiz + "base");
        try
        {
            var casos = new (string Versao, string Sha, string Url, long Tamanho, string Motivo)[]
            {
                ("1.0.6", new string('a', 64), "base/plugin.zip", 1000, null), // nada novo
                ("9.0.1", "xyz", "base/plugin.zip", 1000, "sha256 invalido"),
                ("9.0.2", new string('A', 64), "based/plugin.zip", 1000, "endereco inesperado"),
                ("9.0.3", new string('a', 64), "base/plugin.zip", 62914561, "tamanho inesperado"),
                ("9.0.4", new string('a', 64), "base/plugin.zip", 1000, "assinatura nao confere"),
            };
            foreach (var c in casos)
            {
                manifesto = $"{{\"versao\":\"{c.Versao}\",\"url\":\"{raiz}{c.Url}\",\"sha256\":\"{c.Sha}\"," +
                    $"\"assinatura\":\"{Convert.ToBase64String(new byte[64])}\",\"tamanho_bytes\":{c.Tamanho}}}";
                var t = (Task)typeof(Atualizador).GetMethod("VerificarAsync", Privado).Invoke(null, null);
                await t;
                Assert.Null(t.GetType().GetProperty("Result").GetValue(t));
                var saida = Jogo.Saida();
                if (c.Motivo == null) Assert.DoesNotContain("atualizacao " + c.Versao, saida);
                else Assert.Contains($"atualizacao {c.Versao} ignorada: {c.Motivo}", saida);
            }
            lock (pedidos) Assert.All(pedidos, p => Assert.Equal("/base/latest.json", p)); // o zip nunca é pedido
        }
        finally { Environment.SetEnvironmentVariable(Variavel, antes); }
    }

    /// <summary>
    /// Uma cópia do plugin carregada à parte numa pasta temporária: o Atualizador dela tem essa pasta
    /// como a sua, e as DLLs deste teste ficam como estão.
    /// </summary>
    sealed class Copia : IDisposable
    {
        public readonly string Pasta = Directory.CreateTempSubdirectory("matchday-atualiza-").FullName;
        readonly AssemblyLoadContext _contexto = new("copia", isCollectible: true);
        readonly Type _atualizador;

        public Copia()
        {
            File.Copy(typeof(Plugin).Assembly.Location, Arq("Matchday.dll"));
            _atualizador = _contexto.LoadFromAssemblyPath(Arq("Matchday.dll")).GetType("Matchday.Atualizador");
            File.WriteAllText(Arq("matchday.pak"), "pak velho");
        }

        public string Arq(string nome) => Path.Combine(Pasta, nome);
        public string Ler(string nome) => File.ReadAllText(Arq(nome));

        public void Chamar(string metodo, params object[] args)
        {
            try { _atualizador.GetMethod(metodo, Privado | BindingFlags.Public).Invoke(null, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public void Instalar(params (string Nome, string Texto)[] arquivos)
        {
            var mem = new MemoryStream();
            using (var z = new ZipArchive(mem, ZipArchiveMode.Create, leaveOpen: true))
                foreach (var (nome, texto) in arquivos)
                    using (var s = z.CreateEntry("FMObretixMatchday/" + nome).Open()) s.Write(Encoding.UTF8.GetBytes(texto));
            Chamar("Instalar", mem.ToArray());
        }

        public void Dispose()
        {
            _contexto.Unload();
            Directory.Delete(Pasta, true);
        }
    }

    [Fact]
    public void InstalacaoTrocaDllEPakOuDesfazTudo()
    {
        using var c = new Copia();
        var dll = File.ReadAllBytes(c.Arq("Matchday.dll"));

        // Sem DLL no zip: nada muda.
        Assert.Throws<InvalidDataException>(() => c.Instalar(("matchday.pak", "pak novo")));
        Assert.Equal("pak velho", c.Ler("matchday.pak"));
        Assert.Empty(Directory.GetFiles(c.Pasta, "*.old"));

        // Troca a DLL e o pak e guarda os de antes em .old; o que está fora dos dois fica de fora.
        c.Instalar(("Matchday.dll", "dll nova"), ("matchday.pak", "pak novo"), ("leiame.txt", "x"));
        Assert.Equal(("dll nova", "pak novo", "pak velho"), (c.Ler("Matchday.dll"), c.Ler("matchday.pak"), c.Ler("matchday.pak.old")));
        Assert.Equal(dll, File.ReadAllBytes(c.Arq("Matchday.dll.old")));
        Assert.False(File.Exists(c.Arq("leiame.txt")));
        Assert.Empty(Directory.GetFiles(c.Pasta, "*.new"));

        // O pak não sai do lugar (uma pasta onde iria o .old dele): a DLL já trocada volta.
        File.Delete(c.Arq("matchday.pak.old"));
        Directory.CreateDirectory(c.Arq("matchday.pak.old"));
        Assert.ThrowsAny<IOException>(() => c.Instalar(("Matchday.dll", "dll 3"), ("matchday.pak", "pak 3")));
        Assert.Equal(("dll nova", "pak novo"), (c.Ler("Matchday.dll"), c.Ler("matchday.pak")));
        Assert.Empty(Directory.GetFiles(c.Pasta, "*.new"));
    }

    [Fact]
    public void SobrasSaemNoInicioEPastasSoltasSoComOPak()
    {
        using var c = new Copia();
        File.WriteAllText(c.Arq("Matchday.dll.old"), "");
        File.WriteAllText(c.Arq("matchday.pak.new"), "");
        c.Chamar("LimparSobras");
        Assert.Equal(new[] { "Matchday.dll", "matchday.pak" }, Directory.GetFiles(c.Pasta).Select(Path.GetFileName).Order());

        Directory.CreateDirectory(c.Arq("skins/generica"));
        Directory.CreateDirectory(c.Arq("samples"));
        File.Move(c.Arq("matchday.pak"), c.Arq("guardado"));
        c.Chamar("AplicarDados");
        Assert.True(Directory.Exists(c.Arq("skins/generica")) && Directory.Exists(c.Arq("samples"))); // sem pak, ficam
        File.Move(c.Arq("guardado"), c.Arq("matchday.pak"));
        c.Chamar("AplicarDados");
        Assert.Empty(Directory.GetDirectories(c.Pasta));
    }

    // --- issue 9: PerformanceLog ---

    [Fact]
    public void DesempenhoRegistraPassoLentoEResumoSoLigado()
    {
        Jogo.Saida();
        var proximo = typeof(Medidor).GetField("_proximo", Privado);
        var (ligadoAntes, proximoAntes) = (Plugin.CfgDiagnostico.Value, proximo.GetValue(null));
        long lento = Medidor.Agora() - System.Diagnostics.Stopwatch.Frequency / 100; // 10 ms atrás
        try
        {
            foreach (var ligado in new[] { false, true })
            {
                Plugin.CfgDiagnostico.Value = ligado;
                Medidor.Fim("passo rapido", Medidor.Agora());
                Medidor.Fim("passo lento", lento);
                Medidor.Callback(Medidor.Agora());
                float hora = (float)proximo.GetValue(null);
                Medidor.Resumo(hora - 1, "cedo");
                Medidor.Resumo(hora, "na hora");
                var s = Jogo.Saida();
                Assert.Equal(ligado, s.Contains("lento: passo lento"));
                Assert.Equal(ligado, s.Contains("desempenho (60 s): ") && s.Contains("na hora"));
                Assert.DoesNotContain("passo rapido", s);
                Assert.DoesNotContain("cedo", s);
            }
        }
        finally
        {
            Plugin.CfgDiagnostico.Value = ligadoAntes;
            proximo.SetValue(null, proximoAntes);
        }
    }
}
