/*
 * Draws a media timeline with a thumbnail strip, a trim track with in and out handles, and a
 * playhead, and turns mouse input into seeks, trim edits, zoom and pan. Duration, Position,
 * InPoint and OutPoint are dependency properties whose change callbacks coerce them into order and
 * clamp a private zoom window made of _viewStart and _visibleDuration. All drawing and hit testing
 * goes through TimeToX and XToTime, which map times inside that window onto the track rectangle.
 * Left-button drags move a handle or the playhead and raise SeekRequested as they go, right-button
 * drags pan, and the wheel zooms around the cursor, with panning and zooming raising ViewChanged.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace DipshitCut;

public sealed class TimelineControl : FrameworkElement
{
    private const double HandleWidth = 16;
    private const double TrackHeight = 20;
    private const double ThumbnailHeight = 48;
    private const double ThumbnailSlotWidth = 96;
    private const double MinimumVisibleSeconds = 2.0;
    private readonly List<TimelineThumbnail> _thumbnails = [];
    /// <summary>
    /// Set on mouse down and read on move and up; None when no drag is active.
    /// </summary>
    private DragTarget _dragTarget;
    /// <summary>
    /// Start of the zoom window; ClampView keeps it between zero and Duration minus the visible
    /// length.
    /// </summary>
    private TimeSpan _viewStart = TimeSpan.Zero;
    /// <summary>
    /// Zero means "not zoomed"; GetVisibleDuration then falls back to the whole Duration.
    /// </summary>
    private TimeSpan _visibleDuration = TimeSpan.Zero;
    /// <summary>
    /// Pan state is captured once at press, so each move computes the total offset from the press
    /// rather than adding up small steps.
    /// </summary>
    private Point _panStartPoint;
    private TimeSpan _panStartView = TimeSpan.Zero;

    public event EventHandler<TimeSpan>? SeekRequested;
    public event EventHandler? TrimChanged;
    public event EventHandler? InteractionStarted;
    public event EventHandler? InteractionCompleted;
    public event EventHandler? UserInteracted;
    public event EventHandler? ViewChanged;

    public static readonly DependencyProperty DurationProperty =
        DependencyProperty.Register(nameof(Duration), typeof(TimeSpan), typeof(TimelineControl),
            new FrameworkPropertyMetadata(TimeSpan.Zero, FrameworkPropertyMetadataOptions.AffectsRender, OnTimePropertyChanged));

    public static readonly DependencyProperty PositionProperty =
        DependencyProperty.Register(nameof(Position), typeof(TimeSpan), typeof(TimelineControl),
            new FrameworkPropertyMetadata(TimeSpan.Zero, FrameworkPropertyMetadataOptions.AffectsRender, OnTimePropertyChanged));

    public static readonly DependencyProperty InPointProperty =
        DependencyProperty.Register(nameof(InPoint), typeof(TimeSpan), typeof(TimelineControl),
            new FrameworkPropertyMetadata(TimeSpan.Zero, FrameworkPropertyMetadataOptions.AffectsRender, OnTrimPropertyChanged));

    public static readonly DependencyProperty OutPointProperty =
        DependencyProperty.Register(nameof(OutPoint), typeof(TimeSpan), typeof(TimelineControl),
            new FrameworkPropertyMetadata(TimeSpan.Zero, FrameworkPropertyMetadataOptions.AffectsRender, OnTrimPropertyChanged));

    public TimeSpan Duration
    {
        get => (TimeSpan)GetValue(DurationProperty);
        set => SetValue(DurationProperty, value);
    }

    public TimeSpan Position
    {
        get => (TimeSpan)GetValue(PositionProperty);
        set => SetValue(PositionProperty, value);
    }

    public TimeSpan InPoint
    {
        get => (TimeSpan)GetValue(InPointProperty);
        set => SetValue(InPointProperty, value);
    }

    public TimeSpan OutPoint
    {
        get => (TimeSpan)GetValue(OutPointProperty);
        set => SetValue(OutPointProperty, value);
    }

    public TimeSpan ViewStart => GetViewStart();

    public TimeSpan VisibleDuration => GetVisibleDuration();

    /// <summary>
    /// True only when the zoom window is strictly shorter than the clip.
    /// </summary>
    public bool IsZoomed => Duration > TimeSpan.Zero && GetVisibleDuration() < Duration;

    /// <summary>
    /// Returns one time per 96-pixel slot of the thumbnail strip, taken at the centre of each slot,
    /// so callers know which frames to fetch for the current view.
    /// </summary>
    public IReadOnlyList<TimeSpan> GetVisibleThumbnailSlotTimes()
    {
        if (Duration <= TimeSpan.Zero || ActualWidth <= 0)
        {
            return [];
        }

        var thumbnailRect = GetThumbnailRect();
        var viewStart = GetViewStart();
        var visibleDuration = GetVisibleDuration();
        if (thumbnailRect.Width <= 0 || visibleDuration <= TimeSpan.Zero)
        {
            return [];
        }

        // Example: a strip 400 wide gives ceil(400 / 96) = 5 slots, the last one partial.
        var count = Math.Max(1, (int)Math.Ceiling(thumbnailRect.Width / ThumbnailSlotWidth));
        var times = new List<TimeSpan>(count);
        for (var index = 0; index < count; index++)
        {
            var left = thumbnailRect.Left + index * ThumbnailSlotWidth;
            // The last slot is cut to the strip's right edge; with left 16 and width 400 the fifth
            // slot starts at 400 and is 16 wide, centred at ratio (408 - 16) / 400 = 0.98.
            var width = Math.Min(ThumbnailSlotWidth, thumbnailRect.Right - left);
            if (width <= 0)
            {
                break;
            }

            var ratio = Math.Clamp(((left + width / 2) - thumbnailRect.Left) / thumbnailRect.Width, 0, 1);
            times.Add(Clamp(viewStart + TimeSpan.FromMilliseconds(visibleDuration.TotalMilliseconds * ratio), TimeSpan.Zero, Duration));
        }

        return times;
    }

    /// <summary>
    /// Requested starts are clamped, so a value past the end shows the last full window.
    /// </summary>
    public void SetViewStart(TimeSpan viewStart)
    {
        _viewStart = viewStart;
        ClampView();
        InvalidateVisual();
        ViewChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ClearThumbnails()
    {
        _thumbnails.Clear();
        InvalidateVisual();
    }

    public void SetThumbnails(IEnumerable<TimelineThumbnail> thumbnails)
    {
        _thumbnails.Clear();
        // Kept sorted by time so that, on a tie in FindNearestThumbnail, the earlier frame wins.
        _thumbnails.AddRange(thumbnails.OrderBy(thumbnail => thumbnail.Time));
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        // Paint order sets layering: background, thumbnails, track, selection, ticks, handles,
        // then the playhead on top.
        var bounds = new Rect(0, 0, ActualWidth, ActualHeight);
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(30, 34, 41)), null, bounds, 5, 5);

        DrawThumbnails(dc);

        var trackRect = GetTrackRect();
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(70, 78, 91)), null, trackRect, 4, 4);

        var inX = TimeToX(InPoint);
        var outX = TimeToX(OutPoint);
        // The width is floored at zero so a selection with Out before In draws as empty.
        var selectedRect = new Rect(inX, trackRect.Top, Math.Max(0, outX - inX), trackRect.Height);
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(82, 162, 141)), null, selectedRect, 4, 4);

        DrawTicks(dc, trackRect);

        // Handle positions are not clamped to the track, so a trim point scrolled out of the zoom
        // window is skipped unless it lies within one handle width of the control.
        if (IsVisibleX(inX))
        {
            DrawHandle(dc, inX, isInHandle: true);
        }

        if (IsVisibleX(outX))
        {
            DrawHandle(dc, outX, isInHandle: false);
        }

        DrawPlayhead(dc, TimeToX(Position), trackRect);
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        if (Duration <= TimeSpan.Zero)
        {
            return;
        }

        Focus();
        UserInteracted?.Invoke(this, EventArgs.Empty);
        var point = e.GetPosition(this);

        // A right press starts a pan without raising InteractionStarted; OnMouseUp matches this by
        // not raising InteractionCompleted for a pan.
        if (e.ChangedButton == MouseButton.Right)
        {
            CaptureMouse();
            _dragTarget = DragTarget.Pan;
            _panStartPoint = point;
            _panStartView = GetViewStart();
            Cursor = Cursors.SizeAll;
            e.Handled = true;
            return;
        }

        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        // Capture keeps move and up events arriving while the pointer leaves the control during a
        // drag.
        CaptureMouse();
        InteractionStarted?.Invoke(this, EventArgs.Empty);

        var inX = TimeToX(InPoint);
        var outX = TimeToX(OutPoint);

        // The in handle is tested first, so where the two grab areas overlap a press picks the in
        // point.
        if (IsPointInHandle(point, inX, isInHandle: true))
        {
            _dragTarget = DragTarget.InPoint;
        }
        else if (IsPointInHandle(point, outX, isInHandle: false))
        {
            _dragTarget = DragTarget.OutPoint;
        }
        else
        {
            // A press outside both handles seeks at once, and later moves scrub the playhead.
            _dragTarget = DragTarget.Playhead;
            var time = XToTime(point.X);
            Position = time;
            SeekRequested?.Invoke(this, time);
        }

        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var point = e.GetPosition(this);
        // The cursor shape is refreshed on every move, including when no button is held.
        Cursor = GetCursor(point);

        if (!IsMouseCaptured)
        {
            return;
        }

        var time = XToTime(point.X);

        switch (_dragTarget)
        {
            case DragTarget.Pan:
                PanView(point);
                break;
            case DragTarget.InPoint:
                // The in point stays at least 1 ms before the out point, so the selection never
                // collapses to zero length; the playhead follows the dragged edge.
                InPoint = Clamp(time, TimeSpan.Zero, OutPoint - TimeSpan.FromMilliseconds(1));
                Position = InPoint;
                SeekRequested?.Invoke(this, InPoint);
                break;
            case DragTarget.OutPoint:
                // Symmetric to the in point: at least 1 ms after InPoint and no later than
                // Duration.
                OutPoint = Clamp(time, InPoint + TimeSpan.FromMilliseconds(1), Duration);
                Position = OutPoint;
                SeekRequested?.Invoke(this, OutPoint);
                break;
            case DragTarget.Playhead:
                Position = time;
                SeekRequested?.Invoke(this, time);
                break;
        }

        e.Handled = true;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (Duration <= TimeSpan.Zero)
        {
            return;
        }

        UserInteracted?.Invoke(this, EventArgs.Empty);
        // The time under the pointer is taken before the window changes, so it can be pinned in
        // place after zooming.
        var anchor = XToTime(e.GetPosition(this).X);
        var currentVisibleDuration = GetVisibleDuration();
        // Wheel up narrows the window by 20 percent; wheel down widens it by 25 percent, so one
        // step in then one step out returns to the same length.
        var zoomFactor = e.Delta > 0 ? 0.8 : 1.25;
        // The floor is 2 s, or the whole clip when it is shorter; for a 1.5 s clip the minimum is
        // 1.5 s, so no zoom is possible.
        var minimum = TimeSpan.FromSeconds(Math.Min(MinimumVisibleSeconds, Math.Max(0.001, Duration.TotalSeconds)));
        var nextVisibleDuration = TimeSpan.FromMilliseconds(
            Math.Clamp(currentVisibleDuration.TotalMilliseconds * zoomFactor, minimum.TotalMilliseconds, Duration.TotalMilliseconds));
        var cursorRatio = GetCursorRatio(e.GetPosition(this).X);

        _visibleDuration = nextVisibleDuration;
        // Keeps the anchor at the same fraction of the track. Example: 100 s clip, 50 s window
        // from 20 s, cursor mid-track on 45 s; zooming in gives 40 s and start 45 - 0.5 × 40 = 25
        // s, so 45 s stays under the cursor.
        _viewStart = anchor - TimeSpan.FromMilliseconds(nextVisibleDuration.TotalMilliseconds * cursorRatio);
        ClampView();
        InvalidateVisual();
        ViewChanged?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        if (IsMouseCaptured)
        {
            ReleaseMouseCapture();
        }

        // The target is cleared before raising the event, so handlers see no active drag.
        var wasDragging = _dragTarget;
        _dragTarget = DragTarget.None;

        if (wasDragging is DragTarget.InPoint or DragTarget.OutPoint or DragTarget.Playhead)
        {
            InteractionCompleted?.Invoke(this, EventArgs.Empty);
        }

        e.Handled = true;
    }

    /// <summary>
    /// Draws eleven evenly spaced ticks over tenths of the track; their positions depend only on
    /// the track width, not on the zoom window.
    /// </summary>
    private void DrawTicks(DrawingContext dc, Rect track)
    {
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(95, 242, 244, 248)), 1);

        for (var index = 0; index <= 10; index++)
        {
            var x = track.Left + track.Width * index / 10.0;
            dc.DrawLine(pen, new Point(x, track.Top - 8), new Point(x, track.Bottom + 8));
        }
    }

    private void DrawThumbnails(DrawingContext dc)
    {
        var thumbnailRect = GetThumbnailRect();
        // Every path through this method must pop this clip, including the early return below.
        dc.PushClip(new RectangleGeometry(thumbnailRect));
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(18, 21, 26)), null, thumbnailRect);

        if (_thumbnails.Count == 0 || Duration <= TimeSpan.Zero)
        {
            dc.Pop();
            return;
        }

        var slotTimes = GetVisibleThumbnailSlotTimes();

        for (var index = 0; index < slotTimes.Count; index++)
        {
            var slotLeft = thumbnailRect.Left + index * ThumbnailSlotWidth;
            var slotRect = new Rect(
                slotLeft,
                thumbnailRect.Top,
                Math.Min(ThumbnailSlotWidth, thumbnailRect.Right - slotLeft),
                thumbnailRect.Height);
            if (slotRect.Width <= 0)
            {
                break;
            }

            var thumbnail = FindNearestThumbnail(slotTimes[index]);
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(27, 31, 38)), null, slotRect);
            if (thumbnail is not null)
            {
                DrawCroppedThumbnail(dc, thumbnail.Image, slotRect);
            }
        }

        // A translucent dark layer over the whole strip dims the thumbnails beneath the track and
        // handles.
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(70, 0, 0, 0)), null, thumbnailRect);
        dc.Pop();
    }

    private void DrawPlayhead(DrawingContext dc, double x, Rect track)
    {
        if (!IsVisibleX(x))
        {
            return;
        }

        // Draws the playhead as a 2-pixel line over a 5-pixel dark shadow, with a downward
        // triangle marker starting at the top of the thumbnail strip.
        var brush = new SolidColorBrush(Color.FromRgb(255, 198, 67));
        var shadow = new Pen(new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)), 5);
        var pen = new Pen(brush, 2);
        var thumbnailRect = GetThumbnailRect();
        var markerTop = Math.Max(0, thumbnailRect.Top - 1);
        var markerBottom = thumbnailRect.Top + 13;
        // The line starts 1 pixel inside the marker so there is no gap between them.
        var lineTop = markerBottom - 1;
        var lineBottom = ActualHeight - 8;
        dc.DrawLine(shadow, new Point(x, lineTop), new Point(x, lineBottom));
        dc.DrawLine(pen, new Point(x, lineTop), new Point(x, lineBottom));

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(new Point(x - 8, markerTop), isFilled: true, isClosed: true);
            context.LineTo(new Point(x + 8, markerTop), isStroked: true, isSmoothJoin: false);
            context.LineTo(new Point(x, markerBottom), isStroked: true, isSmoothJoin: false);
        }

        // The geometry is frozen after being built and before it is drawn.
        geometry.Freeze();
        // The outlined copy, filled in translucent black, acts as the marker's shadow under the
        // solid fill.
        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)), null, geometry.GetOutlinedPathGeometry());
        dc.DrawGeometry(brush, null, geometry);
    }

    private void DrawHandle(DrawingContext dc, double x, bool isInHandle)
    {
        var rect = GetHandleRect(x, isInHandle);
        var fill = new SolidColorBrush(Color.FromArgb(92, 242, 248, 255));
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(190, 242, 248, 255)), 1);
        dc.DrawRoundedRectangle(fill, pen, rect, 3, 3);
    }

    private Cursor GetCursor(Point point)
    {
        if (Duration <= TimeSpan.Zero)
        {
            return Cursors.Arrow;
        }

        if (_dragTarget == DragTarget.Pan)
        {
            return Cursors.SizeAll;
        }

        if (IsPointInHandle(point, TimeToX(InPoint), isInHandle: true) ||
            IsPointInHandle(point, TimeToX(OutPoint), isInHandle: false))
        {
            return Cursors.SizeWE;
        }

        return Cursors.Hand;
    }

    private Rect GetHandleRect(double x, bool isInHandle)
    {
        // The in handle extends right of its x and the out handle left of it, so both sit inside
        // the selection; each spans the height minus 12 pixels at top and bottom.
        return new Rect(isInHandle ? x : x - HandleWidth, 12, HandleWidth, ActualHeight - 24);
    }

    private bool IsPointInHandle(Point point, double x, bool isInHandle)
    {
        var rect = GetHandleRect(x, isInHandle);
        // The grab area is 4 pixels larger on each side than the drawn handle.
        rect.Inflate(4, 4);
        return rect.Contains(point);
    }

    /// <summary>
    /// Linear scan for the thumbnail closest in time; returns null when the list is empty, and the
    /// strict comparison keeps the first of equally close entries.
    /// </summary>
    private TimelineThumbnail? FindNearestThumbnail(TimeSpan time)
    {
        TimelineThumbnail? nearest = null;
        var nearestDelta = double.MaxValue;

        foreach (var thumbnail in _thumbnails)
        {
            var delta = Math.Abs((thumbnail.Time - time).TotalMilliseconds);
            if (delta < nearestDelta)
            {
                nearest = thumbnail;
                nearestDelta = delta;
            }
        }

        return nearest;
    }

    /// <summary>
    /// Scales the image to fill the slot while keeping its aspect ratio, centres it and clips the
    /// overflow. Example: 160×90 into 96×48 gives scales 0.6 and 0.53; 0.6 wins, so 96×54 with 3
    /// pixels cut at top and bottom.
    /// </summary>
    private static void DrawCroppedThumbnail(DrawingContext dc, ImageSource image, Rect destination)
    {
        if (image.Width <= 0 || image.Height <= 0)
        {
            return;
        }

        var scale = Math.Max(destination.Width / image.Width, destination.Height / image.Height);
        var scaledWidth = image.Width * scale;
        var scaledHeight = image.Height * scale;
        var imageRect = new Rect(
            destination.Left + (destination.Width - scaledWidth) / 2,
            destination.Top + (destination.Height - scaledHeight) / 2,
            scaledWidth,
            scaledHeight);

        dc.PushClip(new RectangleGeometry(destination));
        dc.DrawImage(image, imageRect);
        dc.Pop();
    }

    private void PanView(Point currentPoint)
    {
        var trackRect = GetTrackRect();
        var visibleDuration = GetVisibleDuration();
        if (trackRect.Width <= 0 || visibleDuration <= TimeSpan.Zero)
        {
            return;
        }

        // Dragging right moves the window earlier, so the content follows the pointer. Example: a
        // 40 s window on a 400-pixel track dragged 100 pixels right starts 10 s earlier than at
        // the press.
        var deltaX = currentPoint.X - _panStartPoint.X;
        var panTime = TimeSpan.FromMilliseconds(visibleDuration.TotalMilliseconds * deltaX / trackRect.Width);
        _viewStart = _panStartView - panTime;
        ClampView();
        InvalidateVisual();
        ViewChanged?.Invoke(this, EventArgs.Empty);
    }

    private Rect GetTrackRect()
    {
        // The track sits 18 pixels above the bottom edge, inset by one handle width on each side;
        // the width floor of 1 keeps the ratio divisions in TimeToX and XToTime away from zero.
        return new Rect(HandleWidth, ActualHeight - TrackHeight - 18, Math.Max(1, ActualWidth - HandleWidth * 2), TrackHeight);
    }

    private Rect GetThumbnailRect()
    {
        // The strip starts 8 pixels from the top and shrinks from 48 pixels to make room for the
        // track on short controls, but never below 1.
        return new Rect(
            HandleWidth,
            8,
            Math.Max(1, ActualWidth - HandleWidth * 2),
            Math.Min(ThumbnailHeight, Math.Max(1, ActualHeight - TrackHeight - 32)));
    }

    private double TimeToX(TimeSpan time)
    {
        var track = GetTrackRect();
        var visibleDuration = GetVisibleDuration();
        if (Duration <= TimeSpan.Zero || visibleDuration <= TimeSpan.Zero)
        {
            return track.Left;
        }

        // The ratio is not clamped, so times outside the window map to x positions beyond the
        // track; callers filter them with IsVisibleX.
        var ratio = (time - GetViewStart()).TotalMilliseconds / visibleDuration.TotalMilliseconds;
        return track.Left + track.Width * ratio;
    }

    private TimeSpan XToTime(double x)
    {
        var track = GetTrackRect();
        var visibleDuration = GetVisibleDuration();
        if (Duration <= TimeSpan.Zero || visibleDuration <= TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        // Clamped to the track, so a point past either end picks the window's first or last time.
        // Example: track from 16, width 400, window 20 s to 70 s; x = 216 gives 0.5 and 45 s.
        var ratio = Math.Clamp((x - track.Left) / track.Width, 0, 1);
        return Clamp(GetViewStart() + TimeSpan.FromMilliseconds(visibleDuration.TotalMilliseconds * ratio), TimeSpan.Zero, Duration);
    }

    private double GetCursorRatio(double x)
    {
        var track = GetTrackRect();
        return Math.Clamp((x - track.Left) / track.Width, 0, 1);
    }

    private bool IsVisibleX(double x)
    {
        // A margin of one handle width on each side keeps a handle drawn while any part of it can
        // still be on screen.
        return x >= -HandleWidth && x <= ActualWidth + HandleWidth;
    }

    private TimeSpan GetViewStart()
    {
        return _viewStart;
    }

    private TimeSpan GetVisibleDuration()
    {
        // A stored length of zero, or one longer than the current Duration, falls back to the full
        // clip.
        return _visibleDuration > TimeSpan.Zero && _visibleDuration <= Duration ? _visibleDuration : Duration;
    }

    /// <summary>
    /// Restores 0 ≤ _viewStart ≤ Duration − _visibleDuration; the length is fixed first because the
    /// upper bound depends on it.
    /// </summary>
    private void ClampView()
    {
        if (Duration <= TimeSpan.Zero)
        {
            _viewStart = TimeSpan.Zero;
            _visibleDuration = TimeSpan.Zero;
            return;
        }

        if (_visibleDuration <= TimeSpan.Zero || _visibleDuration > Duration)
        {
            _visibleDuration = Duration;
        }

        if (_viewStart < TimeSpan.Zero)
        {
            _viewStart = TimeSpan.Zero;
        }

        var maximumViewStart = Duration - _visibleDuration;
        if (_viewStart > maximumViewStart)
        {
            _viewStart = maximumViewStart;
        }
    }

    /// <summary>
    /// Scrolls the window only when zoomed and the playhead comes within 8 percent of the window
    /// length of either edge. Example: a 40 s window from 25 s has 3.2 s of padding; position 70 s
    /// moves the start to 70 − 40 + 3.2 = 33.2 s.
    /// </summary>
    private void EnsurePositionVisible()
    {
        var visibleDuration = GetVisibleDuration();
        if (Duration <= TimeSpan.Zero || visibleDuration >= Duration)
        {
            return;
        }

        var viewEnd = _viewStart + visibleDuration;
        var edgePadding = TimeSpan.FromMilliseconds(visibleDuration.TotalMilliseconds * 0.08);

        if (Position < _viewStart + edgePadding)
        {
            _viewStart = Position - edgePadding;
            ClampView();
            ViewChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (Position > viewEnd - edgePadding)
        {
            _viewStart = Position - visibleDuration + edgePadding;
            ClampView();
            ViewChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private static void OnTimePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (TimelineControl)d;
        if (e.Property == DurationProperty)
        {
            // A new Duration resets the view to the whole clip before coercion runs.
            control._viewStart = TimeSpan.Zero;
            control._visibleDuration = control.Duration;
            control.ViewChanged?.Invoke(control, EventArgs.Empty);
        }

        control.CoerceTimeValues();

        if (e.Property == PositionProperty)
        {
            // Runs after coercion, so it scrolls to the clamped Position.
            control.EnsurePositionVisible();
        }
    }

    private static void OnTrimPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (TimelineControl)d;
        control.CoerceTimeValues();
        // Raised for every In or Out change, including those made by drags and by coercion.
        control.TrimChanged?.Invoke(control, EventArgs.Empty);
    }

    /// <summary>
    /// Setting a property here re-enters the change callbacks, which call this method again.
    /// OutPoint is fixed before InPoint because InPoint is clamped against it, and an OutPoint of
    /// zero or less counts as unset and becomes Duration.
    /// </summary>
    private void CoerceTimeValues()
    {
        if (Duration < TimeSpan.Zero)
        {
            Duration = TimeSpan.Zero;
        }

        if (OutPoint <= TimeSpan.Zero || OutPoint > Duration)
        {
            OutPoint = Duration;
        }

        if (InPoint < TimeSpan.Zero)
        {
            InPoint = TimeSpan.Zero;
        }

        if (InPoint > OutPoint)
        {
            InPoint = OutPoint;
        }

        if (Position < TimeSpan.Zero)
        {
            Position = TimeSpan.Zero;
        }

        if (Position > Duration)
        {
            Position = Duration;
        }

        ClampView();
    }

    private static TimeSpan Clamp(TimeSpan value, TimeSpan min, TimeSpan max)
    {
        // If the bounds cross, the result collapses to min; with OutPoint at 0, an in-point drag
        // yields 0.
        if (max < min)
        {
            max = min;
        }

        return value < min ? min : value > max ? max : value;
    }

    private enum DragTarget
    {
        None,
        InPoint,
        OutPoint,
        Playhead,
        Pan
    }
}
