/*
 * Gives WinForms' professional menu renderer a flat grey palette. Each gradient's begin, middle
 * and end entries are set to the same colour, so menus, margins and highlights paint as single
 * fills.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Norbevio.Windows;

/// <summary>
/// The palette of the browser window, for the menu drawn over it. WinForms' default
/// table is blue-tinted, which against the app's light page chrome looks like it was added later.
/// </summary>
internal sealed class FlatMenuColors : ProfessionalColorTable
{
    /// <summary>
    /// Back fills menus and margins, Hover marks selected, pressed and bordered items, and Line
    /// draws the outer border and dark separators.
    /// </summary>
    private static readonly Color Back = Color.FromArgb(249, 249, 249);
    private static readonly Color Hover = Color.FromArgb(234, 234, 234);
    private static readonly Color Line = Color.FromArgb(225, 225, 225);

    public override Color ToolStripDropDownBackground => Back;
    public override Color ImageMarginGradientBegin => Back;
    public override Color ImageMarginGradientMiddle => Back;
    public override Color ImageMarginGradientEnd => Back;
    public override Color MenuBorder => Line;
    public override Color MenuItemBorder => Hover;
    public override Color MenuItemSelected => Hover;
    public override Color MenuItemSelectedGradientBegin => Hover;
    public override Color MenuItemSelectedGradientEnd => Hover;
    public override Color MenuItemPressedGradientBegin => Hover;
    public override Color MenuItemPressedGradientEnd => Hover;
    public override Color SeparatorDark => Line;
    public override Color SeparatorLight => Back;
}
