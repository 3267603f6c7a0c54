// STAND-IN MODELS: part of the generator of the stand-ins for the real face and person detectors
// (see README.md). Writes ONNX (protobuf) by hand: only the messages and fields the two graphs use.
using System.Text;

namespace RazvojnaMapa.Stubs.FaceModels;

/// <summary>Protobuf wire format: varints, fixed32 floats and length-delimited fields.</summary>
internal sealed class Proto
{
    private readonly MemoryStream _data = new();

    public byte[] ToArray() => _data.ToArray();

    public Proto Int(int field, long value)
    {
        Key(field, 0);
        Varint((ulong)value);
        return this;
    }

    public Proto Float(int field, float value)
    {
        Key(field, 5);
        _data.Write(BitConverter.GetBytes(value));
        return this;
    }

    public Proto Bytes(int field, byte[] value)
    {
        Key(field, 2);
        Varint((ulong)value.Length);
        _data.Write(value);
        return this;
    }

    public Proto Text(int field, string value) => Bytes(field, Encoding.UTF8.GetBytes(value));

    public Proto Message(int field, Proto value) => Bytes(field, value.ToArray());

    private void Key(int field, int wire) => Varint((ulong)(field << 3 | wire));

    private void Varint(ulong value)
    {
        for (; value >= 0x80; value >>= 7)
            _data.WriteByte((byte)(value | 0x80));
        _data.WriteByte((byte)value);
    }
}

/// <summary>An integer (Single) or integer-list node attribute.</summary>
internal readonly record struct NodeAttribute(string Name, long[] Values, bool Single)
{
    public static NodeAttribute Int(string name, long value) => new(name, [value], true);

    public static NodeAttribute Ints(string name, params long[] values) => new(name, values, false);
}

/// <summary>An ONNX graph (opset 13) built node by node; constants are initializers.</summary>
internal sealed class OnnxGraph(string name)
{
    private const int FloatType = 1, Int64Type = 7;
    private readonly List<Proto> _nodes = [], _initializers = [], _inputs = [], _outputs = [];
    private int _count;

    public string Input(string input, params long[] shape)
    {
        _inputs.Add(Value(input, shape));
        return input;
    }

    public void Output(string output, string value, params long[] shape)
    {
        Node("Identity", [value], output);
        _outputs.Add(Value(output, shape));
    }

    public string Floats(long[] dims, params float[] values) =>
        Constant(FloatType, dims, values.SelectMany(BitConverter.GetBytes).ToArray());

    public string Int64s(params long[] values) =>
        Constant(Int64Type, [values.Length], values.SelectMany(BitConverter.GetBytes).ToArray());

    /// <summary>Adds a node and returns the name of its one output.</summary>
    public string Node(string op, string[] inputs, string? output = null, params NodeAttribute[] attributes)
    {
        output ??= $"{op.ToLowerInvariant()}_{++_count}";
        var node = new Proto();
        foreach (string input in inputs)
            node.Text(1, input);
        node.Text(2, output).Text(3, output).Text(4, op);
        foreach (NodeAttribute attribute in attributes)
        {
            var proto = new Proto().Text(1, attribute.Name);
            if (attribute.Single)
                proto.Int(3, attribute.Values[0]).Int(20, 2);   // INT
            else
            {
                foreach (long value in attribute.Values)
                    proto.Int(8, value);
                proto.Int(20, 7);                              // INTS
            }
            node.Message(5, proto);
        }
        _nodes.Add(node);
        return output;
    }

    public byte[] Model(string doc)
    {
        var graph = new Proto();
        foreach (Proto node in _nodes)
            graph.Message(1, node);
        graph.Text(2, name);
        foreach (Proto initializer in _initializers)
            graph.Message(5, initializer);
        graph.Text(10, doc);
        foreach (Proto input in _inputs)
            graph.Message(11, input);
        foreach (Proto output in _outputs)
            graph.Message(12, output);
        return new Proto()
            .Int(1, 7)                                  // ir_version
            .Text(2, "RazvojnaMapa stubs/FaceModels")   // producer_name
            .Text(3, "1")                               // producer_version
            .Int(5, 1)                                  // model_version
            .Text(6, doc)                               // doc_string
            .Message(7, graph)
            .Message(8, new Proto().Text(1, "").Int(2, 13)) // opset_import: ai.onnx 13
            .ToArray();
    }

    private string Constant(int type, long[] dims, byte[] raw)
    {
        string constant = $"const_{++_count}";
        var tensor = new Proto();
        foreach (long dim in dims)
            tensor.Int(1, dim);
        _initializers.Add(tensor.Int(2, type).Text(8, constant).Bytes(9, raw));
        return constant;
    }

    private static Proto Value(string value, long[] shape)
    {
        var dims = new Proto();
        foreach (long dim in shape)
            dims.Message(1, new Proto().Int(1, dim));
        var tensor = new Proto().Int(1, FloatType).Message(2, dims);
        return new Proto().Text(1, value).Message(2, new Proto().Message(1, tensor));
    }
}
