#!/usr/bin/env python3
"""Stand-in for an X32 mixer's OSC port, for running the X32 driver without a console. Listens on
UDP, keeps the fader and on/off state of the input channels, mix buses and main stereo bus that
set messages change, answers a bare address with its current value and answers /info, all to
the sender's address, as the console does.

Start: python3 stubs/x32_osc.py [--host 127.0.0.1] [--port 10023] [--model X32] [--firmware 4.06]
Prints "listening on HOST:PORT", then one "recv" line per message and one "state" line (JSON)
after each change."""
import argparse
import json
import re
import socket

import osc

PARAMETER = re.compile(r"^/(ch/(0[1-9]|[12]\d|3[0-2])|bus/(0[1-9]|1[0-6])|main/st)/mix/(fader|on)$")


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=10023)
    parser.add_argument("--model", default="X32")
    parser.add_argument("--firmware", default="4.06")
    options = parser.parse_args()

    state = {}
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind((options.host, options.port))
    print("listening on %s:%d" % sock.getsockname(), flush=True)

    while True:
        data, sender = sock.recvfrom(65535)
        try:
            address, args = osc.decode(data)
        except (ValueError, IndexError, UnicodeDecodeError) as error:
            print("ignored malformed packet: %s" % error, flush=True)
            continue
        print("recv %s %s" % (address, json.dumps(args)), flush=True)

        match = PARAMETER.match(address)
        if address == "/info":
            sock.sendto(osc.encode("/info", "V2.07", "osc-server", options.model, options.firmware), sender)
        elif match and not args:
            # A fader at rest is at 0.0 and a channel is on (1) until set otherwise.
            is_fader = match.group(4) == "fader"
            value = state.get(address, 0.0 if is_fader else 1)
            sock.sendto(osc.encode(address, float(value) if is_fader else int(value)), sender)
        elif match:
            state[address] = min(max(float(args[0]), 0.0), 1.0) if match.group(4) == "fader" else (1 if args[0] else 0)
            print("state " + json.dumps(state, sort_keys=True), flush=True)
        else:
            print("ignored %s" % address, flush=True)


if __name__ == "__main__":
    main()
