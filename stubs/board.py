#!/usr/bin/env python3
"""Stand-in for the I/O board (not the real board, which this machine lacks).

It makes a pseudo-terminal, links it at the path given (the port name the user types in the
program), answers the board's serial commands and prints one line per command (a read that
gives the line before again is not printed again). Its standard input takes `in N` (the input
pins), `adc CH N` (an analog channel, 0..1023) and `count N` (adds N counter pulses).
--v1 makes it a version-1 board.
"""
import os, select, sys, tty

args = [a for a in sys.argv[1:] if a != "--v1"]
if len(args) != 1:
    sys.exit("usage: board.py [--v1] PATH")
v1 = "--v1" in sys.argv
path = args[0]

master, slave = os.openpty()
tty.setraw(slave)  # the slave stays open here, so the program may close and open it again
if os.path.lexists(path):
    os.remove(path)
os.symlink(os.ttyname(slave), path)

inputs, outputs, total, lastread, arg = 0, 0, 0, 0, 0
adc = [0] * 8
program = []
last = None


def say(line, again=True):
    global last
    if again or line != last:
        print(line, flush=True)
    last = line


def reply(*data):
    os.write(master, bytes(data))


def command(b):
    """Act on the command at the start of b; returns the bytes it takes, 0 if more must come."""
    global inputs, outputs, total, lastread, arg
    op = b[0]
    size = {2: 2, 3: 2, 4: 2, 5: 2, 84: 2, 85: 2, 8: 3, 9: 3, 10: 3, 11: 3}.get(op, 1)
    if op == 14:
        size = 2 if len(b) > 1 and b[1] == 145 else 4
    if len(b) < size:
        return 0
    if op == 1:
        reply(51)
        say("identify")
    elif op == 95:
        reply(51 if v1 else 52)
        say("version %d" % (1 if v1 else 2))
    elif op == 92:
        program.clear()
        total = lastread = 0
        say("reset, program mode")
    elif op in (2, 3):
        say("directions %d" % (((b[1] - 128) << 1) | (op & 1)))
    elif op in (4, 5):
        outputs = ((b[1] - 128) << 1) | (op & 1)
        say("out %d" % outputs)
    elif 8 <= op <= 11:
        arg = ((b[1] - 128) << 9) | ((b[2] - 128) << 1) | (1 if op & 2 else 0) | (256 if op & 1 else 0)
        say("argument %d" % arg)
    elif op in (12, 13):
        say("led %s" % ("on" if op & 1 else "off"))
    elif op == 14 and size == 2:
        total = lastread = 0
        say("counter reset")
    elif op == 14:
        hz = ((b[2] - 128) << 8) | ((b[3] - 128) << 1) | (b[1] & 1)
        say("tone pin %d %d Hz for %d ms" % ((b[1] - 128) >> 1, hz, arg))
    elif op == 15:
        program.append(arg)
        say("program word %d: %d" % (len(program) - 1, arg))
    elif 16 <= op <= 31:
        pin = (op - 16) >> 1
        outputs = (outputs | (1 << pin)) if op & 1 else (outputs & ~(1 << pin))
        say("pin %d = %d, out %d" % (pin, op & 1, outputs))
    elif 48 <= op <= 62 and op % 2 == 0:
        ch = (op - 48) >> 1
        reply(adc[ch] >> 8, adc[ch] & 255)
        say("analog %d = %d" % (ch, adc[ch]), False)
    elif 65 <= op <= 79 and op % 2 == 1:
        say("pulse pin %d for %d ms" % ((op - 65) >> 1, arg * 2))
    elif op in (84, 85):
        say("pwm %d at %d" % (((b[1] - 128) << 1) | (op & 1), arg))
    elif op == 87:
        reply(inputs)
        say("read inputs %d" % inputs, False)
    elif op == 90:
        n = (total - lastread) & 0xffff
        lastread = total
        reply(n >> 8, n & 255)
        say("counter pulses %d" % n, False)
    elif op == 94:
        reply((total >> 8) & 255, total & 255)
        say("counter total %d" % total, False)
    else:
        say("unknown %d" % op)
    return size


def typed(line):
    global inputs, total
    w = line.split()
    if len(w) == 2 and w[0] == "in":
        inputs = int(w[1]) & 255
    elif len(w) == 3 and w[0] == "adc":
        adc[int(w[1])] = int(w[2]) & 1023
    elif len(w) == 2 and w[0] == "count":
        total += int(w[1])
    else:
        say("? in N | adc CH N | count N")
        return
    say("set " + line.strip())


print("board on %s (%s)" % (path, os.ttyname(slave)), flush=True)
buf = b""
stdin_open = True
while True:
    ready, _, _ = select.select([master] + ([sys.stdin] if stdin_open else []), [], [])
    if sys.stdin in ready:
        line = sys.stdin.readline()
        if line:
            typed(line)
        else:
            stdin_open = False
    if master in ready:
        buf += os.read(master, 256)
        while buf:
            n = command(buf)
            if n == 0:
                break
            buf = buf[n:]
