/*
 * Builds closed polygon outlines (triangles, arrows, a plus, an X, a diamond and a tag) as
 * PathGeometry objects. Each method works out corner coordinates from a bounding box or a
 * reference corner and passes them in drawing order to
 * PortableDrawingTools.CreatePolyLinePathGeometry, with true as the first argument. The methods
 * keep no state, so they can be called in any order. InjectedDropDownButtonElement uses
 * CreateTriangle to draw its drop-down arrow.
 */
using System.Windows;
using System.Windows.Media;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
    public static class CommonGeometryFactory
    {
        /// <summary>
        /// The direction names where the apex points: the apex sits at the middle of that edge of
        /// the box, and the base runs along the opposite edge. For example, Top with left 0, right
        /// 10, top 0 and bottom 6 gives the apex (5,0) and the base from (0,6) to (10,6). Any other
        /// direction value returns null, so callers must handle a missing geometry.
        /// </summary>
        public static PathGeometry CreateTriangle(PortableDirection direction, double top, double left, double right, double bottom)
        {
            switch(direction)
            {
                case PortableDirection.Top:                    
                    return PortableDrawingTools.CreatePolyLinePathGeometry(true, new Point(left + (right - left) / 2,  top), new Point(left, bottom), new Point(right, bottom));
                case PortableDirection.Bottom:
                    return PortableDrawingTools.CreatePolyLinePathGeometry(true, new Point(left + (right - left) / 2, bottom), new Point(left, top), new Point(right, top));
                case PortableDirection.Left:
                    return PortableDrawingTools.CreatePolyLinePathGeometry(true, new Point(left, top + (bottom - top) / 2), new Point(right, top), new Point(right, bottom));
                case PortableDirection.Right:
                    return PortableDrawingTools.CreatePolyLinePathGeometry(true, new Point(right, top + (bottom - top) / 2), new Point(left, top), new Point(left, bottom));
                default:
                    return null;
            }
        }

        /// <summary>
        /// The arrow fills a square of side baseSize whose top-left corner is (xRef, yRef). The
        /// shaft takes the left half and is half as thick as the square, and the head takes the
        /// right half. With baseSize 8, centerY is yRef+4 and coreThickness is 2, so the shaft
        /// spans yRef+2 to yRef+6. The joint is at xRef+4 and the tip at (xRef+8, yRef+4), giving a
        /// 7-point outline.
        /// </summary>
        public static PathGeometry CreateRightArrow(double xRef, double yRef, double baseSize)
        {
            double coreSize = baseSize / 2;
            double centerY = yRef + baseSize / 2;
            double coreThickness = baseSize * 0.5 / 2;
            double topY = centerY - coreThickness;
            double bottomY = centerY + coreThickness;
            double leftJointX = xRef + baseSize - coreSize;

            return PortableDrawingTools.CreatePolyLinePathGeometry(true,
                new Point(xRef, topY), new Point(leftJointX, topY), new Point(leftJointX, yRef),
                new Point(xRef + baseSize, centerY),
                new Point(leftJointX, yRef + baseSize), new Point(leftJointX, bottomY), new Point(xRef, bottomY));
        }

        /// <summary>
        /// Mirror image of CreateRightArrow. The tip is at (xRef, centerY), the head takes the left
        /// half, and the shaft runs to xRef+baseSize. The joint xRef+baseSize/2 is the same X that
        /// the right arrow computes as leftJointX.
        /// </summary>
        public static PathGeometry CreateLeftArrow(double xRef, double yRef, double baseSize)
        {
            double coreSize = baseSize / 2;
            double centerY = yRef + baseSize / 2;
            double coreThickness = baseSize * 0.5 / 2;
            double topY = centerY - coreThickness;
            double bottomY = centerY + coreThickness;
            double rightJointX = xRef + coreSize;

            return PortableDrawingTools.CreatePolyLinePathGeometry(true,
                new Point(xRef + baseSize, topY), new Point(rightJointX, topY), new Point(rightJointX, yRef),
                new Point(xRef, centerY),
                new Point(rightJointX, yRef + baseSize), new Point(rightJointX, bottomY), new Point(xRef + baseSize, bottomY));
        }

        /// <summary>
        /// Traces a 12-point outline clockwise, starting from the top-left corner of the vertical
        /// bar. The vertical bar is width*fraction thick and the horizontal bar is height*fraction
        /// thick, both centred. For example, width 20 with the default 0.25 gives coreWidth 2.5, so
        /// the vertical bar spans centerX-2.5 to centerX+2.5, which is 5 units.
        /// </summary>
        public static PathGeometry CreatePlus(double left, double top, double width, double height, double coreThicknessFraction = 0.25)
        {
            double coreWidth = width * coreThicknessFraction / 2;
            double coreHeight = height * coreThicknessFraction / 2;
            double centerX = left + width / 2;
            double centerY = top + height / 2;

            return PortableDrawingTools.CreatePolyLinePathGeometry(true,
                new Point(centerX - coreWidth, top), new Point(centerX + coreWidth, top), new Point(centerX + coreWidth, centerY - coreHeight),
                new Point(left + width, centerY - coreHeight),                
                new Point(left + width, centerY + coreHeight), new Point(centerX + coreWidth, centerY + coreHeight), 
                new Point(centerX + coreWidth, top + height), new Point(centerX - coreWidth, top + height), 
                new Point(centerX - coreWidth, centerY + coreHeight), new Point(left, centerY + coreHeight),
                new Point(left, centerY - coreHeight),                 
                new Point(centerX - coreWidth, centerY - coreHeight)
                );
        }

        /// <summary>
        /// Traces 12 points: two outer corners at each corner of the box and one inner notch on
        /// each side of the centre. Because q is 0, every width*q/20 term is zero. Arm thickness
        /// comes only from the width, since coreHeight is set equal to coreWidth. With width 20 and
        /// fraction 0.25, coreWidth is 2.5: the top-left arm starts at (left, top+2.5) and
        /// (left+2.5, top), and the upper notch sits 2.5 above the centre.
        /// </summary>
        public static PathGeometry CreateCloseX(double left, double top, double width, double height, double coreThicknessFraction = 0.25)
        {
            double coreWidth = width * coreThicknessFraction / 2;
            double right = left + width;
            double bottom = top + height;
            const int q = 0;
            double coreHeight = coreWidth;
            
            return PortableDrawingTools.CreatePolyLinePathGeometry(true,
                new Point(left, top + coreWidth), new Point(left + width * q/ 20 + coreWidth, top), 
                new Point(left + width / 2, top + height / 2 - coreHeight),
                new Point(right - width * q/20 - coreWidth, top), new Point(right, top + coreWidth),
                new Point(left + width / 2 + coreWidth, top + height / 2),
                new Point(right, bottom - width * q / 20 - coreWidth), new Point(right - width * q/ 20 - coreWidth, bottom),
                new Point(left + width / 2, top + height / 2 + coreHeight),
                new Point(left + width * q/ 20 + coreWidth, bottom), new Point(left, bottom - width * q / 20 - coreWidth),
                new Point(left + width / 2 - coreWidth, top + height / 2)
               );
        }

        /// <summary>
        /// Joins the midpoints of the four box edges, clockwise from the top.
        /// </summary>
        public static PathGeometry CreateDiamond(double left, double top, double width, double height)
        {
            return PortableDrawingTools.CreatePolyLinePathGeometry(true,
                new Point(left + width / 2, top), new Point(left + width, top + height / 2),
                new Point(left + width / 2, top + height), new Point(left, top + height / 2));
        }

        /// <summary>
        /// A rectangle from x+leftMarginWidth to that value plus width, and from y to y+height,
        /// whose left side is replaced by a point at (x, connectorY). connectorY is an absolute
        /// coordinate, not an offset from y; it should lie between y and y+height for a plain
        /// pointer shape.
        /// </summary>
        public static PathGeometry CreateTag(double x, double y, double leftMarginWidth, double width, double height, double connectorY)
        {
            double left = x + leftMarginWidth;
            double right = left + width;
            double bottom = y + height;
            return PortableDrawingTools.CreatePolyLinePathGeometry(true,
                new Point(x, connectorY), new Point(left, y), new Point(right, y), new Point(right, bottom), new Point(left, bottom));
        }
    }
}
