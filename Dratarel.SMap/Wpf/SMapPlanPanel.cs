/*
 * Shows a plan editor's state as a toolbar (undo, redo, refine, a status text with a spinner)
 * above a scrolling list of rows, and lets the user act on stops, unassigned jobs and choices from
 * those rows. Every Changed, BusyChanged or PreviewChanged event from the editor rebuilds the
 * model and every row view from scratch. Rows come from SMapPlanPanelLayout.Rows, and each row
 * kind gets its own view in RowView. Stop rows can be dragged onto any row; the drop position
 * comes from the row index and the vertical fraction of the pointer, and
 * SMapPlanPanelLayout.Perform applies it. The constructor subscribes to the editor, and Detach
 * unsubscribes, which also runs when the editor is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Dratarel.SMap.Wpf;

/// The native stop-list panel for <see cref="SMapPlanEditor"/> that the viewer's sidebar lacks.
public sealed class SMapPlanPanel : UserControl
{
    /// A custom form, so the stop can never be mistaken for text.
    private const string StopFormat = "ca.dratarel.smap.plan-stop";
    public SMapPlanEditor Editor { get; }
    public SMapPlanPanelOptions PanelOptions { get; }
    /// <summary>
    /// Replaced on every render, so it matches the rows last built; drop handling reads it together
    /// with the rows to turn a row index into a drop.
    /// </summary>
    public SMapPlanPanelModel Model { get; private set; }
    /// The rows, in display order. Indices from a press line up with these.
    public IReadOnlyList<SMapPlanPanelRow> Rows => rows;

    private readonly Button undoButton = new();
    private readonly Button redoButton = new();
    private readonly Button refineButton = new();
    private readonly TextBlock statusText = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
    /// <summary>
    /// Shown only while the status text is non-empty.
    /// </summary>
    private readonly ProgressBar spinner = new() { IsIndeterminate = true, Width = 16, Height = 4, Margin = new Thickness(6, 0, 0, 0), Visibility = Visibility.Collapsed };
    private readonly StackPanel list = new();
    /// <summary>
    /// Empty until the first render in the constructor.
    /// </summary>
    private IReadOnlyList<SMapPlanPanelRow> rows = Array.Empty<SMapPlanPanelRow>();
    /// <summary>
    /// Position, in panel coordinates, and stop id of the latest left press on a stop row; both are
    /// cleared on release or once a drag starts.
    /// </summary>
    private Point? pressAt;
    private string? pressed;
    /// <summary>
    /// Lets Detach remove the handlers only once, however often it is called.
    /// </summary>
    private bool attached;

    public SMapPlanPanel(SMapPlanEditor editor, SMapPlanPanelOptions? options = null)
    {
        // A null editor is rejected before any handler is attached.
        Editor = editor ?? throw new ArgumentNullException(nameof(editor));
        // A missing options object falls back to defaults.
        PanelOptions = options?.Copy() ?? new SMapPlanPanelOptions();
        // Built before Build so the property is never null; Render builds it again.
        Model = MakeModel();
        Build();
        // All three change events lead to the same full re-render.
        editor.Changed += OnEditor;
        editor.BusyChanged += OnEditor;
        editor.PreviewChanged += OnEditor;
        editor.Destroyed += OnDestroyed;
        // Set only after subscribing, so Detach has handlers to remove.
        attached = true;
        Render();
    }

    /// <summary>
    /// With no language set, the system language is used; with no colors, the route palette from
    /// SMapPlanColors.
    /// </summary>
    private SMapPlanPanelModel MakeModel() =>
        new(Editor, PanelOptions.Language ?? SMapOptions.SystemLanguage, PanelOptions.Labels, PanelOptions.Colors ?? SMapPlanColors.Routes);

    public void SetLanguage(string language)
    {
        // The language is read only when the model is made, so it takes effect through the render
        // that follows.
        PanelOptions.Language = language;
        Render();
    }

    /// <summary>
    /// After this the panel no longer follows the editor and keeps showing its last render.
    /// </summary>
    public void Detach()
    {
        if (!attached) return;
        attached = false;
        Editor.Changed -= OnEditor;
        Editor.BusyChanged -= OnEditor;
        Editor.PreviewChanged -= OnEditor;
        Editor.Destroyed -= OnDestroyed;
    }

    private void OnEditor(object? sender, EventArgs? e) => Render();
    /// <summary>
    /// Releases the editor when it is destroyed, through the same path as a manual detach.
    /// </summary>
    private void OnDestroyed(object? sender, EventArgs? e) => Detach();

    // MARK: Structure ---------------------------------------------------------

    private void Build()
    {
        // The three toolbar buttons share spacing, and each click hands the editor's task to
        // SMapPlanPanelLayout.Act.
        foreach (var (button, action) in new (Button, Action)[]
        {
            (undoButton, () => SMapPlanPanelLayout.Act(Editor.UndoAsync())),
            (redoButton, () => SMapPlanPanelLayout.Act(Editor.RedoAsync())),
            (refineButton, () => SMapPlanPanelLayout.Act(Editor.RefineAsync(null, null))),
        })
        {
            button.Padding = new Thickness(8, 2, 8, 2);
            button.Margin = new Thickness(0, 0, 4, 0);
            // Each pass of the loop has its own action variable, so each button keeps its own
            // action.
            button.Click += (_, _) => action();
        }

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 6, 8, 6) };
        bar.Children.Add(undoButton);
        bar.Children.Add(redoButton);
        bar.Children.Add(refineButton);
        bar.Children.Add(spinner);
        bar.Children.Add(statusText);

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = list,
        };
        // The scroll area, added last, fills the height left below the toolbar.
        var dock = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(bar, Dock.Top);
        dock.Children.Add(bar);
        dock.Children.Add(scroll);

        var frame = new Border
        {
            Background = SystemColors.WindowBrush,
            BorderBrush = SystemColors.ActiveBorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = dock,
        };
        Content = frame;
        // Each row view also accepts drops; this covers the list itself.
        list.AllowDrop = true;
    }

    // MARK: Rendering ---------------------------------------------------------

    private void Render()
    {
        // Old row views and their handlers are thrown away below, so no state from an earlier
        // render survives in them.
        Model = MakeModel();
        var m = Model;
        AutomationProperties.SetName(this, m.Title);

        undoButton.Content = m.Bar.Undo;
        redoButton.Content = m.Bar.Redo;
        refineButton.Content = m.Bar.Refine;
        undoButton.IsEnabled = m.Bar.CanUndo;
        redoButton.IsEnabled = m.Bar.CanRedo;
        refineButton.IsEnabled = m.Bar.CanRefine;
        statusText.Text = m.Bar.Status;
        // For example, an empty status collapses the spinner and any other status shows it.
        spinner.Visibility = m.Bar.Status.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // The rows and the list's children share indices, and RowView gets the index so its drag
        // handlers can find the row again.
        rows = SMapPlanPanelLayout.Rows(m);
        list.Children.Clear();
        for (var i = 0; i < rows.Count; i++) list.Children.Add(RowView(m, rows[i], i));
    }

    /// <summary>
    /// Parses colors such as "#b91c1c"; a malformed string gives a gray brush instead of an
    /// exception.
    /// </summary>
    private static Brush BrushOf(string hex)
    {
        try
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
        }
        catch (FormatException)
        {
            return Brushes.Gray;
        }
    }

    /// <summary>
    /// Small text is one point below the system message font size.
    /// </summary>
    private static TextBlock Label(string text, bool small = true, Brush? color = null, bool bold = false) => new()
    {
        Text = text,
        FontSize = small ? SystemFonts.MessageFontSize - 1 : SystemFonts.MessageFontSize,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        Foreground = color ?? SystemColors.ControlTextBrush,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 6, 0),
    };

    private static Button ActionButton(string title, Action action, bool enabled = true)
    {
        var b = new Button { Content = title, Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(4, 0, 0, 0), IsEnabled = enabled, VerticalAlignment = VerticalAlignment.Center };
        b.Click += (_, _) => action();
        return b;
    }

    /// A row whose content fills the width, the trailing controls stay at the edge and are never cut off.
    private static Grid Line(IEnumerable<UIElement> left, IEnumerable<UIElement>? right = null)
    {
        // A transparent background, unlike none, makes the whole row, gaps included, receive mouse
        // and drag events.
        var grid = new Grid { Margin = new Thickness(8, 3, 8, 3), Background = Brushes.Transparent };
        // The star column takes the width left over after the auto column is sized to the trailing
        // controls, so the left content wraps instead.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var leftPanel = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var e in left) leftPanel.Children.Add(e);
        grid.Children.Add(leftPanel);
        if (right != null)
        {
            var rightPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            foreach (var e in right) rightPanel.Children.Add(e);
            Grid.SetColumn(rightPanel, 1);
            grid.Children.Add(rightPanel);
        }
        return grid;
    }

    /// <summary>
    /// A label on the left with its value in grey at the right edge.
    /// </summary>
    private static UIElement Value(SMapPlanPanelModel.Total t) => Line(new UIElement[] { Label(t.Label, small: true) }, new UIElement[] { Label(t.Value, small: true, color: SystemColors.GrayTextBrush) });

    /// <summary>
    /// What row.A and row.B index depends on the kind: routes and stops, unassigned jobs, choice
    /// groups and choices, or totals.
    /// </summary>
    private FrameworkElement RowView(SMapPlanPanelModel m, SMapPlanPanelRow row, int index)
    {
        FrameworkElement view;
        var red = BrushOf("#b91c1c");
        var grey = SystemColors.GrayTextBrush;
        switch (row.Kind)
        {
            case SMapPlanPanelRowKind.Error:
                // The close button clears the editor's error, and the next render drops this row.
                view = Line(new UIElement[] { Label(m.Error ?? "", small: true, color: red) }, new UIElement[] { ActionButton(m.CloseTitle, Editor.ClearError) });
                break;
            case SMapPlanPanelRowKind.Note:
                view = Line(new UIElement[] { Label(m.Note ?? "") }, null);
                break;
            case SMapPlanPanelRowKind.TotalTitle:
                view = Line(new UIElement[] { Label(m.TotalTitle, small: false, bold: true) });
                break;
            case SMapPlanPanelRowKind.Pending:
                view = Line(new UIElement[] { Label(m.Pending ?? "", small: true, color: grey) });
                break;
            case SMapPlanPanelRowKind.Total:
                view = (FrameworkElement)Value(m.Totals[row.A]);
                break;
            case SMapPlanPanelRowKind.PreviewTitle:
                view = Line(new UIElement[] { Label(m.PreviewTitle, small: true, color: grey) });
                break;
            case SMapPlanPanelRowKind.Preview:
                // A missing preview is treated as an empty list.
                view = (FrameworkElement)Value((m.Preview ?? Array.Empty<SMapPlanPanelModel.Total>())[row.A]);
                break;
            case SMapPlanPanelRowKind.RouteHeader:
            {
                var route = m.Routes[row.A];
                var swatch = new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(5), Background = BrushOf(route.Color), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
                view = Line(new UIElement[] { swatch, Label(route.VehicleId, small: false, bold: true) });
                break;
            }
            case SMapPlanPanelRowKind.RouteTotals:
                // Totals are joined into one line; for example, ("A", "1") and ("B", "2") give "A
                // 1 · B 2".
                view = Line(new UIElement[] { Label(string.Join(" · ", m.Routes[row.A].Totals.Select(t => t.Label + " " + t.Value)), small: true, color: grey) });
                break;
            case SMapPlanPanelRowKind.RouteViolation:
                view = Line(new UIElement[] { Label(m.Routes[row.A].Violations[row.B], small: true, color: red) });
                break;
            case SMapPlanPanelRowKind.EmptyRoute:
                view = Line(new UIElement[] { Label(m.Routes[row.A].EmptyText, small: true, color: grey) });
                break;
            case SMapPlanPanelRowKind.Stop:
            {
                var route = m.Routes[row.A];
                var s = route.Stops[row.B];
                // The marker uses the route's color and shows the stop number; a locked stop gets
                // a 2-pixel dark border.
                var marker = new Border
                {
                    MinWidth = 20,
                    Height = 18,
                    CornerRadius = new CornerRadius(9),
                    Background = BrushOf(route.Color),
                    Margin = new Thickness(0, 0, 6, 0),
                    BorderBrush = BrushOf("#111827"),
                    BorderThickness = new Thickness(s.Locked ? 2 : 0),
                    Child = new TextBlock { Text = s.Number.ToString(System.Globalization.CultureInfo.CurrentCulture), Foreground = Brushes.White, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontSize = SystemFonts.MessageFontSize - 1 },
                };
                var left = new List<UIElement> { marker, Label(s.Id) };
                // The arrival is shown only when non-empty, with its longer label as tooltip and
                // automation name.
                if (s.Arrival.Length > 0)
                {
                    var t = Label(s.Arrival, color: grey);
                    t.ToolTip = s.ArrivalLabel;
                    AutomationProperties.SetName(t, s.ArrivalLabel);
                    left.Add(t);
                }
                if (s.Marks.Length > 0) left.Add(Label(s.Marks, color: red));
                // Copied into locals so the buttons act on this render's lock state and id; the
                // lock button unlocks a stop that was locked when drawn and locks one that was
                // not.
                var locked = s.Locked;
                var id = s.Id;
                view = Line(left, new UIElement[]
                {
                    ActionButton(s.LockTitle, () => { if (locked) Editor.Unlock(new[] { id }); else Editor.Lock(new[] { id }); }),
                    ActionButton(s.RemoveTitle, () => SMapPlanPanelLayout.Act(Editor.RemoveAsync(new[] { id }))),
                });
                break;
            }
            case SMapPlanPanelRowKind.UnassignedHeader:
                view = Line(new UIElement[] { Label(m.UnassignedTitle, small: false, bold: true) });
                break;
            case SMapPlanPanelRowKind.Job:
            {
                var job = m.Unassigned[row.A];
                view = Line(new UIElement[] { Label(job.Id) }, new UIElement[] { ActionButton(job.PlaceTitle, () => SMapPlanPanelLayout.Act(Editor.InsertAsync(job.Id))) });
                break;
            }
            case SMapPlanPanelRowKind.ChoicesHeader:
                view = Line(new UIElement[] { Label(m.Choices[row.A].Title, small: false, bold: true) });
                break;
            case SMapPlanPanelRowKind.NotPlaced:
                view = Line(new UIElement[] { Label(m.Choices[row.A].NotPlaced ?? "", small: true, color: grey) });
                break;
            case SMapPlanPanelRowKind.Choice:
            {
                var group = m.Choices[row.A];
                var c = group.Choices[row.B];
                // Infeasible choices are dimmed to 60% opacity but stay choosable.
                var text = new StackPanel { Opacity = c.Feasible ? 1 : 0.6 };
                text.Children.Add(Label(c.Place));
                // Empty parts are skipped, so a choice with no arrival shows only what it adds,
                // with no stray separator.
                text.Children.Add(Label(string.Join(" · ", new[] { c.Added, c.Arrival }.Where(x => x.Length > 0)), color: grey));
                if (c.Marks.Length > 0) text.Children.Add(Label(c.Marks, color: red));
                var job = group.Job;
                var i = c.Index;
                // The button is disabled for the choice already chosen.
                view = Line(new UIElement[] { text }, new UIElement[] { ActionButton(c.ButtonTitle, () => SMapPlanPanelLayout.Act(Editor.ChooseAsync(job, i)), !c.Chosen) });
                break;
            }
            // Any other kind becomes a row with one button that clears the choices.
            default:
                view = Line(Array.Empty<UIElement>(), new UIElement[] { ActionButton(m.CloseTitle, Editor.ClearChoices) });
                break;
        }
        // Every row accepts drops, not only stop rows; DropAt decides which positions are valid.
        view.AllowDrop = true;
        view.DragOver += (_, e) => OnDragOver(e, index, view);
        view.Drop += (_, e) => OnDrop(e, index, view);
        // Only rows for which the layout reports a stop id can be dragged.
        var stopId = SMapPlanPanelLayout.StopId(m, row);
        if (stopId != null)
        {
            view.Cursor = Cursors.SizeAll;
            // Preview events arrive before the row's buttons handle the press, so the press is
            // remembered even when it lands on a button.
            view.PreviewMouseLeftButtonDown += (_, e) => { pressAt = e.GetPosition(this); pressed = stopId; };
            // A release without a drag forgets the press, so a later drag from another row cannot
            // move this stop.
            view.PreviewMouseLeftButtonUp += (_, _) => { pressAt = null; pressed = null; };
            // A drag starts from movement, not from the press, so a plain click is left to the
            // buttons.
            view.PreviewMouseMove += (_, e) => StartDrag(view, e);
        }
        return view;
    }

    /// The press is captured once the pointer has travelled, otherwise a click on the buttons would start
    /// a move that the next render could not keep.
    private void StartDrag(FrameworkElement view, MouseEventArgs e)
    {
        // Nothing happens unless the left button is down and a press on a stop row was remembered.
        if (e.LeftButton != MouseButtonState.Pressed || pressed is not { } id || pressAt is not { } start) return;
        var now = e.GetPosition(this);
        // Both axes must stay below the system minimum to ignore the move; for example, with both
        // minimums at 4, a move of 2 right and 1 down is not a drag.
        if (Math.Abs(now.X - start.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(now.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        // Cleared before DoDragDrop, which returns only when the drag ends, so the same press
        // cannot start a second drag.
        pressed = null;
        pressAt = null;
        // The id goes under the private format, so only this panel's drop handlers recognize it.
        DragDrop.DoDragDrop(view, new DataObject(StopFormat, id), DragDropEffects.Move);
    }

    /// <summary>
    /// Gives null when the dragged data carries no stop; otherwise the pointer's height within the
    /// row as a fraction, for example y 9 in an 18-high row gives 0.5, and a row with no height
    /// gives 0.
    /// </summary>
    private SMapPlanPanelDrop? DropOf(DragEventArgs e, int index, FrameworkElement view)
    {
        if (!e.Data.GetDataPresent(StopFormat)) return null;
        var y = e.GetPosition(view).Y;
        var fraction = view.ActualHeight > 0 ? y / view.ActualHeight : 0;
        // Uses the model and rows of the last render, whose indices match the index this row was
        // built with.
        return SMapPlanPanelLayout.DropAt(Model, rows, index, fraction);
    }

    private void OnDragOver(DragEventArgs e, int index, FrameworkElement view)
    {
        // An invalid position shows the no-drop cursor.
        e.Effects = DropOf(e, index, view) == null ? DragDropEffects.None : DragDropEffects.Move;
        e.Handled = true;
    }

    private void OnDrop(DragEventArgs e, int index, FrameworkElement view)
    {
        // Marked handled first, so even a rejected drop does not bubble to the list.
        e.Handled = true;
        // The drop is worked out again at release, from the final pointer position.
        if (DropOf(e, index, view) is not { } drop || e.Data.GetData(StopFormat) is not string id) return;
        // The editor's change events that follow re-render the panel.
        SMapPlanPanelLayout.Perform(Editor, Model, id, drop);
    }
}
