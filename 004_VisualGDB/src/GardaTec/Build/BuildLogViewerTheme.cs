/*
 * Holds six brushes for build log rows: even, odd and active backgrounds, each in an error and a
 * warning variant, on a class marked as a "Build Log" service.
 */
using System.Drawing;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Drawing.Color;

namespace GardaTec.Build
{
    [Service("Build Log")]
    public class BuildLogViewerTheme
	{
        public Brush EvenErrorBackground;
        public Brush OddErrorBackground;
        public Brush ActiveErrorBackground;
        public Brush EvenWarningBackground;
        public Brush OddWarningBackground;
        public Brush ActiveWarningBackground;
    }
}
