/*
 * Names the stages of a clip jig, from its first point to done.
 */
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.Underlay
{
    enum ClipJigState
    {
        FirstPoint,
        Rectangle,
        Rectangle2nd,
        Polygon,
        Done
    };
}
