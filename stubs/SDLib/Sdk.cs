// Stand-in for the hearing-aid SDK SDLib: ports, parameter kinds, graph ids, the interfaces the program
// calls, and the parameter with its value lists.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SDLib
{
    /// <summary>Programmer port; a hearing aid sits on each.</summary>
    public enum CommunicationPort { Left, Right }

    /// <summary>
    /// Parameter kinds. The short names are aliases of the long ones, so one parameter passes both
    /// sets of tests the program uses.
    /// </summary>
    public enum ParameterType
    {
        AnnotListInteger, SmallInteger, AnnotListSignedInteger, IndexedText, Double, Boolean,
        Int = AnnotListInteger, Integer = SmallInteger, List = AnnotListSignedInteger, TextList = IndexedText
    }

    /// <summary>Response graphs the product computes.</summary>
    public enum GraphId { Fr, Noise }

    /// <summary>Numeric values of a list parameter, indexed by the raw value.</summary>
    public interface IIndexedList : IEnumerable { int Count { get; } }

    /// <summary>Texts of a text-list parameter, indexed by the raw value.</summary>
    public interface IIndexedTextList : IEnumerable { int Count { get; } }

    /// <summary>One parameter of a memory.</summary>
    public interface IParameter
    {
        string Id { get; }
        string Name { get; }
        string Units { get; }
        string Description { get; }
        ParameterType Type { get; }
        int Value { get; set; }
        double DoubleValue { get; }
        bool BooleanValue { get; }
        int Min { get; }
        int Max { get; }
        IIndexedList ListValues { get; }
        IIndexedTextList TextListValues { get; }
    }

    /// <summary>The parameters of one memory, in library order.</summary>
    public interface IParameterList : IEnumerable<IParameter>
    {
        /// <summary>The parameter with this id, or null.</summary>
        IParameter Find(string id);
    }

    /// <summary>A product loaded from a library: its memories and the current one.</summary>
    public interface IProduct
    {
        IReadOnlyList<IParameterList> Memories { get; }
        int CurrentMemory { get; set; }
    }

    /// <summary>Manufacturer data and tone generation of a device.</summary>
    public interface IManufacturing
    {
        void WriteManufacturerData(int offset, int length, byte[] data);
        byte[] ReadManufacturerData(int offset, int length);
        void PrepareDeviceForModeling(bool on);
        void GenerateTone(int freq, int amplitude);
        void StopTone();
    }

    class IndexedList : IIndexedList, IIndexedTextList
    {
        readonly IList items;
        public IndexedList(IList items) { this.items = items; }
        public int Count => items.Count;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>A parameter: raw value in Min..Max, numeric or text values indexed by it.</summary>
    class Parameter : IParameter
    {
        internal int raw;
        internal readonly double[] values;
        internal readonly string[] texts;

        internal Parameter(string id, string name, string units, string description, ParameterType type,
            int min, int max, int value, double[] values, string[] texts)
        {
            Id = id; Name = name; Units = units; Description = description; Type = type;
            Min = min; Max = max; raw = value; this.values = values; this.texts = texts;
        }

        internal Parameter Copy() => (Parameter)MemberwiseClone();

        public string Id { get; }
        public string Name { get; }
        public string Units { get; }
        public string Description { get; }
        public ParameterType Type { get; }
        public int Min { get; }
        public int Max { get; }

        /// <summary>The raw value; a value outside Min..Max is refused.</summary>
        public int Value
        {
            get => raw;
            set
            {
                if (value < Min || value > Max)
                    throw new ArgumentOutOfRangeException(Id, value, Id + " takes " + Min + ".." + Max);
                raw = value;
            }
        }

        /// <summary>The numeric value at the raw value, or the raw value when there is no list.</summary>
        public double DoubleValue => values.Length > 0 ? values[raw] : raw;
        public bool BooleanValue => raw != 0;
        public IIndexedList ListValues => new IndexedList(values);
        public IIndexedTextList TextListValues => new IndexedList(texts);
    }

    /// <summary>The parameters of one memory.</summary>
    class ParameterList : IParameterList
    {
        internal readonly List<Parameter> items;
        readonly Dictionary<string, Parameter> by_id;

        internal ParameterList(IEnumerable<Parameter> defs)
        {
            items = defs.Select(p => p.Copy()).ToList();
            by_id = items.ToDictionary(p => p.Id);
        }

        public IParameter Find(string id) => by_id.TryGetValue(id, out Parameter p) ? p : null;
        internal Parameter Get(string id) => by_id[id];
        internal int[] Snapshot() => items.Select(p => p.raw).ToArray();

        internal void Load(int[] raws)
        {
            for (int i = 0; i < raws.Length; i++)
                items[i].raw = raws[i];
        }

        public IEnumerator<IParameter> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
