# Test fixture standing in for a Parakeet TDT ONNX export: nemo128 reshapes the waveform into 128 x T features,
# the encoder passes them through, and the decoder-joint returns the current frame's first 9 values as its
# 4 token + 5 duration logits, so a test scripts each decoding step through the audio it feeds.
# Usage: /usr/bin/python3 make-parakeet-graphs.py OUT_DIR (needs python3-onnx)
import sys, onnx
from onnx import helper as h, TensorProto as T
d = sys.argv[1]
def save(name, nodes, ins, outs, inits=()):
    g = h.make_graph(nodes, name, ins, outs, list(inits))
    onnx.save(h.make_model(g, opset_imports=[h.make_opsetid('', 13)], ir_version=8), f'{d}/{name}.onnx')
vi = h.make_tensor_value_info
c = lambda n, v: h.make_tensor(n, T.INT64, [len(v)], v)
save('nemo128', [h.make_node('Reshape', ['waveforms', 'shape'], ['features']), h.make_node('Div', ['waveforms_lens', 'mels'], ['features_lens'])],
     [vi('waveforms', T.FLOAT, [1, None]), vi('waveforms_lens', T.INT64, [1])],
     [vi('features', T.FLOAT, [1, 128, None]), vi('features_lens', T.INT64, [1])], [c('shape', [1, 128, -1]), c('mels', [128])])
save('encoder-model', [h.make_node('Identity', ['audio_signal'], ['outputs']), h.make_node('Identity', ['length'], ['encoded_lengths'])],
     [vi('audio_signal', T.FLOAT, [1, 128, None]), vi('length', T.INT64, [1])],
     [vi('outputs', T.FLOAT, [1, 128, None]), vi('encoded_lengths', T.INT64, [1])])
save('decoder_joint-model', [h.make_node('Slice', ['encoder_outputs', 'start', 'end', 'axis'], ['s']), h.make_node('Reshape', ['s', 'shape'], ['outputs']),
      h.make_node('Identity', ['target_length'], ['prednet_lengths']),
      h.make_node('Identity', ['input_states_1'], ['output_states_1']), h.make_node('Identity', ['input_states_2'], ['output_states_2'])],
     [vi('encoder_outputs', T.FLOAT, [1, 128, 1]), vi('targets', T.INT32, [1, 1]), vi('target_length', T.INT32, [1]),
      vi('input_states_1', T.FLOAT, [2, 1, 640]), vi('input_states_2', T.FLOAT, [2, 1, 640])],
     [vi('outputs', T.FLOAT, [1, 1, 1, 9]), vi('prednet_lengths', T.INT32, [1]), vi('output_states_1', T.FLOAT, [2, 1, 640]), vi('output_states_2', T.FLOAT, [2, 1, 640])],
     [c('start', [0]), c('end', [9]), c('axis', [1]), c('shape', [1, 1, 1, 9])])
open(f'{d}/vocab.txt', 'w').write('\u2581hel 0\nlo 1\n\u2581world 2\n<blk> 3\n')
