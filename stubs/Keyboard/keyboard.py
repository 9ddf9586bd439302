#!/usr/bin/env python3
"""Stand-in for the matrix keyboards (DCZ and Intui), serial devices that are not part of this project.

It listens on 127.0.0.1:PORT for the viewer's serial-port stand-in (stubs/Keyboard/SerialPort.cs opens
port name COM<PORT> as that TCP connection), sends the given keys one --delay apart and prints what the
viewer sends back, until the viewer closes the port or --time seconds are up. While it runs, the keyboard
is plugged in: the file <temp folder>/pnp/PORT holds its DeviceID and caption, which the viewer's WMI
stand-in (stubs/Keyboard/Management.cs) lists to KeyboardDetector; the file is removed at exit (unplug).

  python3 keyboard.py dcz PORT [CODE ...]     e.g.  dcz 17001 K+34 K+35 K+66 K+85
      each CODE is sent as "[CODE]"; LED commands ("[Led+13]") are printed as they come.
  python3 keyboard.py intui PORT [KEY ...]    e.g.  intui 17002 0x05 0x04
      sends the handshake (0x20) and "terminal mode entered" (0x84), then each KEY (a byte) as a key
      press (0x80); answers each request from the viewer (even id up to 0x6A) with id+1 and prints each
      frame it gets, with the display text. Frame: 02 L ~L id data crc (L counts id, data and crc;
      CRC-8, polynomial 0x25, initial 0, over all bytes before it).
"""
import argparse, os, signal, socket, sys, tempfile, threading, time

def crc8(data):
    crc = 0
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = ((crc << 1) ^ 0x25) & 0xFF if crc & 0x80 else (crc << 1) & 0xFF
    return crc

def frame(*id_and_data):
    head = bytes([2, len(id_and_data) + 1, 0xFE - len(id_and_data)]) + bytes(id_and_data)
    return head + bytes([crc8(head)])

HW_IDS = {'dcz': r'USB\VID_204F&PID_0101', 'intui': r'USB\VID_067B&PID_2303'}

NAMES = {0x21: 'handshake ack', 0x60: 'clear display', 0x62: 'softkey text', 0x64: 'status text',
         0x68: 'draw', 0x88: 'exit terminal mode'}

def read_exact(conn, n):
    data = b''
    while len(data) < n:
        chunk = conn.recv(n - len(data))
        if not chunk:
            raise EOFError
        data += chunk
    return data

def intui_reader(conn, lock, acked):
    try:
        while True:
            head = read_exact(conn, 3)
            body = read_exact(conn, head[1])
            mid, data = body[0], body[1:-1]
            text = data[4:].decode('latin-1') if mid in (0x62, 0x64) else data.hex()
            print('<- %02X %s %s' % (mid, NAMES.get(mid, ''), text), flush=True)
            if mid == 0x21:
                acked.set()
            if mid % 2 == 0 and mid <= 0x6A:
                with lock:
                    conn.sendall(frame(mid + 1))
    except (EOFError, OSError):
        print('port closed', flush=True)

def dcz_reader(conn):
    try:
        while True:
            data = conn.recv(4096)
            if not data:
                break
            print('<- ' + data.decode('ascii', 'replace'), flush=True)
    except OSError:
        pass
    print('port closed', flush=True)

def main():
    p = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    p.add_argument('kind', choices=['dcz', 'intui'])
    p.add_argument('port', type=int)
    p.add_argument('keys', nargs='*')
    p.add_argument('--delay', type=float, default=1.0)
    p.add_argument('--time', type=float, default=None)
    a = p.parse_args()
    server = socket.socket()
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(('127.0.0.1', a.port))
    server.listen(1)
    print('keyboard (%s) waiting on 127.0.0.1:%d (port name COM%d)' % (a.kind, a.port, a.port), flush=True)
    pnp = os.path.join(tempfile.gettempdir(), 'pnp')
    os.makedirs(pnp, exist_ok=True)
    device = os.path.join(pnp, str(a.port))
    with open(device, 'w') as f:
        f.write('%s\\%d\nUSB Serial Port (COM%d)\n' % (HW_IDS[a.kind], a.port, a.port))
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    try:
        play(server, a)
    except KeyboardInterrupt:
        pass
    finally:
        os.remove(device)
        print('unplugged', flush=True)

def play(server, a):
    conn, _ = server.accept()
    lock, acked = threading.Lock(), threading.Event()
    if a.kind == 'dcz':
        reader = threading.Thread(target=dcz_reader, args=(conn,), daemon=True)
    else:
        reader = threading.Thread(target=intui_reader, args=(conn, lock, acked), daemon=True)
    reader.start()
    if a.kind == 'intui':
        with lock:
            conn.sendall(frame(0x20))
        acked.wait(5)
        with lock:
            conn.sendall(frame(0x84))
    for key in a.keys:
        time.sleep(a.delay)
        print('-> ' + key, flush=True)
        with lock:
            conn.sendall(('[%s]' % key).encode() if a.kind == 'dcz' else frame(0x80, int(key, 0)))
    reader.join(a.time)

if __name__ == '__main__':
    sys.exit(main())
