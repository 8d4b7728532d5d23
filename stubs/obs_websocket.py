#!/usr/bin/env python3
"""Stand-in for OBS Studio's WebSocket server (obs-websocket v5, JSON), for running the OBS driver
without OBS. Speaks the Hello / Identify / Identified handshake, with the v5 challenge when a
password is set, and answers the requests below while keeping the scene, output and input state
they change.

Start: python3 stubs/obs_websocket.py [--host 127.0.0.1] [--port 4455] [--password SECRET]
       [--scenes "Scene,Live,BRB"] [--inputs "Mic/Aux,Desktop Audio"]
Prints "listening on HOST:PORT", then one "recv" line per request and one "state" line (JSON)
after each change."""
import argparse
import base64
import hashlib
import json
import math
import os
import socketserver
import struct
import threading

WEBSOCKET_GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"
lock = threading.Lock()
options = None
state = None


def sha256_b64(text):
    return base64.b64encode(hashlib.sha256(text.encode()).digest()).decode()


def status(ok, code, comment=None):
    result = {"result": ok, "code": code}
    if comment:
        result["comment"] = comment
    return result


def handle_request(request_type, data):
    """Applies one request to the state; returns (requestStatus, responseData, changed)."""
    inputs = state["inputs"]
    if request_type == "GetVersion":
        return status(True, 100), {"obsWebSocketVersion": "5.5.0", "rpcVersion": 1}, False
    if request_type == "GetSceneList":
        return status(True, 100), {"currentProgramSceneName": state["currentProgramScene"],
                                   "scenes": [{"sceneName": name} for name in options.scenes]}, False
    if request_type == "GetCurrentProgramScene":
        return status(True, 100), {"sceneName": state["currentProgramScene"]}, False
    if request_type == "SetCurrentProgramScene":
        name = data.get("sceneName")
        if name is None:
            return status(False, 300, "Your request is missing the `sceneName` field."), None, False
        if name not in options.scenes:
            return status(False, 600, "No source was found by the name of `%s`." % name), None, False
        state["currentProgramScene"] = name
        return status(True, 100), None, True
    for output in ("Stream", "Record"):
        key = output.lower() + "Active"
        if request_type == "Get%sStatus" % output:
            return status(True, 100), {"outputActive": state[key]}, False
        if request_type in ("Start" + output, "Stop" + output):
            starting = request_type.startswith("Start")
            if state[key] == starting:
                return status(False, 500 if starting else 501), None, False
            state[key] = starting
            return status(True, 100), None, True
    if request_type in ("GetInputMute", "SetInputMute", "GetInputVolume", "SetInputVolume"):
        name = data.get("inputName")
        if name not in inputs:
            return status(False, 600, "No source was found by the name of `%s`." % name), None, False
        if request_type == "GetInputMute":
            return status(True, 100), {"inputMuted": inputs[name]["muted"]}, False
        if request_type == "GetInputVolume":
            mul = inputs[name]["volumeMul"]
            return status(True, 100), {"inputVolumeMul": mul,
                                       "inputVolumeDb": 20 * math.log10(mul) if mul > 0 else -100.0}, False
        if request_type == "SetInputMute":
            if not isinstance(data.get("inputMuted"), bool):
                return status(False, 300, "Your request is missing the `inputMuted` field."), None, False
            inputs[name]["muted"] = data["inputMuted"]
            return status(True, 100), None, True
        if "inputVolumeMul" in data:
            mul = data["inputVolumeMul"]
        elif "inputVolumeDb" in data:
            mul = 10 ** (data["inputVolumeDb"] / 20)
        else:
            return status(False, 300, "Your request must contain an `inputVolumeMul` or `inputVolumeDb` field."), None, False
        if not 0 <= mul <= 20:
            return status(False, 402, "The field value of `inputVolumeMul` is out of range."), None, False
        inputs[name]["volumeMul"] = mul
        return status(True, 100), None, True
    return status(False, 204, "Your request type is not valid."), None, False


class Connection(socketserver.StreamRequestHandler):
    def handle(self):
        headers = {}
        while True:
            line = self.rfile.readline().decode("latin-1").strip()
            if not line:
                break
            if ":" in line:
                key, value = line.split(":", 1)
                headers[key.strip().lower()] = value.strip()
        key = headers.get("sec-websocket-key")
        if key is None:
            self.wfile.write(b"HTTP/1.1 400 Bad Request\r\n\r\n")
            return
        accept = base64.b64encode(hashlib.sha1((key + WEBSOCKET_GUID).encode()).digest()).decode()
        self.wfile.write(("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                          "Sec-WebSocket-Accept: %s\r\n\r\n" % accept).encode())

        hello = {"obsWebSocketVersion": "5.5.0", "rpcVersion": 1}
        if options.password:
            challenge = base64.b64encode(os.urandom(32)).decode()
            salt = base64.b64encode(os.urandom(32)).decode()
            hello["authentication"] = {"challenge": challenge, "salt": salt}
            expected = sha256_b64(sha256_b64(options.password + salt) + challenge)
        self.send_json({"op": 0, "d": hello})

        identified = False
        while True:
            opcode, payload = self.read_message()
            if opcode is None or opcode == 8:
                self.send_frame(8, payload or b"")
                return
            if opcode == 9:
                self.send_frame(10, payload)
                continue
            if opcode != 1:
                continue
            message = json.loads(payload)
            op, d = message.get("op"), message.get("d") or {}
            if op == 1:
                if options.password and d.get("authentication") != expected:
                    print("identify refused: authentication failed", flush=True)
                    self.send_frame(8, struct.pack(">H", 4009) + b"Authentication failed.")
                    return
                identified = True
                print("identified", flush=True)
                self.send_json({"op": 2, "d": {"negotiatedRpcVersion": 1}})
            elif not identified:
                self.send_frame(8, struct.pack(">H", 4007) + b"Not identified.")
                return
            elif op == 6:
                request_type, data = d.get("requestType"), d.get("requestData") or {}
                print("recv %s %s" % (request_type, json.dumps(data)), flush=True)
                with lock:
                    request_status, response_data, changed = handle_request(request_type, data)
                    if changed:
                        print("state " + json.dumps(state, sort_keys=True), flush=True)
                response = {"requestType": request_type, "requestId": d.get("requestId"), "requestStatus": request_status}
                if response_data is not None:
                    response["responseData"] = response_data
                self.send_json({"op": 7, "d": response})

    def read_exact(self, count):
        data = self.rfile.read(count)
        return data if len(data) == count else None

    def read_message(self):
        """Reads one message (joining continuation frames); returns (opcode, payload) or (None, None) at end of stream."""
        message_opcode, parts = None, []
        while True:
            header = self.read_exact(2)
            if header is None:
                return None, None
            fin, opcode, length = header[0] & 0x80, header[0] & 0x0F, header[1] & 0x7F
            if length == 126:
                length = struct.unpack(">H", self.read_exact(2))[0]
            elif length == 127:
                length = struct.unpack(">Q", self.read_exact(8))[0]
            mask = self.read_exact(4) if header[1] & 0x80 else b"\0\0\0\0"
            payload = bytes(b ^ mask[i % 4] for i, b in enumerate(self.read_exact(length) or b""))
            if opcode >= 8:
                return opcode, payload
            message_opcode = message_opcode or opcode
            parts.append(payload)
            if fin:
                return message_opcode, b"".join(parts)

    def send_frame(self, opcode, payload):
        length = len(payload)
        if length < 126:
            header = struct.pack(">BB", 0x80 | opcode, length)
        elif length < 65536:
            header = struct.pack(">BBH", 0x80 | opcode, 126, length)
        else:
            header = struct.pack(">BBQ", 0x80 | opcode, 127, length)
        self.wfile.write(header + payload)

    def send_json(self, message):
        self.send_frame(1, json.dumps(message).encode())


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    global options, state
    parser = argparse.ArgumentParser()
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=4455)
    parser.add_argument("--password", default="")
    parser.add_argument("--scenes", default="Scene,Live,BRB")
    parser.add_argument("--inputs", default="Mic/Aux,Desktop Audio")
    options = parser.parse_args()
    options.scenes = options.scenes.split(",")
    state = {"currentProgramScene": options.scenes[0], "streamActive": False, "recordActive": False,
             "inputs": {name: {"muted": False, "volumeMul": 1.0} for name in options.inputs.split(",")}}
    with Server((options.host, options.port), Connection) as server:
        print("listening on %s:%d" % server.server_address, flush=True)
        server.serve_forever()


if __name__ == "__main__":
    main()
