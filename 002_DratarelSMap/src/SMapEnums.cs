namespace Dratarel.SMap;

/// <summary>
/// These enums take implicit values from zero in declaration order, so reordering or inserting
/// members changes their integer values.
/// </summary>
public enum SMapAnchor
{
    Center,
    Top,
    Bottom,
    Left,
    Right,
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}

public enum SMapDrawShape
{
    Polygon,
    Rectangle,
    Circle,
    Line,
    Point,
}

public enum SMapErrorKind
{
    NoLayer,
    InvalidGeoJson,
    Http,
    Timeout,
    Network,
    NotReady,
    Page,
    Script,
    WebView,
    Token,
    InvalidBasemap,
    InvalidLayers,
    Format,
    InvalidArgument,
}

public enum SMapEventType
{
    Move,
    MoveEnd,
    ZoomEnd,
    Click,
    DoubleClick,
    ContextMenu,
    MouseMove,
    Unavailable,
}

public enum SMapExportFormat
{
    Png,
    Jpeg,
}

public enum SMapLayerKind
{
    Points,
    Lines,
    Polygons,
    Style,
}

public enum SMapPlanEditKind
{
    Set,
    Recost,
    Resequence,
    Move,
    Remove,
    Insert,
    Refine,
    Undo,
    Redo,
    Lock,
    Choices,
    Error,
    Preview,
}
