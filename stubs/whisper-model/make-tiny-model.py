# Stands in for a downloaded Whisper ggml model: writes a tiny multilingual model with random weights in the
# legacy ggml layout whisper.cpp loads, so Whisper.net really loads and decodes (the words it returns mean nothing).
# Usage: python3 make-tiny-model.py OUT.bin
# The weights come from a fixed seed, so every model written is the same and decodes the same audio the same way.
import random, struct, sys

N_VOCAB, AUDIO_CTX, STATE, HEADS, LAYERS, TEXT_CTX, MELS = 51865, 1500, 64, 1, 1, 448, 80
F32, F16 = 0, 1


def f16(n, exp=9):
    # random bytes, high byte keeps sign and 2 mantissa bits, exponent exp..exp+2 (exp 9: |w| about 0.016..0.12)
    data = bytearray(random.randbytes(2 * n))
    data[1::2] = data[1::2].translate(bytes((b & 0x83) | ((exp + (b >> 2) % 3) << 2) for b in range(256)))
    return bytes(data)


def f32(n, scale=0.1, mid=0.0):
    return struct.pack(f'<{n}f', *(random.uniform(mid - scale, mid + scale) for _ in range(n)))


def tensor(out, name, ne, ttype, scale=0.1, exp=9):
    n = 1
    for d in ne:
        n *= d
    out.write(struct.pack(f'<3i{len(ne)}i', len(ne), len(name), ttype, *ne) + name.encode())
    out.write(f16(n, exp) if ttype == F16 else f32(n, scale, 1.0 if name.endswith(('ln.weight', 'ln_post.weight')) else 0.0))


def block(out, p, cross=False):
    tensor(out, p + 'mlp_ln.weight', [STATE], F32)
    tensor(out, p + 'mlp_ln.bias', [STATE], F32)
    tensor(out, p + 'mlp.0.weight', [STATE, 4 * STATE], F16)
    tensor(out, p + 'mlp.0.bias', [4 * STATE], F32)
    tensor(out, p + 'mlp.2.weight', [4 * STATE, STATE], F16)
    tensor(out, p + 'mlp.2.bias', [STATE], F32)
    for a in ['attn', 'cross_attn'] if cross else ['attn']:
        tensor(out, p + a + '_ln.weight', [STATE], F32)
        tensor(out, p + a + '_ln.bias', [STATE], F32)
        for part in 'query', 'key', 'value', 'out':
            tensor(out, f'{p}{a}.{part}.weight', [STATE, STATE], F16)
            if part != 'key':
                tensor(out, f'{p}{a}.{part}.bias', [STATE], F32)


random.seed(1)
with open(sys.argv[1], 'wb') as out:
    out.write(struct.pack('<I11i', 0x67676d6c, N_VOCAB, AUDIO_CTX, STATE, HEADS, LAYERS,
                          TEXT_CTX, STATE, HEADS, LAYERS, MELS, F16))
    out.write(struct.pack('<2i', MELS, 201) + f32(MELS * 201, 0.01))
    # text tokens: printable ASCII characters, then made-up words; whisper.cpp names the special tokens after them
    words = [(chr(i) if 32 <= i < 127 else ' ' + ''.join(chr(97 + i // 26 ** k % 26) for k in range(1 + i % 3))).encode()
             for i in range(50257)]
    out.write(struct.pack('<i', len(words)) + b''.join(struct.pack('<i', len(w)) + w for w in words))
    tensor(out, 'encoder.positional_embedding', [STATE, AUDIO_CTX], F32)
    tensor(out, 'encoder.conv1.weight', [3, MELS, STATE], F16)
    tensor(out, 'encoder.conv1.bias', [1, STATE], F32)
    tensor(out, 'encoder.conv2.weight', [3, STATE, STATE], F16)
    tensor(out, 'encoder.conv2.bias', [1, STATE], F32)
    for i in range(LAYERS):
        block(out, f'encoder.blocks.{i}.')
    tensor(out, 'encoder.ln_post.weight', [STATE], F32)
    tensor(out, 'encoder.ln_post.bias', [STATE], F32)
    # a position embedding far larger than the token rows, and large token rows (also the output layer), make each
    # position pick one clear token: greedy decoding ends without temperature fallbacks or repeating loops
    tensor(out, 'decoder.positional_embedding', [STATE, TEXT_CTX], F32, scale=30)
    tensor(out, 'decoder.token_embedding.weight', [STATE, N_VOCAB], F16, exp=15)
    for i in range(LAYERS):
        block(out, f'decoder.blocks.{i}.', cross=True)
    tensor(out, 'decoder.ln.weight', [STATE], F32)
    tensor(out, 'decoder.ln.bias', [STATE], F32)
