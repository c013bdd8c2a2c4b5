#!/usr/bin/env python3
"""Stand-in for SQL Server, which can't run here: a small TDS server that runs each SQL batch for real
in a sqlite database file attached as dbo. Any user and password are accepted; no TLS.

    python3 stubs/sqlserver.py [--port 1433] DATABASE_FILE [SCRIPT.sql ...]

A database file that doesn't exist yet is created from src/Schema.sql and then the scripts given."""
import datetime, os, re, socketserver, sqlite3, struct, sys

SCHEMA = os.path.join(os.path.dirname(os.path.abspath(__file__)), '..', 'src', 'Schema.sql')
INT, BIT, DATETIME, NVARCHAR = 'INT', 'BIT', 'DATETIME', 'NVARCHAR'
TYPE_INFO = {INT: b'\x26\x04', BIT: b'\x68\x01', DATETIME: b'\x6f\x08',
             NVARCHAR: b'\xe7' + struct.pack('<H', 8000) + b'\x09\x04\xd0\x00\x34'}


def tsql(text):
    """The T-SQL that the service sends and sqlite won't take as it is."""
    text = re.sub(r"CAST\(N?('[^']*')\s+AS\s+DateTime\)", r'\1', text, flags=re.I)
    return re.sub(r"\bN'", "'", text)


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def done(status, count):
    return b'\xfd' + struct.pack('<HHQ', status, 0, count)


def error(message):
    body = struct.pack('<iBBH', 50000, 1, 16, len(message)) + message.encode('utf-16-le') + b'\x00\x00' + struct.pack('<i', 1)
    return b'\xaa' + struct.pack('<H', len(body)) + body + done(0x02, 0)


def declared_types(db):
    types = {}
    for (table,) in db.execute("SELECT name FROM dbo.sqlite_master WHERE type='table'"):
        for column in db.execute(f'PRAGMA dbo.table_info([{table}])'):
            types[column[1]] = next((t for t in (INT, BIT, DATETIME) if column[2].upper().startswith(t)), NVARCHAR)
    return types


def value(kind, v):
    if v is None:
        return b'\xff\xff' if kind == NVARCHAR else b'\x00'
    if kind == INT:
        return b'\x04' + struct.pack('<i', v)
    if kind == BIT:
        return b'\x01' + bytes([1 if v else 0])
    if kind == DATETIME:
        moment = datetime.datetime.fromisoformat(str(v))
        midnight = datetime.datetime.combine(moment.date(), datetime.time())
        return b'\x08' + struct.pack('<iI', (midnight - datetime.datetime(1900, 1, 1)).days,
                                     round((moment - midnight).total_seconds() * 300))
    data = str(v).encode('utf-16-le')
    return struct.pack('<H', len(data)) + data


def run(db, text):
    try:
        cursor = db.execute(tsql(text))
        rows = cursor.fetchall()
    except sqlite3.Error as e:
        return error(str(e))
    if cursor.description is None:
        return done(0x10, max(cursor.rowcount, 0))
    types = declared_types(db)
    kinds = [types.get(d[0], NVARCHAR) for d in cursor.description]
    reply = b'\x81' + struct.pack('<H', len(kinds))
    for d, kind in zip(cursor.description, kinds):
        reply += struct.pack('<IH', 0, 1) + TYPE_INFO[kind] + b_varchar(d[0])
    for row in rows:
        reply += b'\xd1' + b''.join(value(kind, v) for kind, v in zip(kinds, row))
    return reply + done(0x10, len(rows))


class Session(socketserver.BaseRequestHandler):
    def receive(self, size):
        data = b''
        while len(data) < size:
            part = self.request.recv(size - len(data))
            if not part:
                raise EOFError
            data += part
        return data

    def send(self, data):
        size = 4096 - 8
        for start in range(0, max(len(data), 1), size):
            part = data[start:start + size]
            last = start + size >= len(data)
            self.request.sendall(struct.pack('>BBHHBB', 4, 1 if last else 0, len(part) + 8, 0, 1, 0) + part)

    def handle(self):
        db = sqlite3.connect(':memory:', isolation_level=None)
        db.execute('ATTACH DATABASE ? AS dbo', (DATABASE,))
        try:
            while True:
                message, status = b'', 0
                while not status & 1:
                    kind, status, length = struct.unpack('>BBH', self.receive(4))
                    self.receive(4)
                    message += self.receive(length - 8)
                if kind == 0x12:  # PRELOGIN: version, no encryption, no instance, no thread id, no MARS
                    options = [(0, b'\x10\x00\x00\x00\x00\x00'), (1, b'\x02'), (2, b'\x00'), (3, b''), (4, b'\x00')]
                    offset, head, body = 5 * len(options) + 1, b'', b''
                    for token, data in options:
                        head += struct.pack('>BHH', token, offset + len(body), len(data))
                        body += data
                    self.send(head + b'\xff' + body)
                elif kind == 0x10:  # LOGIN7: any user and password
                    ack = b'\x01\x74\x00\x00\x04' + b_varchar('sqlite') + b'\x01\x00\x00\x00'
                    self.send(b'\xad' + struct.pack('<H', len(ack)) + ack + done(0, 0))
                elif kind == 0x01:  # SQL_BATCH: ALL_HEADERS, then the text
                    skip = struct.unpack('<I', message[:4])[0]
                    self.send(run(db, message[skip:].decode('utf-16-le')))
        except (EOFError, ConnectionError):
            pass
        finally:
            db.close()


if __name__ == '__main__':
    args = sys.argv[1:]
    port = 1433
    if args[0] == '--port':
        port, args = int(args[1]), args[2:]
    DATABASE = args[0]
    if not os.path.exists(DATABASE):
        db = sqlite3.connect(':memory:', isolation_level=None)
        db.execute('ATTACH DATABASE ? AS dbo', (DATABASE,))
        for script in [SCHEMA] + args[1:]:
            with open(script, encoding='utf-8') as f:
                db.executescript(tsql(f.read()))
        db.close()
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    server = socketserver.ThreadingTCPServer(('localhost', port), Session)
    print(f"SQL Server stand-in on localhost port {server.server_address[1]}", flush=True)
    server.serve_forever()
