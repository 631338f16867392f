using System.Diagnostics;
using System.Text.Json.Nodes;
using BepInEx;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

// Os testes dividem o estado estático do plugin: um de cada vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Matchday.Testes;

/// <summary>Uma rodada do host: o que ele imprimiu e a pasta dela (o plugin, BepInEx/config).</summary>
internal sealed record Corrida(string Saida, string Pasta)
{
    public string Cfg => Path.Combine(Pasta, "BepInEx", "config", Plugin.Guid + ".cfg");
    public string[] Linhas(string trecho) => Saida.Split('\n').Where(l => l.Contains(trecho)).ToArray();
    /// <summary>O valor gravado de uma chave do .cfg.</summary>
    public string Config(string chave) => File.ReadLines(Cfg).Select(l => l.Split('=', 2))
        .Where(p => p.Length == 2 && p[0].Trim() == chave).Select(p => p[1].Trim()).LastOrDefault();
}

/// <summary>
/// Roda o host (carregador, motor gráfico e jogo de mentira) num processo à parte, com uma cópia
/// própria da pasta do plugin: cada rodada começa do zero, como o jogo aberto de novo.
/// </summary>
internal static class Hospedeiro
{
    static readonly string[] Arquivos =
        { "Host.dll", "Host.deps.json", "Host.runtimeconfig.json", "Matchday.dll", "matchday.pak", "0Harmony.dll",
          "BepInEx.dll", "Game.dll", "UnityEngine.dll", "StbImageSharp.dll" };

    /// <summary>O atualizador de cada rodada fala só com esta máquina (uma porta fechada), nunca com a base de produção.</summary>
    public const string Atualizacao = "FMOBRETIXMATCHDAY_UPDATE_BASE", Local = "http://127.0.0.1:9/";

    public static string Repo
    {
        get
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "Matchday.slnx"))) d = d.Parent;
            return d.FullName;
        }
    }

    /// <summary>O cenário de exemplo do host (stubs/Host/example), para os testes mexerem.</summary>
    public static JsonObject Exemplo() =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(Repo, "stubs", "Host", "example", "scenario.json"))).AsObject();

    /// <summary>Um cenário sem dados do jogo: só a tela e os passos.</summary>
    public static JsonObject Vazio(double fim, params JsonObject[] passos) =>
        new() { ["screen"] = new JsonArray(1920, 1080), ["step"] = 0.05, ["end"] = fim, ["dataAt"] = 1e9, ["steps"] = new JsonArray(passos) };

    public static JsonObject Passo(double em, string chave, JsonNode valor) => new() { ["at"] = em, [chave] = valor };

    /// <summary>Roda o cenário; cfg são linhas "[Secao]"/"Chave = valor" gravadas antes de carregar;
    /// preparar mexe na pasta do plugin antes da carga.</summary>
    public static Corrida Rodar(JsonObject cenario, string cfg = null, IDictionary<string, string> ambiente = null,
        Action<string> preparar = null)
    {
        var pasta = Directory.CreateTempSubdirectory("matchday-").FullName;
        foreach (var a in Arquivos) File.Copy(Path.Combine(AppContext.BaseDirectory, a), Path.Combine(pasta, a));
        preparar?.Invoke(pasta);
        if (cenario["graphics"] is JsonValue g)
            cenario["graphics"] = Path.Combine(Repo, "stubs", "Host", "example", g.GetValue<string>());
        var arq = Path.Combine(pasta, "cenario.json");
        File.WriteAllText(arq, cenario.ToJsonString());
        if (cfg != null)
        {
            Directory.CreateDirectory(Path.Combine(pasta, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(pasta, "BepInEx", "config", Plugin.Guid + ".cfg"), cfg);
        }
        var pi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = pasta };
        foreach (var a in new[] { Path.Combine(pasta, "Host.dll"), arq, "--bepinex", Path.Combine(pasta, "BepInEx") }) pi.ArgumentList.Add(a);
        pi.Environment[Atualizacao] = Local;
        foreach (var (k, v) in ambiente ?? new Dictionary<string, string>()) pi.Environment[k] = v;
        using var p = Process.Start(pi);
        var erro = p.StandardError.ReadToEndAsync();
        var saida = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(120_000), "o host nao terminou");
        Assert.True(p.ExitCode == 0, "o host saiu com " + p.ExitCode + ": " + erro.Result + saida);
        return new Corrida(saida + erro.Result, pasta);
    }
}

/// <summary>
/// O plugin carregado neste processo, uma vez, como o carregador faz; Quadros faz a parte do motor
/// gráfico (tempo, dados do jogo, Update dos componentes, layout e pintura).
/// </summary>
internal static class Jogo
{
    public static readonly string Pasta = Directory.CreateTempSubdirectory("matchday-bep-").FullName;
    public static readonly Panel Painel;
    public static BindingSubsystem Dados;
    static readonly StringWriter Log = new();

    static Jogo()
    {
        var ui = new GameObject("UIDocument").AddComponent<UIDocument>();
        Painel = ui.CreatePanel(1920, 1080);
        UnityEngine.InputSystem.Keyboard.current = new UnityEngine.InputSystem.Keyboard();
        Paths.SetRoot(Pasta);
        Environment.SetEnvironmentVariable(Hospedeiro.Atualizacao, Hospedeiro.Local);
        Console.SetOut(TextWriter.Synchronized(Log));
        new Plugin().Load();
    }

    /// <summary>Garante o plugin carregado e devolve o que saiu no console desde a última vez.</summary>
    public static string Saida()
    {
        lock (Log) { var s = Log.ToString(); Log.GetStringBuilder().Clear(); return s; }
    }

    /// <summary>Registra um sistema de dados do jogo novo, com a árvore dada (caminho de topo -> valor).</summary>
    public static BindingSubsystem NovosDados(IDictionary<string, object> arvore)
    {
        Saida();
        Dados = new BindingSubsystem();
        foreach (var (k, v) in arvore) Dados.SetValue(k, v);
        GameSubsystems.Register(Dados);
        return Dados;
    }

    /// <summary>n quadros de passo segundos; com componentes, também o Update do Monitor.</summary>
    public static void Quadros(int n, float passo = 0.05f, bool componentes = false)
    {
        Saida();
        for (int i = 0; i < n; i++)
        {
            Time.unscaledTime += passo;
            Dados?.Pass();
            if (componentes) foreach (var b in GameObject.Behaviours()) b.RunUpdate();
            Painel.Layout();
            Painel.Repaint();
        }
    }
}
