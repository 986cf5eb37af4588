#!/usr/bin/env python3
"""Stand-in for the MyBoat telematics device: a plain Modbus slave, not its firmware.

It keeps holding registers and input registers (addresses 0-65535) and file records, starting
from a data file (stubs/myboat_device.json), and answers Modbus function codes 3, 4, 6, 16 and 20
as RTU slave 1 on a serial port (a pseudo-terminal, CRC-16 checked and set) and as a Modbus TCP
server on 127.0.0.1. A write changes its registers; a command written to register 0x2328 is only
kept there. Anything it does not hold gets a Modbus exception reply.

The data file places values in the device's memory layout (a little-endian Kinetis MCU):
"words" as they are, "value" as a number over "qty" registers low word first, "lstring" as a
length byte then its characters, and "guid" as the 16 bytes of a Guid, two bytes a register,
the lower byte first.
"""
import argparse
import json
import os
import select
import socketserver
import struct
import threading
import tty
import uuid

SLAVE = 1


def crc16(data):
    crc = 0xFFFF
    for byte in data:
        crc ^= byte
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return struct.pack("<H", crc)


def words_of(entry):
    if "words" in entry:
        return entry["words"]
    qty = entry["qty"] if "qty" in entry else 8
    if "value" in entry:
        return [(entry["value"] >> (16 * i)) & 0xFFFF for i in range(qty)]
    if "lstring" in entry:
        text = entry["lstring"].encode("ascii")
        raw = bytes([len(text)]) + text
    else:
        raw = uuid.UUID(entry["guid"]).bytes_le
    raw = raw.ljust(2 * qty, b"\0")
    return list(struct.unpack("<%dH" % qty, raw))


def exception(fc, code):
    return bytes([fc | 0x80, code])


class Device:
    def __init__(self, data):
        self.lock = threading.Lock()
        self.tables = {3: [0] * 65536, 4: [0] * 65536}
        for fc, name in ((3, "holding"), (4, "input")):
            for entry in data.get(name, []):
                words = words_of(entry)
                self.tables[fc][entry["addr"]:entry["addr"] + len(words)] = words
        self.files = {int(number): words for number, words in data.get("files", {}).items()}

    def answer(self, pdu):
        """Request PDU (function code and data) to reply PDU."""
        with self.lock:
            try:
                return self.serve(pdu[0], pdu[1:])
            except (struct.error, IndexError):
                return exception(pdu[0], 3)

    def serve(self, fc, data):
        if fc in (3, 4, 6, 16):
            addr, qty = struct.unpack(">HH", data[:4])
        if fc in (3, 4):
            if not 1 <= qty <= 125:
                return exception(fc, 3)
            if addr + qty > 65536:
                return exception(fc, 2)
            regs = self.tables[fc][addr:addr + qty]
            return bytes([fc, 2 * qty]) + struct.pack(">%dH" % qty, *regs)
        if fc == 6:
            self.tables[3][addr] = qty
            return bytes([fc]) + data[:4]
        if fc == 16:
            if not 1 <= qty <= 123 or data[4] != 2 * qty:
                return exception(fc, 3)
            if addr + qty > 65536:
                return exception(fc, 2)
            self.tables[3][addr:addr + qty] = struct.unpack(">%dH" % qty, data[5:5 + 2 * qty])
            return bytes([fc]) + data[:4]
        if fc == 20:
            reply = b""
            for i in range(1, 1 + data[0], 7):
                ref, number, record, length = struct.unpack(">BHHH", data[i:i + 7])
                words = self.files.get(number)
                if ref != 6 or words is None or record + length > len(words):
                    return exception(fc, 2)
                reply += bytes([1 + 2 * length, 6]) + struct.pack(">%dH" % length, *words[record:record + length])
            return bytes([fc, len(reply)]) + reply
        return exception(fc, 1)


def rtu_length(frame):
    """Length of the RTU request that frame starts with, or None while it is too short to tell."""
    if len(frame) < 2:
        return None
    if frame[1] in (3, 4, 6):
        return 8
    if frame[1] == 16:
        return 9 + frame[6] if len(frame) > 6 else None
    if frame[1] == 20:
        return 5 + frame[2] if len(frame) > 2 else None
    return len(frame)


def serve_serial(device, path):
    fd = os.open(path, os.O_RDWR | os.O_NOCTTY)
    tty.setraw(fd)
    frame = b""
    while True:
        if not select.select([fd], [], [], 0.05)[0]:
            frame = b""  # a silence ends any partial frame
            continue
        frame += os.read(fd, 512)
        length = rtu_length(frame)
        while length is not None and len(frame) >= length:
            request, frame = frame[:length], frame[length:]
            if request[0] == SLAVE and crc16(request[:-2]) == request[-2:]:
                reply = bytes([SLAVE]) + device.answer(request[1:-2])
                os.write(fd, reply + crc16(reply))
            length = rtu_length(frame)


class TcpHandler(socketserver.BaseRequestHandler):
    def handle(self):
        while True:
            head = self.receive(7)
            if head is None:
                return
            tid, _, length, unit = struct.unpack(">HHHB", head)
            pdu = self.receive(length - 1)
            if pdu is None:
                return
            reply = self.server.device.answer(pdu)
            self.request.sendall(struct.pack(">HHHB", tid, 0, len(reply) + 1, unit) + reply)

    def receive(self, size):
        data = b""
        while len(data) < size:
            chunk = self.request.recv(size - len(data))
            if not chunk:
                return None
            data += chunk
        return data


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--serial", required=True, help="the device end of the pseudo-terminal pair")
    parser.add_argument("--tcp", type=int, required=True, help="the Modbus TCP port on 127.0.0.1")
    parser.add_argument("--data", required=True, help="the data file")
    args = parser.parse_args()
    with open(args.data) as f:
        device = Device(json.load(f))
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    server = socketserver.ThreadingTCPServer(("127.0.0.1", args.tcp), TcpHandler)
    server.daemon_threads = True
    server.device = device
    threading.Thread(target=server.serve_forever, daemon=True).start()
    serve_serial(device, args.serial)


if __name__ == "__main__":
    main()
