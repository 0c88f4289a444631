/*
 * Holds the fixed parameter names, switches, decimal count, distances, a vote count and name
 * filters for a flow fill. All are compile-time constants except two read-only string arrays.
 */
using Autodesk.Revit.DB.Plumbing;

namespace VelreRel
{
    /// <summary>Parameters and decisions for the flow fill.</summary>
    public static class FlowFillSettings
    {
        public const string TagParam = "IFC TAG";
        public const string TargetParam = "ADDITIONAL FLOW";
        public const string SecondParam = "Flow MP";
        /// <summary>
        /// Const values are copied into the code that uses them at compile time, so changing one
        /// means recompiling those callers.
        /// </summary>
        public const bool WriteRiser = false;
        public const bool WriteZero = false;
        public const int Decimals = 2;

        public const double GapMm = 30;
        public const double JoinMm = 500;
        public const double RiserDiaMm = 100;
        public const double RiserLenMm = 1000;
        public const double ReportGapMm = 3;
        public const int TypeVotes = 3;

        public const double FlexMm = 1500;
        public const double VertZ = 0.9;

        /// <summary>
        /// readonly fixes only the array reference; the elements of Include and Exclude can still
        /// be changed at run time.
        /// </summary>
        public static readonly string[] Include = new string[]{"CHW","CHILLED"};
        public static readonly string[] Exclude = new string[]{"DRAIN","CDP","CONDENSATE","CHWRR","REVERSE RETURN"};
    }
}
