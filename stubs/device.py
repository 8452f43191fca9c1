#!/usr/bin/env python3
# Stand-in for the network device that the relay serves (not the real device's firmware).
# UDP 6811: answers the MAC probe with the MAC of the interface the probe came in on, answers the
# status request, and answers a port request with the probe reply sent to the requested port.
# TCP 6801 and 2222: echoes what it receives until the peer ends its side, then ends its own.
import socket, struct, threading

PROBE = bytes([0, 0, 0, 0, 0, 17])
MAGIC = b'AFRELAY1'        # the first 8 characters of the program's discovery magic
MARKER = b'MAC = '         # the text that precedes the MAC in a probe reply
IP_PKTINFO = getattr(socket, 'IP_PKTINFO', 8)


def mac_of(ifindex):
    with open('/sys/class/net/%s/address' % socket.if_indextoname(ifindex)) as f:
        return f.read().strip().upper()


def probe_reply(ifindex):
    text = MARKER + mac_of(ifindex).encode('ascii')
    return struct.pack('>I', len(text)) + bytes([0, 17]) + text


def serve_udp():
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.setsockopt(socket.IPPROTO_IP, IP_PKTINFO, 1)
    sock.bind(('0.0.0.0', 6811))
    while True:
        data, ancillary, _, sender = sock.recvmsg(4096, 256)
        ifindex = next(struct.unpack('i4s4s', d[:12])[0] for level, kind, d in ancillary if kind == IP_PKTINFO)
        if data == PROBE:
            sock.sendto(probe_reply(ifindex), sender)
        elif data == MAGIC + bytes([1, 2, 0, 0]):
            sock.sendto(MAGIC + bytes([1, 3, 0, 0]), sender)
        elif len(data) == 18 and data[:10] == MAGIC + bytes([1, 1]) and data[12:] == PROBE:
            port = (data[10] << 8) | data[11]
            if port:
                sock.sendto(probe_reply(ifindex), (sender[0], port))


def echo(conn):
    with conn:
        while True:
            data = conn.recv(65536)
            if not data:
                break
            conn.sendall(data)
        conn.shutdown(socket.SHUT_WR)


def serve_tcp(port):
    server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(('0.0.0.0', port))
    server.listen(16)
    while True:
        conn, _ = server.accept()
        threading.Thread(target=echo, args=(conn,), daemon=True).start()


if __name__ == '__main__':
    for port in (6801, 2222):
        threading.Thread(target=serve_tcp, args=(port,), daemon=True).start()
    serve_udp()
