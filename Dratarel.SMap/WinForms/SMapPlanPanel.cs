/*
 * Shows an SMapPlanEditor as a toolbar over a scrolling list of row controls, and sends clicks and
 * stop drags back to the editor. The constructor builds the fixed controls once and subscribes to
 * the editor's events. Each event calls Render, which builds a fresh SMapPlanPanelModel, asks
 * SMapPlanPanelLayout for the row list and replaces every row control. RowView builds a row from
 * its Kind and its A/B indexes into the model, then Hook wires dragging and dropping through that
 * row's whole control tree. Drops are interpreted by SMapPlanPanelLayout.DropAt and carried out by
 * Perform against the current Model and rows, so both must match what is on screen.
 */
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Globalization;
using Dratarel.SMap;

namespace Dratarel.SMap.WinForms;

/// <summary>
/// A panel the host can drop where the plan used to render: undo/redo/refine,
/// the totals and preview values, the routes with their stop lists, the unassigned tasks
/// and the place choices. Programmatic, control-by-control. Every click and drag acts on
/// the editor; the panel renders whatever it publishes. Which row a drop lands on, and
/// what acting on it means, is the builder's business (`SMapPlanPanelLayout`).
/// </summary>
[ToolboxItem(false)]
public sealed class SMapPlanPanel : UserControl
{
    /// <summary>
    /// Private data format for drags. The payload is a stop id string, and DropOf refuses any drag
    /// that lacks this format, so drags from elsewhere show no effect.
    /// </summary>
    private const string StopFormat = "ca.dratarel.smap.plan-stop";

    private readonly Button undoButton = new() { AutoSize = true };
    private readonly Button redoButton = new() { AutoSize = true };
    private readonly Button refineButton = new() { AutoSize = true };
    private readonly Label statusLabel = new()
    {
        AutoSize = true,
        ForeColor = SystemColors.GrayText,
        Anchor = AnchorStyles.Left,
        Margin = new Padding(6, 8, 0, 0),
    };
    /// <summary>
    /// Marquee indicator. Render shows it exactly when the bar status text is non-empty.
    /// </summary>
    private readonly ProgressBar spinner = new()
    {
        Style = ProgressBarStyle.Marquee,
        Width = 32,
        Height = 8,
        Visible = false,
        Margin = new Padding(6, 10, 0, 0),
    };
    /// <summary>
    /// Holds one control per row, top to bottom. With no wrapping, every row keeps its own line and
    /// scrolling is vertical.
    /// </summary>
    private readonly FlowLayoutPanel list = new()
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoScroll = true,
        AllowDrop = true,
    };
    /// <summary>
    /// Row list from the last Render. A control's position in list.Controls equals its index here,
    /// and DropOf hands both this list and that index to DropAt, so the two are only ever replaced
    /// together.
    /// </summary>
    private IReadOnlyList<SMapPlanPanelRow> rows = [];
    /// <summary>
    /// Drag arming state: the screen point and stop id of the last left press on a stop row. One
    /// pair serves every row because only one press can be in progress.
    /// </summary>
    private Point? pressAt;
    private string? pressed;
    /// <summary>
    /// Lets Detach run once, whether it is reached from Destroyed, from Dispose or from the host.
    /// </summary>
    private bool attached;
    /// <summary>
    /// One tooltip shared by all rows. It holds the arrival labels and is emptied on each Render.
    /// </summary>
    private readonly ToolTip tips = new();

    private Font? boldFont;
    /// <summary>
    /// Created at first use from the panel's Font and reused by every bold caption and stop badge.
    /// Dispose releases it.
    /// </summary>
    private Font BoldFont => this.boldFont ??= new Font(this.Font, FontStyle.Bold);

    /// <summary>The editor this panel renders.</summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public SMapPlanEditor Editor { get; }

    /// <summary>Copied at construction from the options passed; use SetLanguage to switch language.</summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public SMapPlanPanelOptions PanelOptions { get; }

    /// <summary>The last model shown, for hosts that render their own.</summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public SMapPlanPanelModel Model { get; private set; }

    /// <summary>The rows the panel shows, in order.</summary>
    [Browsable(false)]
    public IReadOnlyList<SMapPlanPanelRow> Rows => this.rows;

    /// <summary>Renders the editor and follows its changes until detached.</summary>
    public SMapPlanPanel(SMapPlanEditor editor, SMapPlanPanelOptions? options = null)
    {
        this.Editor = editor ?? throw new ArgumentNullException(nameof(editor));
        // SetLanguage writes into this object. A null options argument gets a default instance.
        this.PanelOptions = options?.Copy() ?? new SMapPlanPanelOptions();
        // Set before Build and before subscribing, so Model is never null, even before the first
        // Render.
        this.Model = this.MakeModel();
        this.Build();
        // All three change events share one handler, because any change re-renders everything.
        editor.Changed += this.OnEditor;
        editor.BusyChanged += this.OnEditor;
        editor.PreviewChanged += this.OnEditor;
        editor.Destroyed += this.OnDestroyed;
        this.attached = true;
        this.Render();
    }

    /// <summary>
    /// Built fresh on every render. It falls back to SMapOptions.SystemLanguage when no language is
    /// set, and to SMapPlanColors.Routes when no colors are given.
    /// </summary>
    private SMapPlanPanelModel MakeModel() =>
        new(
            this.Editor,
            this.PanelOptions.Language ?? SMapOptions.SystemLanguage,
            this.PanelOptions.Labels,
            this.PanelOptions.Colors ?? SMapPlanColors.Routes);

    /// <summary>Switches language; nothing else changes.</summary>
    public void SetLanguage(string? language)
    {
        // MakeModel reads the language, so rendering at once applies it to every text in the
        // panel.
        this.PanelOptions.Language = language;
        this.Render();
    }

    /// <summary>Detaches from the editor and stops listening.</summary>
    public void Detach()
    {
        if (!this.attached)
        {
            return;
        }

        // Cleared before unsubscribing, so a repeated call returns at the check above.
        this.attached = false;
        this.Editor.Changed -= this.OnEditor;
        this.Editor.BusyChanged -= this.OnEditor;
        this.Editor.PreviewChanged -= this.OnEditor;
        this.Editor.Destroyed -= this.OnDestroyed;
    }

    private void OnEditor(object? sender, EventArgs e) => this.Render();

    private void OnDestroyed(object? sender, EventArgs e) => this.Detach();

    private void Build()
    {
        this.BackColor = SystemColors.Window;
        this.BorderStyle = BorderStyle.FixedSingle;
        // The editor calls return tasks. These are handed to SMapPlanPanelLayout.Act instead of
        // being awaited in the click handler.
        this.undoButton.Click += (_, _) => SMapPlanPanelLayout.Act(this.Editor.UndoAsync());
        this.redoButton.Click += (_, _) => SMapPlanPanelLayout.Act(this.Editor.RedoAsync());
        this.refineButton.Click += (_, _) => SMapPlanPanelLayout.Act(this.Editor.RefineAsync(null, null));
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(4) };
        bar.Controls.AddRange([this.undoButton, this.redoButton, this.refineButton, this.spinner, this.statusLabel]);
        // A vertical scrollbar appearing or vanishing must not leave wrapped rows behind.
        this.list.Resize += (_, _) => this.FitRows();
        // The list is added before the bar. Docking lays out the last-added control first, so the
        // bar takes the top and the list fills what is left.
        this.Controls.Add(this.list);
        this.Controls.Add(bar);
    }

    private void Render()
    {
        // A call after disposal, such as SetLanguage on a closed panel, returns without touching
        // child controls that are already gone.
        if (this.IsDisposed)
        {
            return;
        }

        // Model is replaced before the rows are built from it, so DropOf and Perform later read
        // the same model the rows show.
        this.Model = this.MakeModel();
        var model = this.Model;
        this.AccessibleName = model.Title;
        this.undoButton.Text = model.Bar.Undo;
        this.redoButton.Text = model.Bar.Redo;
        this.refineButton.Text = model.Bar.Refine;
        this.undoButton.Enabled = model.Bar.CanUndo;
        this.redoButton.Enabled = model.Bar.CanRedo;
        this.refineButton.Enabled = model.Bar.CanRefine;
        this.statusLabel.Text = model.Bar.Status;
        this.spinner.Visible = model.Bar.Status.Length > 0;
        this.rows = SMapPlanPanelLayout.Rows(model);
        // Layout is suspended for the whole replacement, so the list lays out once after all rows
        // are in rather than once per added row.
        this.list.SuspendLayout();
        // The old rows are copied out before Clear and disposed afterwards. Clear alone would
        // leave their handles and handlers alive, and every render would leak a full set. The
        // shared tooltip lets go of their arrival labels too.
        var existing = this.list.Controls.Cast<Control>().ToList();
        this.list.Controls.Clear();
        this.tips.RemoveAll();
        foreach (var control in existing)
        {
            control.Dispose();
        }

        for (var i = 0; i < this.rows.Count; i++)
        {
            this.list.Controls.Add(this.RowView(model, this.rows[i], i));
        }

        // New rows have no width limits yet, and the list's size has not changed, so its Resize
        // handler would not fit them.
        this.FitRows();
        this.list.ResumeLayout();
    }

    /// <summary>Full width, whatever the scrollbar takes.</summary>
    private void FitRows()
    {
        // The scrollbar width is always taken off, whether or not the bar is showing, so rows do
        // not jump when it appears. The width never goes below 40; with a 300-pixel client area
        // and a 17-pixel bar, rows are 281 pixels wide. The rows size themselves, so the width is
        // held as their least and greatest width; their height still follows their content.
        var width = Math.Max(40, this.list.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2);
        foreach (Control control in this.list.Controls)
        {
            control.MinimumSize = control.MaximumSize = new Size(width, 0);
        }
    }

    /// <summary>
    /// Any string FromHtml rejects becomes gray. A malformed route color then shows a gray swatch
    /// or badge, and the render goes on.
    /// </summary>
    private static Color ColorOf(string hex)
    {
        try
        {
            return ColorTranslator.FromHtml(hex);
        }
        catch (Exception e) when (e is ArgumentException or FormatException)
        {
            return Color.Gray;
        }
    }

    /// <summary>
    /// UseMnemonic is off, so an ampersand in an id or label is shown as typed instead of
    /// underlining the next letter.
    /// </summary>
    private Label Caption(string text, Color? color = null, bool bold = false) =>
        new()
        {
            Text = text,
            AutoSize = true,
            ForeColor = color ?? SystemColors.ControlText,
            Font = bold ? this.BoldFont : this.Font,
            Margin = new Padding(0, 4, 6, 0),
            UseMnemonic = false,
        };

    /// <summary>A button that runs an action: the closes, the locks, and the rest.</summary>
    private static Button ActionButton(string title, Action action, bool enabled = true)
    {
        // Passing enabled false is how a choice that is already chosen gets a button that cannot
        // be clicked.
        var button = new Button
        {
            Text = title,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Enabled = enabled,
            Margin = new Padding(4, 0, 0, 0),
        };

        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>A row: whatever there is to say on the left, its actions on the right.</summary>
    private static TableLayoutPanel Line(IEnumerable<Control> left, IEnumerable<Control>? right = null)
    {
        var line = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(6, 1, 6, 1),
        };

        // The left column takes all the width the actions leave. Because FitRows fixes the row
        // width, long label runs wrap inside it.
        line.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        line.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var first = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Dock = DockStyle.Fill, Margin = Padding.Empty };
        first.Controls.AddRange(left.ToArray());
        line.Controls.Add(first, 0, 0);
        if (right is not null)
        {
            // Anchored right even when the labels wrap on to a second line: the actions
            // stay where someone looks for them.
            var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Right, Margin = Padding.Empty };
            actions.Controls.AddRange(right.ToArray());
            line.Controls.Add(actions, 1, 0);
        }

        return line;
    }

    /// <summary>
    /// A total as its label on the left and its value, grayed, on the right.
    /// </summary>
    private Control Value(SMapPlanPanelModel.Total t) =>
        Line(
            [this.Caption(t.Label)],
            [this.Caption(t.Value, SystemColors.GrayText)]);

    /// <summary>
    /// The meaning of row.A and row.B depends on Kind: route and stop for Stop, group and choice
    /// for Choice, a bare list index for Total or Job. index is the row's position in rows, which
    /// the drop handlers need.
    /// </summary>
    private Control RowView(SMapPlanPanelModel m, SMapPlanPanelRow row, int index)
    {
        var red = ColorOf("#b91c1c");
        var grey = SystemColors.GrayText;
        Control view;
        switch (row.Kind)
        {
            case SMapPlanPanelRowKind.Error:
                view = Line(
                    [this.Caption(m.Error ?? "", red)],
                    [ActionButton(m.CloseTitle, this.Editor.ClearError)]);
                break;

            case SMapPlanPanelRowKind.Note:
                view = Line([this.Caption(m.Note ?? "")]);
                break;

            case SMapPlanPanelRowKind.TotalTitle:
                view = Line([this.Caption(m.TotalTitle, bold: true)]);
                break;

            case SMapPlanPanelRowKind.Pending:
                view = Line([this.Caption(m.Pending ?? "", grey)]);
                break;

            case SMapPlanPanelRowKind.Total:
                view = this.Value(m.Totals[row.A]);
                break;

            case SMapPlanPanelRowKind.PreviewTitle:
                view = Line([this.Caption(m.PreviewTitle, grey)]);
                break;

            case SMapPlanPanelRowKind.Preview:
                view = this.Value((m.Preview ?? [])[row.A]);
                break;

            case SMapPlanPanelRowKind.RouteHeader:
            {
                var route = m.Routes[row.A];
                var swatch = new Panel
                {
                    Width = 10, Height = 10,
                    BackColor = ColorOf(route.Color),
                    Margin = new Padding(0, 6, 6, 0),
                };
                view = Line([swatch, this.Caption(route.VehicleId, bold: true)]);
                break;
            }

            case SMapPlanPanelRowKind.RouteTotals:
            {
                var route = m.Routes[row.A];
                // Each total becomes "label value", joined by middle dots. Totals (A, 1) and (B,
                // 2) read "A 1 · B 2".
                view = Line([this.Caption(string.Join(" · ", route.Totals.Select(t => t.Label + " " + t.Value)), grey)]);
                break;
            }

            case SMapPlanPanelRowKind.RouteViolation:
                view = Line([this.Caption(m.Routes[row.A].Violations[row.B], red)]);
                break;

            case SMapPlanPanelRowKind.EmptyRoute:
                view = Line([this.Caption(m.Routes[row.A].EmptyText, grey)]);
                break;

            case SMapPlanPanelRowKind.Stop:
            {
                var route = m.Routes[row.A];
                var stop = route.Stops[row.B];
                // The badge takes the route's color, so stops match their route swatch. A border
                // marks a locked stop.
                var number = new Label
                {
                    Text = stop.Number.ToString(CultureInfo.CurrentCulture),
                    AutoSize = false,
                    Width = 24,
                    Height = 18,
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = Color.White,
                    BackColor = ColorOf(route.Color),
                    Font = this.BoldFont,
                    Margin = new Padding(0, 2, 6, 0),
                    BorderStyle = stop.Locked ? BorderStyle.FixedSingle : BorderStyle.None,
                };

                var left = new List<Control> { number, this.Caption(stop.Id) };
                // The caption shows the bare arrival. The tooltip and accessible name carry
                // ArrivalLabel, which says what the time means.
                if (stop.Arrival.Length > 0)
                {
                    var time = this.Caption(stop.Arrival, grey);
                    time.AccessibleName = stop.ArrivalLabel;
                    this.tips.SetToolTip(time, stop.ArrivalLabel);
                    left.Add(time);
                }

                if (stop.Marks.Length > 0)
                {
                    left.Add(this.Caption(stop.Marks, red));
                }

                // Copied into locals so each button acts on the stop as shown at render time. Lock
                // toggles from the displayed locked state.
                var id = stop.Id;
                var locked = stop.Locked;
                view = Line(left, [
                    ActionButton(stop.LockTitle, () => { if (locked) { this.Editor.Unlock([id]); } else { this.Editor.Lock([id]); } }),
                    ActionButton(stop.RemoveTitle, () => SMapPlanPanelLayout.Act(this.Editor.RemoveAsync([id]))),
                ]);
                break;
            }

            case SMapPlanPanelRowKind.UnassignedHeader:
                view = Line([this.Caption(m.UnassignedTitle, bold: true)]);
                break;

            case SMapPlanPanelRowKind.Job:
            {
                var job = m.Unassigned[row.A];
                view = Line(
                    [this.Caption(job.Id)],
                    [ActionButton(job.PlaceTitle, () => SMapPlanPanelLayout.Act(this.Editor.InsertAsync(job.Id)))]);
                break;
            }

            case SMapPlanPanelRowKind.ChoicesHeader:
                view = Line([this.Caption(m.Choices[row.A].Title, bold: true)]);
                break;

            case SMapPlanPanelRowKind.NotPlaced:
                view = Line([this.Caption(m.Choices[row.A].NotPlaced ?? "", grey)]);
                break;

            case SMapPlanPanelRowKind.Choice:
            {
                var group = m.Choices[row.A];
                var choice = group.Choices[row.B];
                var left = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = Padding.Empty };
                left.Controls.Add(this.Caption(choice.Place, choice.Feasible ? null : grey));
                // Empty parts are dropped before joining. Added "x" with an empty Arrival gives
                // "x", not "x · ".
                left.Controls.Add(this.Caption(string.Join(" · ", new[] { choice.Added, choice.Arrival }.Where(x => x.Length > 0)), grey));
                if (choice.Marks.Length > 0)
                {
                    left.Controls.Add(this.Caption(choice.Marks, red));
                }

                var job = group.Job;
                // The editor is given choice.Index, not the row's B index, together with the
                // group's job.
                var i = choice.Index;
                view = Line([left], [ActionButton(choice.ButtonTitle, () => SMapPlanPanelLayout.Act(this.Editor.ChooseAsync(job, i)), !choice.Chosen)]);
                break;
            }

            // Every kind not listed above becomes a row that holds only a close button, which
            // clears the choices.
            default:
                view = Line([], [ActionButton(m.CloseTitle, this.Editor.ClearChoices)]);
                break;
        }

        // The row view is both the starting control and the reference row, so every nested child
        // measures drops against the whole row.
        this.Hook(view, m, row, index, view);
        return view;
    }

    /// <summary>Drop targets spread to the whole row, wherever the dragged pointer ends up.</summary>
    private void Hook(Control c, SMapPlanPanelModel m, SMapPlanPanelRow row, int index, Control rowView)
    {
        c.AllowDrop = true;
        // Set on every control in the row tree, because drag events go to whichever child is under
        // the pointer. The effect is recomputed on each move, since the drop meaning can change
        // within a row.
        c.DragOver += (_, e) =>
            e.Effect = this.DropOf(e, index, rowView) is null
                ? DragDropEffects.None
                : DragDropEffects.Move;
        c.DragDrop += (_, e) =>
        {
            var drop = this.DropOf(e, index, rowView);
            // The drop is worked out again at drop time and carried out only when it has a target
            // and a string id in this panel's format.
            if (drop is not null && e.Data?.GetData(StopFormat) is string id)
            {
                SMapPlanPanelLayout.Perform(this.Editor, this.Model, id, drop);
            }
        };

        // A press on a stop arms a drag; only past the system's threshold does it start
        // one, so a plain click still clicks.
        var stopId = SMapPlanPanelLayout.StopId(m, row);
        // Buttons are left out, so pressing Lock or Remove on a stop row clicks and never arms a
        // drag.
        if (stopId is not null && c is not Button)
        {
            c.Cursor = Cursors.SizeAll;
            c.MouseDown += (_, e) =>
            {
                if (e.Button != MouseButtons.Left)
                {
                    return;
                }

                // Screen coordinates from Control.MousePosition stay comparable when the press and
                // the move land on different children of the row.
                this.pressAt = Control.MousePosition;
                this.pressed = stopId;
            };
            c.MouseMove += (_, e) =>
            {
                if (e.Button != MouseButtons.Left || this.pressed is not { } stop || this.pressAt is not { } origin)
                {
                    return;
                }

                var size = SystemInformation.DragSize;
                var now = Control.MousePosition;
                // The threshold is half the system drag size on each axis. With a 4 by 4 drag
                // size, moving 2 pixels along either axis starts the drag.
                if (Math.Abs(now.X - origin.X) < size.Width / 2 && Math.Abs(now.Y - origin.Y) < size.Height / 2)
                {
                    return;
                }

                // Cleared before DoDragDrop, which does not return until the drag ends. A later
                // move without a new press then cannot start a second drag.
                this.pressed = null;
                this.pressAt = null;
                c.DoDragDrop(new DataObject(StopFormat, stop), DragDropEffects.Move);
            };
        }

        // Recurses, so labels, badges and inner panels all accept drops and, on stop rows, arm
        // drags.
        foreach (Control child in c.Controls)
        {
            this.Hook(child, m, row, index, rowView);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Detaching first means no editor event can reach Render while the controls are being
            // torn down.
            this.Detach();
            this.tips.Dispose();
            this.boldFont?.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>What a drop over a row means, if anything may land there.</summary>
    private SMapPlanPanelDrop? DropOf(DragEventArgs e, int index, Control rowView)
    {
        if (e.Data?.GetDataPresent(StopFormat) != true)
        {
            return null;
        }

        // e.X and e.Y are in screen coordinates, so they are converted into the row's space. The
        // fraction runs from 0 at the row's top to 1 at its bottom: 6 pixels down a 24-pixel row
        // gives 0.25. A zero-height row gives 0.
        var point = rowView.PointToClient(new Point(e.X, e.Y));
        var fraction = rowView.Height > 0 ? (double)point.Y / rowView.Height : 0d;
        return SMapPlanPanelLayout.DropAt(this.Model, this.rows, index, fraction);
    }
}
