using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Matchday;

/// <summary>
/// Interpreta o bloco "anim" do JSON. Todo tempo nasce do unscaledTime real x Velocidade.
/// </summary>
internal static class Animacao
{
    private static readonly List<Tween> Ativos = new();
    /// <summary>Multiplicador do relogio da cena.</summary>
    public static float Velocidade = 1f;
    /// <summary>Tempo logico da cena, controlado pelo Velocidade. Os atrasos dos
    /// tweens sao contados aqui.</summary>
    public static float Agora { get; private set; }
    private static float _real = -1f;

    private sealed class Tween
    {
        public Elem E = null!;
        public float Inicio;          // tempo de Animacao.Agora
        public float Dur;
        public bool Saida;            // antes de Inicio nao aplica nada
        public Action<float> Aplicar = null!;
        public Action? Fim;
    }

    public static bool Ocupado => Ativos.Count > 0;

    public static void Limpar() => Ativos.Clear();

    /// <summary>Avanca os ativos pelo tempo real decorrido e aplica. Chamado todo tick.</summary>
    public static void Atualizar()
    {
        // O relogio da cena avanca pelo tempo real decorrido vezes o Velocidade.
        var real = Time.unscaledTime;
        // The first tick only records the real time, so Agora does not jump by the time before the
        // scene started. A real clock that has not moved adds nothing.
        if (_real >= 0f && real > _real) Agora += (real - _real) * Velocidade;
        _real = real;

        if (Ativos.Count == 0) return;
        var agora = Agora;
        // The loop runs backwards so RemoveAt(i) does not skip the next tween. Tweens that Fim
        // appends land above i and first run on the next tick.
        for (var i = Ativos.Count - 1; i >= 0; i--)
        {
            var t = Ativos[i];
            try
            {
                // Before Inicio an exit tween leaves the element as it is, while an entrance tween
                // holds frame 0 so the element does not show in its final place during the delay.
                if (agora < t.Inicio)
                {
                    if (t.Saida) continue;
                    t.Aplicar(0f);
                    continue;
                }
                // A duration of zero or less finishes on the first tick at or after Inicio and
                // avoids dividing by zero.
                var p = t.Dur <= 0f ? 1f : Mathf.Clamp01((agora - t.Inicio) / t.Dur);
                t.Aplicar(p);
                if (p >= 1f)
                {
                    // The tween is removed before Fim runs, so Fim can add new tweens.
                    Ativos.RemoveAt(i);
                    t.Fim?.Invoke();
                }
            }
            catch (Exception ex)
            {
                // A tween that throws is dropped without calling Fim. When Fim itself threw, the
                // tween was already removed, and Remove leaves the others in place.
                Ativos.Remove(t);
                Plugin.Aviso($"animacao: {ex.Message}");
            }
        }
    }

    // ----- interpolacao: curva cubic-bezier do CSS, resolvendo x -> y por bissecao. -----
    private static float Bezier(float x1, float y1, float x2, float y2, float x)
    {
        // This is the Bernstein form with fixed end points (0,0) and (1,1): (3-3t)(1-t)t equals
        // 3t(1-t)^2.
        float Cx(float t) => (3 - 3 * t) * (1 - t) * t * x1 + 3 * (1 - t) * t * t * x2 + t * t * t;
        float Cy(float t) => (3 - 3 * t) * (1 - t) * t * y1 + 3 * (1 - t) * t * t * y2 + t * t * t;
        var lo = 0f; var hi = 1f; var m = x;
        // Each step halves the interval. After 18 steps the curve parameter is within about 4e-6,
        // which relies on Cx rising with t (x1 and x2 in 0..1).
        for (var i = 0; i < 18; i++)
        {
            m = (lo + hi) / 2f;
            if (Cx(m) < x) lo = m; else hi = m;
        }
        return Cy(m);
    }
    /// <summary>
    /// This curve rises fast and settles at 1.
    /// </summary>
    public static float EaseIn(float x) => Bezier(0.16f, 0.84f, 0.30f, 1f, x);
    /// <summary>
    /// This curve starts slowly and speeds up toward 1.
    /// </summary>
    public static float EaseOut(float x) => Bezier(0.5f, 0f, 0.84f, 0.4f, x);
    public static float EaseLinha(float x) => Bezier(0.5f, 0f, 0.2f, 1f, x);

    // ----- aplicacao -----
    /// <summary>Grava location-x/y/scale/opacity do elemento.</summary>
    public static void Refletir(Elem e)
    {
        // Translate and scale go through style transforms, so layout is never recomputed while a
        // tween runs.
        e.El.style.translate = new StyleTranslate(new Translate(new Length(e.Tx), new Length(e.Ty)));
        e.El.style.scale = new StyleScale(new Scale(new Vector3(e.Sx, e.Sy, 1f)));
        // Tweens only change Op, so the element's base opacity OpBase is kept as a multiplier.
        e.El.style.opacity = e.OpBase * e.Op;
    }

    /// <summary>Deslocamento de entrada por origem.</summary>
    private static (float dx, float dy) Desloc(string dir, float dist) => dir switch
    {
        "left" => (-dist, 0f),
        "right" => (dist, 0f),
        "top" => (0f, -dist),
        "bottom" => (0f, dist),
        _ => (0f, 0f),
    };

    private static void Origem(Elem e, string o)
    {
        if (string.IsNullOrEmpty(o)) return;
        var (px, py) = o switch { "left" => (0f, 50f), "right" => (100f, 50f), "top" => (50f, 0f), "bottom" => (50f, 100f), _ => (50f, 50f) };
        e.El.style.transformOrigin = new TransformOrigin(Length.Percent(px), Length.Percent(py), 0f);
    }

    // ----- um gesto (anim.in / out / goal.*, passo do elemento) -----
    public static float Tocar(Elem e, Dictionary<string, object?>? a, float extraAtraso = 0f, bool inverso = false, Action? fim = null)
    {
        if (a == null) return 0f;
        var dur = (float)Expr.Num(a.GetValueOrDefault("dur"), 0.4);
        // For example, delay 0.1, stagger 0.05 and I=3 give 0.25 s, plus extraAtraso.
        var atraso = (float)(Expr.Num(a.GetValueOrDefault("delay"), 0) + Expr.Num(a.GetValueOrDefault("stagger"), 0) * e.I) + extraAtraso;
        Origem(e, Expr.Str(a.GetValueOrDefault("origin")));
        var dir = Expr.Str(a.GetValueOrDefault("from"));
        // Exits name their direction with "to" instead of "from".
        if (dir.Length == 0) dir = Expr.Str(a.GetValueOrDefault("to"));
        var (dx, dy) = Desloc(dir, (float)Expr.Num(a.GetValueOrDefault("dist"), 40));
        // Only an explicit false turns the fade off.
        var opIni = a.GetValueOrDefault("fade") is false ? 1f : 0f;
        var scale = Expr.Str(a.GetValueOrDefault("scale"));
        // If scaleFrom is missing, "xy" starts at 0.4 and "x" or "y" start at 0. Any other scale
        // value keeps the scale at 1.
        var sc0 = (float)Expr.Num(a.GetValueOrDefault("scaleFrom"), scale == "xy" ? 0.4 : 0);
        var sx0 = 1f; var sy0 = 1f;
        if (scale == "x") sx0 = sc0;
        if (scale == "y") sy0 = sc0;
        if (scale == "xy") { sx0 = sc0; sy0 = sc0; }
        var over = (float)Expr.Num(a.GetValueOrDefault("overshoot"), 0);
        void dentro(float k)
        {
            float sx, sy;
            // With overshoot, the first 70% of k grows to 1+over and the last 30% settles at 1.
            // For example, over 0.1 and k 0.35 give halfway from the start scale to 1.1.
            if (over > 0f && k < 0.7f) { var f = k / 0.7f; sx = Mathf.LerpUnclamped(sx0, 1f + over, f); sy = Mathf.LerpUnclamped(sy0, 1f + over, f); }
            else if (over > 0f) { var f = (k - 0.7f) / 0.3f; sx = Mathf.LerpUnclamped(1f + over, 1f, f); sy = Mathf.LerpUnclamped(1f + over, 1f, f); }
            else { sx = Mathf.LerpUnclamped(sx0, 1f, k); sy = Mathf.LerpUnclamped(sy0, 1f, k); }
            e.Tx = Mathf.LerpUnclamped(dx, 0f, k);
            e.Ty = Mathf.LerpUnclamped(dy, 0f, k);
            e.Sx = sx; e.Sy = sy;
            // With overshoot, opacity is full once k reaches 0.7.
            e.Op = Mathf.Lerp(opIni, 1f, over > 0f ? Mathf.Clamp01(k / 0.7f) : k);
            Refletir(e);
        }
        // An exit plays the entrance backwards from the end state, so it moves toward dir and
        // fades out.
        var t = new Tween { E = e, Inicio = Agora + atraso, Dur = dur, Saida = inverso, Fim = fim, Aplicar = inverso ? x => dentro(1f - EaseOut(x)) : x => dentro(EaseIn(x)) };
        // An entrance takes its start pose now, before its delay runs.
        if (!inverso) dentro(0f);
        Ativos.Add(t);
        // The value is the time from now until the gesture ends.
        return dur + atraso;
    }

    /// <summary>Tween generico de um valor (0..1) aplicado por delegate. Cada tween
    /// inicia no tempo absoluto Agora+atraso.
    /// segurarInicio: aplica o fotograma 0 agora e de novo a cada tick ate Inicio.
    /// false: nada eh aplicado ate Inicio chegar.</summary>
    public static float Valor(float atraso, float dur, Action<float> aplicar, Action? fim = null, bool segurarInicio = true)
    {
        // Saida carries !segurarInicio here. E stays unset because the delegate does all the work.
        var t = new Tween { Inicio = Agora + atraso, Dur = dur, Aplicar = aplicar, Fim = fim, Saida = !segurarInicio };
        if (segurarInicio) aplicar(0f);
        Ativos.Add(t);
        return atraso + dur;
    }

    /// <summary>Antes do lance, joga os textos no estado de antes. Elementos marcados
    /// com "after" comecam ocultos.</summary>
    public static void PrepararInicio(Elem raiz)
    {
        foreach (var e in raiz.Todos())
        {
            if (e.Antes != null && e.Texto != null) e.Texto.text = e.Antes;
            // Elements marked "after" are hidden through opacity until Depois plays them.
            if (Expr.Dic(e.Anim?.GetValueOrDefault("after")) != null) { e.Op = 0f; Refletir(e); }
        }
    }

    /// <summary>Verdadeiro se o elemento ou algum ancestral eh faixa (banner).</summary>
    private static bool DentroDeFaixa(Elem e)
    {
        for (var p = e; p != null; p = p.Pai) if (p.Banner) return true;
        return false;
    }

    /// <summary>Coloca as linhas com "reorder" na posicao de antes: o top recebe
    /// (posBefore - pos) x altura medida da linha, e o deslocamento fica guardado
    /// em Reordenar.</summary>
    public static void DeslocarLinhas(Elem raiz)
    {
        foreach (var e in raiz.Todos())
        {
            if (Expr.Dic(e.Anim?.GetValueOrDefault("reorder")) == null || e.Row == null) continue;
            // Sem altura medida (NaN) a linha fica onde esta.
            var hReal = e.El.layout.height;
            float deslocam;
            if (!float.IsNaN(hReal))
                deslocam = (float)(Expr.Num(e.Row.GetValueOrDefault("posBefore"), 0) - Expr.Num(e.Row.GetValueOrDefault("pos"), 0)) * hReal;
            else
                continue;
            e.Reordenar = deslocam;
            if (deslocam != 0f) e.El.style.top = deslocam;
        }
    }

    // ----- fases do lance -----
    public static float Entrar(Elem raiz)
    {
        var len = 0f;
        // Rows go to their old place first, so entrances happen there.
        DeslocarLinhas(raiz);
        foreach (var e in raiz.Todos())
        {
            // Elements inside a banner animate in FaseGol instead.
            if (e.Anim == null || DentroDeFaixa(e)) continue;
            if (Expr.Dic(e.Anim.GetValueOrDefault("in")) is { } a)
            {
                // async=true: ao fim da entrada o elemento volta oculto.
                var dur = Expr.Verdade(a.GetValueOrDefault("async"))
                    ? Tocar(e, a, 0, false, () => { e.Op = 0f; Refletir(e); })
                    : Tocar(e, a);
                // async nao entra no len do passo.
                if (!Expr.Verdade(a.GetValueOrDefault("async"))) len = Math.Max(len, dur);
            }
        }
        return len;
    }
    public static float FaseGol(Elem raiz)
    {
        var banners = raiz.Todos().Where(e => e.Banner).ToList();
        // The goal.hide elements fade out only when at least one banner exists.
        foreach (var e in banners.Count > 0 ? raiz.Todos().Where(e => Expr.Verdade(Expr.Valor(e.Anim, "goal.hide"))).ToList() : new List<Elem>())
        {
            Valor(0, 0.12f, k => { e.Op = 1f - k; Refletir(e); });
        }
        var len = 0f;
        foreach (var faixa in banners)
        {
            var animGol = Expr.Dic(faixa.Anim!.GetValueOrDefault("goal"));
            // FaseGolFim hides the banner when its exit ends, so it is made visible again here.
            faixa.El.style.visibility = Visibility.Visible;
            var dur = Tocar(faixa, animGol);
            foreach (var c in faixa.Todos())
                if (c != faixa && Expr.Dic(c.Anim?.GetValueOrDefault("in")) is { } ina)
                    dur = Math.Max(dur, Tocar(c, ina));
            // hold, 1.5 s by default, is added after the longest animation of the banner.
            len = Math.Max(len, dur + (float)Expr.Num(animGol!.GetValueOrDefault("hold"), 1.5));
        }
        return len;
    }
    public static float FaseGolFim(Elem raiz)
    {
        float len = 0f;
        foreach (var faixa in raiz.Todos().Where(e => e.Banner).ToList())
        {
            // Saida da faixa: goal.out, ou por padrao 0.3s para a direita sem deslocamento.
            var animSaida = Expr.Dic(Expr.Valor(faixa.Anim, "goal.out")) ?? new Dictionary<string, object?>
            { ["to"] = "right", ["dist"] = 0.0, ["dur"] = 0.3 };
            // The banner stays hidden after its exit.
            len = Math.Max(len, Tocar(faixa, animSaida, 0, true, () => { faixa.El.style.visibility = Visibility.Hidden; }));
        }
        // Os elementos escondidos no gol voltam crescendo com um leve overshoot.
        foreach (var e in raiz.Todos().Where(e => Expr.Verdade(Expr.Valor(e.Anim, "goal.hide"))).ToList())
        {
            // This starts after the 0.12 s fade-out. The scale goes 0.4 -> 1.12 -> 1, and opacity
            // is full at v 0.7.
            Valor(0.12f, 0.38f, k => { var v = EaseIn(k); var s = v < 0.7f ? Mathf.Lerp(0.4f, 1.12f, v / 0.7f) : Mathf.Lerp(1.12f, 1f, (v - 0.7f) / 0.3f); e.Sx = s; e.Sy = s; e.Op = Mathf.Clamp01(v / 0.7f); Refletir(e); });
        }
        // The score roll starts together with the banner exit.
        return Math.Max(len, RolarPlacar(raiz));
    }

    /// <summary>Rola cada texto que trocou: o antigo sai e o novo entra, os dois de uma vez.
    /// O deslocamento usa a altura medida em px.</summary>
    private static float RolarPlacar(Elem raiz)
    {
        var len = 0f;
        foreach (var e in raiz.Todos().ToList())
        {
            if (e.Antes == null || e.Texto == null) continue;
            // goal.roll "down" rola para baixo; qualquer outro valor, para cima.
            var rola = Expr.Str(Expr.Valor(e.Anim, "goal.roll"));
            // With no roll, unchanged text or no parent, the text is swapped without movement.
            if (rola.Length > 0 && e.Antes != e.Depois && e.El.parent != null)
            {
                var dur = (float)Expr.Num(Expr.Valor(e.Anim, "goal.dur"), 0.35);
                var f = e.El.layout;
                // With sobe 1 and h 40, at v 0.5 the old copy is 20 px up and the new text is 20
                // px below its place.
                var sobe = rola == "down" ? -1 : 1;
                // Uma copia do texto antigo fica por cima e sai, enquanto o novo entra.
                var velho = new Label(e.Antes) { pickingMode = PickingMode.Ignore };
                CopiarTexto(e.Texto, velho);
                velho.style.position = Position.Absolute;
                // layout is relative to the parent, so an absolute copy in the same parent covers
                // the text. Margins are zeroed because f.x and f.y already include them.
                velho.style.left = f.x; velho.style.top = f.y; velho.style.width = f.width; velho.style.height = f.height;
                velho.style.marginLeft = 0; velho.style.marginTop = 0; velho.style.marginRight = 0; velho.style.marginBottom = 0;
                e.El.parent.Add(velho);
                e.Texto.text = e.Depois;
                var h = f.height;
                Valor(0, dur, k =>
                {
                    var v = EaseIn(k);
                    velho.style.translate = new Translate(0, -sobe * h * v);
                    e.Ty = sobe * h * (1f - v);
                    Refletir(e);
                }, () => velho.RemoveFromHierarchy());
                len = Math.Max(len, dur);
            }
            else e.Texto.text = e.Depois; // sem movimento: troca direta
        }
        return len;
    }

    /// <summary>Copia para o rotulo gerado o estilo do texto original (fonte, tamanho,
    /// cor, alinhamento, espacamento e padding).</summary>
    private static void CopiarTexto(Label de, Label para)
    {
        var rs = de.resolvedStyle;
        para.style.unityFontDefinition = de.style.unityFontDefinition;
        para.style.fontSize = rs.fontSize;
        para.style.color = rs.color;
        para.style.unityTextAlign = rs.unityTextAlign;
        para.style.letterSpacing = rs.letterSpacing;
        para.style.whiteSpace = WhiteSpace.NoWrap;
        para.style.paddingLeft = rs.paddingLeft; para.style.paddingRight = rs.paddingRight;
        para.style.paddingTop = rs.paddingTop; para.style.paddingBottom = rs.paddingBottom;
    }

    /// <summary>Leva o top das linhas deslocadas em DeslocarLinhas de volta a 0.</summary>
    public static float Reordenar(Elem raiz)
    {
        var len = 0f;
        foreach (var e in raiz.Todos())
        {
            if (e.Reordenar == 0) continue;
            var r = Expr.Dic(e.Anim?.GetValueOrDefault("reorder"));
            var dur = (float)Expr.Num(r?.GetValueOrDefault("dur"), 0.6);
            var del = (float)Expr.Num(r?.GetValueOrDefault("delay"), 0);
            var de = e.Reordenar;
            // The top ends at exactly 0 so no rounding remains.
            Valor(del, dur, k => e.El.style.top = de * (1f - EaseLinha(k)), () => e.El.style.top = 0);
            len = Math.Max(len, dur + del);
        }
        return len;
    }

    /// <summary>Os textos da cena vao para o estado de depois, e os elementos marcados
    /// com "after" fazem a entrada deles.</summary>
    public static float Depois(Elem raiz)
    {
        var len = 0f;
        foreach (var e in raiz.Todos())
        {
            if (e.Antes != null && e.Texto != null)
                e.Texto.text = e.Depois;
            if (Expr.Dic(e.Anim?.GetValueOrDefault("after")) is { } a) len = Math.Max(len, Tocar(e, a));
        }
        return len;
    }
    public static float Sair(Elem raiz)
    {
        var len = 0f;
        foreach (var e in raiz.Todos())
            if (Expr.Dic(e.Anim?.GetValueOrDefault("out")) is { } a) len = Math.Max(len, Tocar(e, a, 0, inverso: true));
        return len;
    }
}
