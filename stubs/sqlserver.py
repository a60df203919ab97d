#!/usr/bin/env python3
"""Stand-in for SQL Server, the outlet database, which no package serves: a TDS 7.4 listener on 127.0.0.1
that System.Data.SqlClient connects to unchanged, executing the T-SQL the service sends on SQLite.

Usage: sqlserver.py PORT DATABASE_FILE SCHEMA_SQL [SCRIPT_SQL ...]
A new database file gets the schema and the scripts (batches split on GO); CREATE PROCEDURE batches stand for
the procedures that this stand-in carries out itself (PROCEDURES below)."""
import datetime, decimal, os, re, socketserver, sqlite3, struct, sys

TYPE_IDS = {'image': 34, 'text': 35, 'date': 40, 'tinyint': 48, 'smallint': 52, 'int': 56, 'datetime': 61,
            'float': 62, 'ntext': 99, 'bit': 104, 'decimal': 106, 'numeric': 108, 'bigint': 127, 'varchar': 167,
            'char': 175, 'rowversion': 189, 'timestamp': 189, 'nvarchar': 231, 'nchar': 239}
TYPE_NAMES = {v: k for k, v in TYPE_IDS.items()}
INT_SIZES = {'tinyint': 1, 'smallint': 2, 'int': 4, 'bigint': 8, 'timestamp': 8, 'rowversion': 8}
NUMERIC_TYPES = ('tinyint', 'smallint', 'int', 'bigint', 'decimal', 'numeric', 'float', 'real', 'money')
COLLATION = b'\x09\x04\xd0\x00\x34'  # SQL_Latin1_General_CP1_CI_AS
STRING = r"'(?:[^']|'')*'"
SYS_COLUMNS = """create view if not exists sys_columns as select p.name as name, m.rowid as object_id,
  p.cid + 1 as column_id, type_id(p.type) as system_type_id, lower(p.type) like '%identity%' as is_identity
  from sqlite_master m join pragma_table_info(m.name) p where m.type = 'table'"""


def base_type(declared):
    match = re.match(r'\s*(\w+)', declared or '')
    return match.group(1).lower() if match else ''


def translate(sql):
    """T-SQL that the service sends, as SQLite reads it"""
    sql = re.sub(r'(?i)\bwith\s*\(\s*nolock\s*\)', '', sql)
    sql = re.sub(r'(?i)\bisnull\s*\(', 'ifnull(', sql)
    sql = re.sub(r'(?i)\bsys\.columns\b', 'sys_columns', sql)
    sql = re.sub(r"(?i)\bobject_id\s*\(\s*'(?:dbo\.)?([^']*)'\s*\)",
                 r"(select rowid from sqlite_master where type='table' and name='\1' collate nocase)", sql)
    sql = re.sub(r'(%s)\s*\+' % STRING, r'\1 ||', sql)
    sql = re.sub(r'\+\s*(%s)' % STRING, r'|| \1', sql)
    sql = re.sub(r"(?is)\bstuff\s*\(\s*\(\s*select\s+distinct\s+(.*?)\s+(from\s.*?)\s+for\s+xml\s+path\s*\(\s*''\s*\)"
                 r"\s*\)\s*,\s*1\s*,\s*1\s*,\s*''\s*\)", r"(select substr(group_concat(v, ''), 2) from "
                 r"(select distinct \1 as v \2))", sql)
    top = re.match(r'(?is)\s*select\s+top\s+(\d+)\s+(.*?)[\s;]*$', sql)
    if top:
        sql = 'select %s limit %s' % (top.group(2), top.group(1))
    if re.match(r'(?is)\s*create\s+table', sql):
        # text compares case-insensitively, as with SQL Server's default collation
        sql = re.sub(r'(?i)\b(n?(?:var)?char|n?text)\b(\s*\(\s*\d+\s*\))?(\s*\(\s*max\s*\))?',
                     lambda m: m.group(1) + (m.group(2) or '') + ' collate nocase', sql)
    return sql


def split(sql):
    statements, current = [], ''
    for part in sql.split(';'):
        current += part
        if sqlite3.complete_statement(current + ';'):
            statements.append(current)
            current = ''
        else:
            current += ';'
    return [s for s in statements + [current] if s.strip()]


def arguments(text, params):
    values = []
    for arg in re.findall(r"%s|[^,\s]+" % STRING, text):
        if arg.startswith('@'):
            values.append(params[arg[1:]])
        elif arg.startswith("'"):
            values.append(arg[1:-1].replace("''", "'"))
        else:
            values.append(decimal.Decimal(arg) if '.' in arg else int(arg))
    return values


def usp_hq_outlet_datasync_setting(session, args):
    session.db.execute('delete from hq_outlet_datasync_setting')
    session.db.execute('insert into hq_outlet_datasync_setting (hods_id, hods_crm_customer_id, hods_base_url, '
                       'hods_interval_hour, hods_interval_minute, hods_interval_seconds, '
                       'hods_datasync_max_records_count, hods_active) values (?, ?, ?, ?, ?, ?, ?, ?)', args)
    return []


def usp_get_field_value_collection_with_comma(session, args):
    values = [str(row[0]) for row in session.db.execute(translate('select %s %s' % tuple(args)))]
    return [(['value'], ['nvarchar'], [(','.join(values) if values else None,)])]


def usp_table_constraint_list(session, args):
    rows = []
    for (table,) in session.db.execute("select name from sqlite_master where type = 'table' order by name").fetchall():
        keys = sorted((c[5], c[1]) for c in session.db.execute('pragma table_info("%s")' % table) if c[5])
        if keys:
            rows.append(('Primary key', table, ','.join(name for _, name in keys)))
    return [(['constraint_type', 'table_view', 'details'], ['nvarchar'] * 3, rows)]


PROCEDURES = {f.__name__: f for f in (usp_hq_outlet_datasync_setting, usp_get_field_value_collection_with_comma,
                                      usp_table_constraint_list)}


def add_triggers(db, table):
    """rowversion, identity and text-into-typed-column conversions, as SQL Server does them"""
    columns = db.execute('select name, type from pragma_table_info(?)', (table,)).fetchall()
    sets, bump = [], ''
    for name, declared in columns:
        kind, column = base_type(declared), '"%s"' % name
        if kind in ('timestamp', 'rowversion'):
            bump = 'update _rowversion set v = v + 1;'
            sets.append('%s = (select v from _rowversion)' % column)
        elif 'identity' in declared.lower():
            sets.append('%s = ifnull(%s, (select ifnull(max(%s), 0) + 1 from "%s"))' % (column, column, column, table))
        elif kind in ('bit', 'datetime') or kind in NUMERIC_TYPES:
            converted = {'bit': "lower(trim({0})) in ('true', '1')",
                         'datetime': "case when trim({0}) = '' then '1900-01-01 00:00:00' else {0} end"}
            expression = converted.get(kind, 'cast({0} as numeric)').format(column)
            sets.append("%s = case when typeof(%s) = 'text' then %s else %s end" % (column, column, expression, column))
    for event in ('insert', 'update') if sets else ():
        db.execute('create trigger "%s_%s" after %s on "%s" begin %s update "%s" set %s where rowid = new.rowid; end'
                   % (table, event, event, table, bump, table, ', '.join(sets)))


# ---- TDS encoding ----
def bvarchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def usvarchar(text):
    return struct.pack('<H', len(text)) + text.encode('utf-16-le')


def envchange(kind, new, old):
    return b'\xe3' + struct.pack('<HB', 1 + len(new) + len(old), kind) + new + old


def done(status, count=0):
    return b'\xfd' + struct.pack('<HHQ', status, 0, count)


def error(message):
    body = struct.pack('<iBB', 50000, 1, 16) + usvarchar(message) + bvarchar('outlet') + bvarchar('') + b'\x01\0\0\0'
    return b'\xaa' + struct.pack('<H', len(body)) + body + done(0x02)


def to_datetime(value):
    return datetime.datetime.fromisoformat(str(value).strip().replace('T', ' '))


def encode_datetime(value):
    value = to_datetime(value)
    ticks = round((value - value.replace(hour=0, minute=0, second=0, microsecond=0)).total_seconds() * 300)
    return b'\x08' + struct.pack('<iI', (value - datetime.datetime(1900, 1, 1)).days, ticks)


def encode_decimal(value, scale):
    number = int(decimal.Decimal(str(value)).scaleb(scale).to_integral_value())
    return b'\x11' + bytes([number >= 0]) + abs(number).to_bytes(16, 'little')


def encode_text(value):
    data = str(value).encode('utf-16-le')
    return struct.pack('<QI', len(data), len(data)) + data + b'\0\0\0\0' if data else b'\0' * 12


def column(declared, values):
    """TYPE_INFO of a result column and the encoder of its values"""
    kind = base_type(declared)
    if not kind:
        sample = next((v for v in values if v is not None), '')
        kind = 'bigint' if isinstance(sample, int) else 'float' if isinstance(sample, float) else 'nvarchar'
    if kind == 'bit':
        return b'\x68\x01', lambda v: b'\x01' + bytes([int(v) != 0])
    if kind in INT_SIZES:
        size = INT_SIZES[kind]
        return bytes([0x26, size]), lambda v: bytes([size]) + int(v).to_bytes(size, 'little', signed=size > 1)
    if kind in ('decimal', 'numeric', 'money'):
        scale = int((re.findall(r',\s*(\d+)', declared) or [4 if kind == 'money' else 0])[0])
        return bytes([0x6a, 17, 38, scale]), lambda v: encode_decimal(v, scale)
    if kind in ('float', 'real'):
        return b'\x6d\x08', lambda v: b'\x08' + struct.pack('<d', float(v))
    if kind in ('datetime', 'date', 'smalldatetime'):
        return b'\x6f\x08', encode_datetime
    return b'\xe7\xff\xff' + COLLATION, encode_text


def result(names, declared, rows):
    columns = [column(d, [row[i] for row in rows]) for i, d in enumerate(declared)]
    out = b'\x81' + struct.pack('<H', len(columns))
    for name, (info, _) in zip(names, columns):
        out += struct.pack('<IH', 0, 1) + info + bvarchar(name)
    for row in rows:
        out += b'\xd1' + b''.join((b'\xff' * 8 if info[0] == 0xe7 else b'\0') if value is None else encode(value)
                                  for value, (info, encode) in zip(row, columns))
    return out + done(0x11, len(rows))


def read_value(data, pos):
    """one RPC parameter value: (value, next position)"""
    kind = data[pos]
    pos += 1
    if kind in (0xe7, 0xa7, 0xa5, 0xad):
        size = struct.unpack_from('<H', data, pos)[0]
        pos += 7 if kind in (0xe7, 0xa7) else 2
        if size == 0xffff:
            total = struct.unpack_from('<Q', data, pos)[0]
            pos += 8
            raw = None if total == 0xffffffffffffffff else b''
            while raw is not None:
                chunk = struct.unpack_from('<I', data, pos)[0]
                raw, pos = raw + data[pos + 4:pos + 4 + chunk], pos + 4 + chunk
                if not chunk:
                    break
        else:
            length = struct.unpack_from('<H', data, pos)[0]
            raw, pos = (None, pos + 2) if length == 0xffff else (data[pos + 2:pos + 2 + length], pos + 2 + length)
        if raw is None or kind in (0xa5, 0xad):
            return raw, pos
        return raw.decode('utf-16-le' if kind == 0xe7 else 'latin-1'), pos
    scale = data[pos + 2] if kind in (0x6a, 0x6c) else 0
    pos += 3 if kind in (0x6a, 0x6c) else 1
    length = data[pos]
    raw, pos = data[pos + 1:pos + 1 + length], pos + 1 + length
    if not length:
        return None, pos
    if kind == 0x26:
        return int.from_bytes(raw, 'little', signed=length > 1), pos
    if kind == 0x68:
        return raw[0], pos
    if kind == 0x6d:
        return struct.unpack('<d' if length == 8 else '<f', raw)[0], pos
    if kind == 0x6f:
        days, ticks = struct.unpack('<iI', raw)
        value = datetime.datetime(1900, 1, 1) + datetime.timedelta(days=days, milliseconds=round(ticks * 10 / 3))
        return value.isoformat(' ', 'milliseconds'), pos
    if kind in (0x6a, 0x6c):
        number = int.from_bytes(raw[1:], 'little')
        return str(decimal.Decimal(number if raw[0] else -number).scaleb(-scale)), pos
    raise ValueError('Parameter type 0x%02x is not supported.' % kind)


class Session:
    """one client connection: its own SQLite connection"""

    def __init__(self, path):
        self.db = sqlite3.connect(path, isolation_level=None, timeout=30, check_same_thread=False)
        self.db.create_function('type_id', 1, lambda declared: TYPE_IDS.get(base_type(declared)))
        self.db.create_function('type_name', 1, TYPE_NAMES.get)
        self.db.create_function('getdate', 0, lambda: datetime.datetime.now().isoformat(' ', 'milliseconds'))

    def run(self, statement, params):
        """tokens of one statement; raises on errors"""
        call = re.match(r'(?is)\s*(?:exec(?:ute)?\s+)?(?:dbo\.)?(\w+)(.*)$', statement)
        if call and call.group(1).lower() in PROCEDURES:
            sets = PROCEDURES[call.group(1).lower()](self, arguments(call.group(2), params))
            return b''.join(result(*s) for s in sets) or done(0x01)
        sql = translate(statement)
        declared = None
        if re.match(r'(?is)\s*select', sql) and not params:
            self.db.execute('create temp view _result as ' + sql)
            declared = [c[2] for c in self.db.execute('pragma temp.table_info(_result)')]
            self.db.execute('drop view temp._result')
        cursor = self.db.execute(sql, params)
        table = re.match(r'(?is)\s*create\s+table\s+(?:dbo\.)?"?(\w+)', sql)
        if table:
            add_triggers(self.db, table.group(1))
        if cursor.description is None:
            return done(0x11, max(cursor.rowcount, 0))
        rows = cursor.fetchall()
        return result([d[0] for d in cursor.description], declared or [''] * len(cursor.description), rows)

    def execute(self, sql, params):
        out = b''
        try:
            for statement in split(sql):
                out += self.run(statement, params)
        except Exception as ex:
            return out + error(str(ex))
        return out + done(0)


class Handler(socketserver.BaseRequestHandler):
    transaction = b'\x08\x01\0\0\0\0\0\0\0'

    def receive(self, size):
        data = b''
        while len(data) < size:
            chunk = self.request.recv(size - len(data))
            if not chunk:
                raise EOFError
            data += chunk
        return data

    def send(self, payload):
        chunks = [payload[i:i + 4088] for i in range(0, len(payload), 4088)] or [b'']
        for number, chunk in enumerate(chunks, 1):
            status = 1 if number == len(chunks) else 0
            self.request.sendall(struct.pack('>BBHHBB', 4, status, len(chunk) + 8, 0, number % 256, 0) + chunk)

    def handle(self):
        session = Session(self.server.path)
        try:
            while True:
                kind, data, status = None, b'', 0
                while not status & 1:
                    kind, status, length = struct.unpack('>BBH', self.receive(8)[:4])
                    data += self.receive(length - 8)
                self.send(self.answer(session, kind, data))
        except (EOFError, ConnectionError):
            pass
        finally:
            session.db.close()

    def answer(self, session, kind, data):
        if kind == 0x12:  # PRELOGIN: version, no encryption, instance, thread id, no MARS
            options = [(0, b'\x0f\x00\x07\xd0\x00\x00'), (1, b'\x02'), (2, b'\x00'), (3, b''), (4, b'\x00')]
            head, body = b'', b''
            for token, value in options:
                head += struct.pack('>BHH', token, len(options) * 5 + 1 + len(body), len(value))
                body += value
            return head + b'\xff' + body
        if kind == 0x10:  # LOGIN7
            ack = b'\x01\x74\x00\x00\x04' + bvarchar('Microsoft SQL Server') + b'\x0f\x00\x07\xd0'
            return (envchange(1, bvarchar('outlet'), bvarchar('master')) + envchange(7, b'\x05' + COLLATION, b'\0')
                    + b'\xad' + struct.pack('<H', len(ack)) + ack
                    + envchange(4, bvarchar('4096'), bvarchar('4096')) + done(0))
        if kind == 0x06:  # attention
            return done(0x20)
        data = data[struct.unpack_from('<I', data)[0]:]  # ALL_HEADERS
        if kind == 0x01:  # SQL batch
            return session.execute(data.decode('utf-16-le'), {})
        if kind == 0x03:  # RPC: sp_executesql
            name_length = struct.unpack_from('<H', data)[0]
            pos = 6 if name_length == 0xffff else 4 + 2 * name_length
            params = []
            while pos < len(data):
                name = data[pos + 1:pos + 1 + 2 * data[pos]].decode('utf-16-le')
                value, pos = read_value(data, pos + 2 + 2 * data[pos])
                params.append((name.lstrip('@'), value))
            return session.execute(params[0][1], dict(params[2:]))
        if kind == 0x0e:  # transaction manager: 5 begin, 7 commit, 8 rollback
            request = struct.unpack_from('<H', data)[0]
            try:
                session.db.execute({5: 'begin', 7: 'commit', 8: 'rollback'}[request])
            except sqlite3.Error as ex:
                return error(str(ex))
            if request == 5:
                return envchange(8, self.transaction, b'\0') + done(0)
            return envchange(request + 2, b'\0', self.transaction) + done(0)
        return error('Packet type %d is not supported.' % kind)


def load(session, path):
    with open(path, encoding='utf-8-sig') as script:
        for batch in re.split(r'(?im)^\s*go\s*$', script.read()):
            if batch.strip() and not re.match(r'(?is)(\s*--[^\n]*)*\s*create\s+proc', batch):
                for statement in split(batch):
                    session.run(statement, {})


def main():
    port, path, scripts = int(sys.argv[1]), sys.argv[2], sys.argv[3:]
    new = not os.path.exists(path)
    session = Session(path)
    session.db.execute('create table if not exists _rowversion (v bigint)')
    session.db.execute('insert into _rowversion select 2000 where not exists (select 1 from _rowversion)')
    session.db.execute(SYS_COLUMNS)
    for script in scripts if new else ():
        load(session, script)
    session.db.close()
    server = socketserver.ThreadingTCPServer(('127.0.0.1', port), Handler, bind_and_activate=False)
    server.daemon_threads = server.allow_reuse_address = True
    server.path = path
    server.server_bind()
    server.server_activate()
    print('SQL Server stand-in listening on 127.0.0.1:%d, database %s' % (port, path), flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
