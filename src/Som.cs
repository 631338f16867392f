using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Matchday;

/// <summary>Som tocado com cada cartão de gol (GoalSound); Off é silêncio.</summary>
public enum SomGol { Off, Globo, Boletim, ToqueSeco, Plantao, Placar, Destaque }

// Som do gol: um AudioSource no GameObject do plugin e um AudioClip por som, lido uma vez de
// audio/<nome>.wav (no pacote ou na pasta solta). Arquivo faltando ou ilegível avisa uma vez e
// fica mudo.
internal static class Som
{
    private static AudioSource _fonte;
    // null guardado = arquivo que falhou, para não ler nem avisar de novo
    private static readonly Dictionary<SomGol, AudioClip> Clipes = new();

    // chamado a cada frame pelo Monitor; o AudioSource entra na primeira vez
    public static void Atualizar(GameObject dono)
    {
        if (_fonte == null && dono != null) _fonte = dono.AddComponent<AudioSource>();
    }

    // o cartão entrou: toca o som escolhido no volume do config
    public static void Tocar()
    {
        var som = Plugin.CfgSom.Value;
        int volume = Plugin.CfgVolume.Value;
        if (som == SomGol.Off || volume <= 0 || _fonte == null) return;
        var clipe = Clipe(som);
        if (clipe == null) return;
        _fonte.clip = clipe;
        _fonte.volume = volume / 100f;
        _fonte.Play();
    }

    // clique no painel de som: grava a escolha e toca, para o jogador ouvir (Off para o que tocava)
    public static void Escolher(SomGol som)
    {
        Parar();
        Plugin.CfgSom.Value = som;
        Tocar();
    }

    // volume solto no painel: toca o som escolhido com o volume novo
    public static void Prever() => Tocar();

    public static void Parar()
    {
        if (_fonte != null && _fonte.isPlaying) _fonte.Stop();
    }

    private static AudioClip Clipe(SomGol som)
    {
        if (Clipes.TryGetValue(som, out var pronto)) return pronto;
        string arquivo = "audio/" + som + ".wav";
        AudioClip clipe = null;
        try
        {
            var dados = Pacote.Ler(Pacote.Juntar(Pacote.Raiz("audio"), som + ".wav"));
            if (dados == null) Plugin.Aviso($"som {arquivo} nao encontrado");
            else clipe = Decodificar(som.ToString(), dados);
        }
        catch (Exception e) { Plugin.Aviso($"som {arquivo} ilegivel: {e.Message}"); }
        Clipes[som] = clipe;
        return clipe;
    }

    // WAV PCM de 8 ou 16 bits, mono ou estéreo: procura os blocos "fmt " e "data" e passa as
    // amostras para float de -1 a 1 (8 bits é sem sinal, centrado em 128)
    private static AudioClip Decodificar(string nome, byte[] b)
    {
        if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
            throw new InvalidDataException("nao e WAV");
        int canais = 0, taxa = 0, bits = 0;
        for (int p = 12; p + 8 <= b.Length;)
        {
            string id = Encoding.ASCII.GetString(b, p, 4);
            int ini = p + 8;
            // bloco cortado no fim do arquivo: usa o que tem
            int tam = (int)Math.Min((uint)BitConverter.ToInt32(b, p + 4), (uint)(b.Length - ini));
            if (id == "fmt " && tam >= 16)
            {
                if (BitConverter.ToInt16(b, ini) != 1) throw new InvalidDataException("nao e PCM");
                canais = BitConverter.ToInt16(b, ini + 2);
                taxa = BitConverter.ToInt32(b, ini + 4);
                bits = BitConverter.ToInt16(b, ini + 14);
            }
            else if (id == "data")
            {
                if (canais is < 1 or > 2 || taxa <= 0 || bits is not (8 or 16))
                    throw new InvalidDataException($"formato nao suportado ({canais} canais, {bits} bits, {taxa} Hz)");
                int quadros = tam / (bits / 8 * canais);
                if (quadros == 0) throw new InvalidDataException("sem amostras");
                var amostras = new float[quadros * canais];
                for (int i = 0; i < amostras.Length; i++)
                    amostras[i] = bits == 8 ? (b[ini + i] - 128) / 128f : BitConverter.ToInt16(b, ini + 2 * i) / 32768f;
                var clipe = AudioClip.Create(nome, quadros, canais, taxa, false);
                clipe.SetData(amostras, 0);
                return clipe;
            }
            // blocos têm tamanho par
            p = ini + tam + (tam & 1);
        }
        throw new InvalidDataException("sem bloco data");
    }
}
