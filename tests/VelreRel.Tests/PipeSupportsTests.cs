using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace VelreRel.Tests
{
    public class PipeSupportsTests
    {
        static SupPipe P(long id, string sys, double ax, double ay, double bx, double by, double z = 3000, double h = 60)
        {
            double l = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
            return new SupPipe { Id = id, Sys = sys, Ax = ax, Ay = ay, Bx = bx, By = by, Z = z, Ux = (bx - ax) / l, Uy = (by - ay) / l, H = h };
        }
        static List<SupPipe> Two() { return new List<SupPipe> { P(1, "CHW S", 0, 0, 6000, 0), P(2, "CHW R", 0, 200, 6000, 200) }; }

        [Fact]
        public void PlannerSpacesPairsAndKeepsClearOfExistingSupports()
        {
            // Two empty routes, together: one support under both every 1500 mm, from 750.
            var st = new SupStats();
            var plan = PipeSupportsPlanner.Plan(Two(), new List<double[]>(), 1500, true, 300, 500, false, st);
            Assert.Equal(new double[] { 750, 2250, 3750, 5250 }, plan.Select(i => i.X));
            Assert.All(plan, i => { Assert.Equal(100, i.Y, 6); Assert.Equal(260, i.W); Assert.Equal(60, i.H); Assert.Equal(90, i.Th * 180 / Math.PI, 6); Assert.Equal(new long[] { 1, 2 }, i.Pipes); });
            Assert.Equal(2, st.Routes); Assert.Equal(2, st.Empty);

            // Separate: four on each pipe, as wide as the pipe.
            plan = PipeSupportsPlanner.Plan(Two(), new List<double[]>(), 1500, false, 300, 500, false, new SupStats());
            Assert.Equal(8, plan.Count);
            Assert.All(plan, i => { Assert.Single(i.Pipes); Assert.Equal(60, i.W); });

            // An existing support on route A reaches B too (200 mm off): without gap fill nothing is added,
            // with it the gaps either side are split evenly and nothing lands within 250 mm of it.
            var hang = new List<double[]> { new double[] { 2250, 0, 3000 } };
            st = new SupStats();
            Assert.Empty(PipeSupportsPlanner.Plan(Two(), hang, 1500, true, 300, 500, false, st));
            Assert.Equal(2, st.Supported);
            st = new SupStats();
            plan = PipeSupportsPlanner.Plan(Two(), hang, 1500, true, 300, 500, true, st);
            Assert.Equal(new double[] { 1125, 3500, 4750 }, plan.Select(i => Math.Round(i.X)));
            Assert.All(plan, i => Assert.True(Math.Abs(i.X - 2250) > 250 && i.Pipes.Count == 2 && i.Why == "gap fill"));
            Assert.Equal(2, st.WithGaps);

            // Collinear pieces join one route across a gap up to 700 mm, not beyond; short routes get none.
            st = new SupStats();
            PipeSupportsPlanner.Plan(new List<SupPipe> { P(1, "S", 0, 0, 2800, 0), P(2, "S", 3500, 0, 6000, 0), P(3, "S", 6801, 0, 7201, 0) },
                new List<double[]>(), 1500, true, 300, 500, false, st);
            Assert.Equal(2, st.Routes); Assert.Equal(1, st.Short);
        }
    }
}
