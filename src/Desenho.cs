/*
 * Builds UI Toolkit element trees from JSON-style node dictionaries and evaluates them against a
 * scope dictionary through Expr. Desenhar walks the nodes recursively. It drops any node whose
 * "if" fails, expands "repeat" nodes once per list item, merges the "when" styles in EstiloFinal,
 * creates a Label or VisualElement and hands the style to Aplicar. Images are resolved in Imagem,
 * and polygon shapes are painted through generateVisualContent, with gradients split into clipped
 * slices. Text with "fit" shrinks through Ajustar when its geometry changes. Piscar later
 * reapplies the Base or Flash style, which relies on Aplicar's non-new mode resetting keys that
 * are absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Matchday
{
    // Desenho das peças sobre o UI Toolkit nativo do jogo. Repeat e if envolvem as caixas; o estilo em C# interpreta o
    // JSON do pacote. O que vier do pacote entra como string, passando por expressão antes.
    internal static class Desenho
    {
        /// <summary>
        /// Number of bands used to fake a gradient inside a shape; each band is filled with the
        /// color sampled at its middle, so band 0 samples at 0.5/16 = 0.03125 of the axis.
        /// </summary>
        const int FatiasDegrade = 16;

        // Desenha uma caixa do JSON com o escopo, devolvendo os elementos gerados: repeat desenha a lista inteira, caixa só
        // ela.
        public static List<Elem> Desenhar(object noObj, Dictionary<string, object> escopo, Skin skin, Elem pai = null)
        {
            // Stays empty when the node is not a dictionary or its "if" fails, so none of that
            // node's children are built either.
            var saida = new List<Elem>();
            var no = Expr.Dic(noObj);
            if (no == null || !Expr.Condicao(no.GetValueOrDefault("if"), escopo)) return saida;

            // A repeat creates no element of its own; the subtrees drawn for its items are
            // returned flat and become siblings in the caller's children.
            if (Expr.Str(no.GetValueOrDefault("type")) == "repeat")
            {
                // "each" is a path looked up in the scope; when Expr.Lista yields null the empty
                // list is used and the repeat draws nothing.
                var listaObj = Expr.Lista(Expr.Valor(escopo, Expr.Str(no.GetValueOrDefault("each")))) ?? new List<object>();
                // Without "as", each item is bound under the name "item".
                string apelido = Expr.Str(no.GetValueOrDefault("as")); if (apelido.Length == 0) apelido = "item";
                for (int i = 0; i < listaObj.Count; i++)
                {
                    // The index is stored as a double so the Expr.Num read below gets it back; an
                    // inner repeat rebinds "i", so a nested node only sees its own index. For a
                    // list of three items, the sub-scopes carry i = 0, 1 and 2, and their outputs
                    // are appended in that order.
                    var sub = Expr.Com(escopo, apelido, listaObj[i]); sub["i"] = (double)i;
                    // The same parent is passed down, because the repeat adds no level to the
                    // tree.
                    saida.AddRange(Desenhar(no.GetValueOrDefault("node"), sub, skin, pai));
                }
                return saida;
            }

            // A node without "type" becomes a plain "box".
            string tipo = Expr.Str(no.GetValueOrDefault("type")); if (tipo.Length == 0) tipo = "box";
            var e = new Elem { Tipo = tipo, Skin = skin, Pai = pai, Anim = Expr.Dic(no.GetValueOrDefault("anim")) };
            // Outside any repeat, "i" is absent and the index falls back to 0.
            e.I = (int)Expr.Num(escopo.GetValueOrDefault("i"), 0);
            e.Row = Expr.Dic(escopo.GetValueOrDefault("row"));
            // Base is computed once here, with the scope as it is at build time; Piscar reapplies
            // this same dictionary later.
            e.Base = EstiloFinal(no, escopo);
            var fl = Expr.Dic(no.GetValueOrDefault("flash"));
            // The flash condition is evaluated only once, at build time; when it fails Flash stays
            // null and Piscar skips the element.
            if (fl != null && Expr.Condicao(fl.GetValueOrDefault("if"), escopo))
            {
                // Flash starts as a copy of Base so it holds every base key, and only the bound
                // flash "style" keys overwrite it.
                e.Flash = new Dictionary<string, object>(e.Base);
                foreach (var kv in Expr.Dic(Expr.Ligar(fl.GetValueOrDefault("style"), escopo)) ?? new()) e.Flash[kv.Key] = kv.Value;
            }

            // Text nodes become a Label that serves both as El and as Texto; other types use a
            // plain VisualElement.
            if (tipo == "text")
            {
                e.Texto = new Label();
                e.El = e.Texto;
                e.Depois = Expr.Texto(Expr.Str(no.GetValueOrDefault("text")), escopo, 0);
                // Antes is filled only when the node has "textBefore"; otherwise it keeps its
                // default.
                if (no.ContainsKey("textBefore")) e.Antes = Expr.Texto(Expr.Str(no.GetValueOrDefault("textBefore")), escopo, 0);
                e.Texto.text = e.Depois;
            }
            else e.El = new VisualElement();
            e.El.pickingMode = PickingMode.Ignore;   // overlay de TV, clicar não passa
            e.El.name = "matchday-" + tipo;

            // With novo set, only the keys present in the style are written, which leaves the
            // fresh element's defaults alone.
            Aplicar(e, e.Base, novo: true);
            // Runs after Aplicar, so its background, radius and plate settings override what the
            // style wrote, and it sets Placa before any later Aplicar call.
            if (tipo == "image") Imagem(e, no, escopo);
            // Fit is set by Aplicar for text only; the callback runs on every geometry change, and
            // Ajustar stops itself once the text fits.
            if (e.Fit > 0) e.El.RegisterCallback<GeometryChangedEvent>(_ => Ajustar(e));
            if (Expr.Verdade(Expr.Valor(e.Anim, "goal.banner")))
            {
                // The banner flag comes from the "goal.banner" path inside the node's "anim"
                // dictionary.
                e.Banner = true;                              // some até que o cenário o mostre
                e.El.style.visibility = Visibility.Hidden;
            }

            // Children use the same scope with this element as parent; a repeat child may add
            // several elements, and each is added both to Filhos and to the visual tree.
            foreach (var f in Expr.Lista(no.GetValueOrDefault("children")) ?? new List<object>())
                foreach (var filho in Desenhar(f, escopo, skin, e)) { e.Filhos.Add(filho); e.El.Add(filho.El); }
            // A non-repeat node always returns a list with exactly one element.
            saida.Add(e);
            return saida;
        }

        // Estilo final da caixa: o estilo base com o de cada when que passar por cima, em ordem.
        static Dictionary<string, object> EstiloFinal(Dictionary<string, object> no, Dictionary<string, object> escopo)
        {
            // The node's "style" is copied, so overlaying the "when" entries never changes the
            // dictionary held by the node.
            var estilo = new Dictionary<string, object>(Expr.Dic(no.GetValueOrDefault("style")) ?? new());
            // Entries are applied in list order, so a later passing entry wins. With style {bg:
            // A}, a first passing entry {bg: B} and a second {bg: C}, the result has bg C.
            foreach (var wObj in Expr.Lista(no.GetValueOrDefault("when")) ?? new List<object>())
            {
                var w = Expr.Dic(wObj);
                if (w != null && Expr.Condicao(w.GetValueOrDefault("if"), escopo))
                    foreach (var kv in Expr.Dic(w.GetValueOrDefault("style")) ?? new()) estilo[kv.Key] = kv.Value;
            }
            // Expressions are bound only after the merge, so values from "when" entries are bound
            // with the same scope.
            return Expr.Dic(Expr.Ligar(estilo, escopo));
        }

        // ---------- estilo em C#: dicionário do JSON no dialeto do UI Toolkit ----------
        static float F(object v, float padrao = 0f) => v == null ? padrao : (float)Expr.Num(v, padrao);

        // Medida do estilo: número em pixel lógico, porcentagem ou auto.
        static StyleLength Tam(object v)
        {
            // StyleKeyword.Null removes the inline value instead of forcing zero.
            if (v == null) return new StyleLength(StyleKeyword.Null);
            if (v is string texto)
            {
                texto = texto.Trim();
                if (texto == "auto") return new StyleLength(StyleKeyword.Auto);
                // Parsing uses the invariant culture, so "12.5%" means 12.5 percent whatever the
                // system locale; a string that does not parse as a percentage falls through to F.
                if (texto.EndsWith("%") && float.TryParse(texto[..^1],
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float porcento))
                    return new StyleLength(Length.Percent(porcento));
            }
            // Numbers, and strings that are neither "auto" nor a percentage, become pixel lengths
            // through F.
            return new StyleLength(F(v));
        }

        /// <summary>
        /// Expands a shorthand into top, right, bottom, left.
        /// </summary>
        static float[] Quatro(object v)
        {
            if (v == null) return null;
            // A single number sets all four sides to the same value.
            if (v is double unico) return new[] { (float)unico, (float)unico, (float)unico, (float)unico };
            var li = Expr.Lista(v); if (li == null) return null;
            // A two-item list mirrors as [a, b, a, b]; for example [4, 8] gives top 4, right 8,
            // bottom 4, left 8.
            if (li.Count == 2) return new[] { F(li[0]), F(li[1]), F(li[0]), F(li[1]) };
            if (li.Count >= 4) return new[] { F(li[0]), F(li[1]), F(li[2]), F(li[3]) };
            // Lists of one or three items give null, and callers then use zeros.
            return null;
        }

        /// <summary>
        /// Unknown strings, including an empty one, return the caller's default.
        /// </summary>
        static Align Alinha(string s, Align padrao) => s switch
        {
            "start" => Align.FlexStart, "center" => Align.Center, "end" => Align.FlexEnd, "stretch" => Align.Stretch, _ => padrao
        };
        /// <summary>
        /// Anything other than the three known words justifies to the start.
        /// </summary>
        static Justify Justifica(string s) => s switch
        {
            "center" => Justify.Center, "end" => Justify.FlexEnd, "between" => Justify.SpaceBetween, _ => Justify.FlexStart
        };

        // Aplica o estilo do dicionário ao Style do elemento. Em novo a caixa acabou de ser criada, então só as chaves
        // presentes escrevem; fora do novo as chaves ausentes voltam ao padrão.
        public static void Aplicar(Elem e, Dictionary<string, object> s, bool novo = false)
        {
            var st = e.El.style;
            var skin = e.Skin;
            // When novo is false every key is written, so a key missing from s resets its
            // property, for example through Tam(null) or a zero-filled array.
            bool escreve(string k) => !novo || s.ContainsKey(k);
            (float, Color) borda(string k)
            {
                // A per-side key ("bt", "br", "bb", "bl") takes precedence over the shared
                // "border"; with neither, the side gets width 0 and a clear color.
                var b = Expr.Dic(s.GetValueOrDefault(k)) ?? Expr.Dic(s.GetValueOrDefault("border"));
                return b != null ? (F(b.GetValueOrDefault("w")), skin.Cor(b.GetValueOrDefault("color")) ?? Color.clear) : (0f, Color.clear);
            }

            var abs = Expr.Dic(s.GetValueOrDefault("abs"));
            if (escreve("abs"))
            {
                // Without "abs" the element goes back to relative positioning and all four offsets
                // are cleared.
                st.position = abs != null ? Position.Absolute : Position.Relative;
                st.left = abs != null && abs.ContainsKey("l") ? new StyleLength(F(abs["l"])) : new StyleLength(StyleKeyword.Null);
                st.top = abs != null && abs.ContainsKey("t") ? new StyleLength(F(abs["t"])) : new StyleLength(StyleKeyword.Null);
                st.right = abs != null && abs.ContainsKey("r") ? new StyleLength(F(abs["r"])) : new StyleLength(StyleKeyword.Null);
                st.bottom = abs != null && abs.ContainsKey("b") ? new StyleLength(F(abs["b"])) : new StyleLength(StyleKeyword.Null);
            }
            // Written on every call, even for new elements, so an absent "shrink" sets flexShrink
            // to 0.
            st.flexShrink = F(s.GetValueOrDefault("shrink"));
            if (escreve("grow")) st.flexGrow = F(s.GetValueOrDefault("grow"));
            // Any value other than "row", including an absent one, gives a column.
            if (escreve("dir")) st.flexDirection = Expr.Str(s.GetValueOrDefault("dir")) == "row" ? FlexDirection.Row : FlexDirection.Column;
            if (escreve("w")) st.width = Tam(s.GetValueOrDefault("w"));
            if (escreve("h")) st.height = Tam(s.GetValueOrDefault("h"));
            if (escreve("minW")) st.minWidth = Tam(s.GetValueOrDefault("minW"));
            if (escreve("minH")) st.minHeight = Tam(s.GetValueOrDefault("minH"));
            if (escreve("align") && e.Tipo != "text")    // no texto, align é o alinhamento do próprio texto
                st.alignItems = Alinha(Expr.Str(s.GetValueOrDefault("align")), Align.Stretch);
            if (escreve("justify")) st.justifyContent = Justifica(Expr.Str(s.GetValueOrDefault("justify")));
            // When "self" is absent, alignSelf goes back to Auto.
            if (escreve("self")) st.alignSelf = s.ContainsKey("self") ? Alinha(Expr.Str(s["self"]), Align.Auto) : Align.Auto;

            // Text elements always get this write, so a Label with no "pad" ends with explicit
            // zero padding; the same holds for margins below.
            if (escreve("pad") || e.Tipo == "text")
            {
                var pd = Quatro(s.GetValueOrDefault("pad")) ?? new float[4];
                st.paddingTop = pd[0]; st.paddingRight = pd[1]; st.paddingBottom = pd[2]; st.paddingLeft = pd[3];
            }
            if (escreve("m") || e.Tipo == "text")
            {
                var mg = Quatro(s.GetValueOrDefault("m")) ?? new float[4];
                st.marginTop = mg[0]; st.marginRight = mg[1]; st.marginBottom = mg[2]; st.marginLeft = mg[3];
            }
            // A plate or initials placeholder keeps the round corners set in Imagem.
            if (escreve("radius") && !e.Placa)
            {
                // A shorthand for the four corners, in the order top-left, top-right,
                // bottom-right, bottom-left.
                var r4 = Quatro(s.GetValueOrDefault("radius")) ?? new float[4];
                st.borderTopLeftRadius = r4[0]; st.borderTopRightRadius = r4[1]; st.borderBottomRightRadius = r4[2]; st.borderBottomLeftRadius = r4[3];
            }
            // Any border key rewrites all four sides, each resolved through the borda fallback.
            if (escreve("border") || escreve("bt") || escreve("br") || escreve("bb") || escreve("bl"))
            {
                var (wt, ct) = borda("bt"); var (wr, cr) = borda("br"); var (wb, cb) = borda("bb"); var (wl, cl) = borda("bl");
                st.borderTopWidth = wt; st.borderTopColor = ct;
                st.borderRightWidth = wr; st.borderRightColor = cr;
                st.borderBottomWidth = wb; st.borderBottomColor = cb;
                st.borderLeftWidth = wl; st.borderLeftColor = cl;
            }
            // e.Op is a separate multiplier kept on the element; an OpBase of 0.8 with an Op of
            // 0.5 writes 0.4.
            e.OpBase = s.ContainsKey("opacity") ? F(s["opacity"], 1f) : 1f;
            // On a new element with no "opacity", the write still happens when Op is not 1, so the
            // multiplier is not lost.
            if (escreve("opacity") || e.Op != 1f) st.opacity = e.OpBase * e.Op;
            if (escreve("overflow")) st.overflow = Expr.Str(s.GetValueOrDefault("overflow")) == "hidden" ? Overflow.Hidden : Overflow.Visible;
            if (escreve("rotate"))
                st.rotate = s.ContainsKey("rotate") ? new StyleRotate(new Rotate(new Angle(F(s["rotate"]), AngleUnit.Degree))) : new StyleRotate(StyleKeyword.Null);

            // The background is handled in a single block, because shape, gradient and color
            // decide together between a polygon and a rectangular fill.
            if (escreve("bg") || escreve("grad") || escreve("shape"))
            {
                var grad = Expr.Dic(s.GetValueOrDefault("grad"));
                var bgCor = skin.Cor(s.GetValueOrDefault("bg"));
                var formaObj = Expr.Lista(s.GetValueOrDefault("shape"));
                List<(Color c, float pos)> degGrad = null;
                bool vertical = false;
                if (grad != null)
                {
                    // Each stop is a [color, position] list; entries with fewer than two items are
                    // dropped, and a color that does not resolve becomes clear.
                    degGrad = (Expr.Lista(grad.GetValueOrDefault("stops")) ?? new List<object>())
                        .Select(Expr.Lista).Where(p => p != null && p.Count >= 2)
                        .Select(p => (skin.Cor(p[0]) ?? Color.clear, F(p[1]))).ToList();
                    vertical = Expr.Str(grad.GetValueOrDefault("dir")) == "v";
                }
                // Forma ganha do fundo retangular.
                if (formaObj != null && (bgCor != null || degGrad != null))
                {
                    e.Forma = formaObj; e.FormaCor = bgCor ?? Color.clear; e.FormaDegrade = degGrad; e.FormaVertical = vertical;
                    // On an update, the rectangular color and image are cleared so that only the
                    // painted polygon shows.
                    if (!novo) st.backgroundColor = Color.clear;
                    if (!novo && e.Tipo != "image") st.backgroundImage = new StyleBackground(StyleKeyword.Null);
                    Forma(e);
                }
                else
                {
                    // Clearing Forma makes an already-bound paint callback return early in
                    // DesenharForma.
                    e.Forma = null;
                    if (e.Tipo != "image")                                              // image usa backgroundImage pra arte própria
                    {
                        // When a gradient is present it wins over "bg", and the color below is not
                        // set.
                        if (degGrad != null && degGrad.Count > 0)
                            st.backgroundImage = new StyleBackground(Recursos.Degrade(degGrad, vertical));
                        else if (!novo)
                            st.backgroundImage = new StyleBackground(StyleKeyword.Null);
                        // Só atualização retira o fundo: no novo a caixa já nasce limpa.
                        if (degGrad == null && bgCor is Color escolhida) st.backgroundColor = escolhida;
                        else if (!novo) st.backgroundColor = Color.clear;
                    }
                }
            }

            // The font is set only when "font" is present and resolves; an absent key leaves the
            // current font in place.
            if (s.ContainsKey("font"))
            {
                var fontDef = Recursos.Fonte(skin.Fonte(Expr.Str(s["font"])));
                if (fontDef != null) st.unityFontDefinition = new StyleFontDefinition(fontDef);
            }
            // For text, Fit is 0 when "fit" is absent, which turns off shrinking in Ajustar.
            if (e.Tipo == "text") e.Fit = F(s.GetValueOrDefault("fit"));
            if (s.ContainsKey("size")) st.fontSize = e.Fit > 0 && e.TamAjustado > 0 ? e.TamAjustado : F(s["size"], 14f);   // com fit, o tamanho já encolhido não volta ao que não cabia
            // The text color is written only when it resolves, so an absent "color" keeps the
            // previous one even on updates.
            if (skin.Cor(s.GetValueOrDefault("color")) is Color textoCor) st.color = textoCor;
            if (s.ContainsKey("ls")) st.letterSpacing = F(s["ls"]);
            if (e.Tipo == "text")
            {
                // Text never wraps, which is what lets "fit" and "ellipsis" work on a single line.
                st.whiteSpace = WhiteSpace.NoWrap;
                string al = Expr.Str(s.GetValueOrDefault("align"));
                st.unityTextAlign = al == "end" ? TextAnchor.MiddleRight : al == "center" ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft;
                if (Expr.Verdade(s.GetValueOrDefault("ellipsis")))
                {
                    // An ellipsis only shows when the overflow is hidden, so both are set
                    // together.
                    st.textOverflow = TextOverflow.Ellipsis; st.overflow = Overflow.Hidden;
                }
                else if (!novo) st.textOverflow = TextOverflow.Clip;
            }
        }

        // fit do texto: com o layout no lugar, reduz a fonte na proporção em que a largura passou do fit, até a metade do
        // tamanho do estilo.
        static void Ajustar(Elem e)
        {
            float largura = e.El.layout.width;
            // Width is NaN before the first layout; the 0.5 margin stops rounding noise from
            // causing a resize.
            if (e.Fit <= 0 || float.IsNaN(largura) || largura <= e.Fit + 0.5f) return;
            float tamBase = F(e.Base.GetValueOrDefault("size"), 14f);
            float tamAtual = e.TamAjustado > 0 ? e.TamAjustado : tamBase;
            // Scales by how far the width went past the fit, with a floor at half the style size.
            // With size 20, fit 100 and width 125, the result is max(10, 20 × 100 / 125) = 16.
            float novo = Math.Max(tamBase * 0.5f, tamAtual * e.Fit / largura);
            // Changing fontSize fires another geometry change; skipping changes under 0.1 ends
            // that loop once the size settles.
            if (Math.Abs(novo - tamAtual) < 0.1f) return;
            e.TamAjustado = novo;
            e.El.style.fontSize = novo;
        }

        // ---------- formas: geração da malha direto na Painter2D do UI Toolkit ----------
        // A callback de desenho é ligada uma vez por elemento; as chamadas seguintes só pedem novo desenho.
        static void Forma(Elem e)
        {
            // FormaLigada keeps the callback from being assigned again; later calls only ask for a
            // repaint with the new Forma data.
            if (e.FormaLigada) { e.El.MarkDirtyRepaint(); return; }
            e.FormaLigada = true;
            System.Action<MeshGenerationContext> pintar = ctx =>
            {
                // An exception thrown while painting is caught and reported through Plugin.Aviso,
                // so it does not escape the repaint callback.
                try { DesenharForma(e, ctx); }
                catch (Exception ex) { Plugin.Aviso("forma: " + ex.Message); }
            };
            e.El.generateVisualContent = pintar;
            e.El.MarkDirtyRepaint();
        }

        // Número é fração do eixo; texto sem "%" é pixel fixo; "100%-5" é o eixo inteiro mais "-5".
        static float Coord(object v, float tamanho)
        {
            // A number is a fraction of the axis, so 0.5 on a width of 200 gives 100.
            if (v is double num) return (float)num * tamanho;
            string txt = Expr.Str(v).Replace(" ", "");
            int pct = txt.IndexOf('%');
            // Text without "%" is a fixed pixel value, so "30" gives 30.
            if (pct < 0) return F(txt);
            float baseC = F(txt[..pct]) / 100f * tamanho;
            string resto = txt[(pct + 1)..];
            // "100%-5" on a width of 200 gives 200 plus F("-5") = 195.
            return resto.Length == 0 ? baseC : baseC + F(resto);
        }

        static void DesenharForma(Elem e, MeshGenerationContext ctx)
        {
            float w = e.El.layout.width, h = e.El.layout.height;
            // A polygon needs at least three points and a laid-out size; otherwise nothing is
            // drawn.
            if (e.Forma == null || e.Forma.Count < 3 || float.IsNaN(w) || w <= 0 || h <= 0) return;
            // Points that are not lists of at least two items are dropped, so the count is checked
            // again afterwards.
            var pts = e.Forma.Select(Expr.Lista).Where(p => p != null && p.Count >= 2)
                       .Select(p => new Vector2(Coord(p[0], w), Coord(p[1], h))).ToList();
            if (pts.Count < 3) return;
            var painter = ctx.painter2D;
            if (e.FormaDegrade == null)
            {
                Preencher(painter, pts, e.FormaCor); return;
            }
            // Bands run along the height when FormaVertical is set, and along the width otherwise.
            float eixo = e.FormaVertical ? h : w;
            for (int fatia = 0; fatia < FatiasDegrade; fatia++)
            {
                // With a width of 160, band 2 covers 20 to 30.
                float ini = eixo * fatia / FatiasDegrade, fim = eixo * (fatia + 1) / FatiasDegrade;
                // The polygon is clipped twice, keeping what lies at or above ini and then what
                // lies at or below fim, which leaves just this band.
                var cortado = Cortar(Cortar(pts, e.FormaVertical, ini, true), e.FormaVertical, fim, false);
                if (cortado.Count >= 3) Preencher(painter, cortado, Recursos.Amostra(e.FormaDegrade, (fatia + 0.5f) / FatiasDegrade));
            }
        }

        static void Preencher(Painter2D p, List<Vector2> pts, Color cor)
        {
            // Almost transparent colors are skipped rather than filled.
            if (cor.a <= 0.001f) return;
            p.fillColor = cor;
            p.BeginPath();
            p.MoveTo(pts[0]);
            for (int i = 1; i < pts.Count; i++) p.LineTo(pts[i]);
            p.ClosePath();
            p.Fill();
        }

        // Corta o polígono pelo eixo em v: acima mantém a parte com coordenada maior ou igual a v, senão a menor ou igual.
        static List<Vector2> Cortar(List<Vector2> pts, bool vertical, float v, bool acima)
        {
            float C(Vector2 p) => vertical ? p.y : p.x;
            // Points exactly on v count as inside for both directions, so neighboring bands share
            // their boundary.
            bool Dentro(Vector2 p) => acima ? C(p) >= v : C(p) <= v;
            var novo = new List<Vector2>();
            for (int i = 0; i < pts.Count; i++)
            {
                // The modulo closes the polygon by pairing the last point with the first.
                var a = pts[i]; var b = pts[(i + 1) % pts.Count];
                bool da = Dentro(a), db = Dentro(b);
                if (da) novo.Add(a);
                // Only a pair that crosses the line adds an intersection; since a and b then sit
                // on opposite sides, C(b) never equals C(a) in the division.
                if (da != db)
                {
                    // With a.x = 0, b.x = 10 and v = 4, t is 0.4 and the point added lies 40
                    // percent of the way from a to b.
                    float t = (v - C(a)) / (C(b) - C(a));
                    novo.Add(Vector2.Lerp(a, b, t));
                }
            }
            return novo;
        }

        // ---------- imagem ----------
        // Carrega pelo src (badge:, comp:, face: ou arquivo do pacote), cai no fallbackSrc quando falta e, no escudo, desenha
        // a placa de fundo quando o brilho do escudo se confunde com o do fundo.
        static void Imagem(Elem e, Dictionary<string, object> no, Dictionary<string, object> escopo)
        {
            var st = e.El.style;
            // src may contain expressions; it is resolved with the current scope before its prefix
            // is read.
            string src = Expr.Texto(Expr.Str(no.GetValueOrDefault("src")), escopo, 0);
            string arquivo = null;
            bool rosto = false, escudo = false;
            // escudo is set only for badge: sources. It controls both the initials placeholder and
            // the plate below.
            if (src.StartsWith("badge:")) { escudo = true; arquivo = Recursos.ArquivoEscudo(src.Substring(6)); }
            else if (src.StartsWith("comp:")) { arquivo = Recursos.ArquivoCompeticao(src.Substring(5)); }
            else if (src.StartsWith("face:")) { rosto = true; arquivo = Recursos.ArquivoRosto(src.Substring(5)); }
            else if (src.Length > 0) { arquivo = Pacote.Juntar(e.Skin.Pasta, src); }
            e.Img = Recursos.Carregar(arquivo);
            // The tint comes from Base, so a later "when" or flash style does not change it.
            Color? cor = e.Skin.Cor(e.Base.GetValueOrDefault("tint"));    // competição com arte própria dispensa o tint
            bool silhueta = false;
            // Competition art that loaded drops the tint; a competition that falls back to the
            // pack's art below keeps it.
            if (e.Img != null && src.StartsWith("comp:")) cor = null;
            if (e.Img == null && src.StartsWith("comp:") && no.ContainsKey("fallbackSrc"))
            {
                // Competição fora do catálogo usa a arte genérica do pacote.
                string alt = Expr.Texto(Expr.Str(no["fallbackSrc"]), escopo, 0);
                e.Img = Recursos.Carregar(Pacote.Juntar(e.Skin.Pasta, alt));
            }
            if (e.Img == null && rosto && no.ContainsKey("fallbackSrc"))
            {
                // Jogador sem fotografia: a silhueta do pacote, com o fallbackTint.
                string alt = Expr.Texto(Expr.Str(no["fallbackSrc"]), escopo, 0);
                e.Img = Recursos.Carregar(Pacote.Juntar(e.Skin.Pasta, alt));
                // The silhouette uses "fallbackTint" instead of "tint", and the flag moves it to
                // the bottom of the box.
                cor = e.Skin.Cor(e.Base.GetValueOrDefault("fallbackTint"));
                silhueta = true;
            }

            if (e.Img == null)
            {
                // Sem arte e sem fallback: escudo recebe as iniciais do time; as outras imagens ficam vazias.
                st.backgroundImage = new StyleBackground(StyleKeyword.Null);
                if (escudo)
                {
                    string iniciais = Expr.Texto(Expr.Str(no.GetValueOrDefault("fallback")), escopo, 0);
                    // The initials are cut to at most three characters.
                    if (iniciais.Length > 3) iniciais = iniciais.Substring(0, 3);
                    var letra = new Label(iniciais) { pickingMode = PickingMode.Ignore };
                    float tamEscudo = F(e.Base.GetValueOrDefault("w"), 20f);
                    // The letter size is 34 percent of the width, with a floor of 7; a width of 40
                    // gives 13.6, and the default width of 20 gives 6.8, which becomes 7.
                    letra.style.fontSize = Math.Max(7f, tamEscudo * 0.34f);
                    letra.style.unityTextAlign = TextAnchor.MiddleCenter;
                    letra.style.color = Color.white;
                    letra.style.flexGrow = 1f;
                    letra.style.marginLeft = letra.style.marginRight = letra.style.marginTop = letra.style.marginBottom = 0;
                    letra.style.paddingLeft = letra.style.paddingRight = letra.style.paddingTop = letra.style.paddingBottom = 0;
                    var fonte = Recursos.Fonte(e.Skin.Fonte("d_titulo"));
                    if (fonte != null) letra.style.unityFontDefinition = new StyleFontDefinition(fonte);
                    st.backgroundColor = new Color(0, 0, 0, 0.35f);    // escurece o placeholder o suficiente para a letra clara contrastar
                    // A radius of half the width makes the placeholder round when the box is
                    // square.
                    float raio = tamEscudo / 2f;
                    st.borderTopLeftRadius = st.borderTopRightRadius = st.borderBottomLeftRadius = st.borderBottomRightRadius = raio;
                    e.El.Add(letra);
                    // Placa stops later Aplicar calls from overwriting these corners and makes
                    // Piscar skip restoring the image.
                    e.Placa = true;
                }
                return;
            }

            st.backgroundImage = new StyleBackground(e.Img.Tex);
            // Contain scales the art to fit inside the box without cropping.
            st.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
            st.backgroundPositionX = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Center));
            // A silhueta de fallback assenta na base da caixa.
            st.backgroundPositionY = new StyleBackgroundPosition(new BackgroundPosition(silhueta ? BackgroundPositionKeyword.Bottom : BackgroundPositionKeyword.Center));
            st.backgroundRepeat = new StyleBackgroundRepeat(new BackgroundRepeat(Repeat.NoRepeat, Repeat.NoRepeat));
            // Without a tint, white leaves the texture unchanged.
            st.unityBackgroundImageTintColor = cor ?? Color.white;

            var plate = Expr.Dic(e.Base.GetValueOrDefault("plate"));
            // Plates apply only to "badge:" sources whose art loaded.
            if (plate != null && escudo)
            {
                bool sempre = Expr.Verdade(plate.GetValueOrDefault("always"));
                Color? fundoFinal = null;
                if (sempre)
                {
                    var corPlaca = e.Skin.Cor(plate.GetValueOrDefault("color")) ?? Color.white;
                    // In "always" mode, the plate color is swapped only when the badge's
                    // brightness is within 0.15 of the plate's. For example, a plate at 0.9 and a
                    // badge at 0.8 differ by 0.1, and since the plate is above 0.5 its "dark"
                    // variant is used.
                    fundoFinal = Math.Abs(e.Img.Brilho - Cores.Brilho(corPlaca)) < 0.15f
                        ? e.Skin.Cor(Cores.Brilho(corPlaca) > 0.5f ? plate.GetValueOrDefault("dark") : plate.GetValueOrDefault("light")) ?? corPlaca
                        : corPlaca;
                }
                else
                {
                    var fundoPlaca = e.Skin.Cor(plate.GetValueOrDefault("bg")) ?? Color.gray;
                    // In the other mode a plate appears only when the badge is too close to "bg",
                    // the threshold being "min" (default 0.35). A badge at 0.2 against a bg at 0.3
                    // differs by 0.1, and since the badge is below 0.5 the plate is "light".
                    if (Math.Abs(e.Img.Brilho - Cores.Brilho(fundoPlaca)) < F(plate.GetValueOrDefault("min"), 0.35f))
                        fundoFinal = e.Skin.Cor(e.Img.Brilho < 0.5f ? plate.GetValueOrDefault("light") : plate.GetValueOrDefault("dark")) ?? Color.white;
                }
                if (fundoFinal.HasValue)
                {
                    st.backgroundColor = fundoFinal.Value;
                    float raio = F(e.Base.GetValueOrDefault("w"), 20f) / 2f;
                    st.borderTopLeftRadius = st.borderTopRightRadius = st.borderBottomLeftRadius = st.borderBottomRightRadius = raio;
                    // "scale" shrinks the art inside the plate; the default 0.72 gives 72 percent
                    // on each axis.
                    float fator = F(plate.GetValueOrDefault("scale"), 0.72f) * 100f;
                    st.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(fator), Length.Percent(fator)));
                    e.Placa = true;
                }
            }
        }

        // Um quadro do piscar, para os itens com flash: escreve o estilo base ou o de flash na caixa inteira.
        public static void Piscar(Elem raiz, bool ligado)
        {
            foreach (var e in raiz.Todos())
            {
                // Elements without Flash, either because they have no flash block or because its
                // condition failed at build time, are left untouched.
                if (e.Flash == null) continue;
                // Aplicar is called without novo, so keys absent from the chosen dictionary reset
                // to their defaults.
                Aplicar(e, ligado ? e.Flash : e.Base);
                // After each reapply, the loaded texture is assigned again for images without a
                // plate.
                if (e.Img != null && !e.Placa) e.El.style.backgroundImage = new StyleBackground(e.Img.Tex);
            }
        }
    }
}
