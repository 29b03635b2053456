/*
 * Base for netlist readers: Parse fills Elements with one entry per part, holding designator,
 * value, range and node numbers, and fills Nets with net names where the format gives them.
 */
using System.Collections.Generic;

namespace milaNo.SPICE
{
    abstract class NetListParser
    {
        public string[] Nets;
        public abstract void Parse(IEnumerable<string> netList);
        public IEnumerable<ParseElement> Elements;
    }

    public class ParseElement
    {
        public string Designator { get; set; }
        public int Node1 { get; set; }
        public int Node2 { get; set; }
        public int Node3 { get; set; }
        public string Value { get; set; }
        public string Range { get; set; }
    }
}
