// Stand-in for SDLib's product library and product: reads a small text library file, keeps the
// parameter values of each memory, and computes the response graphs from the current memory.
//
// Library file: one item per line, fields split by ';', lines starting with '#' are comments.
//   description; <text>   libid; <n>   prodid; <n>   chip; <chip name>   memories; <n>
//   noise; <microphone noise dB SPL>; <full scale dB SPL>
//   mem|sys; <id, or Id[a..b] for elements a..b>; <ParameterType>; <min>; <max>;
//       <raw default, or one per element d1,d2,...>; <units>; <values>; <name>; <description> ({i} = element)
//   values: start:step:count (numbers), text|text|... (texts), or empty.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SDLib
{
    /// <summary>A product library read from a library file.</summary>
    public class ProductLibrary
    {
        public string Description = "", Chip = "";
        public int LibraryId, ProductId, MemoryCount;
        public double MicNoise, FullScale;
        internal readonly List<Parameter> mem_defs = new List<Parameter>(), sys_defs = new List<Parameter>();

        /// <summary>Reads a library file; a line it does not know throws FormatException.</summary>
        public static ProductLibrary Load(string path)
        {
            var lib = new ProductLibrary();
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Trim() == "" || line.TrimStart().StartsWith("#"))
                    continue;
                string[] f = line.Split(';').Select(s => s.Trim()).ToArray();
                switch (f[0])
                {
                    case "description": lib.Description = f[1]; break;
                    case "libid": lib.LibraryId = int.Parse(f[1]); break;
                    case "prodid": lib.ProductId = int.Parse(f[1]); break;
                    case "chip": lib.Chip = f[1]; break;
                    case "memories": lib.MemoryCount = int.Parse(f[1]); break;
                    case "noise": lib.MicNoise = num(f[1]); lib.FullScale = num(f[2]); break;
                    case "mem": lib.mem_defs.AddRange(parse_param(f)); break;
                    case "sys": lib.sys_defs.AddRange(parse_param(f)); break;
                    default: throw new FormatException(path + ": unknown line: " + line);
                }
            }
            return lib;
        }

        static double num(string s) => double.Parse(s, CultureInfo.InvariantCulture);

        static IEnumerable<Parameter> parse_param(string[] f)
        {
            var type = (ParameterType)Enum.Parse(typeof(ParameterType), f[2]);
            double[] values = new double[0];
            string[] texts = new string[0];
            if (f[7].Contains(":"))
            {
                string[] r = f[7].Split(':');
                double start = num(r[0]), step = num(r[1]);
                values = Enumerable.Range(0, int.Parse(r[2])).Select(k => Math.Round(start + k * step, 6)).ToArray();
            }
            else if (f[7] != "")
                texts = f[7].Split('|');
            string[] defaults = f[5].Split(',');
            Match m = Regex.Match(f[1], @"^(.+)\[(\d+)\.\.(\d+)\]$");
            if (!m.Success)
            {
                yield return new Parameter(f[1], f[8], f[6], f[9], type, int.Parse(f[3]), int.Parse(f[4]),
                    int.Parse(defaults[0]), values, texts);
                yield break;
            }
            int a = int.Parse(m.Groups[2].Value), b = int.Parse(m.Groups[3].Value);
            for (int i = a; i <= b; i++)
                yield return new Parameter(m.Groups[1].Value + "[" + i + "]", f[8].Replace("{i}", i.ToString()), f[6],
                    f[9].Replace("{i}", i.ToString()), type, int.Parse(f[3]), int.Parse(f[4]),
                    int.Parse(defaults[defaults.Length == 1 ? 0 : i - a]), values, texts);
        }
    }

    /// <summary>
    /// A product: each memory's parameter values (library defaults at first), the system memory (-2),
    /// and the response graphs of the current memory.
    /// </summary>
    public class Product : IProduct
    {
        public readonly ProductLibrary Library;
        readonly ParameterList[] memories;
        readonly ParameterList system;
        int current;

        public Product(ProductLibrary lib)
        {
            Library = lib;
            memories = Enumerable.Range(0, lib.MemoryCount).Select(i => new ParameterList(lib.mem_defs)).ToArray();
            system = new ParameterList(lib.sys_defs);
        }

        public IReadOnlyList<IParameterList> Memories => memories;

        public int CurrentMemory
        {
            get => current;
            set
            {
                if (value < 0 || value >= memories.Length)
                    throw new ArgumentOutOfRangeException(nameof(CurrentMemory), value, "no such memory");
                current = value;
            }
        }

        /// <summary>The parameters of memory mem; -2 is the system memory.</summary>
        public IParameterList Parameters(int mem) => list(mem);
        internal ParameterList list(int mem) => mem == -2 ? system : memories[mem];

        /// <summary>
        /// Output level (Fr) or noise floor re full scale (Noise) at each of the first n frequencies
        /// for an input at level dB SPL, from the current memory: limiter gain, plus the WDRC channel's
        /// compression gain and the EQ band gain where they are enabled. Crossovers that do not ascend,
        /// or a channel's low threshold above its high threshold, cannot be computed and throw.
        /// </summary>
        public double[] GetGraphData(GraphId id, double[] freqs, int n, double level)
        {
            ParameterList m = memories[current];
            double[] wdrc_x = edges(m, "X_WDRC_CrossoverFrequency"), eq_x = edges(m, "X_EQ_CrossoverFrequency");
            bool wdrc = m.Get("X_WDRC_Enable").raw > 0, eq = m.Get("X_EQ_Enable").raw > 0;
            double lim = m.Get("X_LIM_TargetGain_dB").DoubleValue;
            var r = new double[n];
            for (int i = 0; i < n; i++)
            {
                double g = lim;
                if (wdrc)
                    g += channel_gain(m, channel(wdrc_x, freqs[i]), level);
                if (eq)
                    g += m.Get("X_EQ_ChannelGain_dB[" + band(eq_x, freqs[i]) + "]").DoubleValue;
                r[i] = id == GraphId.Fr ? level + g : Math.Min(0, Library.MicNoise + g - Library.FullScale);
            }
            return r;
        }

        /// <summary>Crossover frequencies name[0], name[1], ... in Hz; they must ascend.</summary>
        static double[] edges(ParameterList m, string name)
        {
            var x = new List<double>();
            for (IParameter p; (p = m.Find(name + "[" + x.Count + "]")) != null;)
            {
                if (x.Count > 0 && p.DoubleValue <= x[x.Count - 1])
                    throw new InvalidOperationException(name + " do not ascend at [" + x.Count + "]");
                x.Add(p.DoubleValue);
            }
            return x.ToArray();
        }

        /// <summary>WDRC channel 0..count-1 of f: channel ch ends at crossover[ch + 1], the last one has no end.</summary>
        static int channel(double[] x, double f)
        {
            for (int ch = 1; ch < x.Length; ch++)
                if (f <= x[ch])
                    return ch - 1;
            return x.Length - 1;
        }

        /// <summary>EQ band of f: the last band whose crossover (lower edge) is at or below f, else band 0.</summary>
        static int band(double[] x, double f)
        {
            int b = 0;
            for (int i = 1; i < x.Length; i++)
                if (x[i] <= f)
                    b = i;
            return b;
        }

        /// <summary>Compression gain: low-level gain up to the low threshold, high-level gain from the high one, linear between.</summary>
        static double channel_gain(ParameterList m, int ch, double level)
        {
            double gl = m.Get("X_WDRC_LowLevelGain[" + ch + "]").DoubleValue;
            double gh = m.Get("X_WDRC_HighLevelGain[" + ch + "]").DoubleValue;
            double tl = m.Get("X_WDRC_LowLevelThreshold[" + ch + "]").DoubleValue;
            double th = m.Get("X_WDRC_HighLevelThreshold[" + ch + "]").DoubleValue;
            if (th < tl)
                throw new InvalidOperationException("WDRC channel " + ch + ": low threshold above high threshold");
            if (level <= tl)
                return gl;
            if (level >= th)
                return gh;
            return gl + (gh - gl) * (level - tl) / (th - tl);
        }
    }
}
