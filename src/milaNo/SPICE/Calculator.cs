/*
 * Builds and solves a complex modified nodal analysis system for a circuit netlist across a list
 * of frequencies. Solver parses netlist lines into Element objects, sorts them by the first letter
 * of their designator, and stamps them into CalcValue cells, each a deferred sum of admittance
 * functions of s and a frequency index. PrepareSolver lays out the block matrix and right-hand
 * side, RebuildStaticMatrix writes the cells that don't depend on frequency, and SolveFor refills
 * only the frequency-dependent cells before each dense solve. The constructor runs those steps in
 * order, but ElementInsert runs only FillComponents, so PrepareSolver and RebuildStaticMatrix must
 * be rerun after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace milaNo.SPICE
{
    public class Calculator
    {
        public double SSS = 0;
        /// <summary>
        /// Holds one matrix or vector entry as StartVal plus every added function minus every
        /// subtracted one, evaluated only when Solve is called. The first add and first subtract go
        /// to their own fields and later ones to lists created on the second call, so an entry with
        /// one term or none allocates no list.
        /// </summary>
        public class CalcValue
        {
            private System.Numerics.Complex StartVal;

            private Func<System.Numerics.Complex, int, System.Numerics.Complex> StartAddFunction;
            private Func<System.Numerics.Complex, int, System.Numerics.Complex> StartSubFunction;

            private List<Func<System.Numerics.Complex, int, System.Numerics.Complex>> Addition;
            private List<Func<System.Numerics.Complex, int, System.Numerics.Complex>> Substraction;

            /// <summary>
            /// Set once any added or subtracted element is dynamic and never cleared; the solver
            /// uses it to choose between filling the entry once and refilling it per frequency.
            /// </summary>
            public bool isDynamic = false;

            private bool hasInitAdd = false;
            private bool hasInitSub = false;

            private bool hasAdd = false;
            private bool hasSub = false;

            public CalcValue(System.Numerics.Complex startVal)
            {
                StartVal = startVal;
            }

            public CalcValue()
            {
                StartVal = 0;
            }

            /// <summary>
            /// Stores the element's Value delegate and dynamic flag as they are now, so if Evaluate
            /// later replaces the delegate (for example through SetImpedance) this entry keeps the
            /// old one; measured data has to be set before PrepareSolver.
            /// </summary>
            public void Add(Element f)
            {
                isDynamic = isDynamic || f.isDynamic;
                if (!hasInitAdd)
                {
                    StartAddFunction = f.Value;
                    hasInitAdd = true;
                }
                else if (!hasAdd)
                {
                    Addition = new List<Func<System.Numerics.Complex, int, System.Numerics.Complex>>();
                    Addition.Add(f.Value);
                    hasAdd = true;
                }
                else
                {
                    Addition.Add(f.Value);
                }
            }

            public void Substract(Element f)
            {
                isDynamic = isDynamic || f.isDynamic;
                if (!hasInitSub)
                {
                    StartSubFunction = f.Value;
                    hasInitSub = true;
                }
                else if (!hasSub)
                {
                    Substraction = new List<Func<System.Numerics.Complex, int, System.Numerics.Complex>>();
                    Substraction.Add(f.Value);
                    hasSub = true;
                }
                else
                {
                    Substraction.Add(f.Value);
                }
            }

            /// <summary>
            /// Example: StartVal 0, added terms 0.01 and 0.02 and one subtracted term 0.005 give
            /// 0.025. s and i are passed unchanged to every stored function.
            /// </summary>
            public System.Numerics.Complex Solve(System.Numerics.Complex s, int i)
            {
                System.Numerics.Complex value = StartVal;

                if (hasInitAdd)
                {
                    value = value + StartAddFunction(s, i);
                    if (hasAdd)
                    {
                        foreach(var f in Addition)
                        {
                            value = value + f(s, i);
                        }
                    }
                }
                if (hasInitSub)
                {
                    value = value - StartSubFunction(s, i);
                    if (hasSub)
                    {
                        foreach (var f in Substraction)
                        {
                            value = value - f(s, i);
                        }
                    }
                }
                return value;
            }
        }

        /// <summary>
        /// One netlist part. Value maps (s, frequency index) to the part's admittance, or for
        /// sources to their plain value, and is rebuilt by Evaluate whenever the value or measured
        /// data changes.
        /// </summary>
        public class Element
        {
            public string Designator { get; set; }
            public int Node1 { get; set;}
            public int Node2 { get; set; }
            /// <summary>
            /// Only read for 'O' parts, in Fill_B.
            /// </summary>
            public int Node3 { get; set; }
            public double _value { get; set; }
            public System.Numerics.Complex _complexValue { get; set; }
            public System.Func<System.Numerics.Complex, int, System.Numerics.Complex> Value;

            public bool isDynamic = false;

            public bool hasImpedance = false;
            public bool hasResponse = false;

            /// <summary>
            /// Measured impedance per frequency index; only an 'S' part's Value reads it, as
            /// 1/Impedance[i].
            /// </summary>
            public System.Numerics.Complex[] Impedance;
            /// <summary>
            /// Measured factor per frequency index, applied to the computed voltages in SolveFor
            /// rather than to the matrix.
            /// </summary>
            public System.Numerics.Complex[] Response;

            public double MinValue = 0;
            public double MaxValue = 0;

            /// <summary>
            /// Checks only that the array is non-null, at least five long and that the first
            /// sample's real part isn't NaN; later samples aren't checked. Evaluate runs last so
            /// Value picks up the new array.
            /// </summary>
            public void SetImpedance(System.Numerics.Complex[] impedance)
            {
                if (impedance == null)
                {
                    throw new Exception("Can't set component impedance, supplied data is null.");
                }
                if (impedance.Length < 5)
                {
                    throw new Exception("Can't set component impedance, supplied data is too short?");
                }
                if (Double.IsNaN(impedance[0].Real))
                {
                    throw new Exception("Can't set component impedance, supplied data is invalid (NaN).");
                }
                hasImpedance = true;
                isDynamic = true;
                this.Impedance = impedance;
                Evaluate();
            }

            /// <summary>
            /// Same checks as SetImpedance; Evaluate is rerun, but no Evaluate case reads Response,
            /// so the matrix is unaffected.
            /// </summary>
            public void SetResponse(System.Numerics.Complex[] response)
            {
                if (response == null)
                {
                    throw new Exception("Can't set component response, supplied data is null.");
                }
                if (response.Length < 5)
                {
                    throw new Exception("Can't set component response, supplied data is too short?");
                }
                if (Double.IsNaN(response[0].Real))
                {
                    throw new Exception("Can't set component response, supplied data is invalid (NaN).");
                }
                hasResponse = true;
                this.Response = response;
                Evaluate();
            }

            public void Evaluate()
            {
                // A zero value would make 1/_value infinite for R and S parts; the float literal
                // widens to a double close to 1e-9.
                if (_value == 0)
                {
                    _value = 0.000000001f;
                }
                // The stamp is picked by the designator's first character; an empty designator
                // throws IndexOutOfRangeException here.
                switch(this.Designator[0])
                {
                    case 'R':
                        // 'R' parts contribute the conductance 1/value; a value of 100 gives 0.01.
                        _complexValue = new System.Numerics.Complex(1/_value, 0);
                        Value = (s, i) => _complexValue;
                        break;
                    case 'S':
                        _complexValue = new System.Numerics.Complex(1/_value, 0);
                        if (!hasImpedance)
                        {
                            Value = (s, i) => _complexValue;
                        }
                        else
                        {
                            // With measured data the admittance follows the sample at the current
                            // frequency index, so Impedance must be at least as long as the
                            // frequency list.
                            Value = (s, i) => 1/Impedance[i];
                        }
                        
                        break;
                    case 'L':
                        _complexValue = new System.Numerics.Complex(_value, 0);
                        // Admittance 1/(sL): a value of 1e-3 at 1000 Hz gives s = j*6283.19, sL =
                        // j*6.283 and 1/(sL) = -j*0.159.
                        Value = (s, i) => 1/(s*_complexValue);
                        isDynamic = true;
                        break;
                    case 'C':
                        _complexValue = new System.Numerics.Complex(_value, 0);
                        // Admittance sC: a value of 1e-6 at 1000 Hz gives j*0.00628.
                        Value = (s, i) => s * _complexValue;
                        isDynamic = true;
                        break;
                    case 'O':
                        // 'O' parts add nothing to G; they enter the system only through Fill_B
                        // and Fill_C.
                        _complexValue = 0;
                        Value = (s, i) => _complexValue;
                        isDynamic = true;
                        break;
                    default:
                        // Sources and any other letter carry their plain value, read by Fill_I and
                        // Fill_XZ, and are treated as constant.
                        _complexValue = new System.Numerics.Complex(_value, 0);
                        Value = (s,i) => _complexValue;
                        this.isDynamic = false;
                        break;
                }
            }

            public Element(ParseElement e)
            {
                Designator = e.Designator;
                Node1 = e.Node1;
                Node2 = e.Node2;
                Node3 = e.Node3;
                try
                {
                    // A value that Double.Parse rejects falls back to 1; parsing follows the
                    // current culture.
                    _value = Double.Parse(e.Value);
                }
                catch (Exception)
                {
                    _value = 1;
                }

                // Range is either "min..max" or one number that sets both bounds; unlike Value, a
                // bad number here throws.
                if (e.Range != "" && e.Range != null)
                {
                    if (e.Range.Contains(".."))
                    {
                        MinValue = Double.Parse(e.Range.Split(new string[] { ".." }, StringSplitOptions.None)[0]);
                        MaxValue = Double.Parse(e.Range.Split(new string[] { ".." }, StringSplitOptions.None)[1]);
                    }
                    else
                    {
                        MinValue = Double.Parse(e.Range);
                        MaxValue = Double.Parse(e.Range);
                    }
                }

                Evaluate();
            }
        }

        /// <summary>
        /// Holds the parsed netlist, the nodal blocks and the Math.NET system. Node 0 is ground and
        /// has no row; nodes 1..numNode map to rows 0..numNode-1.
        /// </summary>
        public class Solver
        {
            public string Log_NetList = "";
            public string Log_Calc = "";
            public string A_IN = "";
            public string A_OUT = "";

            public Element[] NetList;
            public Element[] Elements;
            private Element[] VSource;
            private Element[] ISource;
            private Element[] OSource;

            /// <summary>
            /// How ElementInsert wires the new element relative to an existing one.
            /// </summary>
            public enum ElementInsertType
            {
                Series,
                Paralel
            }

            /// <summary>
            /// For Series, every other part on existingElement.Node1, sources included, is moved to
            /// a new node numNode + 1. The new element bridges the old node and the new one, so it ends up in
            /// series with existingElement. For Paralel, the new element takes existingElement's
            /// two nodes.
            /// </summary>
            public void ElementInsert(Element newElement, Element existingElement, ElementInsertType insertType)
            {
                if (insertType == ElementInsertType.Series)
                {
                    int oldnode = existingElement.Node1;
                    // numNode is the highest node in use, so numNode + 1 is free; FillComponents
                    // at the end raises numNode to include it.
                    int newnode = numNode + 1;

                    newElement.Node1 = oldnode;
                    newElement.Node2 = newnode;

                    // NetList, not Elements (R, S, L and C only), so a source on the old node moves
                    // too and existingElement is left on the old node with the new element alone.
                    foreach (var e in NetList.Where(a => a.Designator != existingElement.Designator))
                    {
                        if (e.Node1 == oldnode)
                        {
                            e.Node1 = newnode;
                        }
                        if (e.Node2 == oldnode)
                        {
                            e.Node2 = newnode;
                        }
                        if (e.Node3 == oldnode)
                        {
                            e.Node3 = newnode;
                        }
                    }
                }

                if (insertType == ElementInsertType.Paralel)
                {
                    newElement.Node1 = existingElement.Node1;
                    newElement.Node2 = existingElement.Node2;
                }

                // Union drops the new element only if that same reference is already in NetList,
                // as Element doesn't override equality. The matrices are not rebuilt here.
                NetList = NetList.Union(new[] { newElement }).ToArray();
                FillComponents();
            }

            /// <summary>
            /// Runs parsing, matrix layout and constant filling in the order they depend on each
            /// other, so the Solver is ready for SolveFor once constructed.
            /// </summary>
            public Solver(IEnumerable<string> netList, NetListFormat Format)
            {
                Parse(netList, Format);
                PrepareSolver();
                RebuildStaticMatrix();                   
            }

            public void Parse(IEnumerable<string> netList, NetListFormat Format)
            {
                NetListParser parser = null;
                if (Format == NetListFormat.PADS)
                {
                    parser = new ParserPADS();
                }
                if (Format == NetListFormat.SCAM)
                {
                    parser = new ParserSCAM();
                }
               

                parser.Parse(netList);

                // Each parsed entry becomes an Element, which evaluates its own Value in its
                // constructor.
                NetList = (parser.Elements.Select(p => new Element(p)).ToArray());
                FillComponents();
            }

            private void FillComponents()
            {
                Elements = NetList.Where( a => a.Designator[0] == 'R' || a.Designator[0] == 'S' || a.Designator[0] == 'L' || a.Designator[0] == 'C').ToArray();
                VSource = NetList.Where( a => a.Designator[0] == 'V').ToArray();
                ISource = NetList.Where(a => a.Designator[0] == 'I').ToArray();
                OSource = NetList.Where(a => a.Designator[0] == 'O').ToArray();
                // Only Node1 and Node2 count toward numNode. Max throws InvalidOperationException
                // on an empty NetList.
                numNode = NetList.Max(x => x.Node1 > x.Node2 ? x.Node1 : x.Node2);
            }
            


            /// <summary>
            /// Admittance block, numNode square, one CalcValue per cell.
            /// </summary>
            CalcValue[,] G;
            /// <summary>
            /// Net current injected into each node by the current sources.
            /// </summary>
            CalcValue[] I;
            /// <summary>
            /// B and C tie each V and O source to the nodes, with one column (B) or row (C) per
            /// source, V sources first.
            /// </summary>
            double[,] B;
            double[,] C;
            double[,] D;
            double[] E;
            /// <summary>
            /// A is the full square system [[G, B], [C, 0]] sized numNode plus the source count, Z
            /// is its right-hand side and X names the unknowns.
            /// </summary>
            CalcValue[,] A;
            string[] X;
            CalcValue[] Z;

            int numNode;
            /// <summary>
            /// Must run after FillComponents, since every size depends on numNode and the source
            /// counts.
            /// </summary>
            void Arrays()
            {
                G = new CalcValue[numNode, numNode];
                for (int i = 0; i < numNode; i++)
                {
                    for (int j = 0; j < numNode; j++)
                    {
                        G[i, j] = new CalcValue();
                    }
                }
                I = new CalcValue[numNode];
                for (int i = 0; i < numNode; i++)
                {
                    I[i] = new CalcValue();
                }
                B = new double[numNode, VSource.Length + OSource.Length];
                C = new double[VSource.Length+OSource.Length, numNode];
                D = new double[VSource.Length+ OSource.Length, VSource.Length+ OSource.Length];
            }

            /// <summary>
            /// Example: an R part of 100 between nodes 1 and 2 adds 0.01 to G[0,0] and G[1,1] and
            /// subtracts 0.01 from G[0,1] and G[1,0]; a part tied to node 0 touches only its one
            /// diagonal cell.
            /// </summary>
            private void Fill_G()
            {
                foreach (var e in Elements)
                {
                    if (e.Node1 != 0 && e.Node2 != 0)
                    {
                        G[e.Node1 - 1, e.Node2 - 1].Substract(e);
                        G[e.Node2 - 1, e.Node1 - 1].Substract(e);
                    }
                    if (e.Node1 != 0)
                    {
                        G[e.Node1 - 1, e.Node1 - 1].Add(e);
                    }
                    if (e.Node2 != 0)
                    {
                        G[e.Node2 - 1, e.Node2 - 1].Add(e);
                    }
                }
            }
            /// <summary>
            /// Column i of a V source has +1 on its Node1 row and -1 on its Node2 row. Because of
            /// the else-if, a source with both ends on one node gets +1 only.
            /// </summary>
            private void Fill_B()
            {
                for (int i = 0; i < VSource.Length; i++)
                {
                    for (int j = 1; j <= numNode; j++)
                    {
                        if (VSource[i].Node1 == j)
                        {
                            B[j - 1, i] = 1;
                        }
                        else if (VSource[i].Node2 == j)
                        {
                            B[j - 1, i] = -1;
                        }
                    }
                }
                // An O source's column holds 1 only on its Node3 row and 0 elsewhere.
                for (int i = 0; i < OSource.Length; i++)
                {
                    for (int j = 1; j <= this.numNode; j++)
                    {
                        if (OSource[i].Node3 == j)
                        {
                            B[j - 1, i + (VSource.Length)] = 1;
                            continue;
                        }
                        else
                        {
                            B[j - 1, i + (VSource.Length)] = 0;
                        }
                    }
                }
            }
            /// <summary>
            /// Rows mirror Fill_B's columns for V sources; for an O source the row is +1 at Node1
            /// and -1 at Node2, and Node3 plays no part.
            /// </summary>
            private void Fill_C()
            {
                for (int i = 0; i < VSource.Length; i++)
                {
                    for (int j = 1; j <= this.numNode; j++)
                    {
                        if (VSource[i].Node1 == j)
                        {
                            C[i, j - 1] = 1;
                        }
                        else if (VSource[i].Node2 == j)
                        {
                            C[i, j - 1] = -1;
                        }
                    }
                }
                for (int i = 0; i < OSource.Length; i++)
                {
                    for (int j = 1; j <= this.numNode; j++)
                    {
                        if (OSource[i].Node1 == j)
                        {
                            C[i + (VSource.Length), j - 1] = 1;
                        }
                        else if (OSource[i].Node2 == j)
                        {
                            C[i + (VSource.Length), j - 1] = -1;
                        }
                        else
                        {
                            C[i + (VSource.Length), j - 1] = 0;
                        }
                    }
                }
            }

            /// <summary>
            /// G cells are placed into A by reference, so the CalcValue objects Fill_G built are
            /// the ones SolveFor evaluates; B and C values are wrapped in constant CalcValues.
            /// </summary>
            private void Fill_A()
            {
                Fill_G();
                Fill_B();
                Fill_C();
                A = new CalcValue[numNode + VSource.Length + OSource.Length, VSource.Length + numNode + OSource.Length];
                for (int i = 0; i < numNode; i++)
                {
                    for (int j = 0; j < this.numNode; j++)
                    {
                        A[i, j] = G[i, j];
                    }
                    for (int j = 0; j < this.VSource.Length + this.OSource.Length; j++)
                    {
                        A[i, this.numNode + j] = new CalcValue(B[i, j]);
                    }
                    for (int j = 0; j < this.VSource.Length + this.OSource.Length; j++)
                    {
                        A[this.numNode + j, i] = new CalcValue(C[j, i]);
                    }
                }
                // The lower right block, one cell per pair of sources, is left at zero.
                for (int i = 0; i < VSource.Length + OSource.Length; i++)
                {
                    for (int j = 0; j < VSource.Length + OSource.Length; j++)
                    {
                        A[this.numNode + j, this.numNode + i] = new CalcValue ();
                    }
                }
            }

            /// <summary>
            /// A current source takes its value out of its Node1 and puts it into its Node2, and
            /// ground ends are skipped. Example: 0.001 from node 0 to node 3 adds 0.001 to I[2].
            /// </summary>
            private void Fill_I()
            {
                for (int i = 1; i <= numNode; i++)
                {
                    for (int j = 0; j < ISource.Length; j++)
                    {
                        if (ISource[j].Node1 == i)
                        {
                            this.I[i - 1].Substract(ISource[j]);
                        }
                        else if (ISource[j].Node2 == i)
                        {
                            this.I[i - 1].Add(ISource[j]);
                        }
                    }
                }
            }
            /// <summary>
            /// Entries for O sources stay 0.
            /// </summary>
            private void Fill_E()
            {
                E = new double[VSource.Length + OSource.Length];
                for (int i = 0; i < VSource.Length; i++)
                {
                    E[i] = VSource[i]._value;
                }
            }

            /// <summary>
            /// X gets V_1..V_n for the nodes and I_ plus the designator for each V source; the O
            /// source entries of X stay null.
            /// </summary>
            private void Fill_XZ()
            {
                X = new string[numNode + VSource.Length + OSource.Length];
                for (int i = 1; i <= numNode; i++)
                {
                    X[i - 1] = "V_" + i.ToString();
                }
                for (int i = 0; i < VSource.Length; i++)
                {
                    X[this.numNode + i] = "I_" + this.VSource[i].Designator;
                }
                Fill_E();
                Fill_I();
                Z = new CalcValue[numNode + VSource.Length + OSource.Length];
                for (int i = 0; i < numNode; i++)
                {
                    Z[i] = I[i];
                }
                for (int i = 0; i < VSource.Length; i++)
                {
                    Z[this.numNode + i] = new CalcValue();
                    // Each V source row of Z equals that source's value; the O source rows stay 0.
                    Z[this.numNode + i].Add(VSource[i]);
                }
                for (int i = 0; i < OSource.Length; i++)
                {
                    Z[this.numNode + VSource.Length + i] = new CalcValue();
                }
            }

            /// <summary>
            /// Applies the same provider setup as PrepareSolver and returns the provider's name, so
            /// a caller can see whether the native MKL provider loaded.
            /// </summary>
            public static string TestMKL()
            {
                MathNet.Numerics.Providers.LinearAlgebra.LinearAlgebraControl.HintPath = @"C:\Program Files (x86)\IntelSWTools\compilers_and_libraries_2018\windows\redist\intel64_win\mkl\";
                MathNet.Numerics.Providers.LinearAlgebra.LinearAlgebraControl.TryUseNativeMKL(MathNet.Numerics.Providers.Common.Mkl.MklConsistency.Auto, MathNet.Numerics.Providers.Common.Mkl.MklPrecision.Double, MathNet.Numerics.Providers.Common.Mkl.MklAccuracy.High);
                return MathNet.Numerics.Providers.LinearAlgebra.LinearAlgebraControl.Provider.ToString();
            }

            /// <summary>
            /// Dense Math.NET forms of A and Z.
            /// </summary>
            MathNet.Numerics.LinearAlgebra.Matrix<System.Numerics.Complex> AM;
            MathNet.Numerics.LinearAlgebra.Vector<System.Numerics.Complex> BM;

            /// <summary>
            /// Order matters. Arrays sizes the blocks, Fill_A needs them, and Fill_XZ then builds
            /// the right-hand side. The native MKL provider is selected, where it is installed, before
            /// the dense Math.NET matrix and vector are built; the managed provider is used otherwise.
            /// </summary>
            public void PrepareSolver()
            {
                Arrays();
                Fill_A();
                Fill_XZ();
                MathNet.Numerics.Providers.LinearAlgebra.LinearAlgebraControl.HintPath = @"C:\Program Files (x86)\IntelSWTools\compilers_and_libraries_2018\windows\redist\intel64_win\mkl\";
                MathNet.Numerics.Providers.LinearAlgebra.LinearAlgebraControl.TryUseNativeMKL(MathNet.Numerics.Providers.Common.Mkl.MklConsistency.Auto, MathNet.Numerics.Providers.Common.Mkl.MklPrecision.Double, MathNet.Numerics.Providers.Common.Mkl.MklAccuracy.High);
                this.Log_Calc += MathNet.Numerics.Providers.LinearAlgebra.LinearAlgebraControl.Provider.ToString() + "\r\n";
                // The right-hand side is evaluated once, at s = 100 and index 0, and SolveFor
                // never refreshes it, so Z entries act as constants.
                BM = MathNet.Numerics.LinearAlgebra.Vector<System.Numerics.Complex>.Build.Dense(numNode + VSource.Length + OSource.Length);
                for (int i = 0; i < numNode + VSource.Length + OSource.Length; i++)
                {
                    BM[i] = Z[i].Solve(100, 0);
                }
                // A new all-zero matrix, so RebuildStaticMatrix must follow every call to
                // PrepareSolver.
                AM = MathNet.Numerics.LinearAlgebra.Matrix<System.Numerics.Complex>.Build.Dense(numNode + VSource.Length + OSource.Length, numNode + VSource.Length + OSource.Length);
            }

            /// <summary>
            /// Writes every constant cell once, at the same s = 100 and index 0 used for BM;
            /// dynamic cells are left for SolveFor. AM must already exist from PrepareSolver.
            /// </summary>
            public void RebuildStaticMatrix()
            {
                for (int i = 0; i < numNode + VSource.Length + OSource.Length; i++)
                {
                    for (int j = 0; j < numNode + VSource.Length + OSource.Length; j++)
                    {
                        if (!A[i, j].isDynamic)
                        {
                            AM[i, j] = A[i, j].Solve(100, 0);
                        }
                    }
                }
            }

            /// <summary>
            /// Returns the voltage Node1 minus Node2 of the given element at each frequency in
            /// Freq, in hertz. Each entry k uses s = j*2*pi*f and frequency index k, so any
            /// measured Impedance or Response array is read at the same index and must be at least
            /// as long as Freq.
            /// </summary>
            public System.Numerics.Complex[] SolveFor(Element element, double[] Freq)
            {
                int size = Freq.Length;
                System.Numerics.Complex[] voltages = new System.Numerics.Complex[size];
                for (int k = 0; k < size; k++)
                {
                    System.Numerics.Complex s = new System.Numerics.Complex(0,2*Math.PI*Freq[k]);
                    
                    for (int i = 0; i < numNode + VSource.Length + OSource.Length; i++)
                    {
                        for (int j = 0; j < numNode + VSource.Length + OSource.Length; j++)
                        {
                            // Only dynamic cells change between frequencies; constant cells keep
                            // what RebuildStaticMatrix wrote.
                            if (A[i,j].isDynamic)
                            {
                                AM[i, j] = A[i, j].Solve(s, k);
                            }
                        }
                    }

                    // x holds the node voltages in its first numNode entries, then the V source
                    // currents.
                    var x = AM.Solve(BM);

                    System.Numerics.Complex v1 = new System.Numerics.Complex();
                    System.Numerics.Complex v2 = new System.Numerics.Complex();


                    // Node 0 is ground at 0 V; node n reads x[n - 1].
                    v1 = (element.Node1 == 0 ? 0 : x[element.Node1 - 1]);
                    v2 = (element.Node2 == 0 ? 0 : x[element.Node2 - 1]);

                    voltages[k] = v1 - v2;
                }

                if (element.hasResponse)
                {
                    // A measured response is applied by multiplying each computed voltage by the
                    // matching response sample. Zip stops at the shorter of the two arrays, so the
                    // result may be shorter than Freq.
                    return voltages.Zip(element.Response, (a,b) => a*b).ToArray();
                }
                return voltages;
            }
        }
    }
    public enum RandomizeType
    {
        Percent,
        PercentLog,
        RealValues
    }
    /// <summary>
    /// Chooses the parser in Parse: PADS builds a ParserPADS and SCAM a ParserSCAM.
    /// </summary>
    public enum NetListFormat
    {
        SCAM,
        PADS
    }
}
