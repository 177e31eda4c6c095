#!/usr/bin/env python3
# Stand-in for the group controller, on 127.0.0.1 only: Wire frames (4-byte big-endian length, UTF-8
# JSON) over TCP and UDP on --port. Prints each frame, answers discover, sends --task FILE's task on a
# startup announcement, and sends each JSON line typed on stdin to every client.
import argparse, json, socket, struct, sys, threading
p = argparse.ArgumentParser(); p.add_argument("--port", type=int, default=9169); p.add_argument("--task"); a = p.parse_args()
clients, lock = [], threading.Lock()
def frame(m): b = json.dumps(m).encode(); return struct.pack(">I", len(b)) + b
def show(m): print(json.dumps(m, ensure_ascii=False), flush=True)
def udp():
    s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM); s.bind(("127.0.0.1", a.port))
    while True:
        data, peer = s.recvfrom(65536); m = json.loads(data[4:]); show(m)
        if m.get("type") == "discover": s.sendto(frame({"type": "controller"}), peer)
def serve(c):
    with lock: clients.append(c)
    f = c.makefile("rb")
    try:
        while len(head := f.read(4)) == 4:
            m = json.loads(f.read(struct.unpack(">I", head)[0])); show(m)
            if m.get("type") == "startup" and a.task: c.sendall(frame(json.load(open(a.task))))
    finally:
        with lock: clients.remove(c)
def accept():
    while True: threading.Thread(target=serve, args=(t.accept()[0],), daemon=True).start()
t = socket.socket(); t.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1); t.bind(("127.0.0.1", a.port)); t.listen()
threading.Thread(target=udp, daemon=True).start(); threading.Thread(target=accept, daemon=True).start()
for line in sys.stdin:
    if line.strip():
        with lock:
            for c in clients: c.sendall(frame(json.loads(line)))
threading.Event().wait()
