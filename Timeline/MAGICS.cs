/*
 * Shared layout sizes and grid and transfer pens used to draw the timeline. The fields are static
 * and not readonly, so changing one affects every user.
 */
using System.Drawing;

namespace Timeline
{
    static class MAGICS
    {
        // Put all MAGICS like strings, forground- and background-colors here. 

        public static int LeftMarginWidth = 5;
        public static int TitleRowHeight = 20;
        public static int TimerRowHeight = 20;
        public static int FooterRowHeight = 20;
        public static int RightMarginWidth = 20;
        public static int ChartMinWidth = 400;
        public static Pen PenGrid = Pens.LightGray;
        public static Pen PenTransfer = Pens.Blue;
        public static int URIWidth = 150;
        public static int RowHeight = 20;
    }
}
