// Stand-in for the engine's UI Toolkit panel: the layout pass (the flexbox features the plugin's styles use),
// GeometryChangedEvent, repaint through generateVisualContent, pointer and wheel dispatch, and a text dump of
// the element tree. The host calls Layout, Repaint, then the input methods, once a frame.
using System.Globalization;
using System.Text;

namespace UnityEngine.UIElements
{
    public sealed class Panel : IPanel
    {
        internal static readonly Rect SemLayout = new(float.NaN, float.NaN, float.NaN, float.NaN);
        private readonly float _largura, _altura;

        public VisualElement visualTree { get; } = new();

        public Panel(float width, float height)
        {
            _largura = width; _altura = height;
            visualTree.painel = this;
        }

        internal static T Val<T>(IStyleValue<T> s, T padrao) => s.keyword == StyleKeyword.Undefined ? s.value : padrao;

        private static IEnumerable<VisualElement> Todos(VisualElement e)
        {
            yield return e;
            foreach (var f in e.filhos)
                foreach (var d in Todos(f)) yield return d;
        }

        // ---------- layout ----------

        /// <summary>Host side: lays out the tree, then sends GeometryChangedEvent to each element whose layout changed.</summary>
        public void Layout()
        {
            Medir(visualTree);
            Por(visualTree, 0, 0, _largura, _altura);
            var mudaram = Todos(visualTree).Where(e => !Igual(e.layout, e.anterior)).ToList();
            foreach (var e in mudaram)
            {
                if (e.layout.width != e.anterior.width || e.layout.height != e.anterior.height) e.MarkDirtyRepaint();
                e.anterior = e.layout;
            }
            foreach (var e in mudaram) e.Chamar(new GeometryChangedEvent());
        }

        private static bool Igual(Rect a, Rect b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
        private static float? Res(StyleLength s, float total) => s.keyword == StyleKeyword.Undefined ? s.value.Em(total) : null;
        private static float? Px(StyleLength s) => s.keyword == StyleKeyword.Undefined && s.value.unit == LengthUnit.Pixel ? s.value.value : null;
        /// <summary>
        /// A percent padding or margin counts as that many pixels in this stub, while Unity
        /// resolves it against the containing element's width.
        /// </summary>
        private static float M(StyleLength s) => s.keyword == StyleKeyword.Undefined ? s.value.value : 0f;   // paddings, margins (px)
        private static float B(StyleFloat s) => Val(s, 0f);
        private static float Min(float v, StyleLength min, float total) => Math.Max(v, Res(min, total) ?? 0f);
        private static bool Fluxo(VisualElement e) => Val(e.style.position, Position.Relative) == Position.Relative;
        private static bool Linha(VisualElement e) => Val(e.style.flexDirection, FlexDirection.Column) == FlexDirection.Row;
        private static float MH(IStyle s) => M(s.marginLeft) + M(s.marginRight);
        private static float MV(IStyle s) => M(s.marginTop) + M(s.marginBottom);

        // Bottom-up: the size each element takes from its own px sizes or, without them, from its content.
        private static void Medir(VisualElement e)
        {
            foreach (var f in e.filhos) Medir(f);
            var s = e.style;
            float cw = 0, ch = 0;
            if (e is Label l)
            {
                // No font metrics here: each character is 0.55 of the font size wide, a line 1.2 high.
                var r = e.resolvedStyle;
                // Text is measured as a single line whatever whiteSpace says, and textOverflow is
                // never applied, while Unity wraps text when whiteSpace is Normal.
                cw = (l.text ?? "").Length * (0.55f * r.fontSize + r.letterSpacing);
                ch = 1.2f * r.fontSize;
            }
            else
            {
                bool lin = Linha(e);
                foreach (var f in e.filhos.Where(Fluxo))
                {
                    var fs = f.style;
                    float pri = Px(fs.flexBasis) ?? (lin ? f.iw : f.ih);
                    if (lin) { cw += pri + MH(fs); ch = Math.Max(ch, f.ih + MV(fs)); }
                    else { ch += pri + MV(fs); cw = Math.Max(cw, f.iw + MH(fs)); }
                }
            }
            e.iw = Math.Max(Px(s.width) ?? cw + B(s.borderLeftWidth) + B(s.borderRightWidth) + M(s.paddingLeft) + M(s.paddingRight), Px(s.minWidth) ?? 0);
            e.ih = Math.Max(Px(s.height) ?? ch + B(s.borderTopWidth) + B(s.borderBottomWidth) + M(s.paddingTop) + M(s.paddingBottom), Px(s.minHeight) ?? 0);
        }

        private static void Por(VisualElement e, float x, float y, float w, float h)
        {
            e.layout = new Rect(x, y, w, h);
            Colocar(e);
        }

        // Top-down: places the children of an element whose layout is final (positions relative to it).
        private static void Colocar(VisualElement e)
        {
            var s = e.style;
            float bl = B(s.borderLeftWidth), bt = B(s.borderTopWidth), br = B(s.borderRightWidth), bb = B(s.borderBottomWidth);
            float x0 = bl + M(s.paddingLeft), y0 = bt + M(s.paddingTop);
            float iw = e.layout.width - x0 - br - M(s.paddingRight), ih = e.layout.height - y0 - bb - M(s.paddingBottom);
            bool lin = Linha(e);
            float tam = lin ? iw : ih, cruz = lin ? ih : iw;

            // main axis: base size (flexBasis, else size, else content), then grow or shrink into the free space
            var fluxo = e.filhos.Where(Fluxo).ToList();
            var pri = new float[fluxo.Count];
            float livre = tam, cresce = 0, encolhe = 0;
            for (int i = 0; i < fluxo.Count; i++)
            {
                var fs = fluxo[i].style;
                pri[i] = Min(Res(fs.flexBasis, tam) ?? Res(lin ? fs.width : fs.height, tam) ?? (lin ? fluxo[i].iw : fluxo[i].ih), lin ? fs.minWidth : fs.minHeight, tam);
                livre -= pri[i] + (lin ? MH(fs) : MV(fs));
                cresce += Val(fs.flexGrow, 0f);
                encolhe += Val(fs.flexShrink, 1f) * pri[i];
            }
            float usado = 0;
            for (int i = 0; i < fluxo.Count; i++)
            {
                var fs = fluxo[i].style;
                if (livre > 0 && cresce > 0) pri[i] += livre * Val(fs.flexGrow, 0f) / cresce;
                else if (livre < 0 && encolhe > 0) pri[i] += livre * Val(fs.flexShrink, 1f) * pri[i] / encolhe;
                pri[i] = Min(pri[i], lin ? fs.minWidth : fs.minHeight, tam);
                usado += pri[i] + (lin ? MH(fs) : MV(fs));
            }
            float sobra = tam - usado, pos = 0, vao = 0;
            switch (Val(s.justifyContent, Justify.FlexStart))
            {
                case Justify.Center: pos = sobra / 2; break;
                case Justify.FlexEnd: pos = sobra; break;
                case Justify.SpaceBetween: if (fluxo.Count > 1) vao = Math.Max(0, sobra / (fluxo.Count - 1)); break;
            }

            var alinhaPai = Val(s.alignItems, Align.Stretch);
            for (int i = 0; i < fluxo.Count; i++)
            {
                var f = fluxo[i]; var fs = f.style;
                float m1 = lin ? M(fs.marginLeft) : M(fs.marginTop), m2 = lin ? M(fs.marginRight) : M(fs.marginBottom);
                float c1 = lin ? M(fs.marginTop) : M(fs.marginLeft), c2 = lin ? M(fs.marginBottom) : M(fs.marginRight);
                var al = Val(fs.alignSelf, Align.Auto);
                if (al == Align.Auto) al = alinhaPai;
                float sec = Res(lin ? fs.height : fs.width, cruz) ?? (al == Align.Stretch ? cruz - c1 - c2 : lin ? f.ih : f.iw);
                sec = Min(sec, lin ? fs.minHeight : fs.minWidth, cruz);
                float resto = cruz - sec - c1 - c2;
                float a = pos + m1, b = c1 + (al == Align.Center ? resto / 2 : al == Align.FlexEnd ? resto : 0);
                pos += m1 + pri[i] + m2 + vao;
                // a relative element moves by its left/top (else right/bottom) without moving the others
                float x = x0 + (lin ? a : b) + (Res(fs.left, iw) ?? -(Res(fs.right, iw) ?? 0));
                float y = y0 + (lin ? b : a) + (Res(fs.top, ih) ?? -(Res(fs.bottom, ih) ?? 0));
                Por(f, x, y, lin ? pri[i] : sec, lin ? sec : pri[i]);
            }

            // absolute children: offsets from the padding box (inside the borders)
            float pw = e.layout.width - bl - br, ph = e.layout.height - bt - bb;
            foreach (var f in e.filhos.Where(f => !Fluxo(f)))
            {
                var fs = f.style;
                var (x, w) = Eixo(Res(fs.left, pw), Res(fs.right, pw), Res(fs.width, pw), f.iw, M(fs.marginLeft), M(fs.marginRight), pw, M(s.paddingLeft), fs.minWidth);
                var (y, h) = Eixo(Res(fs.top, ph), Res(fs.bottom, ph), Res(fs.height, ph), f.ih, M(fs.marginTop), M(fs.marginBottom), ph, M(s.paddingTop), fs.minHeight);
                Por(f, bl + x, bt + y, w, h);
            }
        }

        private static (float pos, float tam) Eixo(float? ini, float? fim, float? tam, float conteudo, float m1, float m2, float total, float pad, StyleLength min)
        {
            float t = Min(tam ?? (ini != null && fim != null ? total - ini.Value - fim.Value - m1 - m2 : conteudo), min, total);
            return (ini != null ? ini.Value + m1 : fim != null ? total - fim.Value - m2 - t : pad + m1, t);
        }

        // ---------- repaint ----------

        /// <summary>Host side: calls generateVisualContent of each element marked dirty (or resized).</summary>
        public void Repaint()
        {
            foreach (var e in Todos(visualTree).ToList())
            {
                if (!e.sujo) continue;
                e.sujo = false;
                if (e.generateVisualContent == null) continue;
                e.preenchimentos.Clear();
                // Only generateVisualContent produces drawing here. Backgrounds, borders and text
                // draw nothing, unlike Unity, and Dump reports them from the style instead.
                e.generateVisualContent(new MeshGenerationContext(e));
            }
        }

        // ---------- input ----------

        // The front-most (last drawn), deepest element under p that picks.
        private static VisualElement Achar(VisualElement e, Vector2 p)
        {
            for (int i = e.filhos.Count - 1; i >= 0; i--)
                if (Achar(e.filhos[i], p) is { } achado) return achado;
            return e.pickingMode == PickingMode.Position && e.worldBound.Contains(p) ? e : null;
        }

        private void Enviar(EventBase ev, Vector2 p)
        {
            // Each event goes to the element under the point and then up through its parents.
            // There is no trickle-down phase and no pointer capture, unlike Unity, so a move or up
            // after the pointer leaves an element does not reach that element.
            for (var e = Achar(visualTree, p); e != null && !ev.parado; e = e.parent) e.Chamar(ev);
        }

        /// <summary>Host side: input at a point in panel pixels (the space of worldBound).</summary>
        public void PointerDown(Vector2 p) => Enviar(new PointerDownEvent { position = p }, p);
        public void PointerMove(Vector2 p) => Enviar(new PointerMoveEvent { position = p }, p);
        public void PointerUp(Vector2 p) => Enviar(new PointerUpEvent { position = p }, p);
        /// <summary>deltaY &gt; 0 scrolls down.</summary>
        public void Wheel(Vector2 p, float deltaY) => Enviar(new WheelEvent { mousePosition = p, delta = new Vector3(0, deltaY, 0) }, p);

        // ---------- dump ----------

        /// <summary>Host side: one line per element, indented two spaces a level:
        /// Type[#name] ["text"] [x,y wxh] [opacity O] [hidden] [bg #RRGGBBAA] [image NAME] [tint #RRGGBBAA] [font N] [fill #RRGGBBAA/POINTS]...</summary>
        public string Dump()
        {
            var sb = new StringBuilder();
            Linha(sb, visualTree, 0);
            return sb.ToString();
        }

        private static string Hex(Color c) { Color32 k = c; return $"#{k.r:X2}{k.g:X2}{k.b:X2}{k.a:X2}"; }

        private static void Linha(StringBuilder sb, VisualElement e, int nivel)
        {
            var s = e.style;
            var r = e.worldBound;
            var ci = CultureInfo.InvariantCulture;
            sb.Append(' ', nivel * 2).Append(e.GetType().Name);
            if (!string.IsNullOrEmpty(e.name)) sb.Append('#').Append(e.name);
            if (e is Label l) sb.Append(" \"").Append(l.text).Append('"');
            sb.Append(float.IsNaN(r.x) || float.IsNaN(r.width) ? " [-]"
                : $" [{Mathf.RoundToInt(r.x)},{Mathf.RoundToInt(r.y)} {Mathf.RoundToInt(r.width)}x{Mathf.RoundToInt(r.height)}]");
            if (Val(s.opacity, 1f) < 1f) sb.Append(" opacity ").Append(s.opacity.value.ToString("0.##", ci));
            if (Val(s.visibility, Visibility.Visible) == Visibility.Hidden) sb.Append(" hidden");
            if (Val(s.backgroundColor, Color.clear).a > 0) sb.Append(" bg ").Append(Hex(s.backgroundColor.value));
            if (Val(s.backgroundImage, default).texture is { } t) sb.Append(" image ").Append(t.name);
            if (Val(s.unityBackgroundImageTintColor, Color.white) != Color.white) sb.Append(" tint ").Append(Hex(s.unityBackgroundImageTintColor.value));
            if (e is Label) sb.Append(" font ").Append(e.resolvedStyle.fontSize.ToString("0.##", ci));
            foreach (var (cor, pontos) in e.preenchimentos) sb.Append(" fill ").Append(Hex(cor)).Append('/').Append(pontos.Length);
            sb.Append('\n');
            foreach (var f in e.filhos) Linha(sb, f, nivel + 1);
        }
    }
}
