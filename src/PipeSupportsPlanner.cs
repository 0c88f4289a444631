/*
 * Turns Revit pipes into proposed pipe supports. Collect keeps straight, nearly level pipes and
 * records their plan end points, mid height, a normalised plan direction and height with
 * insulation, all in millimetres. Plan joins collinear, overlapping pipes of one system into
 * routes with a union-find, matches existing hanger points to each route, then proposes positions
 * at a fixed spacing on unmatched routes or inside over-long gaps between matches. Every accepted
 * item is remembered so later candidates on an overlapping parallel axis are dropped, and outcome
 * counts are written into the SupStats passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace VelreRel
{
	// Optimization algorithm shared by the Pipe Supports tools. Pipes are grouped into routes,
	// existing supports are searched against them, and new supports are placed at a constant spacing.

	internal static class PipeSupportsPlanner
	{
		/// <summary>
		/// Multiplying internal feet by this gives millimetres, so every tolerance below is in
		/// millimetres.
		/// </summary>
		private const double F = 304.8; // internal units (feet) -> mm

		// --- Collect straight, roughly horizontal pipes with enough detail to compute supports ---
		internal static List<SupPipe> Collect(IEnumerable<Pipe> src)
		{
			List<SupPipe> res = new List<SupPipe>();
			foreach (Pipe p in src)
			{
				// An exception on one pipe drops only that pipe; the rest are still collected.
				try
				{
					LocationCurve lc = p.Location as LocationCurve;
					if (lc == null || !(lc.Curve is Line)) continue; // not straight — skipped
					XYZ a = lc.Curve.GetEndPoint(0);
					XYZ b = lc.Curve.GetEndPoint(1);
					if (Math.Abs(b.Z - a.Z) * F > 5.0) continue; // not horizontal — skipped

					double dx = (b.X - a.X) * F, dy = (b.Y - a.Y) * F;
					double len = Math.Sqrt(dx * dx + dy * dy);
					// Under 100 mm of plan length is skipped, which also keeps len non-zero for
					// the division below.
					if (len < 100) continue;
					double ux = dx / len, uy = dy / len;
					// Flips the vector so ux is positive, or ux is zero and uy non-negative; a
					// pipe drawn as (-0.6, 0.8) gets (0.6, -0.8), the same as its reverse.
					if (ux < -1e-9 || (Math.Abs(ux) < 1e-9 && uy < 0)) { ux = -ux; uy = -uy; } // unique direction

					double od = Dbl(p, (BuiltInParameter)(-1140238)) * F;                // RBS_PIPE_OUTER_DIAMETER
					// Falls back to the nominal diameter when the outer diameter is missing or
					// below 1 mm.
					if (od < 1) od = Dbl(p, (BuiltInParameter)(-1140225)) * F;           // RBS_PIPE_DIAMETER_PARAM
					double ins = Dbl(p, (BuiltInParameter)(-1150431)) * F;               // RBS_PIPE_INSULATION_THICKNESS

					// System -> groups of pipes assigned the same supports
					string sys = "";
					// A failed or empty read ends in the placeholder name, so such pipes still
					// group with each other.
					try { Parameter pr = p.get_Parameter((BuiltInParameter)(-1140334)); if (pr != null) sys = pr.AsValueString() ?? ""; } catch { }
					if (sys.Length == 0) sys = "(no system)";

					ElementId lev = ElementId.InvalidElementId;
					try { Parameter pr = p.get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM); if (pr != null) lev = pr.AsElementId(); } catch { }

					res.Add(new SupPipe
					{
						P = p,
						Id = HidePipesCommand.Id(p.Id),
						Sys = sys,
						Ax = a.X * F, Ay = a.Y * F, Bx = b.X * F, By = b.Y * F,
						Z = (a.Z + b.Z) / 2 * F,
						Ux = ux, Uy = uy,
						H = Math.Round(od + 2 * ins), // method-box height = pipe incl. insulation
						Lvl = lev
					});
				}
				catch { }
			}
			return res;
		}

		/// <summary>
		/// Returns the raw internal value, or 0 when the parameter is absent, has no value or
		/// throws; callers convert with F.
		/// </summary>
		private static double Dbl(Element e, BuiltInParameter b)
		{
			try { Parameter p = e.get_Parameter(b); return p != null && p.HasValue ? p.AsDouble() : 0; }
			catch { return 0; }
		}

		/// <summary>
		/// Hang entries are read as x, y, z in millimetres. sp is the spacing, pairDist the largest
		/// lateral offset for sharing a support, and minLen the shortest route that gets supports.
		/// </summary>
		internal static List<SupItem> Plan(List<SupPipe> T, List<double[]> hang,
			double sp, bool pair, double pairDist, double minLen, bool fillGaps, SupStats st)
		{
			int n = T.Count;
			int[] par = new int[n];
			for (int i = 0; i < n; i++) par[i] = i;
			Func<int, int> find = null;
			// Union-find root lookup with path halving: each step points x at its grandparent.
			find = x => { while (par[x] != x) { par[x] = par[par[x]]; x = par[x]; } return x; };

			for (int i = 0; i < n; i++)
				for (int j = i + 1; j < n; j++)
				{
					SupPipe P = T[i], Q = T[j];
					if (P.Sys != Q.Sys) continue;
					// The cross product of unit vectors is the sine of the angle between them;
					// 0.02 allows about 1.1 degrees.
					if (Math.Abs(P.Ux * Q.Uy - P.Uy * Q.Ux) > 0.02) continue;
					if (Math.Abs(P.Z - Q.Z) > 15.0) continue;
					if (Math.Abs((Q.Ax - P.Ax) * (-P.Uy) + (Q.Ay - P.Ay) * P.Ux) > 15.0) continue; // same line (perpendicular distance)
					// overlap (or at most 0.7 m apart) along the axis
					double p1 = Math.Min(Al(P, P.Ax, P.Ay), Al(P, P.Bx, P.By)), p2 = Math.Max(Al(P, P.Ax, P.Ay), Al(P, P.Bx, P.By));
					double q1 = Math.Min(Al(P, Q.Ax, Q.Ay), Al(P, Q.Bx, Q.By)), q2 = Math.Max(Al(P, Q.Ax, Q.Ay), Al(P, Q.Bx, Q.By));
					// Gap is the later start minus the earlier end, negative on overlap; P at
					// 0–1000 and Q at 1500–3000 give 500, so they join. Joins chain transitively.
					if (Math.Max(p1, q1) - Math.Min(p2, q2) <= 700.0) par[find(i)] = find(j);
				}

			// routes
			Dictionary<int, Route> routes = new Dictionary<int, Route>();
			for (int i = 0; i < n; i++)
			{
				int r = find(i);
				Route R;
				if (!routes.TryGetValue(r, out R)) { R = new Route { Root = r }; routes[r] = R; }
				R.M.Add(i);
			}

			// existing-support matching tolerances
			double T2 = 250, T3 = 150;

			foreach (Route R in routes.Values)
			{
				// The first member fixes the route's direction, height and origin; S0 is that
				// origin's axial coordinate.
				SupPipe P = T[R.M[0]];
				R.Ux = P.Ux; R.Uy = P.Uy; R.Z = P.Z; R.Ox = P.Ax; R.Oy = P.Ay;
				R.S0 = P.Ax * P.Ux + P.Ay * P.Uy;
				foreach (int i in R.M)
				{
					double sa = T[i].Ax * R.Ux + T[i].Ay * R.Uy, sb = T[i].Bx * R.Ux + T[i].By * R.Uy;
					R.Smin = Math.Min(R.Smin, Math.Min(sa, sb));
					R.Smax = Math.Max(R.Smax, Math.Max(sa, sb));
				}
				// existing supports found on the route
				foreach (double[] H in hang)
				{
					// o is the lateral offset from the route line, ss the axial coordinate;
					// matches are clamped into the route's span.
					double o = (H[0] - R.Ox) * -R.Uy + (H[1] - R.Oy) * R.Ux;
					double ss = H[0] * R.Ux + H[1] * R.Uy;
					if (Math.Abs(o) <= T2 && ss >= R.Smin - 50 && ss <= R.Smax + 50 && Math.Abs(H[2] - R.Z) <= T3)
						R.Sup.Add(Math.Max(R.Smin, Math.Min(R.Smax, ss)));
				}
				R.HasSup = R.Sup.Count > 0;
			}

			List<SupItem> res = new List<SupItem>();
			List<double[]> placed = new List<double[]>(); // support axes for dedup
			// With sp 2000 this is 450, the cap; with sp 800 it is 300.
			double halfMp = Math.Min(450.0, sp * 3.0 / 8.0); // half of a support along the axis

			st.Routes = routes.Count;
			foreach (Route R in routes.Values)
			{
				// Routes with no position get none, including supported routes when fillGaps is
				// off.
				if (R.Smax - R.Smin < minLen) { st.Short++; continue; } // too short — no support

				List<double> pos = new List<double>();
				if (!R.HasSup)
				{
					st.Empty++;
					// Starts half a spacing in and stops a quarter spacing before the end: span
					// 0–5000 with sp 2000 gives 1000 and 3000.
					for (double s = R.Smin + sp / 2; s <= R.Smax - sp / 4 + 1e-6; s += sp) pos.Add(s);
					// A route shorter than three quarters of a spacing gets one central position.
					if (pos.Count == 0) pos.Add((R.Smin + R.Smax) / 2);
				}
				else
				{
					st.Supported++;
					if (!fillGaps) continue;
					List<double> keys = new List<double>(R.Sup);
					// The route ends act as keys, so gaps before the first and after the last
					// match count too.
					keys.Add(R.Smin); keys.Add(R.Smax); keys.Sort();
					for (int k = 0; k < keys.Count - 1; k++) // free spans: add where larger than spacing+1mm
					{
						double g = keys[k + 1] - keys[k];
						// A 4500 mm gap with sp 2000 gives seg 3 and adds points 1500 and 3000 mm
						// past keys[k].
						if (g > sp + 1) { int seg = (int)Math.Ceiling(g / sp); for (int m = 1; m < seg; m++) pos.Add(keys[k] + g * m / seg); }
					}
					if (pos.Count == 0) continue;
					st.WithGaps++;
				}

				foreach (double s in pos)
				{
					// Maps the axial coordinate back to a plan point from the route origin.
					double cx = R.Ox + (s - R.S0) * R.Ux, cy = R.Oy + (s - R.S0) * R.Uy;
					// dedup
					bool dup = false;
					foreach (double[] P in placed)
					{
						if (Math.Abs(P[2] * R.Uy - P[3] * R.Ux) > 0.02) continue;
						// o runs along the placed item's axis, w across it; a duplicate lies
						// within half a support, inside its width plus 30 mm, and within 40 mm in
						// height.
						double o = (cx - P[0]) * P[2] + (cy - P[1]) * P[3], w = (cx - P[0]) * -P[3] + (cy - P[1]) * P[2];
						if (Math.Abs(o) < halfMp && w >= P[4] - 30 && w <= P[5] + 30 && Math.Abs(R.Z - P[6]) < 40) { dup = true; break; }
					}
					if (dup) continue;
					// don't add on top of an existing support (matched to its route) — even when the route is "without supports"
					bool exH = false;
					foreach (double[] H in hang)
					{
						double o = (H[0] - cx) * -R.Uy + (H[1] - cy) * R.Ux, sPar = (H[0] - cx) * R.Ux + (H[1] - cy) * R.Uy;
						if (Math.Abs(o) <= T2 && Math.Abs(sPar) < Math.Min(300.0, halfMp) && Math.Abs(H[2] - R.Z) <= T3) { exH = true; break; }
					}
					if (exH) continue;

					List<long> ids = new List<long>(); List<double> ws = new List<double>();
					double mxH = 0, zs = 0; int cnt = 0;
					foreach (int i in R.M)
					{
						double sa = T[i].Ax * R.Ux + T[i].Ay * R.Uy, sb = T[i].Bx * R.Ux + T[i].By * R.Uy;
						// Members covering s within 1 mm contribute their id, height and
						// elevation.
						if (s < Math.Min(sa, sb) - 1.0 || s > Math.Max(sa, sb) + 1.0) continue;
						ids.Add(T[i].Id); mxH = Math.Max(mxH, T[i].H); zs += T[i].Z; cnt++;
					}
					// A position falling between members uses the first member alone.
					if (cnt == 0) { ids.Add(T[R.M[0]].Id); mxH = T[R.M[0]].H; zs = T[R.M[0]].Z; cnt = 1; }
					// ws holds lateral offsets of every pipe on the item; the route's own line is
					// 0.
					ws.Add(0);
					// pair (parallel neighbouring pipes on the same support)
					if (pair)
					{
						for (int j = 0; j < n; j++)
						{
							if (find(j) == R.Root) continue;
							SupPipe Q = T[j];
							if (Math.Abs(R.Ux * Q.Uy - R.Uy * Q.Ux) > 0.02) continue;
							if (Math.Abs(Q.Z - R.Z) > 40.0) continue;
							double o = (Q.Ax - cx) * -R.Uy + (Q.Ay - cy) * R.Ux;
							// Offsets under 30 mm are treated as the same line, not a neighbour.
							if (Math.Abs(o) < 30 || Math.Abs(o) > pairDist) continue;
							double qs1 = Math.Min(Q.Ax * R.Ux + Q.Ay * R.Uy, Q.Bx * R.Ux + Q.By * R.Uy), qs2 = Math.Max(Q.Ax * R.Ux + Q.Ay * R.Uy, Q.Bx * R.Ux + Q.By * R.Uy);
							// The neighbour must extend at least 100 mm past s in both directions.
							if (s < qs1 + 100 || s > qs2 - 100) continue;
							Route rQ = routes[find(j)];
							if (!fillGaps && rQ.HasSup) continue;
							bool exH2 = false;
							foreach (double[] H in hang)
							{
								double ox = (H[0] - Q.Ax) * -R.Uy + (H[1] - Q.Ay) * R.Ux, st2 = H[0] * R.Ux + H[1] * R.Uy;
								if (Math.Abs(ox) <= T2 && Math.Abs(st2 - s) < halfMp && Math.Abs(H[2] - Q.Z) <= T3) { exH2 = true; break; }
							}
							if (exH2) continue;
							ws.Add(o);
							ids.Add(Q.Id); mxH = Math.Max(mxH, Q.H); zs += Q.Z; cnt++;
						}
					}
					// support width — span of pipe centres + pipe height
					double mnw = ws.Min(), mxw = ws.Max();
					// A spread over 450 mm drops all neighbours and reverts to the route's first
					// pipe.
					if (mxw - mnw > 450) { mnw = mxw = 0; ids = new List<long> { T[R.M[0]].Id }; cnt = 1; zs = R.Z; mxH = T[R.M[0]].H; }
					double mid = (mnw + mxw) / 2;
					// Centres the support between the outermost pipes: offsets 0 and 200 shift it
					// 100 mm sideways.
					double hx = cx + mid * (-R.Uy), hy = cy + mid * R.Ux;
					// W is the centre span plus the tallest pipe; Th is the angle of the
					// perpendicular (-Uy, Ux).
					SupItem it = new SupItem
					{
						X = hx, Y = hy, Z = zs / cnt,
						Th = Math.Atan2(R.Ux, -R.Uy), // angle of the method
						W = Math.Round(mxw - mnw + mxH), H = mxH,
						Pipes = ids,
						Sys = T[R.M[0]].Sys, // group by system
						Lvl = T[R.M[0]].Lvl, // support on the pipes' level
						Why = R.HasSup ? "gap fill" : "route without supports"
					};
					// The registered extent is relative to the centre and widened by half the
					// tallest pipe on each side; the dedup loop reads it.
					res.Add(it);
					// register (axis coordinates of the support)
					placed.Add(new double[] { hx, hy, R.Ux, R.Uy, mnw - mid - mxH / 2, mxw - mid + mxH / 2, R.Z });
				}
			}
			return res;
		}
		/// <summary>
		/// Axial coordinate of a point along pipe a's direction.
		/// </summary>
		private static double Al(SupPipe a, double x, double y) { return x * a.Ux + y * a.Uy; }

		/// <summary>
		/// Root is the union-find root, M the member indices, and Sup the clamped axial positions
		/// of matched hangers; Smin and Smax start as sentinels that the first member replaces.
		/// </summary>
		private class Route
		{
			public int Root;
			public double Ox, Oy, S0, Ux, Uy;
			public double Z;
			public bool HasSup;
			public List<int> M = new List<int>();
			public double Smin = 1e18, Smax = -1e18;
			public List<double> Sup = new List<double>();
		}
	}
}
