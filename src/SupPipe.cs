using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace VelreRel
{
    /// <summary>A straight horizontal pipe as the support planner sees it (lengths in mm).</summary>
    internal class SupPipe
    {
        public Pipe P;
        public long Id;
        /// <summary>System type name, or "(no system)".</summary>
        public string Sys;
        /// <summary>Ends in plan, mean height, unit direction (flipped so Ux &gt;= 0), height incl. insulation.</summary>
        public double Ax, Ay, Bx, By, Z, Ux, Uy, H;
        public ElementId Lvl;
    }

    /// <summary>A support to place: centre (mm), turn about the vertical (radians), size (mm), the pipes it carries.</summary>
    internal class SupItem
    {
        public double X, Y, Z, Th, W, H;
        public List<long> Pipes = new List<long>();
        public string Sys;
        public ElementId Lvl;
        /// <summary>"route without supports" or "gap fill".</summary>
        public string Why;
    }

    /// <summary>Route counts the planner fills in while it plans.</summary>
    internal class SupStats
    {
        public int Routes, Short, Empty, Supported, WithGaps;
    }
}
