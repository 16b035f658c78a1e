/*
 * Supplies the watch setup page with short role codes, a grid-placement helper, records that pair
 * each row's data with its input controls, and a drawable that paints column headers rotated to
 * read upward. The header drawable looks up its ink from the app's BrandTeal resource on every
 * draw.
 */
using Microsoft.Maui.Controls.Shapes;
using System.Web;
using View = Microsoft.Maui.Controls.View;

namespace SyneVan;

public partial class WatchSetupPage : ContentPage
{
    // ------------------------------------------------------------------
    // Short role codes for the Role changes rows.
    // ------------------------------------------------------------------
    private static readonly Dictionary<string, string> RoleAbbrev = new()
    {
        ["Watch Leader"] = "LEAD",
        ["Helm"] = "HELM",
        ["Bow"] = "BOW",
        ["Trimmer"] = "TRIM",
        ["Navigator"] = "NAV",
        ["Tactician"] = "TAC",
        ["Pit"] = "PIT",
    };

    /// <summary>
    /// Sets the row, column and column span; the row span is left as it was.
    /// </summary>
    internal static void SetCell(View view, int row, int column, int span)
    {
        Grid.SetRow(view, row);
        Grid.SetColumn(view, column);
        Grid.SetColumnSpan(view, span);
    }

    // One row per watch-event reminder: its on/off toggle and label entry.
    private record ReminderRow(
        WatchEventKind Kind,
        string CustomLabel,
        Switch Toggle,
        Entry Entry);

    // Date+time pickers for one custom changeover slot.
    private sealed record ChangeoverRowControls(DatePicker DatePicker, TimePicker TimePicker);

    private record SpecRef(string Role, Guid Id);

    private sealed class RotatedHeaderDrawable : Microsoft.Maui.Graphics.IDrawable
    {
        public string Text { get; set; } = "";
        public float FontSize { get; set; } = 12f;

        /// <summary>
        /// Any missing, non-colour or throwing lookup falls back to the fixed teal below.
        /// </summary>
        private static Microsoft.Maui.Graphics.Color HeaderInk()
        {
            try
            {
                if (Application.Current?.Resources is { } r
                    && r.TryGetValue("BrandTeal", out var v)
                    && v is Microsoft.Maui.Graphics.Color c) return c;
            }
            catch
            {
                // Resource miss — use a legible fallback below.
            }
            return Microsoft.Maui.Graphics.Color.FromArgb("#17BEB0");
        }

        public void Draw(Microsoft.Maui.Graphics.ICanvas canvas, Microsoft.Maui.Graphics.RectF dirtyRect)
        {
            // Null or empty text draws nothing and skips the save/restore pair.
            if (string.IsNullOrEmpty(Text)) return;

            canvas.SaveState();
            canvas.FontColor = HeaderInk();
            canvas.FontSize = FontSize;
            canvas.Font = Microsoft.Maui.Graphics.Font.DefaultBold;

            // Rotate -90° about the bottom centre so the text reads upward.
            canvas.Translate(dirtyRect.Width / 2f, dirtyRect.Height - 2f);
            canvas.Rotate(-90f);
            // After rotating, the box's x axis runs up the view, so its length is the height less
            // 4 (2 px margin at each end) and its thickness is the view width centred on the
            // origin; a 20×100 view gives a 96×20 box spanning y -10 to 10.
            var box = new Microsoft.Maui.Graphics.RectF(0f, -dirtyRect.Width / 2f, dirtyRect.Height - 4f, dirtyRect.Width);
            canvas.DrawString(Text, box,
                Microsoft.Maui.Graphics.HorizontalAlignment.Left,
                Microsoft.Maui.Graphics.VerticalAlignment.Bottom);
            // Undoes the translate, rotate and font settings so later drawing on this canvas is
            // unaffected.
            canvas.RestoreState();
        }
    }
}
