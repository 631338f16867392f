/*
 * A BepInEx IL2CPP plugin that shows goal cards from the other matches while the player's own
 * match runs. Load binds the config entries that every other class reads, opens the package, loads
 * skins, indexes graphics, installs the Harmony patches and adds the Monitor component. Each
 * frame, Monitor's Update starts or swaps the goal engine, then drives the preload, sound, demo,
 * display and performance meter, and finally reads the hotkeys. Posicao is a drag-and-resize mode:
 * it pins a sample card over a darkened layer and writes Left, Bottom and Size back to config when
 * it is toggled off. Precarga builds a queue of fonts, layout images and crests for the current
 * round and loads one item per frame.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Matchday
{
    /// <summary>
    /// Guid also names the Harmony instance used for patching in Load.
    /// </summary>
    [BepInPlugin(Guid, "FM Obretix Matchday", Versao)]
    public class Plugin : BasePlugin
    {
        public const string Guid = "fmobretix.matchday";
        public const string Versao = "1.0.6";
        /// <summary>
        /// Set at the start of Load; Info and Aviso use a null-conditional call, so messages sent
        /// before that are dropped without error.
        /// </summary>
        internal static ManualLogSource Registro;
        internal static string Pasta;
        internal static ConfigEntry<bool> CfgLigado;
        internal static ConfigEntry<bool> CfgTabela;
        internal static ConfigEntry<bool> CfgTecla;
        internal static ConfigEntry<bool> CfgDiagnostico;
        internal static ConfigEntry<bool> CfgDemo;
        internal static ConfigEntry<float> CfgTamanho;
        internal static ConfigEntry<float> CfgX;
        internal static ConfigEntry<float> CfgY;
        /// Pasta graphics escolhida no config (vazia = a pasta padrão em Documentos).
        internal static ConfigEntry<string> CfgGraphics;
        internal static ConfigEntry<SomGol> CfgSom;
        internal static ConfigEntry<int> CfgVolume;

        public override void Load()
        {
            Registro = Log;
            Pasta = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            // Assembly.Location can be empty, and then the folder falls back to FMObretixMatchday
            // under the BepInEx plugin path.
            if (string.IsNullOrEmpty(Pasta)) Pasta = Path.Combine(Paths.PluginPath, "FMObretixMatchday");
            CfgLigado = Config.Bind("General", "Enabled", true,
                "Show goals from the other matches during your match");
            CfgTabela = Config.Bind("General", "ShowLiveTable", true,
                "Show the live table after each goal card");
            CfgTecla = Config.Bind("General", "TestKey", true,
                "F8 plays a sample goal on the current screen (to check the size and position)");
            CfgDemo = Config.Bind("Demo", "DemoKey", false,
                "Ctrl+Shift+V plays a random sequence of sample goals from several leagues (for videos); press it again to stop");
            CfgDiagnostico = Config.Bind("Debug", "PerformanceLog", false,
                "Write performance numbers to the BepInEx log every minute");
            CfgTamanho = Config.Bind("Position", "Size", 0.72f,
                "Size of the goal card and the live table (0.4 to 1.5). Ctrl+Shift+D in the game moves and resizes the card with the mouse");
            CfgX = Config.Bind("Position", "Left", 40f,
                "Distance from the left edge, in pixels of a 1080p screen");
            CfgY = Config.Bind("Position", "Bottom", 250f,
                "Distance from the bottom edge, in pixels of a 1080p screen (above the match bottom bar)");
            CfgGraphics = Config.Bind("General", "GraphicsFolder", "",
                "Game graphics folder (empty = Documents\\Sports Interactive\\Football Manager 27\\graphics)");
            CfgSom = Config.Bind("Audio", "GoalSound", SomGol.Globo,
                "Sound played with each goal card");
            // The range 0 to 100 is attached through AcceptableValueRange, so BepInEx validates
            // the volume against it.
            CfgVolume = Config.Bind("Audio", "GoalVolume", 39,
                new ConfigDescription("Goal sound volume in percent (0 mutes it)",
                    new AcceptableValueRange<int>(0, 100)));
            // This call sits outside any try, so an exception here leaves Load before the package,
            // skins, patches or Monitor are set up.
            Atualizador.AplicarDados();
            // Each startup step has its own try, so a package that fails to open still lets skins
            // load, and a failed skin load still lets the patches and Monitor install.
            try { Pacote.Abrir(); }
            catch (Exception e) { Log.LogError($"Matchday: matchday.pak nao abriu: {e.Message}"); }
            try
            {
                Skins.Carregar();
                Recursos.IndexarGraphics(null);
            }
            catch (Exception e) { Log.LogError($"Matchday: falha ao carregar: {e}"); }
            // Only the patches declared in PatchesGraphics are applied; if they fail, a warning is
            // logged and the plugin keeps running.
            try { new Harmony(Guid).PatchAll(typeof(PatchesGraphics)); }
            catch (Exception e) { Log.LogWarning($"Matchday: gancho da pasta graphics nao instalado: {e.Message}"); }
            AddComponent<Monitor>();
            Atualizador.Iniciar();
            Log.LogInfo($"FM Obretix Matchday {Versao}: {Skins.Total} skins.");
        }

        internal static void Info(string t) { Registro?.LogInfo(t); }
        internal static void Aviso(string t) { Registro?.LogWarning(t); }
    }

    /// <summary>Chamado a cada frame. Liga/desliga o motor conforme o jogador abre ou deixa a partida.</summary>
    public class Monitor : MonoBehaviour
    {
        private Motor _motor;
        /// <summary>
        /// The first engine start is tried only after 20 s of unscaled time, and Ligar pushes each
        /// later attempt 10 s further.
        /// </summary>
        private float _ligarEm = 20f;
        private readonly Vigia _vigia = new Vigia();
        private bool _semTeclado;
        private bool _esperando;
        private int _falhas;

        /// <summary>
        /// Every step shares one try, so an exception in any of them skips the rest of that frame,
        /// including hotkey handling, and is logged as a warning.
        /// </summary>
        private void Update()
        {
            try
            {
                // liga o motor quando chega a hora marcada
                if (_motor == null && Time.unscaledTime > _ligarEm) Ligar("inicio");
                if (_motor != null) Vigiar();
                // The timer starts after Vigiar, so the frame measure covers the engine update
                // through the display update but not the engine swap.
                long t0 = Medidor.Agora();
                _motor?.Atualizar();
                Precarga.Verificar(_motor);
                Precarga.Passo();
                Som.Atualizar(gameObject);
                Demo.Atualizar();
                Mostrador.Atualizar();
                Medidor.Quadro(t0);
                Medidor.Resumo(Time.unscaledTime,
                    _motor != null ? $"{_motor.Partidas} partidas, tabela {_motor.LinhasTabela}, {_motor.Gols} gols" : "motor desligado");
                var k = Keyboard.current;
                // The missing-keyboard warning is logged once; after that the hotkeys are ignored
                // for as long as Keyboard.current stays null.
                if (k == null) { if (!_semTeclado) { _semTeclado = true; Plugin.Aviso("teclado nao encontrado (Keyboard.current nulo)"); } return; }
                if (Plugin.CfgTecla.Value && k.f8Key.wasPressedThisFrame) Exemplo();
                // Ctrl and Shift must both be held for the D and V hotkeys.
                bool cs = k.ctrlKey.isPressed && k.shiftKey.isPressed;
                if (cs && k.dKey.wasPressedThisFrame) Posicao.Alternar();
                if (Plugin.CfgDemo.Value && cs && k.vKey.wasPressedThisFrame) Demo.Alternar();
            }
            catch (Exception e) { Plugin.Aviso("Matchday: " + e.Message); }
        }

        private void Ligar(string motivo, Motor anterior = null)
        {
            // The next attempt time is set before any check, so both a missing data system and a
            // failed construction are retried by Update 10 s later.
            _ligarEm = Time.unscaledTime + 10f;
            if (Grupo.Sistema == null)
            {
                // The waiting message is logged once, not on every retry.
                if (!_esperando) { _esperando = true; Plugin.Info("motor de gols esperando o sistema de dados do jogo"); }
                return;
            }
            try
            {
                // o motor da partida anterior passa adiante
                _motor = new Motor(anterior)
                {
                    AoGol = g => { if (Plugin.CfgLigado.Value) Mostrador.Enfileirar(g); },
                    AoEncerrar = Mostrador.Parar
                };
                Plugin.Info("motor de gols ligado (" + motivo + ")");
            }
            catch (Exception e)
            {
                _falhas++;
                // Only the first three failures are logged, but retries keep going every 10 s.
                if (_falhas <= 3) Plugin.Aviso($"motor nao ligou (tentativa {_falhas}, tenta de novo em 10 s): {e}");
            }
        }

        // liga outro motor. Com herdar, passa o estado para o novo (partida nova).
        // Sem herdar, reinício.
        private void Religar(string motivo, bool herdar)
        {
            // An exception while disconnecting the old engine is caught, so the new engine is
            // still started.
            var antigo = _motor;
            try { antigo?.Desligar(); }
            catch (Exception e) { Plugin.Aviso("desligar o motor: " + e.Message); }
            _motor = null;
            // If Ligar returns early because the data system is missing, _motor stays null and
            // Update retries through Ligar("inicio") with no previous engine, so the inherited
            // state is not passed on in that case.
            Ligar(motivo, herdar ? antigo : null);
        }

        // troca de motor quando o vigia indica troca de partida
        private void Vigiar()
        {
            // Nothing is compared until the screen state has been read at least once.
            if (!Tela.Lido) return;
            bool naPartida = Tela.NaPartida;
            // A null motivo means no swap; otherwise herdar decides whether the old engine's state
            // moves to the new one.
            var (motivo, herdar) = _vigia.Passo(Time.unscaledTime, naPartida, Tela.Painel,
                Grupo.Chamadas, _motor.Recebidos, _motor.Partidas);
            if (motivo != null) Religar(motivo, herdar);
        }

        // toca um gol de exemplo ao apertar a tecla de teste, nos mesmos arquivos da tela.
        private static int _proximoExemplo;
        private static void Exemplo()
        {
            var amostras = Pacote.Listar("samples", ".json");
            if (amostras.Count == 0) { Plugin.Aviso("gol de exemplo nao encontrado (samples)"); return; }
            // The index advances on each press and wraps around the list: with three samples,
            // presses show 0, 1, 2, 0 and so on.
            string caminho = amostras[_proximoExemplo++ % amostras.Count];
            // A card that is already playing is stopped first, so the sample is the next card
            // shown.
            if (Mostrador.Tocando) Mostrador.Parar();
            var g = Expr.Dic(Expr.LerJson(Pacote.Texto(caminho)));
            Plugin.Info("tocando o gol de exemplo " + Pacote.Nome(caminho));
            Mostrador.Enfileirar(g);
        }
    }

    /// <summary>Arrastar e redimensionar o cartão: Ctrl+Shift+D com o jogo aberto, arraste-o com o mouse,
    /// cantinho amarelo ou roda do mouse redimensionam, o som tem o seletor e o controle de
    /// volume, e Ctrl+Shift+D de novo grava a posição (Size 0.4 a 1.5).</summary>
    internal static class Posicao
    {
        public static bool Ativo { get; private set; }
        static VisualElement _camada, _card, _canto, _aviso;
        static VisualElement _painel;
        enum Arraste { Nenhum, Mover, Redimensionar }
        static Arraste _arraste = Arraste.Nenhum;
        static Vector2 _inicioMouse;
        /// <summary>
        /// The ratio from CardFixo between layer pixels and the 1080p units used by Left and
        /// Bottom; mouse deltas are divided by it.
        /// </summary>
        static float _escala = 1f;
        static float _x, _y, _tam, _inicioX, _inicioY;
        static float _inicioTam;
        static float _larguraInicio;
        /// <summary>
        /// These bounds also clamp the stored Size when the mode starts, so an out-of-range config
        /// value is corrected on the next save.
        /// </summary>
        internal const float TamMin = 0.4f, TamMax = 1.5f;

        public static void Alternar()
        {
            if (Ativo) { Terminar(); return; }
            Comecar();
        }

        static void Comecar()
        {
            var amostras = Pacote.Listar("samples", ".json");
            if (amostras.Count == 0) { Plugin.Aviso("posicionar: gol de exemplo nao encontrado"); return; }
            // The mode always uses the first sample, unlike F8, which cycles through them.
            var fixo = Mostrador.CardFixo(Expr.Dic(Expr.LerJson(Pacote.Texto(amostras[0]))));
            // On either early return, Ativo stays false, so the next Ctrl+Shift+D tries Comecar
            // again.
            if (fixo == null) { Plugin.Aviso("posicionar: tela do jogo nao encontrada"); return; }
            var (camada, card, escala) = fixo.Value;
            _camada = camada;
            _card = card;
            _escala = escala;
            _x = Plugin.CfgX.Value;
            _y = Plugin.CfgY.Value;
            _tam = Mathf.Clamp(Plugin.CfgTamanho.Value, TamMin, TamMax);
            Ativo = true;
            // The layer now receives pointer events and dims the screen, so clicks outside the
            // card reach the layer handlers instead of the game.
            _camada.pickingMode = PickingMode.Position;
            _camada.style.backgroundColor = new Color(0, 0, 0, 0.28f);
            // contorno do cartão, para ficar visível com o escurecimento por trás
            var borda = new VisualElement { pickingMode = PickingMode.Ignore };
            var bs = borda.style;
            bs.position = Position.Absolute;
            bs.left = -6;
            bs.top = -6;
            bs.right = -6;
            bs.bottom = -6;
            var dourado = new Color(0.98f, 0.8f, 0.01f);
            bs.borderLeftWidth = bs.borderRightWidth = bs.borderTopWidth = bs.borderBottomWidth = 3;
            bs.borderLeftColor = bs.borderRightColor = bs.borderTopColor = bs.borderBottomColor = dourado;
            _card.Add(borda);
            // cantinho para redimensionar
            _canto = new VisualElement { pickingMode = PickingMode.Ignore };
            var cs = _canto.style;
            cs.position = Position.Absolute;
            cs.right = -18;
            cs.top = -18;   // no canto de cima-direita, fora do card
            cs.width = 26;
            cs.height = 26;
            cs.backgroundColor = dourado;
            cs.borderTopLeftRadius = cs.borderTopRightRadius = cs.borderBottomLeftRadius = cs.borderBottomRightRadius = 4;
            _card.Add(_canto);
            // controle de volume e seletor do som, abaixo do cartão
            _painel = PainelSom.Criar();
            _card.Add(_painel);
            var cam = _camada;
            // The callback reads the static _card when it fires, while the layer is captured in a
            // local, and it repositions the sound panel whenever the panel or card geometry
            // changes.
            System.Action<GeometryChangedEvent> reposicionar = _ => PainelSom.Reposicionar(cam, _card);
            _painel.RegisterCallback<GeometryChangedEvent>(reposicionar);
            _card.RegisterCallback<GeometryChangedEvent>(reposicionar);
            _aviso = new Label(Texto()) { pickingMode = PickingMode.Ignore };
            var s = _aviso.style;
            s.position = Position.Absolute;
            s.top = 24;
            s.left = Length.Percent(50);
            s.translate = new Translate(Length.Percent(-50), 0);
            s.paddingLeft = 18; s.paddingRight = 18; s.paddingTop = 10; s.paddingBottom = 10;
            s.backgroundColor = new Color(0.04f, 0.04f, 0.04f, 0.92f);
            s.color = Color.white;
            s.fontSize = 17;
            s.unityTextAlign = TextAnchor.MiddleCenter;
            s.whiteSpace = WhiteSpace.NoWrap;
            s.borderTopLeftRadius = s.borderTopRightRadius = s.borderBottomLeftRadius = s.borderBottomRightRadius = 8;
            var fonte = Recursos.Fonte("Barlow-SemiBold");
            if (fonte != null) s.unityFontDefinition = new StyleFontDefinition(fonte);
            _camada.Add(_aviso);
            _camada.RegisterCallback<PointerDownEvent>(new Action<PointerDownEvent>(e => Apertou(e.position)));
            _camada.RegisterCallback<PointerMoveEvent>(new Action<PointerMoveEvent>(e => Moveu(e.position)));
            // Releasing the pointer anywhere on the layer ends any drag and releases the volume
            // control.
            _camada.RegisterCallback<PointerUpEvent>(new Action<PointerUpEvent>(_ => { _arraste = Arraste.Nenhum; PainelSom.Soltou(); }));
            _camada.RegisterCallback<WheelEvent>(new Action<WheelEvent>(e =>
            {
                // roda do mouse em cima da faixa de som fica com ela
                if (PainelSom.Contem(e.mousePosition)) { e.StopPropagation(); return; }
                // Only the sign of the wheel is used: one notch with positive delta.y takes Size
                // from 0.72 to 0.69, and Aplicar keeps the result within 0.4 to 1.5.
                Aplicar(_x, _y, _tam - Math.Sign(e.delta.y) * 0.03f);
                e.StopPropagation();
            }));
            Plugin.Info($"posicionar: ligado (Left {_x:0}, Bottom {_y:0}, Size {_tam:0.00})");
        }

        static void Apertou(Vector3 pos)
        {
            var p = new Vector2(pos.x, pos.y);
            // seletor de som e controle de volume: arrastá-los não move o cartão
            if (PainelSom.Apertou(p)) { _arraste = Arraste.Nenhum; return; }
            _inicioMouse = p;
            _inicioX = _x;
            _inicioY = _y;
            _inicioTam = _tam;
            // The corner's hit area is widened by 10 px on each side and tested before the card,
            // so a press near the corner resizes even where it overlaps the card.
            var c = _canto.worldBound;
            c.xMin -= 10;
            c.yMin -= 10;
            c.xMax += 10;
            c.yMax += 10;
            if (c.Contains(p))
            {
                _arraste = Arraste.Redimensionar;
                // The starting width is floored at 40 px so the resize ratio in Moveu never
                // divides by a tiny width.
                _larguraInicio = Math.Max(40, _card.worldBound.width);
            }
            else if (_card.worldBound.Contains(p)) _arraste = Arraste.Mover;
            else _arraste = Arraste.Nenhum;
        }

        static void Moveu(Vector3 pos)
        {
            if (PainelSom.Moveu(new Vector2(pos.x, pos.y))) return;   // arrastando o controle de volume
            if (_arraste == Arraste.Nenhum) return;
            Vector2 d = new Vector2(pos.x, pos.y) - _inicioMouse;
            if (_arraste == Arraste.Mover)
            {
                // a camada tem a resolução do jogo: estilo do card no espaço de pixel 1080p
                Aplicar(_inicioX + d.x / _escala, _inicioY - d.y / _escala, _tam);
                return;
            }
            // redimensionar: média dos dois eixos
            float delta = (d.x - d.y) / 2f;
            Aplicar(_x, _y, _inicioTam * (_larguraInicio + delta) / _larguraInicio);
        }

        static void Aplicar(float x, float y, float tam)
        {
            // Position is clamped to -200..4000 horizontally and -200..2000 vertically in 1080p
            // units; size is clamped to the Size range.
            _x = Mathf.Clamp(x, -200, 4000);
            _y = Mathf.Clamp(y, -200, 2000);
            _tam = Mathf.Clamp(tam, TamMin, TamMax);
            // Without a card, the values are still stored and will be saved, but nothing is
            // restyled.
            if (_card == null) return;
            _card.style.left = _x;
            _card.style.bottom = _y;
            _card.style.scale = new Scale(new Vector3(_tam, _tam, 1));
            PainelSom.Reposicionar(_camada, _card);
        }

        static void Terminar()
        {
            Ativo = false;
            _arraste = Arraste.Nenhum;
            // Position is rounded to whole pixels and size to two decimals before being written to
            // the config entries.
            Plugin.CfgX.Value = (float)Math.Round(_x);
            Plugin.CfgY.Value = (float)Math.Round(_y);
            Plugin.CfgTamanho.Value = (float)Math.Round(_tam, 2);
            PainelSom.Soltou();
            PainelSom.Limpar();
            Mostrador.FimFixo();
            _painel = null;
            // Dropping the references lets the next Comecar build the layer, corner, panel and
            // label again from scratch.
            _aviso = _canto = _card = _camada = null;
            Plugin.Info($"posicionar: gravado (Left {Plugin.CfgX.Value:0}, Bottom {Plugin.CfgY.Value:0}, Size {Plugin.CfgTamanho.Value:0.00})");
        }

        static string Texto() => "Drag the card to move it  ·  yellow corner or mouse wheel: size  ·  Ctrl+Shift+D: save";
    }

    /// <summary>
    /// Pré-carga das fontes da skin (seção fonts), das imagens referenciadas em src e fallbackSrc
    /// e dos escudos da rodada, um item por passo.
    /// Verificar checa a rodada a cada 5 s pelo relógio.
    /// </summary>
    internal static class Precarga
    {
        /// <summary>
        /// Each item pairs a log name with a deferred loader, so the work can be spread across
        /// frames by Passo.
        /// </summary>
        private static readonly Queue<(string nome, Action carregar)> Fila = new Queue<(string, Action)>();
        private static string _feito;
        private static float _proxima;

        public static void Verificar(Motor motor)
        {
            // Checks are throttled to one every 5 s; the next time is set before the index test,
            // so waiting for the graphics index also happens in 5 s steps.
            if (motor == null || Time.unscaledTime < _proxima) return;
            _proxima = Time.unscaledTime + 5f;
            if (!Recursos.Indexado) return;
            var (codigo, competicao, ids) = motor.Rodada();
            // Nothing is queued until the engine reports both a competition and at least one crest
            // id.
            if (string.IsNullOrEmpty(competicao) || ids.Count == 0) return;
            // The key joins the competition name with every crest id, so the same round is queued
            // only once, and a change in either queues it again.
            string chave = competicao + "|" + string.Join(",", ids);
            if (chave == _feito) return;
            // The key is stored before the skin lookup, so a round with no matching skin is not
            // checked again until the competition or the ids change.
            _feito = chave;
            var skin = Skins.Para(codigo, competicao);
            if (skin == null) return;
            // fontes da seção fonts
            foreach (string f in skin.FontesSkin.Values.Distinct()) Fila.Enqueue(("fonte " + f, () => Recursos.Fonte(f)));
            // imagens referenciadas em src e fallbackSrc
            foreach (var img in Imagens(skin.Dados).Distinct())
            {
                // The path is resolved when queuing, but the file is loaded only when Passo
                // reaches the item.
                string arq = Pacote.Juntar(skin.Pasta, img);
                Fila.Enqueue(("imagem " + img, () => Recursos.Carregar(arq)));
            }
            foreach (var escudoId in ids) Fila.Enqueue(("escudo " + escudoId, () => Recursos.Carregar(Recursos.ArquivoEscudo(escudoId))));
            // The count is the whole queue, including items still waiting from an earlier round.
            Plugin.Info($"pre-carga: skin {skin.Id}, {Fila.Count} itens ({ids.Count} escudos)");
        }

        // referências a arquivo do layout: os campos src e fallbackSrc
        private static IEnumerable<string> Imagens(object no)
        {
            if (no is Dictionary<string, object> d)
            {
                foreach (var par in d)
                {
                    if ((par.Key == "src" || par.Key == "fallbackSrc") && par.Value is string txt
                        && txt.Length > 0 && !txt.Contains(':') && !txt.Contains('{'))
                        yield return txt;
                    else
                        foreach (var img in Imagens(par.Value)) yield return img;
                }
            }
            else if (no is List<object> l)
                foreach (var x in l)
                    foreach (var img in Imagens(x)) yield return img;
        }

        // um item por quadro, com o tempo entrando na contagem do Medidor
        public static void Passo()
        {
            // At most one item is loaded per frame, keeping each load's cost spread out.
            if (Fila.Count == 0) return;
            var (nome, carregar) = Fila.Dequeue();
            long t0 = Medidor.Agora();
            // A failed load is logged and dropped; it is not queued again.
            try { carregar(); }
            catch (Exception e) { Plugin.Aviso("pre-carga " + nome + ": " + e.Message); }
            // The time is recorded even when the load failed.
            Medidor.Fim("pre-carga " + nome, t0);
        }
    }
}
