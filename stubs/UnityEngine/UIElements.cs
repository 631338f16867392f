// Stand-in for the engine's UI Toolkit (UnityEngine.UIElementsModule): the element tree, the inline style
// values the plugin sets, events, Painter2D and UIDocument. The layout, input, repaint and dump are in
// UIElementsLayout.cs (Panel).
using UnityEngine.TextCore.Text;

namespace UnityEngine.UIElements
{
    // Null (the default) means "not set"; Undefined means the style holds a value.
    public enum StyleKeyword { Null, Undefined, Auto }
    public enum LengthUnit { Pixel, Percent }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, Row }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween }
    public enum Overflow { Visible, Hidden }
    public enum Visibility { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap }
    public enum TextOverflow { Clip, Ellipsis }
    public enum PickingMode { Position, Ignore }
    public enum AngleUnit { Degree }
    public enum BackgroundSizeType { Length, Contain }
    public enum BackgroundPositionKeyword { Center, Bottom }
    public enum Repeat { NoRepeat }

    public interface IStyleValue<T> { T value { get; } StyleKeyword keyword { get; } }

    public struct Length
    {
        public float value; public LengthUnit unit;
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new(value);
        internal float Em(float total) => unit == LengthUnit.Percent ? value * total / 100f : value;
    }

    public struct StyleLength : IStyleValue<Length>
    {
        public Length value { get; } public StyleKeyword keyword { get; }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleLength(float v) => new(v);
        public static implicit operator StyleLength(Length v) => new(v);
    }

    public struct StyleFloat : IStyleValue<float>
    {
        public float value { get; } public StyleKeyword keyword { get; }
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleFloat(float v) => new(v);
    }

    public struct StyleColor : IStyleValue<Color>
    {
        public Color value { get; } public StyleKeyword keyword { get; }
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleColor(Color v) => new(v);
    }

    public struct StyleEnum<T> : IStyleValue<T> where T : struct
    {
        public T value { get; } public StyleKeyword keyword { get; }
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleEnum<T>(T v) => new(v);
    }

    public struct Translate
    {
        public Length x, y;
        public Translate(Length x, Length y) { this.x = x; this.y = y; }
    }

    public struct StyleTranslate : IStyleValue<Translate>
    {
        public Translate value { get; } public StyleKeyword keyword { get; }
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleTranslate(Translate v) => new(v);
    }

    public struct Scale
    {
        public Vector3 value;
        public Scale(Vector3 scale) => value = scale;
    }

    public struct StyleScale : IStyleValue<Scale>
    {
        public Scale value { get; } public StyleKeyword keyword { get; }
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleScale(Scale v) => new(v);
    }

    public struct Angle { public Angle(float value, AngleUnit unit) { } }

    public struct Rotate { public Rotate(Angle angle) { } }

    /// <summary>
    /// A rotation is accepted and thrown away, so layout, worldBound and picking never see it.
    /// Unity applies rotate to the element's transform.
    /// </summary>
    public struct StyleRotate
    {
        public StyleRotate(Rotate v) { }
        public StyleRotate(StyleKeyword k) { }
    }

    public struct TransformOrigin
    {
        public Length x, y;
        public TransformOrigin(Length x, Length y, float z) { this.x = x; this.y = y; }
    }

    public struct StyleTransformOrigin : IStyleValue<TransformOrigin>
    {
        public TransformOrigin value { get; } public StyleKeyword keyword { get; }
        public StyleTransformOrigin(TransformOrigin v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleTransformOrigin(TransformOrigin v) => new(v);
    }

    public struct Background { public Texture2D texture; }

    public struct StyleBackground : IStyleValue<Background>
    {
        public Background value { get; } public StyleKeyword keyword { get; }
        public StyleBackground(Texture2D v) { value = new Background { texture = v }; keyword = StyleKeyword.Undefined; }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }
    }

    public struct BackgroundSize
    {
        public BackgroundSize(BackgroundSizeType type) { }
        public BackgroundSize(Length x, Length y) { }
    }

    /// <summary>
    /// Background size, position and repeat keep nothing of their arguments, and neither do
    /// FontDefinition (FromSDFFont ignores its font) or StyleFontDefinition. Setting them changes
    /// nothing in this stub, which never draws background images or text.
    /// </summary>
    public struct StyleBackgroundSize { public StyleBackgroundSize(BackgroundSize v) { } }

    public struct BackgroundPosition { public BackgroundPosition(BackgroundPositionKeyword keyword) { } }

    public struct StyleBackgroundPosition { public StyleBackgroundPosition(BackgroundPosition v) { } }

    public struct BackgroundRepeat { public BackgroundRepeat(Repeat x, Repeat y) { } }

    public struct StyleBackgroundRepeat { public StyleBackgroundRepeat(BackgroundRepeat v) { } }

    // A struct in the engine; the plugin's IL2CPP view of it (non-blittable) is a class, and it compares it to null.
    public sealed class FontDefinition
    {
        public static FontDefinition FromSDFFont(FontAsset f) => new();
    }

    public struct StyleFontDefinition { public StyleFontDefinition(FontDefinition v) { } }

    /// <summary>The inline style: an interface in the engine, here a class with the properties the plugin sets.</summary>
    public sealed class IStyle
    {
        public StyleEnum<Position> position;
        public StyleLength left, top, right, bottom, width, height, minWidth, minHeight, flexBasis;
        public StyleFloat flexGrow, flexShrink, opacity;
        public StyleEnum<FlexDirection> flexDirection;
        public StyleEnum<Align> alignItems, alignSelf;
        public StyleEnum<Justify> justifyContent;
        public StyleLength paddingTop, paddingRight, paddingBottom, paddingLeft;
        public StyleLength marginTop, marginRight, marginBottom, marginLeft;
        public StyleFloat borderTopWidth, borderRightWidth, borderBottomWidth, borderLeftWidth;
        public StyleColor borderTopColor, borderRightColor, borderBottomColor, borderLeftColor;
        public StyleLength borderTopLeftRadius, borderTopRightRadius, borderBottomRightRadius, borderBottomLeftRadius;
        public StyleEnum<Overflow> overflow;
        public StyleEnum<Visibility> visibility;
        public StyleTranslate translate;
        public StyleScale scale;
        public StyleRotate rotate;
        public StyleTransformOrigin transformOrigin;
        public StyleColor backgroundColor, unityBackgroundImageTintColor, color;
        public StyleBackground backgroundImage;
        public StyleBackgroundSize backgroundSize;
        public StyleBackgroundPosition backgroundPositionX, backgroundPositionY;
        public StyleBackgroundRepeat backgroundRepeat;
        public StyleFontDefinition unityFontDefinition;
        public StyleLength fontSize, letterSpacing;
        public StyleEnum<TextAnchor> unityTextAlign;
        public StyleEnum<WhiteSpace> whiteSpace;
        public StyleEnum<TextOverflow> textOverflow;
    }

    /// <summary>The computed style (an interface in the engine): the inline style, inherited text properties, defaults.</summary>
    public sealed class IResolvedStyle
    {
        private readonly VisualElement _e;
        internal IResolvedStyle(VisualElement e) => _e = e;

        private T Herdar<T>(Func<IStyle, IStyleValue<T>> f, T padrao)
        {
            for (var e = _e; e != null; e = e.parent)
                if (f(e.style) is { keyword: StyleKeyword.Undefined } v) return v.value;
            return padrao;
        }

        /// <summary>
        /// Only the inline styles of the element and its ancestors count here, with 12 when none
        /// sets a size. Unity also applies style sheets.
        /// </summary>
        public float fontSize => Herdar(s => s.fontSize, new Length(12f)).value;
        public Color color => Herdar(s => s.color, Color.black);
        public TextAnchor unityTextAlign => Herdar(s => s.unityTextAlign, TextAnchor.UpperLeft);
        public float letterSpacing => Herdar(s => s.letterSpacing, new Length(0f)).value;
        /// <summary>
        /// Padding comes from the element's own inline style alone and is read as pixels whatever
        /// its unit. Unity's resolved padding also reflects style sheets and resolves percentages.
        /// </summary>
        public float paddingLeft => _e.style.paddingLeft.value.value;
        public float paddingRight => _e.style.paddingRight.value.value;
        public float paddingTop => _e.style.paddingTop.value.value;
        public float paddingBottom => _e.style.paddingBottom.value.value;
    }

    public class VisualElement
    {
        internal readonly List<VisualElement> filhos = new();
        internal readonly List<(Color cor, Vector2[] pontos)> preenchimentos = new();
        private readonly List<(Type tipo, Action<EventBase> chamar)> _callbacks = new();
        internal Panel painel;                       // set on a panel's visualTree only
        internal Rect anterior = Panel.SemLayout;    // layout at the last GeometryChangedEvent
        internal float iw, ih;                       // size from content, found by the layout pass
        internal bool sujo;

        public string name { get; set; } = "";
        public PickingMode pickingMode { get; set; }
        public IStyle style { get; } = new();
        public IResolvedStyle resolvedStyle => new(this);
        public VisualElement parent { get; private set; }
        public Rect layout { get; internal set; } = Panel.SemLayout;
        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        public IPanel panel
        {
            get { var e = this; while (e.parent != null) e = e.parent; return e.painel; }
        }

        /// <summary>The layout rect through the element's and its ancestors' translate and scale.</summary>
        public Rect worldBound
        {
            get { var (sx, sy, tx, ty) = Mundo(); return new Rect(tx, ty, sx * layout.width, sy * layout.height); }
        }

        // (scale x, scale y, offset x, offset y) from this element's space to the panel's.
        private (float, float, float, float) Mundo()
        {
            var (psx, psy, ptx, pty) = parent?.Mundo() ?? (1f, 1f, 0f, 0f);
            float w = layout.width, h = layout.height;
            var o = Panel.Val(style.transformOrigin, new TransformOrigin(Length.Percent(50), Length.Percent(50), 0));
            var t = Panel.Val(style.translate, new Translate(0, 0));
            var k = Panel.Val(style.scale, new Scale(new Vector3(1, 1, 1))).value;
            float ox = o.x.Em(w), oy = o.y.Em(h);
            float lx = layout.x + t.x.Em(w) + ox * (1 - k.x), ly = layout.y + t.y.Em(h) + oy * (1 - k.y);
            return (psx * k.x, psy * k.y, ptx + psx * lx, pty + psy * ly);
        }

        public void Add(VisualElement child)
        {
            child.RemoveFromHierarchy();
            child.parent = this;
            filhos.Add(child);
        }

        public void RemoveFromHierarchy()
        {
            parent?.filhos.Remove(this);
            parent = null;
        }

        public void BringToFront()
        {
            if (parent == null) return;
            parent.filhos.Remove(this);
            parent.filhos.Add(this);
        }

        public void MarkDirtyRepaint() => sujo = true;

        public void RegisterCallback<T>(Action<T> callback) where T : EventBase
            => _callbacks.Add((typeof(T), ev => callback((T)ev)));

        internal void Chamar(EventBase ev)
        {
            foreach (var (tipo, chamar) in _callbacks.ToArray())
                if (tipo == ev.GetType()) chamar(ev);
        }
    }

    public class Label : VisualElement
    {
        public string text { get; set; }
        public Label() : this("") { }
        public Label(string text) => this.text = text;
    }

    public interface IPanel { VisualElement visualTree { get; } }

    public class UIDocument : MonoBehaviour
    {
        /// <summary>Null until the host gives the document a panel.</summary>
        public VisualElement rootVisualElement { get; private set; }
        public float sortingOrder { get; set; }

        /// <summary>Host side: a panel of that size whose visualTree holds rootVisualElement, filling it.</summary>
        public Panel CreatePanel(float width, float height)
        {
            var p = new Panel(width, height);
            rootVisualElement = new VisualElement { name = gameObject?.name ?? "" };
            rootVisualElement.style.flexGrow = 1;
            p.visualTree.Add(rootVisualElement);
            return p;
        }
    }

    public abstract class EventBase
    {
        internal bool parado;
        public void StopPropagation() => parado = true;
    }

    public sealed class GeometryChangedEvent : EventBase { }

    public abstract class PointerEventBase : EventBase
    {
        /// <summary>In panel space, as worldBound.</summary>
        public Vector3 position { get; internal set; }
    }

    public sealed class PointerDownEvent : PointerEventBase { }
    public sealed class PointerMoveEvent : PointerEventBase { }
    public sealed class PointerUpEvent : PointerEventBase { }

    public sealed class WheelEvent : EventBase
    {
        /// <summary>y &gt; 0 scrolls down.</summary>
        public Vector3 delta { get; internal set; }
        public Vector2 mousePosition { get; internal set; }
    }

    public sealed class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement e) => painter2D = new Painter2D(e);
        public Painter2D painter2D { get; }
    }

    /// <summary>Records each filled path (colour and points) on the element being repainted.</summary>
    public sealed class Painter2D
    {
        private readonly VisualElement _dono;
        private readonly List<Vector2> _caminho = new();
        internal Painter2D(VisualElement dono) => _dono = dono;

        public Color fillColor { get; set; } = Color.white;
        public void BeginPath() => _caminho.Clear();
        /// <summary>
        /// MoveTo does not start a new subpath here. Every point since BeginPath goes into one
        /// list, so Fill records all subpaths as a single path, while Unity keeps subpaths apart.
        /// </summary>
        public void MoveTo(Vector2 p) => _caminho.Add(p);
        public void LineTo(Vector2 p) => _caminho.Add(p);
        public void ClosePath() { }
        /// <summary>
        /// Nothing is tessellated. Fill only stores the colour and a copy of the points, which Dump
        /// reports as a point count.
        /// </summary>
        public void Fill() => _dono.preenchimentos.Add((fillColor, _caminho.ToArray()));
    }
}
