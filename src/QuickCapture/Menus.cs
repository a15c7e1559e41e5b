/*
 * Builds the dark context menus: DarkTable maps the professional renderer's menu colours onto
 * theme colours. Make creates a strip that uses that renderer, theme text and a check margin. Item
 * makes an entry with the theme text colour and extra vertical padding.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuickCapture {

// 어두운 메뉴 색.
class DarkTable : ProfessionalColorTable {
  public override Color ToolStripDropDownBackground { get { return T.Surface2; } }
  /// <summary>
  /// All three image-margin gradient stops are the same colour, so the margin blends flat into the
  /// menu background.
  /// </summary>
  public override Color ImageMarginGradientBegin { get { return T.Surface2; } }
  public override Color ImageMarginGradientMiddle { get { return T.Surface2; } }
  public override Color ImageMarginGradientEnd { get { return T.Surface2; } }
  public override Color MenuItemSelected { get { return T.Hover; } }
  public override Color MenuItemBorder { get { return T.Hover; } }
  public override Color MenuBorder { get { return T.Line; } }
  public override Color SeparatorDark { get { return T.Line; } }
  public override Color SeparatorLight { get { return T.Line; } }
  /// <summary>
  /// A checked item gets a gold box behind its mark, and a lighter gold while hovered.
  /// </summary>
  public override Color CheckBackground { get { return T.Gold; } }
  public override Color CheckSelectedBackground { get { return T.GoldHover; } }
  public override Color CheckPressedBackground { get { return T.Gold; } }
}

static class Menus {
  public static ContextMenuStrip Make() {
    return new ContextMenuStrip {
      Renderer = new ToolStripProfessionalRenderer(new DarkTable()),
      BackColor = T.Surface2, ForeColor = T.Text, Font = T.Body,
      ShowCheckMargin = true, ShowImageMargin = false
    };
  }
  public static ToolStripMenuItem Item(string t, EventHandler h) {
    // The extra top and bottom padding of T.P(4) gives each entry more height than the default.
    return new ToolStripMenuItem(t, null, h) { ForeColor = T.Text, Padding = new Padding(0, T.P(4), 0, T.P(4)) };
  }
}
}
