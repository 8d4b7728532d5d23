#!/usr/bin/env python3
"""Stand-in for REAPER's OSC control surface (default pattern set), for running the REAPER driver
without REAPER. Listens on UDP, keeps the transport, tempo and track state that the messages
change, and sends REAPER-style feedback for each change to the sender's address.

Start: python3 stubs/reaper_osc.py [--host 127.0.0.1] [--port 8000]
Prints "listening on HOST:PORT", then one "recv" line per message and one "state" line (JSON)
after each change."""
import argparse
import json
import re
import socket

import osc

TRACK = re.compile(r"^/track/(\d+)/(volume|mute)$")


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=8000)
    options = parser.parse_args()

    state = {"play": 0.0, "record": 0.0, "tempo": 120.0, "tracks": {}}
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind((options.host, options.port))
    print("listening on %s:%d" % sock.getsockname(), flush=True)

    def transport_feedback():
        return [("/play", state["play"]), ("/record", state["record"]),
                ("/stop", 0.0 if state["play"] else 1.0)]

    def track(number):
        return state["tracks"].setdefault(number, {"volume": 0.716, "mute": 0.0})

    while True:
        data, sender = sock.recvfrom(65535)
        try:
            address, args = osc.decode(data)
        except (ValueError, IndexError, UnicodeDecodeError) as error:
            print("ignored malformed packet: %s" % error, flush=True)
            continue
        print("recv %s %s" % (address, json.dumps(args)), flush=True)

        feedback = []
        match = TRACK.match(address)
        if address == "/play":
            state["play"] = 1.0
            feedback = transport_feedback()
        elif address == "/stop":
            state["play"], state["record"] = 0.0, 0.0
            feedback = transport_feedback()
        elif address == "/record":
            state["play"], state["record"] = 1.0, 1.0
            feedback = transport_feedback()
        elif address == "/tempo/raw" and args:
            state["tempo"] = float(args[0])
            feedback = [("/tempo/raw", state["tempo"])]
        elif match and args:
            number, field = match.group(1), match.group(2)
            value = min(max(float(args[0]), 0.0), 1.0) if field == "volume" else (1.0 if args[0] else 0.0)
            track(number)[field] = value
            feedback = [(address, value)]
        elif address == "/action/41743":
            # "Control surface: Refresh all surfaces": REAPER sends its whole state.
            feedback = transport_feedback() + [("/tempo/raw", state["tempo"])]
            for number, values in state["tracks"].items():
                feedback += [("/track/%s/%s" % (number, field), value) for field, value in values.items()]
        else:
            print("ignored %s" % address, flush=True)
            continue

        if address != "/action/41743":
            print("state " + json.dumps(state, sort_keys=True), flush=True)
        for feedback_address, value in feedback:
            sock.sendto(osc.encode(feedback_address, float(value)), sender)


if __name__ == "__main__":
    main()
