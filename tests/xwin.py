#!/usr/bin/env python3
"""A window of another program, for the tests: an X11 window with the title given, printing
"ClientMessage NAME L0 L1" for each client message it gets."""
import ctypes, sys

x = ctypes.cdll.LoadLibrary("libX11.so.6")
P, W = ctypes.c_void_p, ctypes.c_ulong


class Message(ctypes.Structure):
    _fields_ = [("type", ctypes.c_int), ("serial", ctypes.c_ulong), ("send_event", ctypes.c_int),
                ("display", P), ("window", W), ("message_type", W), ("format", ctypes.c_int),
                ("l", ctypes.c_long * 5)]


class Event(ctypes.Union):
    _fields_ = [("msg", Message), ("pad", ctypes.c_long * 24)]


x.XOpenDisplay.restype = P
x.XDefaultRootWindow.argtypes = [P]
x.XDefaultRootWindow.restype = W
x.XCreateSimpleWindow.argtypes = [P, W, ctypes.c_int, ctypes.c_int] + [ctypes.c_uint] * 3 + [W, W]
x.XCreateSimpleWindow.restype = W
x.XStoreName.argtypes = [P, W, ctypes.c_char_p]
x.XMapWindow.argtypes = [P, W]
x.XSync.argtypes = [P, ctypes.c_int]
x.XNextEvent.argtypes = [P, ctypes.POINTER(Event)]
x.XGetAtomName.argtypes = [P, W]
x.XGetAtomName.restype = ctypes.c_char_p

d = x.XOpenDisplay(None)
w = x.XCreateSimpleWindow(d, x.XDefaultRootWindow(d), 0, 0, 100, 100, 0, 0, 0)
x.XStoreName(d, w, sys.argv[1].encode())
x.XMapWindow(d, w)
x.XSync(d, 0)
print("ready", flush=True)
e = Event()
while True:
    x.XNextEvent(d, ctypes.byref(e))
    if e.msg.type == 33:
        name = x.XGetAtomName(d, e.msg.message_type).decode()
        print("ClientMessage %s %d %d" % (name, e.msg.l[0], e.msg.l[1]), flush=True)
