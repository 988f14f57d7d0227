/*
 * Per-tile resize grip. A press records the pointer, the start point, the tile's wide and short
 * flags and the cell size. Moves past a 6px threshold turn the offset into a size, always measured
 * from that start. Release frees the capture. The dragged flag tells the click handler whether to
 * ignore the click or cycle sizes.
 */
using System;
using System.Linq;
using Taltedex.Core.QuickActions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;

namespace IxdaZo.Features.QuickActions;

public sealed partial class QuickActionsPage
{
    // The drag handle — a live edge of the tile's cell, resized by direct manipulation
    // (pointer capture, 6px threshold). Dragging right / down makes the tile larger, the other
    // way smaller. A plain click (no drag past threshold) cycles to the next size instead.
    sealed class TileResizeGripController
    {
        readonly QuickActionsPage page;
        Point startPt;
        string? id;
        QuickTile? tile;
        readonly FrameworkElement cell;
        bool startWide, startShort, startLong;
        double startW, startH;
        uint? pointer;
        bool dragged;
        Button? resize;

        public TileResizeGripController(QuickActionsPage page, string id, QuickTile tile, FrameworkElement cell, Button resize)
        {
            this.page = page;
            this.id = id;
            this.tile = tile;
            this.cell = cell;
            this.resize = resize;
        }

        internal void OnResizePressed(object? s, PointerRoutedEventArgs e)
        {
            pointer = e.Pointer.PointerId;
            startPt = e.GetCurrentPoint(page._grid).Position;
            // The tile is looked up by id so its current flags are used; if it is gone from the
            // list, the tile passed to the constructor is used instead.
            var t = page._list.Tiles.FirstOrDefault(x => x.Id == id) ?? tile!;
            startWide = t.Wide;
            startShort = t.Short;
            startLong = QuickTileSizes.RowSpan(t.EffectiveSize) == 2;
            // anchor at the tile's current size — every move is recomputed from THIS
            startW = cell.ActualWidth > 0 ? cell.ActualWidth : 160;
            startH = cell.ActualHeight > 0 ? cell.ActualHeight : 100;
            dragged = false;
            resize!.CapturePointer(e.Pointer);
            e.Handled = true;
        }
        internal void OnResizeMoved(object? s, PointerRoutedEventArgs e)
        {
            // Moves from any other pointer, or any move after release, are ignored.
            if (pointer == null || e.Pointer.PointerId != pointer.Value) return;
            var pt = e.GetCurrentPoint(page._grid).Position;
            var dx = pt.X - startPt.X;
            var dy = pt.Y - startPt.Y;
            if (Math.Abs(dx) > 6 || Math.Abs(dy) > 6) dragged = true;
            if (!dragged) return;               // plain click — handled by the click

            var t = page._list.Tiles.FirstOrDefault(x => x.Id == id) ?? tile!;
            if (t.Known is { } k && QuickTileKinds.IsWidget(k))
            {
                // Thresholds come from the start width. With startW 160, a normal tile turns wide
                // once dx is above 48; a wide tile stays wide until dx drops to -40 or below.
                var toWide = startWide ? dx > -startW * 0.25 : dx > startW * 0.3;
                // Dragging down past 30% of the start height picks a long size (startH 100 needs
                // dy above 30); a long tile stays long until dragged up past 30% of the start
                // height; otherwise a single-row size is used.
                var toLong = startLong ? dy > -startH * 0.3 : dy > startH * 0.3;
                var newSize = toLong
                    ? (toWide ? QuickTileSize.Large : QuickTileSize.TallCard)
                    : (toWide ? QuickTileSize.Wide : QuickTileSize.Small);
                // The size is set on every move past the threshold, even when it matches the
                // current size.
                page.SetSize(id!, newSize);
            }
            else
            {
                var toWide = startWide ? dx > -startW * 0.25 : dx > startW * 0.3;
                // With startH 100, a short tile stays short while dy is below 30; a normal tile
                // becomes short only after dragging up past -30.
                var toShort = startShort ? dy < startH * 0.3 : dy < -startH * 0.3;
                page.SetDimensions(id!, toWide, toShort);
            }
            e.Handled = true;
        }
        internal void OnResizeReleased(object? sender, PointerRoutedEventArgs e)
        {
            if (pointer == null || e.Pointer.PointerId != pointer.Value) return;
            // Clearing the pointer stops later moves, while dragged is kept so the click that
            // follows a drag is swallowed.
            pointer = null;
            resize!.ReleasePointerCapture(e.Pointer);
            e.Handled = true;
        }
        internal void OnResizeClick(object a, RoutedEventArgs b)
        {
            // a press that never dragged is a plain click — cycle to the next size choice
            if (dragged) { dragged = false; return; }
            page.FocusTileAfter(id!);
            var t = page._list.Tiles.FirstOrDefault(x => x.Id == id) ?? tile!;
            var choices = QuickTileSizes.Choices(t.Known);
            // If the current size is not among the choices, i is -1 and the cycle starts at the
            // first choice; from the last of 3 choices, (2+1)%3 wraps to 0.
            var i = choices.ToList().FindIndex(s => s == t.EffectiveSize);
            var next = choices[(i + 1) % choices.Count];
            page.SetSize(id!, next);
        }
    }
}
