#!/usr/bin/env python3
"""Stand-in for SQL Server, for the jobs that open a SqlConnection (RunTsql, CvsFtp, CvsEmail,
SendSms, ImportExportXML) on a machine without one.

A TDS 7.4 server on 127.0.0.1 with what Mono's SqlClient uses: PRELOGIN (no encryption), LOGIN7,
SQL batches, RPC sp_executesql with its parameters and the transaction-manager requests of
BeginTransaction, Commit and Rollback. Each Initial Catalog is the SQLite file DIR/<catalog>.db;
each statement runs on it as written (nothing is translated from T-SQL), and a batch stops at its
first failing statement.

Usage: server.py PORT DIR USER PASSWORD
"""
import decimal, os, socketserver, sqlite3, struct, sys

PORT, DIR, USER, PASSWORD = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # Latin1_General_CI_AS
TRANSACTION = b'\x08' + struct.pack('<Q', 1)


def b_varchar(s):
    return bytes([len(s)]) + s.encode('utf-16-le')


def us_varchar(s):
    return struct.pack('<H', len(s)) + s.encode('utf-16-le')


def done(status=0, count=0, token=0xFD):
    return struct.pack('<BHHQ', token, status, 0, count)


def envchange(kind, new, old):
    body = bytes([kind]) + new + old
    return struct.pack('<BH', 0xE3, len(body)) + body


def error(number, message, severity=16):
    body = struct.pack('<iBB', number, 1, severity) + us_varchar(message) + b_varchar('stub') + b_varchar('') + struct.pack('<i', 1)
    return struct.pack('<BH', 0xAA, len(body)) + body


def split(sql):
    """The statements of a batch, each ending where SQLite sees a complete statement."""
    statements, current = [], ''
    for part in sql.split(';'):
        current += part + ';'
        if sqlite3.complete_statement(current):
            statements.append(current)
            current = ''
    return [s for s in statements + [current] if s.strip(' \t\r\n;')]


def result_set(cursor):
    """COLMETADATA and ROW tokens: integers as bigint, other numbers as decimal, the rest as
    nvarchar(max)."""
    rows = cursor.fetchall()
    meta, kinds = struct.pack('<BH', 0x81, len(cursor.description)), []
    for i, column in enumerate(cursor.description):
        values = [row[i] for row in rows if row[i] is not None]
        if values and all(isinstance(v, int) for v in values):
            kinds.append(None)
            meta += struct.pack('<IHBB', 0, 1, 0x26, 8)
        elif values and all(isinstance(v, (int, float)) for v in values):
            scale = min(10, max(-decimal.Decimal(repr(v)).as_tuple().exponent for v in values))
            kinds.append(max(scale, 0))
            meta += struct.pack('<IHBBBB', 0, 1, 0x6A, 17, 38, max(scale, 0))
        else:
            kinds.append('')
            meta += struct.pack('<IHBH', 0, 1, 0xE7, 0xFFFF) + COLLATION
        meta += b_varchar(column[0])
    out = meta
    for row in rows:
        out += b'\xD1'
        for value, kind in zip(row, kinds):
            if value is None:
                out += b'\xff' * 8 if kind == '' else b'\x00'
            elif kind is None:
                out += struct.pack('<Bq', 8, value)
            elif kind == '':
                data = str(value).encode('utf-16-le')
                out += struct.pack('<Q', len(data)) + (struct.pack('<I', len(data)) + data if data else b'') + b'\0\0\0\0'
            else:
                number = int(decimal.Decimal(repr(value)).scaleb(kind))
                out += bytes([17, 1 if number >= 0 else 0]) + abs(number).to_bytes(16, 'little')
    return out, len(rows)


def read_parameter(data, p):
    """One RPC parameter (nvarchar or int types): its name without @, its value and the next offset."""
    length = data[p]
    name = data[p + 1:p + 1 + 2 * length].decode('utf-16-le').lstrip('@')
    kind = data[p + 2 + 2 * length]
    p += 3 + 2 * length
    if kind == 0xE7:
        p += 7
        size = struct.unpack_from('<H', data, p)[0]
        if size == 0xFFFF:
            return name, None, p + 2
        return name, data[p + 2:p + 2 + size].decode('utf-16-le'), p + 2 + size
    if kind in (0x26, 0x68):
        size = data[p + 1]
        value = int.from_bytes(data[p + 2:p + 2 + size], 'little', signed=True) if size else None
        return name, value, p + 2 + size
    raise ValueError('parameter type 0x%02X is not supported' % kind)


class Handler(socketserver.BaseRequestHandler):
    packet_size = 4096

    def receive(self):
        message = b''
        while True:
            header = self.read(8)
            if len(header) < 8:
                return None, None
            kind, status, length = struct.unpack('>BBH', header[:4])
            message += self.read(length - 8)
            if status & 1:
                return kind, message

    def read(self, n):
        data = b''
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                break
            data += chunk
        return data

    def send(self, payload):
        size = self.packet_size - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)]
        for n, chunk in enumerate(chunks):
            status = 1 if n == len(chunks) - 1 else 0
            self.request.sendall(struct.pack('>BBHHBB', 4, status, len(chunk) + 8, 0, (n + 1) % 256, 0) + chunk)

    def handle(self):
        self.db = None
        while True:
            kind, data = self.receive()
            if kind is None:
                break
            if kind == 0x12:
                self.send(self.prelogin())
            elif kind == 0x10:
                reply = self.login(data)
                self.send(reply)
                if self.db is None:
                    break
            elif kind == 0x01:
                self.send(self.run(data[struct.unpack_from('<I', data)[0]:].decode('utf-16-le'), {}, False))
            elif kind == 0x03:
                self.send(self.rpc(data[struct.unpack_from('<I', data)[0]:]))
            elif kind == 0x0E:
                self.send(self.transaction(struct.unpack_from('<H', data, struct.unpack_from('<I', data)[0])[0]))
            elif kind == 0x06:
                self.send(done(0x20))
        if self.db is not None:
            self.db.close()

    def prelogin(self):
        options = [(0, bytes([16, 0, 0, 0, 0, 0])), (1, b'\x02'), (2, b'\x00'), (4, b'\x00')]
        offset, head, body = 5 * len(options) + 1, b'', b''
        for token, value in options:
            head += struct.pack('>BHH', token, offset + len(body), len(value))
            body += value
        return head + b'\xff' + body

    def login(self, data):
        def field(i):
            offset, length = struct.unpack_from('<HH', data, 36 + 4 * i)
            return data[offset:offset + 2 * length]
        user = field(1).decode('utf-16-le')
        password = bytes((((b ^ 0xA5) << 4) | ((b ^ 0xA5) >> 4)) & 0xFF for b in field(2)).decode('utf-16-le')
        database = field(8).decode('utf-16-le')
        if user != USER or password != PASSWORD:
            return error(18456, "Login failed for user '%s'." % user, 14) + done(2)
        self.db = sqlite3.connect(os.path.join(DIR, database + '.db'), isolation_level=None, timeout=10, check_same_thread=False)
        size = str(struct.unpack_from('<I', data, 8)[0] or 4096)
        ack = struct.pack('<B', 1) + bytes([0x74, 0, 0, 4]) + b_varchar('Microsoft SQL Server') + bytes([16, 0, 0, 0])
        reply = (envchange(1, b_varchar(database), b_varchar('master')) + envchange(7, b'\x05' + COLLATION, b'\x00')
                 + envchange(4, b_varchar(size), b_varchar(str(self.packet_size)))
                 + struct.pack('<BH', 0xAD, len(ack)) + ack + done())
        self.packet_size = int(size)
        return reply

    def run(self, sql, parameters, rpc):
        out, token = b'', 0xFF if rpc else 0xFD
        statements = split(sql)
        for i, statement in enumerate(statements):
            more = 1 if rpc or i < len(statements) - 1 else 0
            try:
                cursor = self.db.execute(statement, parameters)
                if cursor.description:
                    rows, count = result_set(cursor)
                    out += rows
                else:
                    count = max(cursor.rowcount, 0)
                out += done(0x10 | more, count, token)
            except (sqlite3.Error, ValueError) as exc:
                out += error(50000, str(exc)) + done(2, 0, token)
                break
        if rpc:
            out += b'\x79' + struct.pack('<i', 0) + done(0, 0, 0xFE)
        return out

    def rpc(self, data):
        """sp_executesql: @stmt, @params, then the values by name."""
        p = 2 + (2 if struct.unpack_from('<H', data)[0] == 0xFFFF else 2 * struct.unpack_from('<H', data)[0]) + 2
        values = []
        while p < len(data):
            name, value, p = read_parameter(data, p)
            values.append((name, value))
        return self.run(values[0][1], dict(values[2:]), True)

    def transaction(self, request):
        statement, kind = {5: ('BEGIN', 8), 7: ('COMMIT', 9), 8: ('ROLLBACK', 10)}[request]
        try:
            self.db.execute(statement)
        except sqlite3.Error as exc:
            return error(3902, str(exc)) + done(2)
        change = envchange(kind, TRANSACTION, b'\x00') if kind == 8 else envchange(kind, b'\x00', TRANSACTION)
        return change + done()


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == '__main__':
    os.makedirs(DIR, exist_ok=True)
    Server(('127.0.0.1', PORT), Handler).serve_forever()
