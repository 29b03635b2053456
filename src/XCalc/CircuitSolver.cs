/*
 * Runs circuit optimization and frequency-domain simulation on a PADS-format netlist, using the
 * driver's measured response and impedance. Solve parses the netlist into fifty independent solver
 * instances. It applies the driver data to the first element whose designator starts with S, hands
 * the solvers to a multithreaded optimizer, and returns each element's value as a readable string.
 * Simulate solves once for the driver output, then inserts a small series element next to the
 * first V element and solves again to get the input impedance. Solve keeps one flag across calls,
 * so a Fast request only yields values once an earlier call has finished optimizing.
 */
using milaNo.SPICE;
using milaNo.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace XCalc
{
    public class CircuitSolver
    {
        /// <summary>
        /// Set after the first Solve call that gets through the optimizer; until then Fast requests
        /// return an empty dictionary.
        /// </summary>
        private bool MLearned;

        public CircuitSolver()
        {

        }

        public Dictionary<string, string> Solve(
            string NetList,
            Complex[] DriverResponse, 
            Complex[] DriverImpedance, 
            Complex[] TargetResponse,
            CalcType calcType,
            List<milaNo.SPICE.Optimizer.LearnData> LearnDB,
            Func<int, int> ReportProgress)
        {
            Dictionary<string, string> Ret = new Dictionary<string, string>();

            if (! this.MLearned && calcType == CalcType.Fast)
            {
                return Ret;
            }

            // Splitting on CR and LF as separate characters leaves an empty entry between the two
            // characters of each CRLF pair.
            string[] NL = NetList.Split(("\r\n").ToCharArray());
            double[] freq = milaNo.SPICE.Sequences.FreqCalc;

            var OPT = new milaNo.SPICE.Optimizer();

            milaNo.SPICE.Optimizer.OptimizeType oType = milaNo.SPICE.Optimizer.OptimizeType.Learn;

            if (this.MLearned && (calcType == CalcType.Fast))
                oType = milaNo.SPICE.Optimizer.OptimizeType.FromData;

            if (! this.MLearned &&  calcType == CalcType.Learn)
                oType = milaNo.SPICE.Optimizer.OptimizeType.Learn;

            if (calcType == CalcType.FineTune)
                oType = milaNo.SPICE.Optimizer.OptimizeType.Fine;

            int threads = 50;
            if (oType == milaNo.SPICE.Optimizer.OptimizeType.Fine) threads = 50;

            milaNo.SPICE.Calculator.Solver[] Solvers = new milaNo.SPICE.Calculator.Solver[threads];

            // Each solver parses its own copy of the netlist, so the instances handed to the
            // optimizer do not share element objects.
            for (int i = 0; i < threads; i++)
            {
                Solvers[i] = 
                    new milaNo.SPICE.Calculator.Solver(NL, milaNo.SPICE.NetListFormat.PADS);

                // First throws if no designator starts with S. The driver's impedance and response
                // are replaced only when the caller supplies them.
                var driver = Solvers[i].Elements.Where(a => a.Designator.StartsWith("S")).First();

                if (DriverImpedance != null) driver.SetImpedance(DriverImpedance);
                if (DriverResponse  != null) driver.SetResponse(DriverResponse);

                Solvers[i].PrepareSolver();
                Solvers[i].RebuildStaticMatrix();
            }

            foreach (var e in OPT.OptimizeMT(
                "S01", 
                freq, 
                TargetResponse, 
                Solvers, 
                oType, 
                milaNo.SPICE.RandomizeType.RealValues,
                LearnDB,
                ReportProgress).Elements)
            {
                // Adding throws if the optimizer returns two elements with the same designator.
                Ret.Add(e.Designator, milaNo.Tools.FriendlyValue.Unparse(e._value, e.Designator));
            }

            if (! MLearned)
            {
                MLearned = true;
            }
            
            return Ret;
        }

        public SimulatorResponse Simulate(string NetList, 
            Complex[] DriverResponse, 
            Complex[] DriverImpedance)
        {
            double[] freq = milaNo.SPICE.Sequences.FreqDisplay;

            milaNo.SPICE.Calculator.Solver solver =
                    new milaNo.SPICE.Calculator.Solver(NetList.Split(("\r\n").ToCharArray()), milaNo.SPICE.NetListFormat.PADS);

            var driver = solver.Elements.Where(a => a.Designator.StartsWith("S")).First();

            if (DriverImpedance != null) driver.SetImpedance(DriverImpedance);
            if (DriverResponse != null) driver.SetResponse(DriverResponse);

            solver.PrepareSolver();
            solver.RebuildStaticMatrix();
            Complex[] UR1 = solver.SolveFor(driver, freq);

            // A 0.01 series element R99 is inserted next to the first V element, so the voltage
            // across it measures the current drawn from the source.
            var VS = solver.NetList.Where(a => a.Designator.StartsWith("V")).First();
            solver.ElementInsert(new milaNo.SPICE.Calculator.Element(new ParseElement() { Designator = "R99", Value = "0.01" }), VS, milaNo.SPICE.Calculator.Solver.ElementInsertType.Series);
            var R99 = solver.Elements.Where(a => a.Designator.StartsWith("R99")).First();

            solver.PrepareSolver();

            solver.RebuildStaticMatrix();

            Complex[] UR2 = solver.SolveFor(R99, freq);

            // Impedance is (1 − U) / (U / 0.01), treating the source as unit amplitude: for U =
            // 0.001 this gives 0.999 / 0.1 = 9.99.
            return new SimulatorResponse()
            {
                Impedance = UR2.Select(U => ((Complex.One - U) / (U * 100))).ToArray(),
                Response = UR1
            };
        }

        public class SimulatorResponse
        {
            public Complex[] Response;
            public Complex[] Impedance;
        }

        public enum CalcType
        {
            Fast,
            FineTune,
            Learn
        }
    }
}
