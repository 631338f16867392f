namespace Matchday;

/// <summary>
/// Decide quando trocar o motor: partida nova ao entrar na tela da partida, ou
/// recomeço quando o jogo segue mandando avisos e o motor não recebe partida nem placar.
/// </summary>
internal sealed class Vigia
{
    // tempo sem partidas, com o jogo falando, até recomeçar o motor
    private const float Limite = 30f;

    private bool _comecou;
    private bool _naPartida;
    private float _desde; // entrada na tela da partida ou última troca
    private long _chamadas, _recebidos; // como estavam em _desde

    public (string Motivo, bool Herdar) Passo(float agora, bool naPartida, string painel, long chamadas, long recebidos, int partidas)
    {
        // A primeira chamada só anota.
        if (!_comecou)
        {
            _comecou = true;
            _naPartida = naPartida;
            Marcar(agora, chamadas, recebidos);
            return (null, false);
        }

        // Entrou na tela da partida: motor novo, herdando. O motor novo conta os placares do zero.
        if (naPartida && !_naPartida)
        {
            _naPartida = true;
            Marcar(agora, chamadas, 0);
            return ("partida nova (" + painel + ")", true);
        }
        _naPartida = naPartida;
        if (!naPartida || agora - _desde < Limite) return (null, false);

        // 30 s na tela da partida: o jogo mandou avisos, mas nenhuma partida nem placar chegou.
        bool parado = chamadas > _chamadas && partidas == 0 && recebidos == _recebidos;
        Marcar(agora, chamadas, parado ? 0 : recebidos);
        return parado ? ("sem partidas do jogo ha 30 s", false) : (null, false);
    }

    private void Marcar(float agora, long chamadas, long recebidos)
    {
        _desde = agora;
        _chamadas = chamadas;
        _recebidos = recebidos;
    }
}
