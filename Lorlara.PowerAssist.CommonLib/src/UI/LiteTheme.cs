/*
 * Defines the colors of a light UI theme as public static Color fields named by control and state.
 * They cover labels, tabs, links, radio buttons, text boxes, toggle buttons, check boxes, buttons,
 * combo boxes and menus, and every color is fully opaque. The fields are not readonly, so
 * assigning one changes the color seen by every later reader. Since Color is a struct, each field
 * holds its own value, and changing one never affects another.
 */
using System.Drawing;

namespace Lorlara.PowerAssist.CommonLib.UI
{
  public static class LiteTheme
  {
    public static Color LabelColor = Color.Black;
    /// <summary>
    /// The grey (102, 102, 102) recurs for disabled and unselected states and for menu text; fields
    /// that share it still change independently.
    /// </summary>
    public static Color LabelDisabledColor = Color.FromArgb(255, 102, 102, 102);
    /// <summary>
    /// (254, 91, 27) is the accent shared by selection and focus states across tabs, radio buttons,
    /// toggle buttons, check boxes, default buttons, combo boxes and highlighted menu items.
    /// Changing the accent means setting each of these fields.
    /// </summary>
    public static Color TabSelectedColor = Color.FromArgb(255, 254, 91, 27);
    public static Color TabForeGroundColor = Color.FromArgb(255, 102, 102, 102);
    /// <summary>
    /// LinkColor and TextBoxLineFocusColor share (0, 118, 168).
    /// </summary>
    public static Color LinkColor = Color.FromArgb(255, 0, 118, 168);
    public static Color RadioButtonCircleBorderColor = Color.FromArgb(255, 102, 102, 102);
    public static Color RadioButtonSelectedColor = Color.FromArgb(255, 254, 91, 27);
    public static Color RadioButtonCircleBorderFocusedColor = Color.FromArgb(255, 254, 91, 27);
    public static Color RadioButtonDisabledColor = Color.FromArgb(255, 153, 153, 153);
    public static Color ErrorColor = Color.FromArgb(255, 210, 50, 65);
    public static Color TextBoxLineColor = Color.Black;
    public static Color TextBoxDisabledLineColor = Color.FromArgb(255, 102, 102, 102);
    public static Color TextBoxLineFocusColor = Color.FromArgb(255, 0, 118, 168);
    public static Color ToggleButtonOuterLineColor = Color.Black;
    public static Color ToggleButtonOuterLineFocusedColor = Color.FromArgb(255, 254, 91, 27);
    public static Color ToggleButtonLightRectangleColor = Color.FromArgb(255, 128, 128, 128);
    public static Color ToggleButtonInnerFillNotSelectedColor = Color.FromArgb(255, 102, 102, 102);
    public static Color ToggleButtonInnerFillSelectedColor = Color.FromArgb(255, 254, 91, 27); 
    public static Color CheckBoxSelectedColor = Color.FromArgb(255, 254, 91, 27);
    public static Color CheckBoxNotSelectedColor = Color.FromArgb(255, 102, 102, 102);
    public static Color CheckBoxCheckMarkColor = Color.White;
    public static Color ButtonDefaultColor = Color.FromArgb(255, 254, 91, 27);
    public static Color ButtonDefaultHoverColor = Color.FromArgb(255, 251, 149, 0);
    public static Color ButtonDisabledColor = Color.FromArgb(255, 204, 204, 204);
    public static Color ButtonColor = Color.FromArgb(255, 102, 102, 102);
    public static Color ButtonHoverColor = Color.FromArgb(255, 128, 128, 128);
    public static Color ButtonDisabledTextColor = Color.FromArgb(255, 102, 102, 102);
    public static Color ComboBoxFocusedColor = Color.FromArgb(255, 254, 91, 27);
    public static Color ComboBoxLineColor = Color.Black;
    public static Color ComboBoxGlyphColor = Color.Black;
    public static Color ComboBoxGlyphFocusedColor = Color.White;
    public static Color ComboBoxFocusedTextColor = Color.White;

    public static Color MenuBorderColor = Color.FromArgb(255, 102, 102, 102);
    public static Color MenuItemTextColor = Color.FromArgb(255, 102, 102, 102);
    public static Color MenuItemBackColor = Color.White;
    public static Color MenuItemHighlightedTextColor = Color.White;
    public static Color MenuItemHighlightedBackColor = Color.FromArgb(255, 254, 91, 27);
  }
}
