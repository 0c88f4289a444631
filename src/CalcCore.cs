using System;

namespace VelreRel
{
    /// <summary>
    /// Velocity and friction loss for the calculators, pure. Velocity is the flow over the bore
    /// area. Loss per metre is Darcy-Weisbach, dp/L = f / D * rho * V^2 / 2, with the friction
    /// factor from the explicit Swamee-Jain formula, f = 0.25 / log10(e / 3.7D + 5.74 / Re^0.9)^2
    /// (64 / Re below Re 2000). A rectangular duct uses its hydraulic diameter 2wh / (w + h) for
    /// f and the loss, and its full area for the velocity. No flow or no size gives 0 everywhere.
    /// </summary>
    public static class CalcCore
    {
        // Air at 20 C in galvanised steel ducts (roughness 0.15 mm).
        const double AirRho = 1.2, AirNu = 1.5e-5, DuctEps = 0.15e-3;
        // Chilled water at about 10 C in black steel pipe (0.045 mm).
        const double ChwRho = 999.7, ChwNu = 1.31e-6, ChwEps = 0.045e-3;
        // Cold water at 20 C in galvanised steel pipe (0.15 mm).
        const double WsRho = 998.2, WsNu = 1.004e-6, WsEps = 0.15e-3;

        /// <summary>Nominal size (mm) and inner diameter (mm): steel pipe, ASME B36.10M Schedule 40.</summary>
        static readonly double[,] Bore =
        {
            { 8, 9.2 }, { 10, 12.5 }, { 15, 15.8 }, { 20, 20.9 }, { 25, 26.6 }, { 32, 35.1 }, { 40, 40.9 },
            { 50, 52.5 }, { 65, 62.7 }, { 80, 77.9 }, { 90, 90.1 }, { 100, 102.3 }, { 125, 128.2 },
            { 150, 154.1 }, { 200, 202.7 }, { 250, 254.5 }, { 300, 303.2 },
        };

        /// <summary>
        /// Water supply fixture units to demand (US gpm): Hunter's curve for systems mostly with
        /// flush tanks (IPC Appendix E, Table E103.3(3)), read between points in straight lines.
        /// </summary>
        static readonly double[,] Hunter =
        {
            { 0, 0 }, { 1, 3.0 }, { 2, 5.0 }, { 3, 6.5 }, { 5, 9.4 }, { 10, 14.6 }, { 15, 17.5 }, { 20, 19.6 },
            { 30, 23.3 }, { 40, 26.3 }, { 50, 29.1 }, { 60, 32.0 }, { 80, 38.0 }, { 100, 43.5 }, { 200, 65.0 },
            { 300, 85.0 }, { 500, 124.0 }, { 1000, 208.0 }, { 2000, 325.0 }, { 3000, 433.0 }, { 5000, 593.0 },
        };
        const double LsPerGpm = 0.0630902;

        public static void DuctRound(double dMm, double flowLs, out double v, out double loss)
        {
            Flow(flowLs, Math.PI * dMm * dMm / 4, dMm, AirRho, AirNu, DuctEps, out v, out loss);
        }

        public static void DuctRect(double wMm, double hMm, double flowLs, out double v, out double loss)
        {
            double dh = wMm > 0 && hMm > 0 ? 2 * wMm * hMm / (wMm + hMm) : 0;
            Flow(flowLs, wMm * hMm, dh, AirRho, AirNu, DuctEps, out v, out loss);
        }

        /// <summary>On the pipe's Diameter as its bore.</summary>
        public static void Chw(double dMm, double flowLs, out double v, out double loss)
        {
            Flow(flowLs, Math.PI * dMm * dMm / 4, dMm, ChwRho, ChwNu, ChwEps, out v, out loss);
        }

        /// <summary>Loss in Pa/m; lps the demand of the fixture units, idMm the bore used.</summary>
        public static void WsSame(double dMm, double fu, out double v, out double loss, out double lps, out double idMm)
        {
            lps = FuToLs(fu);
            idMm = InnerMm(dMm);
            Flow(lps, Math.PI * idMm * idMm / 4, idMm, WsRho, WsNu, WsEps, out v, out loss);
        }

        /// <summary>
        /// As WsSame at the next nominal size above dMm (usedMm; the largest stays itself). The loss
        /// comes in units of 10^4 Pa/m (about metres of water per metre): the caller multiplies it
        /// by 10000 to print Pa/m.
        /// </summary>
        public static void WsUp(double dMm, double fu, out double v, out double loss, out double lps, out double idMm, out double usedMm)
        {
            usedMm = dMm;
            if (dMm > 0)
                for (int i = 0; i < Bore.GetLength(0); i++)
                    if (Bore[i, 0] > dMm + 1e-6) { usedMm = Bore[i, 0]; break; }
            WsSame(usedMm, fu, out v, out loss, out lps, out idMm);
            loss /= 10000;
        }

        /// <summary>Inner diameter of a nominal size; a size not in the table is taken as the bore itself.</summary>
        static double InnerMm(double dMm)
        {
            for (int i = 0; i < Bore.GetLength(0); i++)
                if (Math.Abs(Bore[i, 0] - dMm) < 1e-6) return Bore[i, 1];
            return Math.Max(dMm, 0);
        }

        /// <summary>Demand in L/s of a number of fixture units; beyond the table the last slope goes on.</summary>
        static double FuToLs(double fu)
        {
            if (!(fu > 0)) return 0;
            int n = Hunter.GetLength(0), i = 1;
            while (i < n - 1 && fu > Hunter[i, 0]) i++;
            double x0 = Hunter[i - 1, 0], y0 = Hunter[i - 1, 1], x1 = Hunter[i, 0], y1 = Hunter[i, 1];
            return (y0 + (y1 - y0) * (fu - x0) / (x1 - x0)) * LsPerGpm;
        }

        /// <summary>Darcy friction factor: laminar below Re 2000, else Swamee-Jain.</summary>
        static double Friction(double re, double epsM, double dM)
        {
            if (re < 2000) return 64 / re;
            double l = Math.Log10(epsM / (3.7 * dM) + 5.74 / Math.Pow(re, 0.9));
            return 0.25 / (l * l);
        }

        // flow in L/s, area in mm^2, hydraulic diameter in mm -> m/s and Pa/m
        static void Flow(double flowLs, double areaMm2, double dhMm, double rho, double nu, double eps, out double v, out double loss)
        {
            v = loss = 0;
            if (!(flowLs > 0) || !(areaMm2 > 0) || !(dhMm > 0)) return;
            double d = dhMm / 1000;
            v = flowLs / 1000 / (areaMm2 / 1e6);
            loss = Friction(v * d / nu, eps, d) / d * rho * v * v / 2;
        }
    }
}
