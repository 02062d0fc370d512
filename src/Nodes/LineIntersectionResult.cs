/*
 * Holds the result of intersecting two lines: the crossing point, an angle in degrees, a parallel
 * flag and both lines.
 */
using SDM.Vision.Models;

namespace Plugin.FlowNodes.Vision.Nodes
{
    /// <summary>两条线的交点结果。</summary>
    public sealed class LineIntersectionResult
    {
        public VisionPoint Intersection { get; set; }

        public double AngleInDegrees { get; set; }

        public bool IsParallel { get; set; }

        public VisionLine Line1 { get; set; }

        public VisionLine Line2 { get; set; }
    }
}
