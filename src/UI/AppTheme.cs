/*
 * Holds a shared teal colour palette and Segoe UI font helpers, and applies them to buttons and
 * data grids so forms get one consistent look by calling the Style methods on their controls.
 */
using System.Drawing;

namespace ComputerSalesApp.UI;

internal static class AppTheme
{
    public static readonly Color Background = Color.FromArgb(232, 249, 249);
    public static readonly Color Surface = Color.FromArgb(247, 254, 254);
    public static readonly Color Header = Color.FromArgb(31, 139, 145);
    public static readonly Color HeaderDark = Color.FromArgb(20, 105, 112);
    public static readonly Color Accent = Color.FromArgb(39, 174, 181);
    public static readonly Color AccentDark = Color.FromArgb(20, 132, 140);
    public static readonly Color Border = Color.FromArgb(160, 222, 224);
    public static readonly Color GridHeader = Color.FromArgb(207, 244, 244);
    public static readonly Color GridAlt = Color.FromArgb(238, 252, 252);
    public static readonly Color Text = Color.FromArgb(22, 55, 58);

    /// <summary>
    /// Each call creates a new Font object, so every styled button and grid receives its own
    /// instance rather than a shared one.
    /// </summary>
    public static Font Regular(float size = 10f) => new("Segoe UI", size, FontStyle.Regular);
    public static Font Bold(float size = 10f) => new("Segoe UI", size, FontStyle.Bold);

    public static void StylePrimaryButton(Button button)
    {
        button.BackColor = Accent;
        button.ForeColor = Color.White;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderColor = AccentDark;
        button.FlatAppearance.BorderSize = 1;
        button.Font = Bold();
        // With this left true, the visual style would paint the button background and the flat
        // BackColor above would not show.
        button.UseVisualStyleBackColor = false;
        button.Cursor = Cursors.Hand;
    }

    public static void StyleSecondaryButton(Button button)
    {
        // The secondary style swaps the accent fill for a pale fill, dark text and the lighter
        // Border outline, so it reads as less prominent than the primary button.
        button.BackColor = Color.FromArgb(224, 247, 247);
        button.ForeColor = Text;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderColor = Border;
        button.FlatAppearance.BorderSize = 1;
        button.Font = Bold();
        button.UseVisualStyleBackColor = false;
        button.Cursor = Cursors.Hand;
    }

    public static void StyleGrid(DataGridView grid)
    {
        grid.BackgroundColor = Surface;
        grid.BorderStyle = BorderStyle.FixedSingle;
        grid.GridColor = Border;
        // Custom header colours below only take effect when header visual styles are off;
        // otherwise the system theme draws the headers.
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersDefaultCellStyle.BackColor = GridHeader;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Text;
        grid.ColumnHeadersDefaultCellStyle.Font = Bold(9.5f);
        // Header selection colours equal the normal ones, so headers do not change colour when
        // cells under them are selected.
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = GridHeader;
        grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Text;
        grid.DefaultCellStyle.BackColor = Color.White;
        grid.DefaultCellStyle.ForeColor = Text;
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(178, 235, 236);
        grid.DefaultCellStyle.SelectionForeColor = Text;
        grid.AlternatingRowsDefaultCellStyle.BackColor = GridAlt;
        grid.RowTemplate.Height = 28;
        grid.ColumnHeadersHeight = 32;
        // Fill makes columns share the whole grid width instead of sizing to content, and hiding
        // row headers removes the left selector column.
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.RowHeadersVisible = false;
    }
}
