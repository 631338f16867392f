namespace Matchday;

/// <summary>
/// Demonstração: solta, um por vez, os gols de exemplo de samples/demo,
/// embaralhados e alternando jogadores.
/// </summary>
internal static class Demo
{
    // quantos gols soltar numa demonstração
    private const int Quantos = 12;
    private const float Intervalo = 1.2f; // segundos entre um e outro

    private static readonly Random Sorteio = new();
    private static readonly Queue<string> Fila = new();
    private static float _proximo;
    private static bool _tocando; // ainda gols na tela ou na fila

    public static bool Ativo => Fila.Count > 0 || _tocando;

    public static void Alternar()
    {
        if (Ativo) Parar();
        else Iniciar();
    }

    private static void Iniciar()
    {
        var candidatos = Pacote.Listar("samples/demo", ".json");
        if (candidatos.Count == 0)
        {
            Plugin.Aviso("demonstracao: nenhum gol em samples/demo");
            return;
        }

        // embaralha e evita dois gols seguidos do mesmo jogador
        var resto = candidatos.OrderBy(_ => Sorteio.Next()).ToList();
        string? anterior = null;
        var escolhidos = new List<string>();
        while (escolhidos.Count < Quantos && resto.Count > 0)
        {
            var i = resto.FindIndex(a => Jogador(a) != anterior);
            if (i < 0) i = 0; // só sobrou o mesmo jogador
            escolhidos.Add(resto[i]);
            anterior = Jogador(resto[i]);
            resto.RemoveAt(i);
        }

        foreach (var a in escolhidos) Fila.Enqueue(a);

        // para o que estiver tocando e solta o primeiro em meio segundo
        if (Mostrador.Tocando) Mostrador.Parar();
        _proximo = UnityEngine.Time.unscaledTime + 0.5f;

        Plugin.Info($"demonstracao: {escolhidos.Count} gols ({string.Join(", ", escolhidos.Select(Path.GetFileNameWithoutExtension))})");
    }

    public static void Parar()
    {
        Fila.Clear();
        _tocando = false;
        Mostrador.Parar();
        Plugin.Info("demonstracao parada");
    }

    // O nome do arquivo sem o último "_..."
    internal static string Jogador(string a)
    {
        var nome = Path.GetFileNameWithoutExtension(a);
        var i = nome.LastIndexOf('_');
        return i > 0 ? nome[..i] : nome;
    }

    /// <summary>
    /// chamado toda frame: quando o mostrador está livre e passou o
    /// intervalo, solta o próximo gol da fila.
    /// </summary>
    public static void Atualizar()
    {
        if (!Ativo) return;
        if (!Mostrador.Livre) { _proximo = UnityEngine.Time.unscaledTime + Intervalo; return; }
        if (UnityEngine.Time.unscaledTime < _proximo) return;

        if (Fila.Count == 0)
        {
            _tocando = false;
            Plugin.Info("demonstracao terminada");
            return;
        }

        var arquivo = Fila.Dequeue();
        _tocando = true;
        try { Mostrador.Enfileirar(Expr.Dic(Expr.LerJson(Pacote.Texto(arquivo)))); }
        catch (Exception e) { Plugin.Aviso($"demonstracao: {Path.GetFileName(arquivo)}: {e.Message}"); }
        _proximo = UnityEngine.Time.unscaledTime + Intervalo;
    }
}
