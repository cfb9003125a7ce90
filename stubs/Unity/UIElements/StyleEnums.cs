// Stand-in for UnityEngine.UIElements style enums (values the inline style keeps).
namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None }
    public enum LengthUnit { Pixel, Percent }
    public enum AngleUnit { Degree }
    public enum DisplayStyle { Flex, None }
    /// <summary>
    /// Relative (0) has no name here, and neither does Overflow's Visible (0); Unity defines both.
    /// </summary>
    public enum Position { Absolute = 1 }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum Wrap { NoWrap, Wrap }
    public enum WhiteSpace { Normal, NoWrap, Pre }
    public enum Overflow { Hidden = 1 }
    public enum Visibility { Visible, Hidden }
    public enum PickingMode { Position, Ignore }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }
    public enum SliderDirection { Horizontal, Vertical }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum PropagationPhase { None, TrickleDown, AtTarget, DefaultActionAtTarget, BubbleUp, DefaultAction }
    public enum PanelScaleMode { ConstantPixelSize, ScaleWithScreenSize = 2 }
    public enum PanelScreenMatchMode { MatchWidthOrHeight, Shrink, Expand }
}
