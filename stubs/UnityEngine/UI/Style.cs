// Stand-in for UI Toolkit's inline style (IStyle) and its value types,
// written from the View's assignments (App.cs, Hud.cs). The stand-in's layout
// reads back what it needs (display, sizes, offsets, flex-direction).
namespace UnityEngine.UIElements
{
    // Undefined: the value holds; Null: not set here (the stylesheet decides).
    public enum StyleKeyword { Undefined, Null, None }
    public enum LengthUnit { Pixel, Percent }
    public enum DisplayStyle { Flex, None }
    public enum WhiteSpace { Normal }
    /// <summary>
    /// Justify, FlexDirection and Align here hold a single member each, unlike Unity's enums, which
    /// also have FlexStart, Column, Stretch and other values.
    /// </summary>
    public enum Justify { Center = 1 }
    public enum FlexDirection { Row = 1 }
    public enum Align { Center = 1 }

    public struct Length
    {
        public float value;
        public LengthUnit unit;
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);

        // Pixels, or a share of the parent's size.
        internal float Of(float parent) => unit == LengthUnit.Percent ? parent * value / 100f : value;
    }

    public struct StyleLength
    {
        public Length value;
        public StyleKeyword keyword;
        internal bool IsSet => keyword == StyleKeyword.Undefined;
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleLength(float v) => new StyleLength(new Length(v));
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        /// <summary>
        /// StyleLength takes a keyword implicitly, but StyleFloat, StyleColor and StyleEnum here
        /// have no such conversion, unlike Unity, where each of them accepts a StyleKeyword.
        /// </summary>
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength { keyword = k };
    }

    public struct StyleFloat
    {
        public float value;
        public StyleKeyword keyword;
        public static implicit operator StyleFloat(float v) => new StyleFloat { value = v };
    }

    public struct StyleColor
    {
        public Color value;
        public StyleKeyword keyword;
        public static implicit operator StyleColor(Color v) => new StyleColor { value = v };
    }

    public struct StyleBackground
    {
        public Texture2D texture;
        public StyleKeyword keyword;
        public StyleBackground(Texture2D t) { texture = t; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground { keyword = k };
    }

    public struct StyleEnum<T> where T : struct
    {
        public T value;
        public StyleKeyword keyword;
        internal bool IsSet => keyword == StyleKeyword.Undefined;
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T> { value = v };
    }

    /// <summary>
    /// Only these properties exist in this stub, unlike Unity's IStyle, which has one for every USS
    /// property.
    /// </summary>
    public interface IStyle
    {
        StyleBackground backgroundImage { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor color { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleFloat opacity { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength top { get; set; }
        StyleLength left { get; set; }
        StyleLength bottom { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
    }

    /// What a resolved element measures: its laid-out size and opacity.
    public interface IResolvedStyle
    {
        /// <summary>
        /// Only width, height and opacity resolve in this stub, unlike Unity's IResolvedStyle,
        /// which also gives positions, colours and the other computed values.
        /// </summary>
        float width { get; }
        float height { get; }
        float opacity { get; }
    }

    // Every write marks the layout stale, so picking always sees the latest.
    sealed class InlineStyle : IStyle
    {
        const StyleKeyword N = StyleKeyword.Null;
        StyleBackground bgImage = N; StyleColor bgColor = new StyleColor { keyword = N }, fg = new StyleColor { keyword = N };
        StyleEnum<DisplayStyle> disp = new StyleEnum<DisplayStyle> { keyword = N };
        StyleEnum<WhiteSpace> ws = new StyleEnum<WhiteSpace> { keyword = N };
        StyleEnum<Justify> justify = new StyleEnum<Justify> { keyword = N };
        StyleEnum<FlexDirection> dir = new StyleEnum<FlexDirection> { keyword = N };
        StyleEnum<Align> align = new StyleEnum<Align> { keyword = N };
        StyleFloat op = new StyleFloat { keyword = N };
        StyleLength font = N, mTop = N, mBottom = N, maxW = N, t = N, l = N, b = N, w = N, h = N;

        static T Set<T>(ref T field, T v) { field = v; Layout.Dirty(); return v; }

        public StyleBackground backgroundImage { get => bgImage; set => Set(ref bgImage, value); }
        public StyleColor backgroundColor { get => bgColor; set => Set(ref bgColor, value); }
        public StyleColor color { get => fg; set => Set(ref fg, value); }
        public StyleEnum<DisplayStyle> display { get => disp; set => Set(ref disp, value); }
        public StyleEnum<WhiteSpace> whiteSpace { get => ws; set => Set(ref ws, value); }
        public StyleEnum<Justify> justifyContent { get => justify; set => Set(ref justify, value); }
        public StyleEnum<FlexDirection> flexDirection { get => dir; set => Set(ref dir, value); }
        public StyleEnum<Align> alignItems { get => align; set => Set(ref align, value); }
        public StyleFloat opacity { get => op; set => Set(ref op, value); }
        public StyleLength fontSize { get => font; set => Set(ref font, value); }
        public StyleLength marginTop { get => mTop; set => Set(ref mTop, value); }
        public StyleLength marginBottom { get => mBottom; set => Set(ref mBottom, value); }
        public StyleLength maxWidth { get => maxW; set => Set(ref maxW, value); }
        public StyleLength top { get => t; set => Set(ref t, value); }
        public StyleLength left { get => l; set => Set(ref l, value); }
        public StyleLength bottom { get => b; set => Set(ref b, value); }
        public StyleLength width { get => w; set => Set(ref w, value); }
        public StyleLength height { get => h; set => Set(ref h, value); }
    }
}
