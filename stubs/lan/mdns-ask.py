#!/usr/bin/env python3
"""Asks the link for NAME.local by mDNS (one A query to 224.0.0.251:5353, as a phone would) and
prints each IPv4 address answered, one a line; exit 1 if none came within the wait.
Usage (beside the crew device): nsenter --net=/proc/PID/ns/net python3 mdns-ask.py synevan.local [SECONDS]"""
import socket, struct, sys, time

name = sys.argv[1].rstrip(".")
wait = float(sys.argv[2]) if len(sys.argv) > 2 else 5
query = struct.pack(">HHHHHH", 0, 0, 1, 0, 0, 0) + b"".join(
    bytes([len(p)]) + p.encode() for p in name.split(".")) + b"\0" + struct.pack(">HH", 1, 1)

def skip_name(msg, i):
    while msg[i]:
        if msg[i] >= 0xC0: return i + 2
        i += msg[i] + 1
    return i + 1

def read_name(msg, i):
    parts = []
    while msg[i]:
        if msg[i] >= 0xC0: i = ((msg[i] & 0x3F) << 8) | msg[i + 1]; continue
        parts.append(msg[i + 1:i + 1 + msg[i]].decode(errors="replace")); i += msg[i] + 1
    return ".".join(parts)

s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM, socket.IPPROTO_UDP)
s.setsockopt(socket.IPPROTO_IP, socket.IP_MULTICAST_TTL, 255)
s.settimeout(0.5)
found, end = set(), time.time() + wait
while time.time() < end and not found:
    s.sendto(query, ("224.0.0.251", 5353))           # the answer comes back unicast (a one-shot query)
    stop = time.time() + 1
    while time.time() < stop:
        try: msg, _ = s.recvfrom(9000)
        except socket.timeout: continue
        qd, an, ns, ar = struct.unpack(">HHHH", msg[4:12]); i = 12
        for _ in range(qd): i = skip_name(msg, i) + 4
        for _ in range(an + ns + ar):
            rname = read_name(msg, i); i = skip_name(msg, i)
            rtype, _, _, rlen = struct.unpack(">HHIH", msg[i:i + 10]); i += 10
            if rtype == 1 and rlen == 4 and rname.lower() == name.lower(): found.add(socket.inet_ntoa(msg[i:i + 4]))
            i += rlen
for a in sorted(found): print(a)
sys.exit(0 if found else 1)
