// Stand-in for what runs the plugin in the host game: the plugin loader (BepInEx finds the
// [BepInPlugin] BasePlugin, creates it and calls Load), the engine's frame loop (time, each
// component's Update, the UI panel's layout, repaint and input) and the host game itself (the
// screen, its data tree served through the binding store, its graphics folder), all driven by a
// scenario file. Usage: dotnet run --project stubs/Host -- <scenario.json> [--bepinex DIR]
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using SI.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0 || args[0].StartsWith("--"))
        {
            Console.Error.WriteLine("usage: Host <scenario.json> [--bepinex DIR]");
            return 2;
        }
        string cenario = Path.GetFullPath(args[0]);
        int b = Array.IndexOf(args, "--bepinex");
        string raiz = Path.GetFullPath(b > 0 && b + 1 < args.Length ? args[b + 1] : "BepInEx");
        using var doc = JsonDocument.Parse(File.ReadAllText(cenario));
        var s = doc.RootElement;
        string pasta = Path.GetDirectoryName(cenario);

        // Every line printed from here on starts with the simulated time.
        Console.SetOut(new ComTempo(Console.Out));

        // The game's screen: one UI document whose panel has the scenario's size.
        var tela = s.TryGetProperty("screen", out var sc) ? sc : default;
        var ui = new GameObject("UIDocument").AddComponent<UIDocument>();
        ui.CreatePanel(tela.ValueKind == JsonValueKind.Array ? tela[0].GetSingle() : 1920f,
            tela.ValueKind == JsonValueKind.Array ? tela[1].GetSingle() : 1080f);
        var painel = (Panel)ui.rootVisualElement.panel;
        Keyboard.current = new Keyboard();

        // The loader: paths from DIR, then the plugin type of the plugin's assembly, created and loaded.
        Paths.SetRoot(raiz);
        var tipo = typeof(Matchday.Plugin).Assembly.GetTypes()
            .First(t => typeof(BasePlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
        Console.WriteLine($"[host] loader: {tipo.FullName} from {Path.GetDirectoryName(tipo.Assembly.Location)}, BepInEx {raiz}");
        ((BasePlugin)Activator.CreateInstance(tipo)).Load();

        double passo = Num(s, "step", 0.05), fim = Num(s, "end", 60), dadosEm = Num(s, "dataAt", 1);
        var etapas = s.TryGetProperty("steps", out var st)
            ? st.EnumerateArray().OrderBy(e => Num(e, "at", 0)).ToList() : new List<JsonElement>();
        BindingSubsystem dados = null;
        int proxima = 0;
        for (long n = 1; n * passo <= fim + 1e-9; n++)
        {
            double t = n * passo;
            Time.unscaledTime = (float)t;
            // The game: its data system appears after a while, with the data tree and the graphics folder.
            if (dados == null && t >= dadosEm) dados = Aparecer(s, pasta);
            // The engine: the data store's pass, each component's Update, layout and repaint.
            dados?.Pass();
            foreach (var mb in GameObject.Behaviours())
                if (mb.isActiveAndEnabled)
                    try { mb.RunUpdate(); }
                    catch (Exception e) { Console.WriteLine("[Error  :Engine] " + (e.InnerException ?? e)); }
            painel.Layout();
            painel.Repaint();
            Keyboard.current.EndFrame();
            // The frame's input and the scenario's other steps due by now.
            while (proxima < etapas.Count && Num(etapas[proxima], "at", 0) <= t + 1e-9)
                Etapa(etapas[proxima++], dados, painel);
        }
        Console.Out.Flush();
        return 0;
    }

    static BindingSubsystem Aparecer(JsonElement s, string pasta)
    {
        var dados = new BindingSubsystem();
        GameSubsystems.Register(dados);
        if (s.TryGetProperty("data", out var arvore))
            foreach (var p in arvore.EnumerateObject()) dados.SetValue(p.Name, Simples(p.Value));
        Console.WriteLine("[host] game data system registered");
        if (s.TryGetProperty("graphics", out var g))
        {
            string caminho = Path.GetFullPath(Path.Combine(pasta, g.GetString()));
            Console.WriteLine("[host] game registers its graphics folder " + caminho);
            new ResourcesSubsystem().ApplyLocalPathScan(new ResourcesSubsystem.LocalPathRegistration { Path = caminho });
        }
        return dados;
    }

    static void Etapa(JsonElement e, BindingSubsystem dados, Panel painel)
    {
        Console.WriteLine("[host] " + JsonSerializer.Serialize(e, Compacto));
        if (e.TryGetProperty("set", out var set))
        {
            if (dados == null) throw new InvalidOperationException("'set' before the data system exists (dataAt)");
            // Either "set": path with "value", or "set": { path: value, ... }.
            if (set.ValueKind == JsonValueKind.String) dados.SetValue(set.GetString(), Simples(e.GetProperty("value")));
            else foreach (var p in set.EnumerateObject()) dados.SetValue(p.Name, Simples(p.Value));
        }
        if (e.TryGetProperty("keys", out var k)) Keyboard.current.Press(k.EnumerateArray().Select(x => x.GetString()).ToList());
        if (e.TryGetProperty("down", out var d)) painel.PointerDown(Ponto(d));
        if (e.TryGetProperty("move", out var m)) painel.PointerMove(Ponto(m));
        if (e.TryGetProperty("up", out var u)) painel.PointerUp(Ponto(u));
        if (e.TryGetProperty("wheel", out var w)) painel.Wheel(Ponto(w), (float)Num(e, "delta", 1));
        if (e.TryGetProperty("wait", out var espera)) Thread.Sleep(TimeSpan.FromSeconds(espera.GetDouble()));
        if (e.TryGetProperty("dump", out var dump) && dump.ValueKind != JsonValueKind.False)
            Console.WriteLine(painel.Dump().TrimEnd());
    }

    static readonly JsonSerializerOptions Compacto = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    static Vector2 Ponto(JsonElement p) => new(p[0].GetSingle(), p[1].GetSingle());

    static double Num(JsonElement e, string nome, double padrao)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(nome, out var v) ? v.GetDouble() : padrao;

    /// <summary>JSON to the store's plain shapes: record, list, text, number, bool, null.</summary>
    static object Simples(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object => e.EnumerateObject().ToDictionary(p => p.Name, p => Simples(p.Value)),
        JsonValueKind.Array => e.EnumerateArray().Select(Simples).ToList(),
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };

    /// <summary>Console output with the simulated time in front of each line.</summary>
    sealed class ComTempo(TextWriter saida) : TextWriter
    {
        bool _inicio = true;
        public override Encoding Encoding => saida.Encoding;

        public override void Write(char c) => Write(c.ToString());
        public override void Write(char[] b, int i, int n) => Write(new string(b, i, n));
        public override void WriteLine(string texto) => Write(texto + "\n");

        public override void Write(string texto)
        {
            if (string.IsNullOrEmpty(texto)) return;
            lock (this)
            {
                var sb = new StringBuilder();
                foreach (char c in texto)
                {
                    if (_inicio) sb.Append(string.Format(CultureInfo.InvariantCulture, "[{0,7:0.00}] ", Time.unscaledTime));
                    _inicio = c == '\n';
                    sb.Append(c);
                }
                saida.Write(sb.ToString());
            }
        }

        public override void Flush() => saida.Flush();
    }
}
