#!/usr/bin/env python3
# Stand-in for the central SQL Server database (Microsoft SQL Server over TDS).
# It speaks just enough of the TDS protocol (MS-TDS 7.4, no encryption) for Mono's
# System.Data.SqlClient and keeps the data in SQLite, one file per database name,
# so the agent can be run and tested on a machine without SQL Server.
# The tables are created from the T-SQL schema file (src/CentralDb.sql).
#
#   python3 stubs/sqlserver.py --port 14330 --user sa --password Secret1 \
#       --schema src/CentralDb.sql --data /tmp/sqlserver-stand-in

import argparse
import datetime
import itertools
import os
import re
import socketserver
import sqlite3
import struct
import threading
import traceback
import uuid

# TDS packet types and DONE status bits
SQL_BATCH, RPC, REPLY, ATTENTION, LOGIN7, PRELOGIN = 1, 3, 4, 6, 16, 18
DONE_MORE, DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x01, 0x02, 0x10, 0x20
CURCMD = {'SELECT': 0xC1, 'INSERT': 0xC3, 'DELETE': 0xC4, 'UPDATE': 0xC5}
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # SQL_Latin1_General_CP1_CI_AS
SERVER_VERSION = bytes([15, 0, 0x07, 0xD0])         # 15.0.2000 (SQL Server 2019)

# ---------------------------------------------------------------- T-SQL -> SQLite

TOKEN = re.compile(r"""
    (?P<str>[Nn]?'[^']*(?:''[^']*)*'?)    # string literal; an N prefix is dropped
  | (?P<comment>--[^\n]*|/\*.*?\*/)
  | (?P<quoted>\[[^\]]*\]?|"[^"]*"?)      # [name] and "name" stay as they are
  | (?P<word>[\w@#$]+)
  | (?P<other>.)""", re.S | re.X)
STATEMENT_START = {'SELECT', 'INSERT', 'UPDATE', 'DELETE', 'CREATE', 'DROP', 'ALTER',
                   'SET', 'DECLARE', 'TRUNCATE'}
NO_SPLIT_AFTER = {'UNION', 'ALL', 'EXCEPT', 'INTERSECT', 'AS', 'ON', 'FOR'}


def starts_statement(word, words):
    """Does keyword `word` at top level begin a new statement after `words`?"""
    if words[-1] in NO_SPLIT_AFTER:
        return False
    if word == 'SELECT' and words[0] == 'INSERT':   # INSERT INTO t (...) SELECT ...
        return 'VALUES' in words or 'SELECT' in words
    if word == 'SET' and words[0] == 'UPDATE':      # UPDATE t SET ...
        return 'SET' in words
    return True


def ddl(stmt):
    stmt = re.sub(r'\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+PRIMARY\s+KEY\b',
                  'INTEGER PRIMARY KEY AUTOINCREMENT', stmt, flags=re.I)
    return re.sub(r'\(\s*MAX\s*\)', '', stmt, flags=re.I)


def split_sql(text):
    """Split a T-SQL batch into statements SQLite accepts."""
    stmts, cur, words, depth = [], [], [], 0

    def flush():
        s = ''.join(cur).strip()
        if s and words and words[0] == 'DELETE' and words[1:2] != ['FROM']:
            s = re.sub(r'^DELETE\b', 'DELETE FROM', s, flags=re.I)
        if s and words and words[0] == 'CREATE':
            s = ddl(s)
        if s:
            stmts.append(s)
        cur.clear()
        words.clear()

    for m in TOKEN.finditer(text):
        kind, tok = m.lastgroup, m.group()
        if kind == 'str':
            tok = tok.lstrip('Nn')
        elif kind == 'comment':
            tok = ' '
        elif kind == 'word' and depth == 0:
            up = tok.upper()
            if up in STATEMENT_START and words and starts_statement(up, words):
                flush()
            words.append(up)
        elif tok == ';' and depth == 0:
            flush()
            continue
        elif tok == '(':
            depth += 1
        elif tok == ')':
            depth = max(depth - 1, 0)
        cur.append(tok)
    flush()
    return stmts


# ---------------------------------------------------------------- TDS tokens

def b_varchar(s):
    b = s.encode('utf-16-le', 'surrogatepass')[:510]
    return bytes([len(b) // 2]) + b


def us_varchar(s):
    b = s.encode('utf-16-le', 'surrogatepass')[:131070]
    return struct.pack('<H', len(b) // 2) + b


def with_length(token, body):
    return bytes([token]) + struct.pack('<H', len(body)) + body


def env_change(kind, new, old):
    return with_length(0xE3, bytes([kind]) + new + old)


def error_token(number, message, cls=16):
    return with_length(0xAA, struct.pack('<iBB', number, 1, cls) + us_varchar(message)
                       + b_varchar('STANDIN') + b_varchar('') + struct.pack('<i', 1))


def done_token(status, curcmd=0, count=0, token=0xFD):
    return struct.pack('<BHHQ', token, status, curcmd, count)


def prelogin_reply():
    options = [(0, SERVER_VERSION + b'\0\0'),   # VERSION
               (1, b'\x02'),                    # ENCRYPTION: ENCRYPT_NOT_SUP
               (2, b'\x00'),                    # INSTOPT
               (3, b''),                        # THREADID
               (4, b'\x00')]                    # MARS off
    head, data = b'', b''
    for option, value in options:
        head += struct.pack('>BHH', option, 5 * len(options) + 1 + len(data), len(value))
        data += value
    return head + b'\xff' + data


def result_set(description, rows):
    """COLMETADATA and ROW tokens; column types are taken from the values."""
    out = bytearray(b'\x81' + struct.pack('<H', len(description)))
    kinds = []
    for i, col in enumerate(description):
        types = {type(r[i]) for r in rows if r[i] is not None}
        if types and types <= {int}:
            kind, type_info = 'int', b'\x26\x08'                      # INTN(8) = bigint
        elif types and types <= {int, float}:
            kind, type_info = 'float', b'\x6d\x08'                    # FLTN(8) = float
        elif any(len(str(r[i]).encode('utf-16-le', 'surrogatepass')) > 8000
                 for r in rows if r[i] is not None):
            kind, type_info = 'max', b'\xe7\xff\xff' + COLLATION      # NVARCHAR(MAX), PLP
        else:
            kind, type_info = 'str', b'\xe7\x40\x1f' + COLLATION      # NVARCHAR(4000)
        kinds.append(kind)
        out += struct.pack('<IH', 0, 1) + type_info + b_varchar(col[0] or '')
    null = {'int': b'\0', 'float': b'\0', 'str': b'\xff\xff', 'max': b'\xff' * 8}
    for row in rows:
        out.append(0xD1)
        for kind, v in zip(kinds, row):
            if v is None:
                out += null[kind]
            elif kind == 'int':
                out += b'\x08' + struct.pack('<q', v)
            elif kind == 'float':
                out += b'\x08' + struct.pack('<d', v)
            else:
                b = str(v).encode('utf-16-le', 'surrogatepass')
                if kind == 'str':
                    out += struct.pack('<H', len(b)) + b
                else:
                    out += struct.pack('<Q', len(b)) + (struct.pack('<I', len(b)) + b if b else b'') + b'\0\0\0\0'
    return bytes(out)


# ---------------------------------------------------------------- RPC parameters

class Reader:
    def __init__(self, data, pos):
        self.data, self.pos = data, pos

    def take(self, n):
        if self.pos + n > len(self.data):
            raise ValueError('truncated TDS message')
        self.pos += n
        return self.data[self.pos - n:self.pos]

    def int(self, size, fmt):
        return struct.unpack('<' + fmt, self.take(size))[0]

    def param(self):
        """One RPC parameter: (name, value converted for SQLite)."""
        name = self.take(self.int(1, 'B') * 2).decode('utf-16-le')
        self.take(1)                                       # status flags
        t = self.int(1, 'B')
        if t in (0xE7, 0xEF, 0xA7, 0xAF, 0xA5, 0xAD):      # n/var/char, var/binary
            maxlen = self.int(2, 'H')
            if t not in (0xA5, 0xAD):
                self.take(5)                               # collation
            if maxlen == 0xFFFF:                           # PLP (max) value
                if self.int(8, 'Q') == 0xFFFFFFFFFFFFFFFF:
                    return name, None
                chunks = []
                while True:
                    n = self.int(4, 'I')
                    if not n:
                        break
                    chunks.append(self.take(n))
                raw = b''.join(chunks)
            else:
                n = self.int(2, 'H')
                if n == 0xFFFF:
                    return name, None
                raw = self.take(n)
            if t in (0xE7, 0xEF):
                return name, raw.decode('utf-16-le', 'surrogatepass')
            return name, raw.decode('cp1252', 'replace') if t in (0xA7, 0xAF) else raw
        scale = 0
        if t in (0x26, 0x68, 0x6D, 0x6F, 0x24):            # INTN BITN FLTN DATETIMN GUID
            self.take(1)
        elif t in (0x6A, 0x6C):                            # DECIMALN NUMERICN
            scale = self.take(3)[2]
        elif t == 0x2A:                                    # DATETIME2N
            scale = self.int(1, 'B')
        else:
            raise ValueError('unsupported parameter type 0x%02X' % t)
        n = self.int(1, 'B')
        if n == 0:
            return name, None
        b = self.take(n)
        if t in (0x26, 0x68):
            return name, int.from_bytes(b, 'little', signed=n > 1)
        if t == 0x6D:
            return name, struct.unpack('<f' if n == 4 else '<d', b)[0]
        if t == 0x24:
            return name, str(uuid.UUID(bytes_le=b)).upper()
        if t in (0x6A, 0x6C):
            v = int.from_bytes(b[1:], 'little') * (1 if b[0] else -1)
            return name, v if scale == 0 else v / 10 ** scale
        if t == 0x6F:
            if n == 4:
                days, minutes = struct.unpack('<HH', b)
                delta = datetime.timedelta(days=days, minutes=minutes)
            else:
                days, ticks = struct.unpack('<iI', b)
                delta = datetime.timedelta(days=days, milliseconds=round(ticks * 10 / 3))
            return name, sql_time(datetime.datetime(1900, 1, 1) + delta)
        time = int.from_bytes(b[:-3], 'little') * 10 ** 6 // 10 ** scale
        days = int.from_bytes(b[-3:], 'little')
        return name, sql_time(datetime.datetime(1, 1, 1) + datetime.timedelta(days=days, microseconds=time))


def sql_time(dt):
    return dt.isoformat(' ', 'milliseconds' if dt.microsecond else 'seconds')


# ---------------------------------------------------------------- server

class Session(socketserver.BaseRequestHandler):
    spids = itertools.count(51)
    create_lock = threading.Lock()

    def handle(self):
        self.spid, self.packet_size, self.db = next(self.spids), 4096, None
        try:
            while True:
                message = self.read_message()
                if message is None:
                    break
                ptype, data = message
                if ptype == PRELOGIN and self.db is None:
                    self.send(prelogin_reply())
                elif ptype == LOGIN7 and self.db is None:
                    if not self.login(data):
                        break
                elif self.db is None:
                    break
                elif ptype == ATTENTION:
                    self.send(done_token(DONE_ATTN))
                elif ptype in (SQL_BATCH, RPC):
                    try:
                        self.send(self.batch(data) if ptype == SQL_BATCH else self.rpc(data))
                    except Exception as e:
                        self.send(error_token(50000, str(e)) + done_token(DONE_ERROR))
                else:
                    self.send(error_token(50000, 'Unsupported TDS packet type %d' % ptype)
                              + done_token(DONE_ERROR))
        except OSError:
            pass
        except Exception:
            traceback.print_exc()
        finally:
            if self.db:
                self.db.close()

    def read_exact(self, n):
        buf = b''
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                return None
            buf += chunk
        return buf

    def read_message(self):
        """(packet type, data) of one message (the packets up to End Of Message)."""
        parts, ptype = [], None
        while True:
            header = self.read_exact(8)
            if header is None:
                return None
            t, status, length = struct.unpack('>BBH', header[:4])
            body = self.read_exact(length - 8)
            if body is None:
                return None
            ptype = t if ptype is None else ptype   # status 0x08/0x10 (reset connection): accepted
            parts.append(body)
            if status & 0x01:
                return ptype, b''.join(parts)

    def send(self, payload):
        size = self.packet_size - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b'']
        out = bytearray()
        for i, chunk in enumerate(chunks):
            status = 1 if i == len(chunks) - 1 else 0
            out += struct.pack('>BBHHBB', REPLY, status, len(chunk) + 8, self.spid, (i + 1) % 256, 0) + chunk
        self.request.sendall(out)

    def login(self, data):
        tds_version, packet_size = struct.unpack_from('<II', data, 4)

        def field(i):   # HostName, UserName, Password, AppName, ServerName, Extension, CltIntName, Language, Database
            offset, chars = struct.unpack_from('<HH', data, 36 + 4 * i)
            return data[offset:offset + 2 * chars]
        user = field(1).decode('utf-16-le')
        password = bytes((((b ^ 0xA5) & 0x0F) << 4) | ((b ^ 0xA5) >> 4) for b in field(2)).decode('utf-16-le')
        database = field(8).decode('utf-16-le') or 'master'
        if user != config.user or password != config.password:
            self.send(error_token(18456, "Login failed for user '%s'." % user, 14) + done_token(DONE_ERROR))
            return False
        try:
            self.db = self.open_database(database)
        except Exception as e:
            self.send(error_token(4060, 'Cannot open database "%s" requested by the login. %s' % (database, e), 11)
                      + done_token(DONE_ERROR))
            return False
        size = min(max(packet_size, 512), 32767) if packet_size else 4096
        loginack = (b'\x01' + struct.pack('>I', tds_version) + b_varchar('Microsoft SQL Server')
                    + SERVER_VERSION)
        self.send(env_change(1, b_varchar(database), b_varchar('master'))
                  + env_change(2, b_varchar('us_english'), b_varchar(''))
                  + env_change(7, bytes([len(COLLATION)]) + COLLATION, b'\0')
                  + env_change(4, b_varchar(str(size)), b_varchar('4096'))
                  + with_length(0xAD, loginack) + done_token(0))
        self.packet_size = size
        return True

    def open_database(self, name):
        if not re.fullmatch(r'\w[\w.-]*', name):
            raise ValueError('Invalid database name.')
        db = sqlite3.connect(os.path.join(config.data, name + '.db'), timeout=30, isolation_level=None)
        with self.create_lock:
            if db.execute('SELECT COUNT(*) FROM sqlite_master').fetchone()[0] == 0:
                db.execute('PRAGMA journal_mode=WAL')
                create_schema(db)
        db.execute('PRAGMA synchronous=NORMAL')
        return db

    def batch(self, data):
        headers = struct.unpack_from('<I', data)[0]   # skip ALL_HEADERS
        return self.run(data[headers:].decode('utf-16-le', 'surrogatepass'), {}, False)

    def rpc(self, data):
        r = Reader(data, struct.unpack_from('<I', data)[0])
        n = r.int(2, 'H')
        proc = r.int(2, 'H') if n == 0xFFFF else r.take(2 * n).decode('utf-16-le')
        r.take(2)                                            # option flags
        params = []
        while r.pos < len(data):
            params.append(r.param())
        if proc != 10 and str(proc).replace('[', '').replace(']', '').split('.')[-1].lower() != 'sp_executesql':
            raise ValueError("Could not find stored procedure '%s'." % proc)
        values = {name.lstrip('@'): value for name, value in params[2:]}
        return self.run(params[0][1] if params else '', values, True)

    def run(self, text, params, in_proc):
        """Run the statements of a batch; the reply tokens ending with DONE (or DONEPROC)."""
        results = []   # (tokens, DONE status, curcmd, row count)
        for stmt in split_sql(text):
            kind = re.match(r'\w*', stmt).group().upper()
            if kind == 'SET':                                # session options: ignored
                results.append((b'', 0, 0, 0))
                continue
            try:
                cur = self.db.execute(stmt, params)
                if cur.description:
                    rows = cur.fetchall()
                    results.append((result_set(cur.description, rows), DONE_COUNT, CURCMD['SELECT'], len(rows)))
                else:
                    curcmd = CURCMD.get(kind, 0)
                    results.append((b'', DONE_COUNT if curcmd else 0, curcmd, max(cur.rowcount, 0)))
            except Exception as e:
                results.append((error_token(50000, str(e)), DONE_ERROR, 0, 0))
                break
        results = results or [(b'', 0, 0, 0)]
        out = bytearray()
        for i, (tokens, status, curcmd, count) in enumerate(results):
            more = in_proc or i < len(results) - 1
            out += tokens + done_token(status | (DONE_MORE if more else 0), curcmd, count, 0xFF if in_proc else 0xFD)
        if in_proc:   # RETURNSTATUS and DONEPROC
            out += b'\x79' + struct.pack('<i', 0) + done_token(results[-1][1] & DONE_ERROR, 0, 0, 0xFE)
        return bytes(out)


def create_schema(db):
    db.execute('BEGIN')
    for stmt in split_sql(config.schema_text):
        db.execute(stmt)
    db.execute('COMMIT')


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == '__main__':
    here = os.path.dirname(os.path.abspath(__file__))
    parser = argparse.ArgumentParser(description='SQL Server (TDS) stand-in keeping its data in SQLite.')
    parser.add_argument('--port', type=int, default=14330)
    parser.add_argument('--user', default='sa')
    parser.add_argument('--password', required=True)
    parser.add_argument('--schema', default=os.path.join(here, '..', 'src', 'CentralDb.sql'))
    parser.add_argument('--data', default='/tmp/sqlserver-stand-in', help='folder for the <database>.db files')
    config = parser.parse_args()
    with open(config.schema, encoding='utf-8-sig') as f:
        config.schema_text = f.read()
    create_schema(sqlite3.connect(':memory:', isolation_level=None))   # fail early on a bad schema
    os.makedirs(config.data, exist_ok=True)
    with Server(('127.0.0.1', config.port), Session) as server:
        print('SQL Server stand-in listening on 127.0.0.1:%d, data in %s' % (config.port, config.data), flush=True)
        try:
            server.serve_forever()
        except KeyboardInterrupt:
            pass
