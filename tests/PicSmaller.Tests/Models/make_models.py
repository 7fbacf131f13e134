# Writes the tiny stand-in ONNX models the AI tests run (Debian: apt-get install python3-onnx).
# Each has the input and output names and shapes its service reads; run once, the files are committed.
import os
from onnx import TensorProto, helper, save

here = os.path.dirname(os.path.abspath(__file__))
image = lambda name, channels: helper.make_tensor_value_info(name, TensorProto.FLOAT, [1, channels, "h", "w"])
scalar = lambda name, value: helper.make_tensor(name, TensorProto.FLOAT, [], [value])


def write(path, nodes, inputs, outputs, initializers):
    graph = helper.make_graph(nodes, os.path.basename(path), inputs, outputs, initializers)
    model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)])
    model.ir_version = 7
    os.makedirs(os.path.dirname(path), exist_ok=True)
    save(model, path)


# Upscaling: one input, RGB 0..1, nearest-neighbour x4.
for mode in ("standard", "detailed"):
    write(os.path.join(here, "upscale", f"upscale-x4-{mode}.onnx"),
          [helper.make_node("Resize", ["input", "", "scales"], ["output"], mode="nearest")],
          [image("input", 3)], [image("output", 3)],
          [helper.make_tensor("scales", TensorProto.FLOAT, [4], [1, 1, 4, 4])])

# Watermark detection: logits (mean - 0.8) * 40, so bright pixels are the "watermark".
write(os.path.join(here, "watermark", "segmenter.onnx"),
      [helper.make_node("ReduceMean", ["image"], ["mean"], axes=[1], keepdims=1),
       helper.make_node("Sub", ["mean", "bright"], ["shifted"]),
       helper.make_node("Mul", ["shifted", "gain"], ["logits"])],
      [image("image", 3)], [image("logits", 1)], [scalar("bright", 0.8), scalar("gain", 40.0)])

# Watermark repair: image * (1 - mask) * 255, so repaired pixels turn black (output in 0..255).
write(os.path.join(here, "watermark", "lama.onnx"),
      [helper.make_node("Sub", ["one", "mask"], ["keep"]),
       helper.make_node("Mul", ["image", "keep"], ["kept"]),
       helper.make_node("Mul", ["kept", "scale"], ["output"])],
      [image("image", 3), image("mask", 1)], [image("output", 3)], [scalar("one", 1.0), scalar("scale", 255.0)])

# Background removal: matte sigmoid((0.5 - mean) * 20), so dark pixels are the subject.
for mode in ("standard", "high"):
    write(os.path.join(here, "background", f"background-{mode}.onnx"),
          [helper.make_node("ReduceMean", ["input"], ["mean"], axes=[1], keepdims=1),
           helper.make_node("Sub", ["half", "mean"], ["shifted"]),
           helper.make_node("Mul", ["shifted", "gain"], ["logits"]),
           helper.make_node("Sigmoid", ["logits"], ["output"])],
          [image("input", 3)], [image("output", 1)], [scalar("half", 0.5), scalar("gain", 20.0)])
