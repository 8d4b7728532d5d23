"""OSC 1.0 message encoding and decoding (int32, float32 and string arguments), shared by the
REAPER and X32 stand-ins in this folder."""
import struct


def _string(value):
    data = value.encode("ascii")
    return data + b"\0" * (4 - len(data) % 4)


def encode(address, *args):
    tags, body = ",", b""
    for arg in args:
        if isinstance(arg, int):
            tags, body = tags + "i", body + struct.pack(">i", arg)
        elif isinstance(arg, float):
            tags, body = tags + "f", body + struct.pack(">f", arg)
        else:
            tags, body = tags + "s", body + _string(str(arg))
    return _string(address) + _string(tags) + body


def _read_string(data, offset):
    end = data.index(b"\0", offset)
    return data[offset:end].decode("ascii"), offset + ((end - offset) // 4 + 1) * 4


def decode(data):
    """Returns (address, args); raises ValueError for anything that is not an OSC message."""
    address, offset = _read_string(data, 0)
    if not address.startswith("/"):
        raise ValueError("not an OSC message: " + address)
    tags, offset = _read_string(data, offset) if offset < len(data) else (",", offset)
    args = []
    for tag in tags[1:]:
        if tag == "i":
            args.append(struct.unpack_from(">i", data, offset)[0]); offset += 4
        elif tag == "f":
            args.append(struct.unpack_from(">f", data, offset)[0]); offset += 4
        elif tag == "s":
            value, offset = _read_string(data, offset); args.append(value)
        else:
            raise ValueError("unsupported OSC type tag " + tag)
    return address, args
