#!/usr/bin/env python3
"""Stand-in for the System Sophia controller, a device that is not to be had here.

Opens a pseudo-terminal, prints the slave's path (the COM port) as its first line and answers
the frames SophiaController writes: STX, command, data, ETX, checksum (sum of all bytes before it,
modulo 256).
  A + six bytes '1'/'0'  answers A '0' (Done) and remembers which motors are read.
  B                      answers B, a status and six motor bytes: '1' (Busy, motors 'U') for the
                         first --busy polls after a start, then '0' (Done), or '2' (JudgeError) when
                         a read motor is configured A or B; a motor not read answers 'U'.
  A wrong checksum is answered with status '9', an unknown command with '6'.

Usage: sophia_device.py S1 S2 S3 S4 S5 S6 [--busy N] [-- COMMAND ...]
Each S is a motor's state in the order the controller answers: a flipback value 0-7, or A / B
(base step / flipback value not detected). After --, COMMAND runs with {port} replaced by the
port; the stand-in serves while it runs and exits with its exit code. Without it, it serves until
it is ended.
"""
import argparse
import os
import select
import subprocess
import sys
import tty

STX, ETX = 0x02, 0x03


def frame(command, data):
    body = bytes([STX, command]) + data + bytes([ETX])
    return body + bytes([sum(body) % 256])


class SophiaDevice:
    def __init__(self, states, busy):
        self.states = states
        self.busy = busy
        self.read = [False] * 6
        self.polls = 0

    def answer(self, command, data):
        if command == ord("A") and len(data) == 6 and set(data) <= set(b"01"):
            self.read = [byte == ord("1") for byte in data]
            self.polls = 0
            return b"0"
        if command == ord("B") and not data:
            self.polls += 1
            if self.polls <= self.busy:
                return b"1" + b"U" * 6
            motors = [state if read else "U" for state, read in zip(self.states, self.read)]
            status = "2" if any(motor in "AB" for motor in motors) else "0"
            return (status + "".join(motors)).encode()
        return b"6"


def serve(master, device, child):
    pending = bytearray()
    while child is None or child.poll() is None:
        if not select.select([master], [], [], 0.1)[0]:
            continue
        pending += os.read(master, 256)
        while STX in pending:
            del pending[:pending.index(STX)]
            end = pending.find(ETX)
            if end < 0 or end + 1 >= len(pending):
                break
            command, data = pending[1], bytes(pending[2:end])
            valid = sum(pending[:end + 1]) % 256 == pending[end + 1]
            del pending[:end + 2]
            os.write(master, frame(command, device.answer(command, data) if valid else b"9"))


def main():
    argv, command = sys.argv[1:], []
    if "--" in argv:
        split = argv.index("--")
        argv, command = argv[:split], argv[split + 1:]
    parser = argparse.ArgumentParser(description="Stand-in for the System Sophia controller.")
    parser.add_argument("states", nargs=6, choices=list("01234567AB"))
    parser.add_argument("--busy", type=int, default=1, help="polls answered Busy after a start")
    args = parser.parse_args(argv)

    master, slave = os.openpty()
    tty.setraw(slave)  # no echo; the slave stays open here so the master never reads a hang-up
    port = os.ttyname(slave)
    print(port, flush=True)
    child = subprocess.Popen([part.replace("{port}", port) for part in command]) if command else None
    serve(master, SophiaDevice(args.states, args.busy), child)
    sys.exit(child.returncode if child else 0)


if __name__ == "__main__":
    main()
