#!/usr/bin/env python3
# Stand-in for an instrument's VXI-11 presence: a tiny ONC RPC portmapper (v2, UDP 111)
# that answers GETPORT with port 1024 for VXI-11 core (program 395183) and 0 for any
# other program. Everything else, and anything it cannot parse, is ignored.
# Run it inside a network namespace: ip netns exec <ns> python3 vxi11-responder.py
import socket
import struct

VXI11_CORE, VXI11_PORT = 395183, 1024


def answer(data):
    """Returns the REPLY for a portmapper v2 GETPORT CALL, or None."""
    try:
        xid, mtype, rpcvers, prog, vers, proc = struct.unpack_from(">6I", data, 0)
        if (mtype, rpcvers, prog, vers, proc) != (0, 2, 100000, 2, 3):
            return None
        offset = 24
        for _ in range(2):  # credential, then verifier: flavor, length, padded body
            _, length = struct.unpack_from(">2I", data, offset)
            offset += 8 + (length + 3) // 4 * 4
        want_prog, _, _, _ = struct.unpack_from(">4I", data, offset)
    except struct.error:
        return None
    port = VXI11_PORT if want_prog == VXI11_CORE else 0
    # xid, REPLY, MSG_ACCEPTED, AUTH_NULL verifier (flavor, length 0), SUCCESS, port
    return struct.pack(">7I", xid, 1, 0, 0, 0, 0, port)


def main():
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind(("0.0.0.0", 111))
    while True:
        data, peer = sock.recvfrom(65535)
        reply = answer(data)
        if reply is not None:
            sock.sendto(reply, peer)


if __name__ == "__main__":
    main()
