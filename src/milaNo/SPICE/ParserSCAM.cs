/*
 * Reads one part per line from space-separated fields: designator, two node numbers and the value,
 * skipping lines with three fields or fewer. Parts whose designator starts with 'O' also parse the
 * fourth field as a third node, so it must be an integer there, and Nets stays empty.
 */
using System.Collections.Generic;

namespace milaNo.SPICE
{
    class ParserSCAM : NetListParser
    {
        public override void Parse(IEnumerable<string> netList)
        {
            List<ParseElement> ret = new List<ParseElement>();

            foreach (var line in netList)
            {
                string[] bits = line.Split(' ');
                if (bits.Length > 3)
                {
                    ret.Add(new ParseElement()
                    {
                        Designator = bits[0],
                        Node1 = int.Parse(bits[1]),
                        Node2 = int.Parse(bits[2]),
                        Node3 = bits[0][0] == 'O' ? int.Parse(bits[3]) : -1,
                        Value = bits[3]
                    });
                }
            }

            Nets = new string[0];
            Elements = ret;
        }
    }
}
