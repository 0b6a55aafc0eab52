/*
 * Colour, logo and window icon applied to the main window once it is shown. The logo is the same
 * blank placeholder as the designer's.
 */
using System.Drawing;

namespace ApplicationBranding
{
    static class Branding
    {
        public static Color ColorBrand = Color.FromArgb(0, 85, 104);
        public static Image Logo = UniversalUpgradeTool.Properties.Resources.IxdarelLogo2;
        public static Icon WindowIcon = SystemIcons.Application;
    }
}
