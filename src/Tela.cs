using SI.Core;

namespace Matchday;

/// <summary>
/// A tela atual do jogo: segue o painel aberto (Navigation.CurrentPanel).
/// Ninguém atualiza a tela; ela pede o vínculo na primeira leitura.
/// </summary>
internal static class Tela
{
    /// <summary>o painel da tela da partida</summary>
    public const string Match = "Match";

    private static Grupo _grupo;
    private static BindingSubsystem _sistema;
    private static string _painel;
    private static bool _lido;

    /// <summary>o painel da tela atual; null antes do primeiro valor</summary>
    public static string Painel { get { Pedir(); return _painel; } }

    /// <summary>já chegou ao menos um valor do painel</summary>
    public static bool Lido { get { Pedir(); return _lido; } }

    public static bool NaPartida => Painel == Match;

    // Pede o painel ao sistema de dados quando ele existe e ainda não foi pedido a ele.
    // Um sistema novo ganha um grupo novo; o do sistema antigo fica para trás com ele.
    private static void Pedir()
    {
        var sistema = Grupo.Sistema;
        if (sistema == null || sistema == _sistema) return;
        _sistema = sistema; // com erro, não tenta de novo a cada leitura
        _grupo = new Grupo();
        try
        {
            _grupo.Pedir("Navigation.CurrentPanel", v =>
            {
                _painel = Valor.Texto(v);
                _lido = true;
            });
        }
        catch (Exception e) { Plugin.Aviso("tela: painel nao pedido: " + e.Message); }
    }
}
