#!/usr/bin/env python3
"""Stand-in for the image-tagging vision model (an ONNX image classifier) that Nexus.Ai's MediaAnalyzer runs.

The real model cannot be had on this machine. This script writes a small ONNX model of the same
shape: input "image" float[1,3,224,224] (RGB, 0..1) -> output "scores" float[1,K], one sigmoid
score per line of the labels file ("Category<TAB>Value"). The scores are computed from the image:
the mean colour of its top and bottom halves, weighed by a fixed linear layer. No answer is canned.
Usage: vision_model.py OUTPUT_DIR  (writes vision-model.onnx and vision-labels.txt).
Needs only the Python standard library: the ONNX protobuf is written by hand.
"""
import os
import struct
import sys

# Features: mean R, G, B of the top half, then of the bottom half.
#            (category,           value,         tR,  tG,  tB,  bR,  bG,  bB, bias)
LABELS = [("Visual/Setting",   "blue sky",      -6,  -6,  12,   0,   0,   0, -1.5),
          ("Visual/Setting",   "green grass",    0,   0,   0,  -6,  12,  -6, -1.5),
          ("Visual/Setting",   "water",          0,   0,   0,  -6,  -6,  12, -1.5),
          ("Visual/Setting",   "sunset",        10,   2, -12,   0,   0,   0, -2.0),
          ("Visual/Setting",   "night",         -4,  -4,  -4,  -4,  -4,  -4,  3.0),
          ("Visual/Setting",   "snow",           3,   3,   3,   3,   3,   3, -15.5),
          ("Visual/Attribute", "red",            6,  -3,  -3,   6,  -3,  -3, -1.5)]
SIZE = 224


def varint(value):
    value &= (1 << 64) - 1
    out = bytearray()
    while True:
        byte = value & 0x7F
        value >>= 7
        if value:
            out.append(byte | 0x80)
        else:
            out.append(byte)
            return bytes(out)


def field(number, value):
    """One protobuf field: ints as varints, bytes/str/messages as length-delimited."""
    if isinstance(value, int):
        return varint(number << 3) + varint(value)
    if isinstance(value, str):
        value = value.encode()
    return varint((number << 3) | 2) + varint(len(value)) + value


def tensor(name, dims, values, data_type):  # TensorProto: 1 dims, 2 data_type, 8 name, 9 raw_data
    raw = struct.pack("<%d%s" % (len(values), "f" if data_type == 1 else "q"), *values)
    return b"".join(field(1, d) for d in dims) + field(2, data_type) + field(8, name) + field(9, raw)


def ints_attribute(name, values):  # AttributeProto: 1 name, 8 ints, 20 type (INTS = 7)
    return field(1, name) + b"".join(field(8, v) for v in values) + field(20, 7)


def int_attribute(name, value):  # AttributeProto: 3 i, 20 type (INT = 2)
    return field(1, name) + field(3, value) + field(20, 2)


def node(op, inputs, outputs, *attributes):  # NodeProto: 1 input, 2 output, 3 name, 4 op_type, 5 attribute
    return (b"".join(field(1, i) for i in inputs) + b"".join(field(2, o) for o in outputs) +
            field(3, outputs[0]) + field(4, op) + b"".join(field(5, a) for a in attributes))


def value_info(name, dims):  # ValueInfoProto -> TypeProto.tensor_type (elem_type 1 = float, shape)
    shape = b"".join(field(1, field(1, d)) for d in dims)
    return field(1, name) + field(2, field(1, field(1, 1) + field(2, shape)))


def model():
    weights = [row[2 + feature] for feature in range(6) for row in LABELS]
    nodes = [node("Slice", ["image", "top_start", "half", "rows"], ["top"]),
             node("Slice", ["image", "half", "end", "rows"], ["bottom"]),
             node("ReduceMean", ["top"], ["top_mean"], ints_attribute("axes", [2, 3]), int_attribute("keepdims", 0)),
             node("ReduceMean", ["bottom"], ["bottom_mean"], ints_attribute("axes", [2, 3]), int_attribute("keepdims", 0)),
             node("Concat", ["top_mean", "bottom_mean"], ["features"], int_attribute("axis", 1)),
             node("MatMul", ["features", "weights"], ["weighed"]),
             node("Add", ["weighed", "bias"], ["logits"]),
             node("Sigmoid", ["logits"], ["scores"])]
    initializers = [tensor("top_start", [1], [0], 7), tensor("half", [1], [SIZE // 2], 7),
                    tensor("end", [1], [SIZE], 7), tensor("rows", [1], [2], 7),
                    tensor("weights", [6, len(LABELS)], weights, 1),
                    tensor("bias", [len(LABELS)], [row[8] for row in LABELS], 1)]
    graph = (b"".join(field(1, n) for n in nodes) + field(2, "stand-in-vision") +
             b"".join(field(5, t) for t in initializers) +
             field(11, value_info("image", [1, 3, SIZE, SIZE])) + field(12, value_info("scores", [1, len(LABELS)])))
    # ModelProto: 1 ir_version, 2 producer_name, 7 graph, 8 opset_import (ai.onnx 13)
    return field(1, 8) + field(2, "nexus-stubs") + field(7, graph) + field(8, field(1, "") + field(2, 13))


if __name__ == "__main__":
    target = sys.argv[1]
    os.makedirs(target, exist_ok=True)
    with open(os.path.join(target, "vision-model.onnx"), "wb") as output:
        output.write(model())
    with open(os.path.join(target, "vision-labels.txt"), "w", newline="\n") as output:
        output.write("".join("%s\t%s\n" % (row[0], row[1]) for row in LABELS))
