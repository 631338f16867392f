using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

namespace Matchday.Testes;

/// <summary>
/// Os trabalhos da tela, da pré-carga, dos gráficos, do PerformanceLog e do atualizador, pelo host.
/// Cada corrida roda uma vez (Lazy) e serve aos testes que cabem nela.
/// </summary>
public class TrabalhosTela
{
    const string Desempenho = "[Debug]\nPerformanceLog = true\n";
    const string Placar = "Match.MatchLatestScores.";

    // A rodada do exemplo com a pasta graphics dos testes (tests/data/graphics), PerformanceLog ligado
    // e uma tela a mais no segundo cartão (61 s).
    static readonly Lazy<Corrida> ComGraficos = new(() =>
    {
        var c = Hospedeiro.Exemplo();
        c["graphics"] = Path.Combine(AppContext.BaseDirectory, "data", "graphics");
        c["end"] = 65;
        Passos(c, p => p["at"].GetValue<double>() < 78, Hospedeiro.Passo(61, "dump", true));
        return Hospedeiro.Rodar(c, Desempenho);
    });

    // Dois gols juntos (26 s) e a tabela mudando (27 s): um cartão na tela e outro na fila quando o
    // jogador sai da tela da partida (32 s); gol fora dela (35 s); volta (40 s) antes de assistir, gol
    // (42 s); assiste (44 s) e outro gol (45 s);
    // a rodada some (72 s) e o jogo segue falando (80 s, 90 s).
    // PerformanceLog ligado só pelo resumo dos 60 s, que conta os gols do motor (herdados).
    static readonly Lazy<Corrida> Vigiada = new(() =>
    {
        var c = Hospedeiro.Exemplo();
        c["end"] = 101;
        Passos(c, p => p["at"].GetValue<double>() is 26.0 or 27.0,
            Mudar(26, Placar + "2.AwayScore", 1),
            Mudar(32, "Navigation.CurrentPanel", "Inbox"),
            Mudar(35, Placar + "1.HomeScore", 2),
            Mudar(40, "Navigation.CurrentPanel", "Match"), Mudar(40, "Match.MatchClientStatus", "PreMatch"),
            Mudar(42, Placar + "1.HomeScore", 3),
            Mudar(44, "Match.MatchClientStatus", "WatchingMatch"),
            Mudar(45, Placar + "2.AwayScore", 2),
            Mudar(72, "Match.MatchLatestScores", new JsonArray()),
            Mudar(80, "Match.MatchLiveLeagueTable.0.LeaguePoints", 26),
            Mudar(90, "Match.MatchLiveLeagueTable.0.LeaguePoints", 27));
        return Hospedeiro.Rodar(c, Desempenho);
    });

    // O exemplo com um servidor de atualização em 127.0.0.1 e 21 s reais de espera no começo
    // (o atualizador olha 20 s depois de carregar); PerformanceLog desligado (o padrão).
    static readonly Lazy<(Corrida Corrida, List<string> Pedidos)> Atualizacao = new(() =>
    {
        var zip = ZipComDll();
        var pedidos = new List<string>();
        int porta;
        using (var t = new TcpListener(IPAddress.Loopback, 0)) { t.Start(); porta = ((IPEndPoint)t.LocalEndpoint).Port; t.Stop(); }
        string @base = $"http://127.0.0.1:{porta}/";
        using var http = new HttpListener();
        http.Prefixes.Add(@base);
        http.Start();
        var manifesto = new JsonObject
        {
            ["versao"] = "9.9.9", ["url"] = @base + "matchday.zip",
            ["sha256"] = Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant(),
            ["assinatura"] = Convert.ToBase64String(new byte[64]), // não é assinatura de chave nenhuma
            ["tamanho_bytes"] = zip.Length,
        }.ToJsonString();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await http.GetContextAsync(); } catch { return; }
                lock (pedidos) pedidos.Add(ctx.Request.Url.AbsolutePath);
                var corpo = ctx.Request.Url.AbsolutePath == "/latest.json" ? Encoding.UTF8.GetBytes(manifesto) : zip;
                ctx.Response.ContentLength64 = corpo.Length;
                ctx.Response.OutputStream.Write(corpo);
                ctx.Response.Close();
            }
        });
        var c = Hospedeiro.Exemplo();
        c["end"] = 65;
        Passos(c, p => p["at"].GetValue<double>() < 78 && p["wait"] == null, Hospedeiro.Passo(2, "wait", 21));
        var corrida = Hospedeiro.Rodar(c, ambiente: new Dictionary<string, string> { [Hospedeiro.Atualizacao] = @base });
        http.Stop();
        lock (pedidos) return (corrida, pedidos.ToList());
    });

    [Fact]
    public void SairDaTelaDaPartidaEncerraOsCartoesEVoltarTrocaOMotor()
    {
        var c = Vigiada.Value;
        // Na tela da partida, um dos dois gols vira cartão e o outro espera na fila.
        var cartoes = c.Linhas("mostrando gol");
        Assert.Equal(2, cartoes.Length);
        Assert.True(Em(cartoes[0]) < 32 && cartoes[0].Contains("(1 na fila"), cartoes[0]);
        // Sair da tela encerra o cartão e descarta a fila; o gol fora dela não vira cartão.
        Assert.Equal(32.05, Em(Assert.Single(c.Linhas("fila de gols descartada: 1 gol(s) sem card"))), 3);
        Assert.Single(c.Linhas("avisos de gol encerrados (saiu da tela da partida)"));
        Assert.Single(c.Linhas("gol sem card: POR 2-0 SER (tela Inbox"));
        // Voltar à tela da partida troca o motor, herdando: o resumo dos 60 s conta os 2 gols do motor
        // velho e o do novo. Na tela, sem assistir ainda, gol não vira cartão; assistindo, vira.
        Assert.Equal(40.05, Em(Assert.Single(c.Linhas("motor de gols ligado (partida nova (Match))"))), 3);
        Assert.Single(c.Linhas("gol sem card: POR 3-0 SER (tela Match, assistindo False"));
        Assert.True(Em(cartoes[1]) > 45, cartoes[1]);
        Assert.EndsWith("3 partidas, tabela 6, 3 gols", Assert.Single(c.Linhas("desempenho (60 s)")).TrimEnd());
        // A rodada some e o jogo segue mandando avisos: 30 s depois, recomeço sem herdar.
        Assert.Single(c.Linhas("avisos de gol encerrados (rodada indisponível)"));
        Assert.Single(c.Linhas("motor de gols ligado (sem partidas do jogo ha 30 s)"));
    }

    [Fact]
    public void CtrlShiftDPosicionaOCartaoEGravaPosicaoESom()
    {
        // Lugares tirados da tela em 1,2 s (Left 40, Bottom 250, Size 0.72 em 1920x1080): o cartão em
        // [40,721 403x109], a opção Boletim em [179,626 124x19] e o trilho do volume em [57,695 370x4].
        var d = new[] { "ctrl", "shift", "d" };
        var c = Hospedeiro.Rodar(Hospedeiro.Vazio(13,
            Teclas(1, d), Hospedeiro.Passo(1.2, "dump", true),
            Ponto(2, "down", 241, 635), Ponto(2.05, "up", 241, 635),
            Ponto(3, "down", 242, 697), Ponto(3.1, "move", 353, 697), Ponto(3.2, "up", 353, 697),
            Ponto(4, "down", 200, 770), Ponto(4.1, "move", 300.4, 149.6), Ponto(4.2, "up", 300.4, 149.6),
            Ponto(4.5, "wheel", 1000, 900), Hospedeiro.Passo(12, "dump", true),
            Teclas(12.5, d)));
        Assert.Single(c.Linhas("posicionar: ligado (Left 40, Bottom 250, Size 0.72)"));
        // O primeiro gol de amostra, com o painel de som em cima do cartão.
        var antes = Tela(c, 1.2);
        var cartao = Caixa(antes, "#matchday-box [");
        Assert.Equal((40, 721, 403, 109), cartao);
        Assert.Contains(antes, l => l.Contains("\"Tomás Reyes\""));
        Assert.DoesNotContain(antes, l => l.Contains(" opacity "));
        var som = Caixa(antes, "\"GOAL SOUND\"");
        Assert.True(som.Y + som.H <= cartao.Y, $"painel {som} cartao {cartao}");
        // Clique no Boletim: escolhido e tocado; o volume arrastado até 80% vale ao soltar.
        Assert.Single(c.Linhas("[   2.00] [audio] Boletim volume 0.39"));
        Assert.Single(c.Linhas("[   3.20] [audio] Boletim volume 0.80"));
        // Arrastado 100,4 px para a direita e 620,4 px para cima, e a roda: o cartão segue fixo (11 s
        // depois), no lugar novo, e o painel desce para baixo dele, sem espaço em cima.
        var depois = Tela(c, 12);
        cartao = Caixa(depois, "#matchday-box [");
        Assert.Contains(depois, l => l.Contains("\"Tomás Reyes\""));
        Assert.DoesNotContain(depois, l => l.Contains(" opacity "));
        Assert.Equal((140, 105), (cartao.X, cartao.Y));
        som = Caixa(depois, "\"GOAL SOUND\"");
        Assert.True(som.Y >= cartao.Y + cartao.H, $"painel {som} cartao {cartao}");
        // Ctrl+Shift+D de novo grava pixels inteiros, o tamanho da roda, o som e o volume.
        Assert.Single(c.Linhas("posicionar: gravado (Left 140, Bottom 870, Size 0.69)"));
        Assert.Equal(new[] { "140", "870", "0.69", "Boletim", "80" },
            new[] { "Left", "Bottom", "Size", "GoalSound", "GoalVolume" }.Select(c.Config));
    }

    [Fact]
    public void PreCargaLevaFontesImagensEEscudosDaRodadaUmPorQuadro()
    {
        var c = ComGraficos.Value;
        // 2 fontes e 2 imagens da skin, 6 escudos da rodada.
        double t = Em(Assert.Single(c.Linhas("pre-carga: skin generic, 10 itens (6 escudos)")));
        // O escudo 101 (700x700, lento de carregar) é o quinto item: quatro quadros depois.
        Assert.Equal(t + 0.20, Em(Assert.Single(c.Linhas("lento: pre-carga escudo 101 "))), 3);
    }

    [Fact]
    public void GraficosDaPastaDoJogoEntramNoCartao()
    {
        var c = ComGraficos.Value;
        // Primeiro cartão (POR x SER, Rui Matos): escudo pelo nome, logo da competição, rosto da pasta
        // faces; SER sem escudo vira sigla.
        var tela = Tela(c, 33);
        foreach (var img in new[] { "image Matchday-103_club.png", "image Matchday-900_comp.png", "image Matchday-face_5031.png" })
            Assert.Contains(tela, l => l.Contains("#matchday-image [") && l.Contains(img));
        Assert.True(Sigla(tela, "SER"));
        // Segundo cartão (ATC x UNI): o escudo do 105 vem do registro do config.xml; UNI vira sigla.
        tela = Tela(c, 61);
        Assert.Contains(tela, l => l.Contains("#matchday-image [") && l.Contains("image Matchday-costa.png"));
        Assert.True(Sigla(tela, "UNI"));
    }

    [Fact]
    public void PerformanceLogMostraPassosLentosEResumoSoLigado()
    {
        // Ligado: o primeiro passo de um cartão (monta a skin toda) passa de 5 ms; o resumo sai em 60 s.
        var c = ComGraficos.Value;
        Assert.NotEmpty(c.Linhas("lento: gol na tela (passo) "));
        Assert.Equal(60.0, Em(Assert.Single(c.Linhas("desempenho (60 s): "))), 3);
        // Desligado, a mesma rodada com os mesmos cartões não escreve nem um nem outro.
        var d = Atualizacao.Value.Corrida;
        Assert.Equal(2, d.Linhas("mostrando gol").Length);
        Assert.Empty(d.Linhas("lento:"));
        Assert.Empty(d.Linhas("desempenho"));
    }

    [Fact]
    public void AtualizacaoNovaParaNaAssinaturaSemInstalarNada()
    {
        var (c, pedidos) = Atualizacao.Value;
        Assert.Single(c.Linhas("atualizacao 9.9.9 ignorada: assinatura nao confere"));
        // Só o manifesto foi pedido: o zip nem baixou, nada foi trocado.
        Assert.Equal(new[] { "/latest.json" }, pedidos);
        Assert.Empty(c.Linhas("instalada"));
        Assert.DoesNotContain(Directory.GetFiles(c.Pasta), f => f.EndsWith(".new") || f.EndsWith(".old"));
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Matchday.dll")),
            File.ReadAllBytes(Path.Combine(c.Pasta, "Matchday.dll")));
    }

    // --- ajudas ---

    /// <summary>Fica com os passos do cenário que passam no filtro e junta os novos.</summary>
    static void Passos(JsonObject c, Func<JsonNode, bool> manter, params JsonObject[] novos)
    {
        var lista = new JsonArray();
        foreach (var p in c["steps"].AsArray().Where(manter).ToList()) lista.Add(p.DeepClone());
        foreach (var p in novos) lista.Add(p);
        c["steps"] = lista;
    }

    static JsonObject Mudar(double em, string caminho, JsonNode valor)
        => new() { ["at"] = em, ["set"] = new JsonObject { [caminho] = valor } };

    static JsonObject Teclas(double em, string[] teclas) => Hospedeiro.Passo(em, "keys", new JsonArray(teclas.Select(t => (JsonNode)t).ToArray()));

    static JsonObject Ponto(double em, string tipo, double x, double y)
    {
        var p = Hospedeiro.Passo(em, tipo, new JsonArray(x, y));
        if (tipo == "wheel") p["delta"] = 1; // um passo para baixo
        return p;
    }

    /// <summary>O tempo simulado no começo da linha ("[  12.35] ...").</summary>
    static double Em(string linha) => double.Parse(linha[1..8], CultureInfo.InvariantCulture);

    /// <summary>As linhas da tela impressa no tempo dado (sem o log nem o som).</summary>
    static string[] Tela(Corrida c, double em)
    {
        var prefixo = string.Format(CultureInfo.InvariantCulture, "[{0,7:0.00}] ", em);
        return c.Saida.Split('\n').Where(l => l.StartsWith(prefixo) && !Regex.IsMatch(l[prefixo.Length..], @"^\[")).ToArray();
    }

    /// <summary>O worldBound arredondado da primeira linha da tela com o trecho.</summary>
    static (int X, int Y, int W, int H) Caixa(string[] tela, string trecho)
    {
        var m = Regex.Match(tela.First(l => l.Contains(trecho)), @"\[(-?\d+),(-?\d+) (\d+)x(\d+)\]");
        int N(int i) => int.Parse(m.Groups[i].Value);
        return (N(1), N(2), N(3), N(4));
    }

    /// <summary>Uma imagem sem textura com a sigla do time dentro: o escudo que faltou.</summary>
    static bool Sigla(string[] tela, string sigla) => tela.Skip(1).Where((l, i) =>
        l.Contains($"Label \"{sigla}\" [") && tela[i].Contains("#matchday-image [") && !tela[i].Contains("image Matchday-")).Any();

    /// <summary>Um zip que o atualizador instalaria (FMObretixMatchday/Matchday.dll), se chegasse a baixar.</summary>
    static byte[] ZipComDll()
    {
        var m = new MemoryStream();
        using (var z = new ZipArchive(m, ZipArchiveMode.Create, true))
        using (var s = z.CreateEntry("FMObretixMatchday/Matchday.dll").Open()) s.Write(Encoding.UTF8.GetBytes("dll nova"));
        return m.ToArray();
    }
}
