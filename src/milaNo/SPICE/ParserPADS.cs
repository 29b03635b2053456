/*
 * Reads netlist text with a *PART* section, one tab-separated line per part (designator, value,
 * optional range), followed by a *NET* section. In that section each *SIGNAL* line starts a net
 * and the lines after it list device.pin tokens. Parts go into a dictionary by designator, and
 * pins 1 to 3 of known parts get the index of the net they appear under. After the scan, the net
 * named "0", or else "GND", is swapped to index 0 and every node number is remapped to match; then
 * Elements and Nets are filled.
 */
using System.Collections.Generic;
using System.Linq;

namespace milaNo.SPICE
{
    class ParserPADS : NetListParser
    {
        public override void Parse(IEnumerable<string> netList)
        {
            var parts = new Dictionary<string, ParseElement>();
            var netNames = new List<string>();

            // Section state: parsePart turns on at *PART*, hands over to parseNets at the first
            // *NET* after it, and parseNets never turns off.
            bool parsePart = false;
            bool parseNets = false;

            int index = 0;

            foreach (var line in netList)
            {
                if (line.Length > 0)
                {
                    if (line.Contains("*PART*"))
                        parsePart = true;

                    if (parsePart && line.Contains("*NET*"))
                    {
                        parsePart = false;
                        parseNets = true;
                    }

                    // Header lines starting with '*' are skipped. Each part line needs a tab, or
                    // index 1 does not exist; a repeated designator makes Dictionary.Add throw;
                    // Range is read only when there are exactly three fields.
                    if (parsePart && line[0] != '*')
                    {
                        parts.Add(line.Split('\t')[0], new ParseElement()
                        {
                            Designator = line.Split('\t')[0],
                            Value = line.Split('\t')[1],
                            Node1 = -1,
                            Node2 = -1,
                            Node3 = -1,
                            Range = line.Split('\t').Length == 3 ? line.Split('\t')[2] : ""
                        });
                    }

                    if (parseNets)
                    {
                        if (line.StartsWith("*SIGNAL*"))
                        {
                            // Each *SIGNAL* line opens a new net; its index is its position in
                            // netNames, so the pins listed after it get index - 1.
                            var name = line.Replace("*SIGNAL*", "").Trim();
                            netNames.Add(name);
                            index++;
                        }
                        else
                        {
                            if (line[0] != '*')
                            {
                                // Tokens are split on single spaces and each needs a '.'. Unknown
                                // devices and pins other than 1, 2 and 3 are ignored, and a pin
                                // listed again keeps its last net. Example: "R1.2 C3.1" under the
                                // second *SIGNAL* sets R1.Node2 and C3.Node1 to 1.
                                foreach (var node in line.Split(' '))
                                {
                                    string device = node.Split('.')[0];
                                    string pin = node.Split('.')[1];

                                    if (parts.ContainsKey(device))
                                    {
                                        if (pin == "1")
                                            parts[device].Node1 = index - 1;
                                        if (pin == "2")
                                            parts[device].Node2 = index - 1;
                                        if (pin == "3")
                                            parts[device].Node3 = index - 1;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (netNames.Contains("0") || netNames.Contains("GND"))
            {
                // A net named "0" is ground; else the one named "GND" is.
                var ground = netNames.Contains("0") ? netNames.IndexOf("0") : netNames.IndexOf("GND");

                // Example: ground at index 3 turns every node 3 into 0 and every node 0 into 3; -1
                // pins are left alone, and the names are swapped to match.
                if (ground != 0)
                {
                    foreach (var el in parts.Values)
                    {
                        if (el.Node1 == ground) el.Node1 = 0;
                        else if (el.Node1 == 0) el.Node1 = ground;

                        if (el.Node2 == ground) el.Node2 = 0;
                        else if (el.Node2 == 0) el.Node2 = ground;

                        if (el.Node3 == ground) el.Node3 = 0;
                        else if (el.Node3 == 0) el.Node3 = ground;
                    }

                    var bak = netNames[0];
                    netNames[0] = netNames[ground];
                    netNames[ground] = bak;
                }

            }


            Elements = parts.Select(p => p.Value).ToList();
            Nets = netNames.ToArray();
        }
    }

}
