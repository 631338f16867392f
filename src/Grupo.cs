using System.Collections.Generic;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes;
using SI.Bindable;
using static SI.Bindable.Bindings;
using SI.Core;

namespace Matchday;

/// <summary>
/// Um grupo de vínculos com os dados do jogo: cria nós, troca valores,
/// pede avisos de mudança e solta tudo de uma vez.
/// </summary>
internal sealed class Grupo
{
    private static int _contador;

    /// <summary>quantos avisos de mudança o jogo nos mandou. Para medir o custo do plugin.</summary>
    public static long Chamadas;

    public static BindingSubsystem Sistema => GameSubsystems.Get<BindingSubsystem>();

    private readonly List<(Key Vinculo, ValueChangedCallback Aviso)> _binds = new();
    private readonly List<Key> _nos = new();

    /// <summary>
    /// guarda os objetos gerenciados que o jogo vai devolver por uma
    /// alça crua — se o coletor de lixo limpar algum, o jogo quebra
    /// </summary>
    private readonly List<Il2CppObjectBase> _vivos = new();

    /// <summary>
    /// Cria um nó novo com uma cópia do valor e devolve o caminho dele.
    /// </summary>
    public string No(TypedValue valor)
    {
        var caminho = $"MatchdayPlugin.N{Interlocked.Increment(ref _contador)}";
        _nos.Add(new Key(ChamadaNativa.Set(Sistema, caminho, TypedValue.CreateCopyFrom(valor))));
        return caminho;
    }

    /// <summary>
    /// Grava uma cópia do valor no caminho dado.
    /// </summary>
    public void Trocar(string caminho, TypedValue valor)
    {
        ChamadaNativa.Set(Sistema, caminho, TypedValue.CreateCopyFrom(valor));
    }

    /// <summary>
    /// Pede ao jogo que avise quando o valor do caminho mudar.
    /// </summary>
    public void Pedir(string caminho, Action<TypedValue> aoMudar)
    {
        ValueChangedCallback aviso = new Action<Key, TypedValue>((_, valor) =>
        {
            Chamadas++;
            var inicio = Medidor.Agora();
            try { aoMudar(valor); }
            catch (Exception e) { Plugin.Registro.LogWarning($"Matchday: erro em '{caminho}': {e.Message}"); }
            Medidor.Callback(inicio);
        });
        var vinculo = ChamadaNativa.Bind(Sistema, caminho, aviso, _vivos);
        _binds.Add((new Key(vinculo), aviso));
    }

    /// <summary>Solta os vínculos e apaga do sistema os caminhos que fez.</summary>
    public void Limpar()
    {
        if (Sistema != null)
        {
            foreach (var (vinculo, aviso) in _binds)
            {
                try { var k = vinculo; Sistema.Unbind(ref k, aviso); }
                catch { }
            }
            foreach (var no in _nos)
            {
                try { var k = no; Sistema.Remove(ref k); }
                catch { }
            }
        }
        _binds.Clear();
        _nos.Clear();
        _vivos.Clear();
    }
}
