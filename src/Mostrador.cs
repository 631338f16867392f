using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Matchday
{
    /// <summary>Mostra cards e tabelas: a tela do jogo ja e um documento de
    /// UI (UI Toolkit, o mesmo sistema da skin); aqui pomos uma camada nossa
    /// por cima, para o card renderizar com fontes e estilos normais e animar
    /// no frame da tela.</summary>
    internal static class Mostrador
    {
        private static (Dictionary<string, object> Gol, float Em)? _atual;
        private static IEnumerator<float> _roteiro;
        private static float _ate;

        /// <summary>Gols esperando o card, em ordem de chegada, com o instante em
        /// que entraram na fila.</summary>
        private static readonly List<(Dictionary<string, object> Gol, float Em)> Fila = new();
        /// <summary>Limite da fila; alem disto descarta o mais antigo.</summary>
        private const int Limite = 60;
        /// <summary>Um gol na fila ha mais que isto nao vale o audio: descarta.</summary>
        private const float Validade = 600f; // 10 min

        public static bool Tocando => _roteiro != null;
        public static bool Livre => _roteiro == null && Fila.Count == 0;

        /// <summary>Adiciona um gol ao fim da fila (chamado pelo motor, pela tecla de teste e pela demonstração).</summary>
        public static void Enfileirar(Dictionary<string, object> gol)
        {
            // At 60 queued goals, the oldest is dropped to make room, so the newest always gets
            // in.
            if (Fila.Count >= Limite)
            {
                Fila.RemoveAt(0);
                Plugin.Info($"gol mais antigo descartado (fila com {Limite} gols)");
            }
            // unscaledTime keeps running when the game's timeScale is changed, so goals age in
            // real time.
            Fila.Add((gol, Time.unscaledTime));
        }

        /// <summary>Acelera as animacoes conforme a fila cresce. Teto em 2.5x para
        /// o audio nao ficar picotado.</summary>
        public static float Ritmo(int naFila) => Math.Min(1f + 0.25f * naFila, 2.5f);

        /// <summary>Para tudo e descarta a fila.</summary>
        public static void Parar()
        {
            if (Fila.Count > 0)
                Plugin.Info($"fila de gols descartada: {Fila.Count} gol(s) sem card");
            // This must come before Interromper; otherwise the current goal would be requeued and
            // survive the stop.
            _atual = null;
            Fila.Clear();
            Interromper();
        }

        public static void Interromper()
        {
            // Puts the goal that was playing back at the head of the queue with its original
            // timestamp, so an interruption replays it later rather than losing it. It can still
            // age out there after Validade.
            if (_atual != null) Fila.Insert(0, _atual.Value);
            _atual = null;
            _roteiro = null;
            Som.Parar();
            Animacao.Limpar();
            try { _camada?.RemoveFromHierarchy(); } catch { }
            _camada = null;
        }

        /// <summary>Preview do card fixo (arrastar o card para reposicionar): um gol
        /// de exemplo que permanece na tela ate interromper.</summary>
        public static (VisualElement Camada, VisualElement Card, float Escala)? CardFixo(Dictionary<string, object> gol)
        {
            // Requeues any goal in progress and clears the layer before the preview builds its
            // own.
            Interromper();
            var liga = Expr.Str(Expr.Valor(gol, "competition.name"));
            var skin = Skins.Para(Expr.Str(Expr.Valor(gol, "competition.id")), liga);
            if (skin == null) return null;
            var ctx = Contexto.Montar(gol, skin, Skins.Textos(skin));
            var palco = Palco();
            if (palco == null) return null;
            var elems = Desenho.Desenhar(skin.Dados.GetValueOrDefault("goalCard"), ctx, skin);
            var card = elems.FirstOrDefault();
            if (card == null) return null;
            var ancora = Posicionar(palco, card.El, null);
            // The preview is shown at once, with no entry animation. It stays until FimFixo or
            // Interromper.
            ancora.style.opacity = 1f;
            var raiz = _camada.parent;
            // Same scale as Palco: 1440 px of height gives 1.333. It falls back to 1 while the
            // layout is not ready.
            var esc = raiz != null && !float.IsNaN(raiz.layout.height) && raiz.layout.height >= 10
                ? raiz.layout.height / 1080f : 1f;
            return (_camada, ancora, esc);
        }

        /// <summary>Fim do preview: tira a camada da tela.</summary>
        public static void FimFixo()
        {
            Animacao.Limpar();
            try { _camada?.RemoveFromHierarchy(); } catch { }
            _camada = null;
        }

        /// <summary>Chamado todo frame pelo Monitor.</summary>
        public static void Atualizar()
        {
            // In edit mode nothing advances. Queued goals keep aging on unscaledTime and may be
            // discarded when editing ends.
            if (Posicao.Ativo) return; // modo editar: card fixo do preview
            // Recomputed every frame, so speed follows the current queue length. For example, 0
            // waiting gives 1x, 2 gives 1.5x, and 6 or more give the 2.5x cap.
            Animacao.Velocidade = Ritmo(Fila.Count);
            Animacao.Atualizar();

            // Quando o roteiro de um gol termina, pega o proximo da fila.
            if (_roteiro == null)
            {
                // Descarta o que ja esperou demais (gol de outro jogo ha 10 min
                // nao vale o audio).
                while (Fila.Count > 0 && Time.unscaledTime - Fila[0].Em > Validade)
                {
                    Fila.RemoveAt(0);
                    Plugin.Info($"gol descartado (mais de {Validade / 60:0} min na fila)");
                }
                if (Fila.Count == 0) return;
                _atual = Fila[0];
                Fila.RemoveAt(0);
                _roteiro = Tocar(_atual.Value.Gol);
                // Resets the deadline so the previous goal's _ate cannot delay the first step of
                // the new one.
                _ate = 0f;
            }
            if (Animacao.Agora < _ate) return;
            try
            {
                var inicio = Medidor.Agora();
                var avancou = _roteiro.MoveNext();
                Medidor.Fim("gol na tela (passo)", inicio);
                // Each yielded value is a wait, in Animacao time, before the next step. A yield of
                // 0 resumes on a later update, never in the same one.
                if (avancou) _ate = Animacao.Agora + _roteiro.Current;
                else Fim();
            }
            catch (Exception ex)
            {
                Plugin.Aviso($"mostrar gol: {ex}");
                // A failing step ends the goal without requeueing it, because Fim clears _atual.
                Fim();
            }
        }

        private static void Fim()
        {
            _roteiro = null;
            _atual = null;
            // The layer is kept while goals are waiting, so the next card reuses it. It is removed
            // only when the queue is empty.
            if (Fila.Count == 0)
            {
                Animacao.Limpar();
                try { _camada?.RemoveFromHierarchy(); } catch { }
                _camada = null;
            }
        }

        private static IEnumerator<float> Tocar(Dictionary<string, object> gol)
        {
            var liga = Expr.Str(Expr.Valor(gol, "competition.name"));
            var skin = Skins.Para(Expr.Str(Expr.Valor(gol, "competition.id")), liga);
            // Returning with no steps makes the first MoveNext false, so the goal is dropped
            // through Fim.
            if (skin == null) { Plugin.Aviso("nenhuma skin carregada"); yield break; }
            var ctx = Contexto.Montar(gol, skin, Skins.Textos(skin));

            var palco = Palco();
            if (palco == null) { Plugin.Aviso("tela do jogo nao encontrada para mostrar o gol"); yield break; }

            Plugin.Info(
                $"mostrando gol ({liga} -> skin {skin.Id}): {Expr.Str(Expr.Valor(ctx, "scorer.name"))}" +
                (Fila.Count > 0 ? $" ({Fila.Count} na fila, {Ritmo(Fila.Count):0.##}x)" : ""));

            var tl = Expr.Dic(skin.Dados.GetValueOrDefault("timeline")) ?? new Dictionary<string, object>();
            var place = Expr.Dic(skin.Dados.GetValueOrDefault("place")) ?? new Dictionary<string, object>();

            // 1) O card do gol: entra, toca o som, pisca e sai.
            var card = Desenho.Desenhar(skin.Dados.GetValueOrDefault("goalCard"), ctx, skin).FirstOrDefault();
            if (card != null)
            {
                Animacao.PrepararInicio(card);
                var ancora = Posicionar(palco, card.El, Expr.Dic(place.GetValueOrDefault("card")));
                // Two empty steps keep the anchor at opacity 0 from Posicionar for at least two
                // updates after it joins the stage, before it is shown.
                yield return 0f;
                yield return 0f;
                ancora.style.opacity = 1f;
                yield return Animacao.Entrar(card);
                Som.Tocar();
                yield return Animacao.FaseGol(card);
                yield return Animacao.FaseGolFim(card);
                var flash = Expr.Dic(tl.GetValueOrDefault("flash")) ?? new Dictionary<string, object>();
                // With goals waiting, the flash loop is skipped and the hold drops to 1 s, so the
                // queue drains faster.
                var vezes = Fila.Count > 0
                    ? 0
                    : (int)Expr.Num(flash.GetValueOrDefault("count"), 3);
                var periodo = (float)Expr.Num(flash.GetValueOrDefault("period"), 0.39);
                for (var i = 0; i < vezes; i++)
                {
                    Desenho.Piscar(card, true);
                    yield return periodo;
                    Desenho.Piscar(card, false);
                    yield return periodo;
                }
                if (Expr.Verdade(flash.GetValueOrDefault("endOn")))
                    Desenho.Piscar(card, true);
                // Com mais gol na fila o card sai ja, para o seguinte entrar logo.
                yield return Fila.Count > 0 ? 1f : (float)Expr.Num(tl.GetValueOrDefault("hold"), 4);
                yield return Animacao.Sair(card);
                ancora.RemoveFromHierarchy();
            }
            // 2) Mata-mata: o confronto entra, reordena, fica e sai; depois encerra.
            if (Expr.Verdade(ctx.GetValueOrDefault("knockout")))
            {
                var tieNode = Expr.Valor(skin.Dados, "knockout.tie.node");
                var tie = tieNode == null ? null : Desenho.Desenhar(tieNode, ctx, skin).FirstOrDefault();
                if (tie != null)
                {
                    Animacao.PrepararInicio(tie);
                    var ancora = Posicionar(palco, tie.El, null);
                    yield return 0f;
                    yield return 0f;
                    ancora.style.opacity = 1f;
                    yield return Animacao.Entrar(tie);
                    yield return Animacao.Reordenar(tie);
                    yield return Animacao.Depois(tie);
                    yield return Fila.Count > 0 ? 1f : (float)Expr.Num(tl.GetValueOrDefault("tieHold"), 4);
                    yield return Animacao.Sair(tie);
                    ancora.RemoveFromHierarchy();
                }
                yield return (float)Expr.Num(tl.GetValueOrDefault("gap"), 0.6);
                // A knockout goal ends here, so the table never follows a knockout tie.
                yield break;
            }
            // 3) A tabela da competicao, so com a opcao ligada e sem gols esperando.
            var rows = Expr.Lista(ctx.GetValueOrDefault("rows"));
            var tableNode = Expr.Valor(skin.Dados, "table.node");
            // Fila.Count is read after the card has finished, so a goal that arrived meanwhile
            // suppresses the table.
            if (Plugin.CfgTabela.Value && Fila.Count == 0
                && rows != null && rows.Count > 0 && tableNode != null)
            {
                var tabela = Desenho.Desenhar(tableNode, ctx, skin).FirstOrDefault();
                if (tabela != null)
                {
                    Animacao.PrepararInicio(tabela);
                    // A skin without a table placement reuses the card's placement.
                    var ancora = Posicionar(palco, tabela.El, Expr.Dic(place.GetValueOrDefault("table")) ?? Expr.Dic(place.GetValueOrDefault("card")));
                    yield return 0f;
                    yield return 0f;
                    ancora.style.opacity = 1f;
                    yield return Animacao.Entrar(tabela);
                    yield return Animacao.Reordenar(tabela);
                    yield return Animacao.Depois(tabela);
                    yield return (float)Expr.Num(tl.GetValueOrDefault("tableHold"), 6);
                    yield return Animacao.Sair(tabela);
                    ancora.RemoveFromHierarchy();
                }
            }
            yield return (float)Expr.Num(tl.GetValueOrDefault("gap"), 0.6);
        }

        // ---------------- palco ----------------

        // Documento escolhido, guardado por alguns segundos e pelo painel da tela,
        // para nao procurar documento a cada chamada.
        private static UIDocument _doc;
        private static float _docAte;
        private static string _docPainel;

        /// <summary>Arvore visual do documento de UI Toolkit ativo com maior
        /// sortingOrder, ou null se nao houver.</summary>
        public static VisualElement Raiz()
        {
            VisualElement raiz = null;
            try
            {
                // The cached document is reused for at most 20 s and only while Tela.Painel is
                // unchanged. Any exception falls through to a fresh search.
                if (_doc != null && _doc.isActiveAndEnabled && Time.unscaledTime < _docAte && _docPainel == Tela.Painel)
                    raiz = _doc.rootVisualElement?.panel?.visualTree;
            }
            catch { raiz = null; }
            if (raiz != null) return raiz;

            UIDocument melhor = null;
            foreach (var doc in UnityEngine.Object.FindObjectsOfType<UIDocument>())
                try
                {
                    if (doc == null || !doc.isActiveAndEnabled || doc.rootVisualElement?.panel == null) continue;
                    // The highest sortingOrder wins. On a tie, the first document found is kept.
                    if (melhor == null || doc.sortingOrder > melhor.sortingOrder) melhor = doc;
                }
                catch { }
            _doc = melhor;
            _docAte = Time.unscaledTime + 20f;
            _docPainel = Tela.Painel;
            return melhor?.rootVisualElement?.panel?.visualTree;
        }

        /// <summary>Camada de tela-cheia sobre a raiz e, dentro dela, um palco logico
        /// de 1080 de altura que se escala para caber.</summary>
        private static VisualElement _camada, _palco;

        private static VisualElement Palco()
        {
            var raiz = Raiz();
            if (raiz == null) return null;
            var w = raiz.layout.width; var h = raiz.layout.height;
            // Layout is NaN before the first layout pass. In that case null is returned and
            // callers abort instead of scaling by NaN.
            if (float.IsNaN(w) || w < 10 || h < 10) return null;

            // The layer is rebuilt when the chosen root changes, so it always sits on the current
            // document.
            if (_camada == null || _camada.parent != raiz)
            {
                try { _camada?.RemoveFromHierarchy(); } catch { }
                _camada = new VisualElement
                {
                    name = "fmobretix-matchday",
                    pickingMode = PickingMode.Ignore
                };
                _camada.style.position = Position.Absolute;
                _camada.style.left = 0; _camada.style.top = 0;
                _camada.style.right = 0; _camada.style.bottom = 0;
                _camada.style.overflow = Overflow.Hidden;
                _palco = new VisualElement { name = "fmobretix-matchday-stage", pickingMode = PickingMode.Ignore };
                _palco.style.position = Position.Absolute;
                _palco.style.left = 0; _palco.style.top = 0;
                _palco.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(0, 0, 0));
                _camada.Add(_palco);
                raiz.Add(_camada);
            }
            // Called on every use so elements added to the root later do not cover the layer.
            _camada.BringToFront();
            // The stage is laid out at a logical height of 1080 and scaled from the top-left. For
            // example, on a 2560x1440 root, escala is 1.333 and the stage is 1920x1080.
            var escala = h / 1080f;
            _palco.style.width = w / escala;
            _palco.style.height = h / escala;
            _palco.style.scale = new StyleScale(new Scale(new Vector3(escala, escala, 1f)));
            return _palco;
        }

        /// <summary>Poe <paramref name="el"/> numa ancora no palco, no canto e com a
        /// margem da skin ou da configuracao e o tamanho da configuracao; a ancora comeca invisivel.</summary>
        private static VisualElement Posicionar(VisualElement palco, VisualElement el,
            Dictionary<string, object> lugarSkin)
        {
            var defaults = new Dictionary<string, object>{
                ["anchor"] = "bl",
                ["x"] = (double)Plugin.CfgX.Value,
                ["y"] = (double)Plugin.CfgY.Value
            };
            // The skin's placement overrides the default corner and the configured margins.
            if (lugarSkin != null) foreach (var kv in lugarSkin) defaults[kv.Key] = kv.Value;
            var ancora = new VisualElement { pickingMode = PickingMode.Ignore };
            ancora.style.position = Position.Absolute;
            var borda = Expr.Str(defaults.GetValueOrDefault("anchor"));
            var mx = (float)Expr.Num(defaults.GetValueOrDefault("x"), 60);
            var my = (float)Expr.Num(defaults.GetValueOrDefault("y"), 60);
            // Size is clamped to 0.4–1.5 whatever the config holds.
            var escala = Mathf.Clamp(Plugin.CfgTamanho.Value, Posicao.TamMin, Posicao.TamMax);
            ancora.style.scale = new StyleScale(new Scale(new Vector3(escala, escala, 1)));
            // The origin sits on the anchored corner so CfgTamanho scaling keeps that corner
            // fixed. For example, "bl" gives (0%, 100%).
            ancora.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(
                Length.Percent(borda.Contains('r') ? 100 : (borda.Contains('c') ? 50 : 0)),
                Length.Percent(borda.Contains('b') ? 100 : 0), 0));
            if (borda.Contains('l')) ancora.style.left = mx;
            if (borda.Contains('r')) ancora.style.right = mx;
            if (borda.Contains('t')) ancora.style.top = my;
            if (borda.Contains('b')) ancora.style.bottom = my;
            // Centering overrides any left margin: it sets left 50% and shifts back by half the
            // width.
            if (borda.Contains('c'))
            {
                ancora.style.left = Length.Percent(50);
                ancora.style.translate = new StyleTranslate(new Translate(Length.Percent(-50), 0));
            }
            ancora.style.opacity = 0;
            ancora.Add(el);
            palco.Add(ancora);
            return ancora;
        }
    }
}
