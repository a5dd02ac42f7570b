using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>
/// Drag state for the place-pick manipulation:
/// <c>Start</c> on pointer-down over a stop marker, <c>Move</c> while it moves,
/// and <c>EndAsync</c> on pointer-up. The drop is sent on release only, and a
/// small threshold keeps a plain click from starting as a drag.
/// <para>
/// The drop target is computed by <see cref="SMapPlanDropTarget.Find"/> from
/// the features under the cursor, never from the marker position.
/// </para>
/// <para>
/// The preview is delayed, so the plan is not recalculated on every pixel,
/// and canceled when the drop target changes.
/// </para>
/// </summary>
public sealed class SMapPlanDrag
{
	/// <summary>
	/// Compared with the Manhattan distance from the press point, in the units of the x and y
	/// passed in. A move of (2, 1) sums to 3, stays under 4 and is still a click.
	/// </summary>
	public const double Threshold = 4;

	public static readonly TimeSpan PreviewDelay = TimeSpan.FromMilliseconds(250);

	private readonly SMapPlanEditor editor;
	private readonly bool preview;
	private readonly double threshold;
	private readonly TimeSpan previewDelay;
	private string? stopId;
	private (double X, double Y)? startPoint;
	private bool hasMoved;
	private SMapPlanDropTarget? target;
	private string? key;
	private CancellationTokenSource? timer;

	public SMapPlanDrag(SMapPlanEditor editor, bool preview = true,
		double threshold = Threshold, TimeSpan? previewDelay = null)
	{
		// A null editor fails here rather than on the first preview or drop.
		this.editor = editor ?? throw new ArgumentNullException(nameof(editor));
		this.preview = preview;
		this.threshold = threshold;
		this.previewDelay = previewDelay ?? PreviewDelay;
	}

	/// <summary>The job being dragged, or null.</summary>
	public string? Dragging => stopId;

	/// <summary>True when the pointer actually moved, so that a stationary
	/// click is not treated as a drag.</summary>
	public bool Moved => stopId != null && hasMoved;

	/// <summary>The current drop target, or null.</summary>
	public SMapPlanDropTarget? CurrentTarget => stopId == null ? null : target;

	/// <summary>The pending delayed preview, for the callers that await it.</summary>
	internal Task? PendingPreview { get; private set; }

	/// <summary>Begins dragging <paramref name="stopId"/>.</summary>
	public void Start(string stopId, double? x = null, double? y = null)
	{
		StopTimer();
		this.stopId = stopId ?? throw new ArgumentNullException(nameof(stopId));
		// Without both coordinates there is no start point, so the first Move counts as a drag at
		// once.
		startPoint = x != null && y != null ? (x.Value, y.Value) : null;
		hasMoved = false;
		target = null;
		key = null;
	}

	/// <summary>
	/// Updates the drop target from the route-line hit under the cursor.
	/// </summary>
	/// <param name="hits">Source features under the cursor.</param>
	/// <param name="x">Screen coordinates, for the movement threshold.</param>
	/// <param name="y">Screen coordinates, for the movement threshold.</param>
	/// <returns>The new drop target, or null if the cursor is not over one.</returns>
	public SMapPlanDropTarget? Move(IEnumerable<JsonNode> hits,
		double? x = null, double? y = null)
	{
		string? dragged = stopId;
		if (dragged is null) return null;
		// The threshold applies only until the first move. After that, hasMoved stays true for the
		// rest of the drag, even if the cursor comes back to the press point.
		if (!hasMoved && x != null && y != null && startPoint is (double sx, double sy) &&
		    Math.Abs(x.Value - sx) + Math.Abs(y.Value - sy) < threshold)
			return null;
		hasMoved = true;

		var newTarget = SMapPlanDropTarget.Find(hits ?? Array.Empty<JsonNode>(), dragged);
		// Vehicle and position identify the target, e.g. "v1#3". Slotting into the same gap on the
		// same route returns early, so the pending preview keeps running instead of restarting.
		string? newKey = newTarget is null ? null : $"{newTarget.VehicleId}#{newTarget.Position}";
		if (newKey == key) return newTarget;
		key = newKey;
		target = newTarget;

		// On every target change, not only on move: a pending preview for an
		// earlier target would otherwise be shown after the cursor has left.
		StopTimer();

		if (!preview) return newTarget;
		// A null route set means there is nothing to preview for this target, so any preview
		// already shown is removed.
		var routes = editor.DropRoutes(dragged, newTarget);
		if (routes is null)
		{
			editor.ClearPreview();
			return newTarget;
		}
		// The source is kept in timer so that StopTimer can cancel this preview when the target
		// changes or the drag ends.
		var cancel = new CancellationTokenSource();
		timer = cancel;
		PendingPreview = PreviewLater(routes, cancel.Token);
		return newTarget;
	}

	/// <summary>Shows the preview after the delay, unless canceled.</summary>
	private async Task PreviewLater(IReadOnlyList<SMapPlanRoute> routes, CancellationToken cancel)
	{
		try { await Task.Delay(previewDelay, cancel); }
		catch (OperationCanceledException) { return; }
		// Checked again in case cancellation arrives after the delay has already completed.
		if (cancel.IsCancellationRequested) return;
		timer = null;
		await editor.PreviewAsync(routes);
	}

	/// <summary>
	/// Ends the drag. When the cursor was over a mapped route, sends the drop and
	/// returns the edited rounds; otherwise the drag is just canceled.
	/// </summary>
	/// <param name="hits">Source features under the cursor at release; the last
	/// target is used when absent.</param>
	/// <returns>The edited rounds, or null when the drag was canceled.</returns>
	public async Task<SMapPlanEditResult?> EndAsync(IEnumerable<JsonNode>? hits = null)
	{
		string? dragged = stopId;
		if (dragged is null) return null;
		// The state is captured and stopId is cleared before any await. The drag therefore counts
		// as ended even if the drop throws, and a Start made during the await begins a separate
		// drag.
		bool wasMoved = hasMoved;
		var dragTarget = target;
		stopId = null;
		StopTimer();
		// Before any move, no preview can have been started, so nothing needs clearing.
		if (!wasMoved) return null;

		var finalTarget = hits is null
			? dragTarget
			: SMapPlanDropTarget.Find(hits, dragged);

		editor.ClearPreview();
		if (finalTarget is null) return null;
		try
		{
			return await editor.DropStopAsync(dragged, finalTarget.VehicleId, finalTarget.Position);
		}
		catch (SMapPlanException)
		{
			// A rejected drop is not an application failure: it is reported
			// as a canceled drag.
			return null;
		}
	}

	/// <summary>Cancels the current drag.</summary>
	public void Cancel()
	{
		// A preview can only exist after a move, so ClearPreview is skipped for a bare click.
		bool wasActive = stopId != null && hasMoved;
		stopId = null;
		StopTimer();
		if (wasActive) editor.ClearPreview();
	}

	private void StopTimer()
	{
		timer?.Cancel();
		timer = null;
	}
}
