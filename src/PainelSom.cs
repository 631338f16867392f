using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UIElements;

namespace Matchday;

// Painel de som do gol: escolhe o som e o volume. Painel flutuante, absolute, preso por bottom: 100%
// acima do card (ou por top: 100% abaixo dele quando nao cabe em cima).
// pickingMode = Ignore em tudo; quem decide o que e clique sao Apertou/Moveu/Soltou, por rect
// contra o worldBound dos elementos.
internal static class PainelSom
{
    private static readonly Color Amarelo = new Color(0.98f, 0.80f, 0.01f, 1f);
    private static readonly Color Branco = Color.white;

    private static VisualElement _painel;
    private static VisualElement _trilho;
    private static VisualElement _preenchido;
    private static VisualElement _bolinha;
    private static Label _valor;

    /// <summary>
    /// Holds one entry per option box, in creation order. Criar rebuilds it and Limpar empties it,
    /// so hit tests never see boxes from an older panel.
    /// </summary>
    private static readonly List<(SomGol som, VisualElement caixa, Label texto)> Opcoes = new();
    private static bool _arrastando;
    /// <summary>
    /// Ranges from 0 to 100. During a drag only this field changes. CfgVolume is written once, in
    /// Soltou.
    /// </summary>
    private static int _volume;
    private static bool _emCima = true;  // onde ela esta montada; a gente so mexe quando tem que virar

    // o clique cai no painel se estiver dentro do rect dele
    public static bool Contem(Vector2 p)
    {
        if (_painel == null) return false;
        var bounds = _painel.worldBound;    // pode sair sem rect nenhum (NaN) antes do layout
        return !float.IsNaN(bounds.width) && bounds.Contains(p);
    }

    public static VisualElement Criar()
    {
        Opcoes.Clear();
        _arrastando = false;
        // Criar anchors the panel with bottom:100%, which places it above the card. The flag must
        // agree with that, or Reposicionar would skip the first flip.
        _emCima = true;  // montagem nova comeca em cima
        _volume = Plugin.CfgVolume.Value;

        var t = Textos();
        var fonte = Recursos.Fonte("Barlow-SemiBold");

        _painel = Caixa();
        var st = _painel.style;
        st.position = Position.Absolute;
        st.left = 0;
        st.right = 0;
        // bottom:100% puts the panel's bottom edge at the card's top edge. marginBottom leaves a
        // 12px gap.
        st.bottom = Length.Percent(100);
        st.marginBottom = 12;
        st.paddingLeft = st.paddingRight = 14;
        st.paddingTop = 12;
        st.paddingBottom = 8;
        st.backgroundColor = new Color(0.04f, 0.04f, 0.05f, 0.80f);
        Raio(_painel, 12f);
        Borda(_painel, 1, new Color(1f, 1f, 1f, 0.14f));

        var cabec = Rotulo(t["titulo"].ToUpperInvariant(), 13f, new Color(1f, 1f, 1f, 0.62f), fonte);
        cabec.style.letterSpacing = 1.6f;
        cabec.style.marginBottom = 8;
        _painel.Add(cabec);

        // as opcoes ficam em fileiras (1, 3 e 3 sons)
        var fileiras = new VisualElement { pickingMode = PickingMode.Ignore };
        // This order is both the visual order and the order Apertou tests the boxes in.
        foreach (var linha in new[]
                 {
                     new[] { SomGol.Off },
                     new[] { SomGol.Globo, SomGol.Boletim, SomGol.ToqueSeco },
                     new[] { SomGol.Plantao, SomGol.Placar, SomGol.Destaque },
                 })
        {
            var fileira = Caixa();
            fileira.style.flexDirection = FlexDirection.Row;
            fileira.style.marginBottom = 6;

            for (var i = 0; i < linha.Length; i++)
            {
                var som = linha[i];

                // flex:1 com basis 0: as opcoes da fileira repartem a largura por igual
                var caixa = Caixa();
                var est = caixa.style;
                est.flexGrow = 1;
                est.flexShrink = 1;
                est.flexBasis = 0;
                est.alignItems = Align.Center;
                est.justifyContent = Justify.Center;
                est.paddingTop = 5;
                est.paddingBottom = 5;
                // The margin goes only between boxes, so the last box reaches the row's right
                // edge.
                if (i < linha.Length - 1) est.marginRight = 6;
                Raio(caixa, 13f);

                var texto = Rotulo(Nome(som, t), 14f, Branco, fonte);
                texto.style.unityTextAlign = TextAnchor.MiddleCenter;
                caixa.Add(texto);

                fileira.Add(caixa);
                Opcoes.Add((som, caixa, texto));
            }

            fileiras.Add(fileira);
        }

        _painel.Add(fileiras);

        var linhaVolume = Caixa();
        linhaVolume.style.flexDirection = FlexDirection.Row;
        linhaVolume.style.justifyContent = Justify.SpaceBetween;
        linhaVolume.style.alignItems = Align.Center;
        linhaVolume.style.marginTop = 4;
        linhaVolume.Add(Rotulo(t["volume"], 14f, new Color(1f, 1f, 1f, 0.80f), fonte));
        _valor = Rotulo("", 14f, Amarelo, fonte);
        linhaVolume.Add(_valor);
        _painel.Add(linhaVolume);

        // barra de volume
        var barra = Caixa();
        barra.style.height = 24;
        barra.style.justifyContent = Justify.Center;
        barra.style.marginLeft = 8;
        barra.style.marginRight = 8;

        _trilho = Caixa();
        _trilho.style.height = 6;
        _trilho.style.backgroundColor = new Color(1f, 1f, 1f, 0.20f);
        Raio(_trilho, 3f);

        _preenchido = Caixa();
        // The fill spans the track's full height. Refletir sets its width as a percentage.
        _preenchido.style.position = Position.Absolute;
        _preenchido.style.left = 0;
        _preenchido.style.top = 0;
        _preenchido.style.bottom = 0;
        _preenchido.style.backgroundColor = Amarelo;
        Raio(_preenchido, 3f);
        _trilho.Add(_preenchido);

        // bolinha absolute, com left em % do trilho e translate de meio diametro
        // para o centro dela cair no ponto do volume
        _bolinha = Caixa();
        var bst = _bolinha.style;
        bst.position = Position.Absolute;
        bst.width = 16;
        bst.height = 16;
        // A 16px knob on a 6px track: (6 - 16) / 2 = -5 centres it vertically.
        bst.top = -5;
        // -8 is half of the 16px width, so at 0% and at 100% the knob's centre sits on the track's
        // ends.
        bst.translate = new Translate(-8, 0);
        bst.backgroundColor = Branco;
        Raio(_bolinha, 8f);
        _trilho.Add(_bolinha);

        barra.Add(_trilho);
        _painel.Add(barra);

        // Paints the selection and the volume once, before any layout exists.
        Refletir();
        return _painel;
    }

    public static void Limpar()
    {
        // solta as referencias ao painel antigo: a proxima montagem cai num caminho
        // limpo (o de Criar())
        _bolinha = null;
        _preenchido = null;
        _trilho = null;
        _painel = null;
        _valor = null;
        _arrastando = false;
        Opcoes.Clear();
    }

    // chamados a cada evento do ponteiro na camada do posicionamento
    public static bool Apertou(Vector2 p)
    {
        // Returns false so the caller can handle clicks outside the panel.
        if (!Contem(p)) return false;

        // opcao de som
        foreach (var (som, caixa, _) in Opcoes)
        {
            if (caixa.worldBound.Contains(p))
            {
                Som.Escolher(som);
                Refletir();
                return true;
            }
        }

        // barra (folga generosa pra acertar na ponta)
        var r = _trilho.worldBound;
        // The hit area grows by 14px vertically and 12px horizontally. Clicks in that margin start
        // a drag too, and Mudar clamps them.
        r.yMin -= 14;
        r.yMax += 14;
        r.xMin -= 12;
        r.xMax += 12;
        if (r.Contains(p))
        {
            _arrastando = true;
            Mudar(p.x);
        }

        // Every click inside the panel is consumed, even one that hits nothing, so it does not
        // fall through to what lies beneath.
        return true;
    }

    public static bool Moveu(Vector2 p)
    {
        if (!_arrastando) return false;
        Mudar(p.x);
        return true;
    }

    public static void Soltou()
    {
        if (!_arrastando) return;
        _arrastando = false;
        // Persisting only on release means one config write per drag, not one per move.
        Plugin.CfgVolume.Value = _volume;
        Som.Prever();  // toca o som com o volume novo
    }

    private static void Mudar(float x)
    {
        var r = _trilho.worldBound;
        // Before layout the width is NaN. The check also avoids dividing by a width near zero. In
        // both cases the volume stays unchanged.
        if (float.IsNaN(r.width) || r.width < 1f) return;
        // With xMin 100 and width 200, x = 150 gives 25. x = 90 clamps to 0.
        _volume = Mathf.Clamp(Mathf.RoundToInt((x - r.xMin) / r.width * 100f), 0, 100);
        Refletir();
    }

    private static void Refletir()
    {
        if (_painel == null) return;  // painel ja descartado
        // The highlighted option follows CfgSom, which is whatever Som.Escolher stored, not any
        // local copy.
        var som = Plugin.CfgSom.Value;
        foreach (var (s, caixa, texto) in Opcoes)
        {
            var sel = s == som;
            caixa.style.backgroundColor = sel ? Amarelo : new Color(1f, 1f, 1f, 0.10f);
            texto.style.color = sel ? new Color(0.06f, 0.06f, 0.06f, 1f) : Branco;
        }

        _valor.text = _volume + "%";
        _preenchido.style.width = Length.Percent(_volume);
        _bolinha.style.left = Length.Percent(_volume);
    }

    // O painel fica em cima do card; quando o espaco acima do card dentro da camada nao basta
    // (e o de baixo e maior), ele vai para baixo do card. Olha o worldBound do card e
    // da camada, e so mexe no elemento quando ele vira de lado, nao a cada chamada.
    public static void Reposicionar(VisualElement camada, VisualElement card)
    {
        if (_painel == null || camada == null || card == null) return;
        var world = card.worldBound;
        var camadaWorld = camada.worldBound;
        var painelWorld = _painel.worldBound;
        var altPainel = painelWorld.height;
        // Before layout the sizes are NaN or zero. Nothing moves until the panel has a real
        // height.
        if (float.IsNaN(world.height) || float.IsNaN(altPainel) || altPainel < 1f) return;

        var cima = world.yMin - camadaWorld.yMin;
        var baixo = camadaWorld.yMax - world.yMax;
        // The panel stays above if that space fits it plus 10px, or if the space above is at least
        // as large as the space below. With a 200px panel: above 150 and below 100 keeps it above;
        // above 150 and below 400 moves it below.
        var ficaEmCima = cima >= altPainel + 10f || cima >= baixo;
        if (ficaEmCima == _emCima) return;
        _emCima = ficaEmCima;

        var st = _painel.style;
        if (ficaEmCima)
        {
            // volta para cima do card
            st.top = new StyleLength(StyleKeyword.Auto);
            st.bottom = Length.Percent(100);
            st.marginTop = 0;
            st.marginBottom = 12;
        }
        else
        {
            st.bottom = new StyleLength(StyleKeyword.Auto);
            st.top = Length.Percent(100);
            st.marginBottom = 0;
            st.marginTop = 12;
        }
    }

    /// <summary>
    /// With Ignore on every element, UI Toolkit never picks any of them. Clicks reach the panel
    /// only through Apertou, Moveu and Soltou.
    /// </summary>
    private static VisualElement Caixa() => new() { pickingMode = PickingMode.Ignore };

    private static Label Rotulo(string texto, float tam, Color cor, FontDefinition fonte)
    {
        var l = new Label(texto) { pickingMode = PickingMode.Ignore };
        var st = l.style;
        st.marginLeft = st.marginRight = st.marginTop = st.marginBottom = 0;
        st.paddingLeft = st.paddingRight = st.paddingTop = st.paddingBottom = 0;
        st.fontSize = tam;
        st.color = cor;
        st.whiteSpace = WhiteSpace.NoWrap;
        st.unityTextAlign = TextAnchor.MiddleLeft;
        if (fonte != null) st.unityFontDefinition = new StyleFontDefinition(fonte);
        return l;
    }

    private static void Raio(VisualElement e, float r)
    {
        var st = e.style;
        st.borderTopLeftRadius = r;
        st.borderTopRightRadius = r;
        st.borderBottomLeftRadius = r;
        st.borderBottomRightRadius = r;
    }

    private static void Borda(VisualElement e, float w, Color c)
    {
        var st = e.style;
        st.borderLeftWidth = st.borderRightWidth = st.borderTopWidth = st.borderBottomWidth = w;
        st.borderLeftColor = st.borderRightColor = st.borderTopColor = st.borderBottomColor = c;
    }

    private static string Nome(SomGol som, Dictionary<string, string> t)
    {
        return som switch
        {
            SomGol.Off => t["semSom"],  // nunca "Off" cru
            SomGol.ToqueSeco => "Toque Seco",
            SomGol.Plantao => "Plantão",
            _ => som.ToString(),
        };
    }

    /// <summary>
    /// The strings are fixed English. Every Criar builds a new dictionary.
    /// </summary>
    private static Dictionary<string, string> Textos() => new()
    {
        ["titulo"] = "Goal sound",
        ["volume"] = "Volume",
        ["semSom"] = "No sound",
    };
}
