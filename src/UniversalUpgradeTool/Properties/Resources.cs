/*
 * Resources read by the designer code. The logo art is missing, so IxdarelLogo2 is a blank
 * placeholder image.
 */
using System.Drawing;

namespace UniversalUpgradeTool.Properties
{
    internal static class Resources
    {
        internal static Bitmap IxdarelLogo2
        {
            get { return new Bitmap(100, 82); }
        }
    }
}
