#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, used by the tests and the local start.

Speaks the subset of TDS 7.4 that System.Data.SqlClient (Mono 6.8) uses over plain TCP (no TLS):
PRELOGIN, LOGIN7, SQL batches, RPC sp_executesql and transaction-manager requests.  The T-SQL
statements are translated to SQLite and run on one SQLite file per database (DIR/<name>.db).

  python3 stubs/sqlserver/server.py --host 127.0.0.1 --port 0 --data DIR [--load DBNAME FILE ...]

Prints "PORT <n>" as its first stdout line, then serves until SIGTERM/SIGINT.  --port 0 picks a
free port; --load runs T-SQL scripts (GO-separated) into DBNAME before serving.

Model: all sessions on one database share one autocommit SQLite connection, so reads see other
sessions' uncommitted writes (like With (NoLock)).  Only one session at a time owns a transaction;
another session's BEGIN waits up to 30 s.  Statements of other sessions run on the shared connection
even while a transaction is open (they are rolled back with it).  Text compares case-insensitively
and ignores trailing spaces (collation SQLCI on character columns, literals and parameters).
Result column types come from the values: integers -> bigint, numbers -> float, bytes ->
varbinary(max), 'YYYY-MM-DD HH:MM:SS.fff' text -> datetime, anything else -> nvarchar.
Limits: '+' becomes '||' only next to a string literal/parameter, Convert(varchar..) or another
'||'; no stored procedures, IF (except IF ... DROP), DECLARE, temp tables or output parameters.
"""
import argparse, datetime, os, re, signal, socket, socketserver, sqlite3, struct, sys, threading, uuid

COLLATION = bytes.fromhex('0904d00034')  # Latin1_General_CI_AS, code page 1252
PKT = 8000
TX_WAIT = 30.0

# === SQLite side: one shared connection per database ===

def _ci(s):
    return s.rstrip().lower()

def sqlci(a, b):
    a, b = _ci(a), _ci(b)
    return (a > b) - (a < b)

def charindex(find, search, start=1):
    if find is None or search is None:
        return None
    return str(search).lower().find(str(find).lower(), max(int(start or 1), 1) - 1) + 1

def getdate():
    return datetime.datetime.now().strftime('%Y-%m-%d %H:%M:%S.%f')[:23]

def sql_len(x):
    return None if x is None else len(str(x).rstrip())


class Database:
    def __init__(self, path):
        self.conn = sqlite3.connect(path, check_same_thread=False, isolation_level=None)
        self.conn.execute('PRAGMA synchronous=OFF')
        self.conn.create_collation('SQLCI', sqlci)
        self.conn.create_function('charindex', -1, charindex)
        self.conn.create_function('getdate', 0, getdate)
        self.conn.create_function('len', 1, sql_len)
        self.lock = threading.RLock()
        self.cond = threading.Condition(self.lock)
        self.owner = None        # session owning the open transaction
        self.txid = 0

    def begin(self, sess):
        with self.cond:
            if self.owner is sess:
                return self.txid
            if not self.cond.wait_for(lambda: self.owner is None, TX_WAIT):
                raise SqlError('Lock request time out period exceeded.', 1222)
            self.conn.execute('BEGIN')
            self.owner = sess
            self.txid += 1
            return self.txid

    def end(self, sess, commit):
        with self.cond:
            if self.owner is not sess:
                return self.txid
            try:
                self.conn.execute('COMMIT' if commit else 'ROLLBACK')
            finally:
                if not self.conn.in_transaction:
                    self.owner = None
                    self.cond.notify_all()
            return self.txid


DATABASES = {}
DB_LOCK = threading.Lock()
DATA_DIR = '.'

def get_db(name):
    """Database names are case-insensitive; the file keeps the spelling that created it."""
    name = re.sub(r'[^A-Za-z0-9_.-]', '_', name or 'master') or 'master'
    with DB_LOCK:
        if name.lower() not in DATABASES:
            files = [f for f in os.listdir(DATA_DIR) if f.lower() == name.lower() + '.db']
            path = os.path.join(DATA_DIR, files[0] if files else name + '.db')
            DATABASES[name.lower()] = Database(path)
        return DATABASES[name.lower()]


class SqlError(Exception):
    def __init__(self, msg, number=50000):
        super().__init__(msg)
        self.number = number

# === T-SQL -> SQLite translation ===

TOKEN_RE = re.compile(r"""
   (?P<ws>\s+)
 | (?P<comment>--[^\n]*|/\*.*?\*/)
 | (?P<str>[Nn]?'(?:[^']|'')*')
 | (?P<qid>\[[^\]]*\]|"[^"]*")
 | (?P<var>@@?\w+)
 | (?P<num>\d+(?:\.\d*)?(?:[eE][-+]?\d+)?|\.\d+)
 | (?P<id>[^\W\d]\w*|\#\w+)
 | (?P<op><>|!=|<=|>=|\|\||.)
""", re.S | re.X)


class Tok:
    __slots__ = ('kind', 'text', 'nl')
    def __init__(self, kind, text, nl=False):
        self.kind, self.text, self.nl = kind, text, nl
    def __repr__(self):
        return self.text
    @property
    def up(self):
        return self.text.upper() if self.kind == 'id' else None


def tokenize(sql):
    toks, nl = [], True
    for m in TOKEN_RE.finditer(sql):
        kind, text = m.lastgroup, m.group()
        if kind in ('ws', 'comment'):
            if '\n' in text or kind == 'comment' and text.startswith('--'):
                nl = True
            continue
        if kind == 'str':
            text = text.lstrip('Nn')
        elif kind == 'qid':
            kind, text = 'id', '"%s"' % text[1:-1].replace('"', '""')
        toks.append(Tok(kind, text, nl))
        nl = False
    return toks


STMT_START = {'SELECT', 'INSERT', 'UPDATE', 'DELETE', 'CREATE', 'DROP', 'ALTER', 'SET', 'BEGIN',
              'COMMIT', 'ROLLBACK', 'PRINT', 'USE', 'DECLARE', 'IF', 'TRUNCATE'}
CONTINUE_AFTER = {'UNION', 'ALL', 'EXCEPT', 'INTERSECT', 'AS', 'IN', 'EXISTS', '=', '(', ','}


def split_statements(toks):
    stmts, cur, depth = [], [], 0
    for t in toks:
        if t.text == ';' and depth == 0:
            if cur:
                stmts.append(cur)
            cur = []
            continue
        if cur and depth == 0 and t.nl and t.up in STMT_START and not _continues(cur, t.up):
            stmts.append(cur)
            cur = []
        depth += (t.text == '(') - (t.text == ')')
        cur.append(t)
    if cur:
        stmts.append(cur)
    return stmts


def _continues(cur, kw):
    last = cur[-1].up or cur[-1].text
    first = cur[0].up
    if last in CONTINUE_AFTER:
        return True
    top = [t.up for t in _top_level(cur)]
    if kw == 'SELECT' and first == 'INSERT' and 'VALUES' not in top and 'SELECT' not in top:
        return True
    if kw == 'SELECT' and first == 'CREATE' and 'SELECT' not in top:
        return True
    if kw == 'SET' and first == 'UPDATE' and 'SET' not in top:
        return True
    if first == 'IF' and not any(u in STMT_START for u in top[1:]):
        return True                        # IF <condition> <statement>
    return False


def _top_level(toks):
    depth = 0
    for t in toks:
        if depth == 0:
            yield t
        depth += (t.text == '(') - (t.text == ')')


def nest(toks):
    """Turn a flat token list into a tree: paren groups become lists (incl. their parens)."""
    stack = [[]]
    for t in toks:
        if t.text == '(':
            stack.append([t])
        elif t.text == ')' and len(stack) > 1:
            g = stack.pop()
            g.append(t)
            stack[-1].append(g)
        else:
            stack[-1].append(t)
    while len(stack) > 1:
        g = stack.pop()
        stack[-1].extend(g)
    return stack[0]


def flat(tree):
    out = []
    for x in tree:
        if isinstance(x, list):
            out.extend(flat(x))
        else:
            out.append(x)
    return out


def render(tree):
    s, prev = [], None
    for t in flat(tree):
        if prev is not None and not (prev.text in ('(', '.') or t.text in (')', ',', '.')):
            s.append(' ')
        s.append(t.text)
        prev = t
    return ''.join(s)


def is_tok(x, *words):
    return isinstance(x, Tok) and (x.up in words or x.text in words)


def split_args(group):
    """Arguments of a call group [ '(', ..., ')' ] split at top-level commas."""
    args, cur = [], []
    for x in group[1:-1]:
        if is_tok(x, ','):
            args.append(cur)
            cur = []
        else:
            cur.append(x)
    args.append(cur)
    return args


def T(text, kind='op'):
    return Tok(kind, text)


def call(name, *args):
    g = [T('(')]
    for i, a in enumerate(args):
        if i:
            g.append(T(','))
        g.extend(a)
    g.append(T(')'))
    return [T(name, 'id'), g]


TEXT_TYPES = {'VARCHAR', 'NVARCHAR', 'CHAR', 'NCHAR', 'TEXT', 'NTEXT'}


HINTS = {'NOLOCK', 'ROWLOCK', 'UPDLOCK', 'HOLDLOCK', 'READPAST', 'TABLOCK', 'TABLOCKX', 'XLOCK',
         'PAGLOCK', 'READUNCOMMITTED', 'READCOMMITTED', 'SERIALIZABLE', 'NOWAIT'}


def _is_hint(g):
    return isinstance(g, list) and len(g) > 2 and \
        all(is_tok(y, ',') or isinstance(y, Tok) and y.up in HINTS for y in g[1:-1])


def tx_expr(seq, collate=True):
    """Translate one token sequence (a level of the tree), recursing into groups."""
    out = []
    i = 0
    while i < len(seq):
        x = seq[i]
        nxt = seq[i + 1] if i + 1 < len(seq) else None
        if isinstance(x, list):
            if not _is_hint(x):
                out.append([x[0]] + tx_expr(x[1:-1], collate) + [x[-1]])
        elif x.up == 'WITH' and _is_hint(nxt):
            i += 2                         # table hints: With (NoLock) ...
            continue
        elif isinstance(nxt, list) and x.kind == 'id' and x.up in FUNCS and \
                not (out and is_tok(out[-1], '.')):
            args = [tx_expr(a, collate) for a in split_args(nxt)]
            out.extend(FUNCS[x.up](args))
            i += 2
            continue
        elif x.kind == 'var':
            u = x.text.upper()
            if u == '@@IDENTITY':
                out.extend(call('last_insert_rowid'))
            elif u == '@@ROWCOUNT':
                out.extend(call('changes'))
            elif u.startswith('@@'):
                out.append(T('NULL', 'id'))
            else:
                CTX.names[x.text[1:].lower()] = x.text
                out.append(Tok('var', x.text.lower()))
                if collate:
                    out += [T('COLLATE', 'id'), T('SQLCI', 'id')]
        elif x.kind == 'str':
            out.append(x)
            if collate:
                out += [T('COLLATE', 'id'), T('SQLCI', 'id')]
        else:
            out.append(x)
        i += 1
    out = fix_concat(out)
    out = fix_top(out)
    return out


def _convert(args):
    typ = args[0]
    name = typ[0].up if typ and isinstance(typ[0], Tok) else ''
    target = 'TEXT' if name in TEXT_TYPES else sql_type(name)
    return [T('CAST', 'id'), [T('(')] + args[1] + [T('AS', 'id'), T(target, 'id'), T(')')]]


FUNCS = {
    'ISNULL': lambda a: call('ifnull', *a),
    'CHARINDEX': lambda a: call('charindex', *a),
    'GETDATE': lambda a: call('getdate'),
    'LEFT': lambda a: call('substr', a[0], [T('1', 'num')], a[1]),
    'RIGHT': lambda a: call('substr', a[0], [T('-', 'op')] + a[1]),
    'SUBSTRING': lambda a: call('substr', *a),
    'LEN': lambda a: call('len', *a),
    'CONVERT': _convert,
    'UPPER': lambda a: call('upper', *a),
}


CTX = threading.local()     # textvars: parameters sent as strings; names: original spellings


def _is_texty(x):
    if isinstance(x, Tok):
        return x.kind == 'str' or x.text == '||' or \
            x.kind == 'var' and x.text[1:] in getattr(CTX, 'textvars', ())
    flat_x = flat(x)
    return any(t.up == 'AS' for t in flat_x) and flat_x[-2].up == 'TEXT'


def _operand_edges(seq, i):
    """Operands left/right of the operator at i (a call `f (..)` or `x COLLATE SQLCI` is one)."""
    left = seq[i - 1:i]
    if i >= 3 and is_tok(seq[i - 2], 'COLLATE'):
        left = seq[i - 3:i]
    elif i >= 2 and isinstance(seq[i - 1], list) and isinstance(seq[i - 2], Tok) and seq[i - 2].kind == 'id':
        left = seq[i - 2:i]
    right = seq[i + 1:i + 2]
    if i + 2 < len(seq) and is_tok(seq[i + 2], 'COLLATE'):
        right = seq[i + 1:i + 4]
    elif i + 2 < len(seq) and isinstance(seq[i + 2], list) and isinstance(seq[i + 1], Tok) and seq[i + 1].kind == 'id':
        right = seq[i + 1:i + 3]
    return left, right


def fix_concat(seq):
    changed = True
    while changed:
        changed = False
        for i, x in enumerate(seq):
            if is_tok(x, '+') and 0 < i < len(seq) - 1:
                left, right = _operand_edges(seq, i)
                texty = any(_is_texty(y) for y in left + right)
                if not texty:
                    prev = seq[i - len(left) - 1] if i - len(left) - 1 >= 0 else None
                    nxt = seq[i + len(right) + 1] if i + len(right) + 1 < len(seq) else None
                    texty = is_tok(prev, '||') or is_tok(nxt, '||')
                if texty:
                    seq[i] = T('||')
                    changed = True
    return seq


SET_OPS = ('UNION', 'EXCEPT', 'INTERSECT')


def fix_top(seq):
    """SELECT [DISTINCT] TOP n ... -> ... LIMIT n, per UNION branch of this level."""
    branches, cur = [], []
    k = 0
    while k < len(seq):
        x = seq[k]
        if is_tok(x, *SET_OPS):
            op = [x]
            if k + 1 < len(seq) and is_tok(seq[k + 1], 'ALL'):
                op.append(seq[k + 1])
                k += 1
            branches.append((cur, op))
            cur = []
        else:
            cur.append(x)
        k += 1
    branches.append((cur, []))
    limits = []
    for b, _ in branches:
        lim = None
        for j, x in enumerate(b):
            if is_tok(x, 'SELECT'):
                p = j + 1
                if p < len(b) and is_tok(b[p], 'DISTINCT', 'ALL'):
                    p += 1
                if p + 1 < len(b) and is_tok(b[p], 'TOP'):
                    n = b[p + 1]
                    lim = flat(n)[1:-1] if isinstance(n, list) else [n]
                    del b[p:p + 2]
                break
        limits.append(lim)
    if not any(limits):
        return seq
    if len(branches) == 1:
        return branches[0][0] + [T('LIMIT', 'id')] + limits[0]
    out = []
    for (b, op), lim in zip(branches, limits):
        s = next((j for j, x in enumerate(b) if is_tok(x, 'SELECT')), 0)
        body = b[s:] + ([T('LIMIT', 'id')] + lim if lim else [])
        out += b[:s] + [T('SELECT', 'id'), T('*'), T('FROM', 'id'), [T('(')] + body + [T(')')]] + op
    return out


def sql_type(name):
    name = (name or '').upper().strip('"')
    if name in ('INT', 'INTEGER', 'SMALLINT', 'BIGINT', 'TINYINT', 'BIT'):
        return 'INTEGER'
    if name in ('MONEY', 'SMALLMONEY', 'FLOAT', 'REAL', 'DECIMAL', 'NUMERIC'):
        return 'REAL'
    if name in ('IMAGE', 'VARBINARY', 'BINARY'):
        return 'BLOB'
    return 'TEXT'


COL_KEYWORDS = ('NOT', 'NULL', 'PRIMARY', 'CONSTRAINT', 'IDENTITY', 'UNIQUE', 'COLLATE', 'CHECK',
                'REFERENCES', 'DEFAULT', 'CLUSTERED', 'NONCLUSTERED', 'ROWGUIDCOL')


def _cut(d, *words):
    k = next((i for i, x in enumerate(d) if is_tok(x, *words)), len(d))
    return d[:k]


def tx_create_table(stmt):
    """CREATE TABLE name ( defs ) [ON x] -> SQLite DDL (see the type mapping in sql_type)."""
    gi = next(i for i, x in enumerate(stmt) if isinstance(x, list))
    name = render(stmt[2:gi])
    defs = [d for d in split_args(stmt[gi]) if d]
    ident = None
    for d in defs:
        if isinstance(d[0], Tok) and d[0].up not in ('CONSTRAINT', 'PRIMARY', 'UNIQUE', 'FOREIGN', 'CHECK') \
                and any(is_tok(x, 'IDENTITY') for x in d):
            ident = d[0].text.strip('"').lower()
    cols = []
    for d in defs:
        head = d[0].up if isinstance(d[0], Tok) else ''
        if head in ('CONSTRAINT', 'PRIMARY', 'UNIQUE', 'FOREIGN', 'CHECK'):
            d = [x for x in _cut(d, 'WITH', 'ON') if not is_tok(x, 'CLUSTERED', 'NONCLUSTERED')]
            if head == 'CONSTRAINT':
                d = d[2:]
            if is_tok(d[0], 'PRIMARY') and ident:
                keys = [t.text.strip('"').lower() for t in flat(d[2])[1:-1] if t.kind == 'id'
                        and t.up not in ('ASC', 'DESC')]
                if keys == [ident]:
                    continue
                d = [T('UNIQUE', 'id')] + d[2:]
            cols.append(d)
            continue
        col, typ, rest = d[0], d[1].up if len(d) > 1 else 'TEXT', d[2:]
        if rest and isinstance(rest[0], list):
            rest = rest[1:]
        is_ident = col.text.strip('"').lower() == ident
        parts = [col, T(sql_type(typ), 'id')]
        if is_ident:
            parts.append(T('PRIMARY KEY AUTOINCREMENT', 'id'))
        j = 0
        while j < len(rest):
            x = rest[j]
            if is_tok(x, 'IDENTITY'):
                j += 2 if j + 1 < len(rest) and isinstance(rest[j + 1], list) else 1
            elif is_tok(x, 'NOT'):
                parts.append(T('NOT NULL', 'id'))
                j += 2
            elif is_tok(x, 'CONSTRAINT', 'COLLATE'):
                j += 2
            elif is_tok(x, 'PRIMARY'):
                if not is_ident:
                    parts.append(T('PRIMARY KEY', 'id'))
                j += 2
            elif is_tok(x, 'DEFAULT'):
                k = j + 1
                while k < len(rest) and not is_tok(rest[k], *COL_KEYWORDS):
                    k += 1
                parts += [T('DEFAULT', 'id'), [T('(')] + tx_expr(rest[j + 1:k], False) + [T(')')]]
                j = k
            elif is_tok(x, 'NULL', 'CLUSTERED', 'NONCLUSTERED', 'ROWGUIDCOL'):
                j += 1
            else:
                parts.append(x)
                j += 1
        if sql_type(typ) == 'TEXT':
            parts += [T('COLLATE', 'id'), T('SQLCI', 'id')]
        cols.append(parts)
    body = [T('(')]
    for i, c in enumerate(cols):
        if i:
            body.append(T(','))
        body.extend(c)
    body.append(T(')'))
    return 'CREATE TABLE %s %s' % (name, render([body]))


NOOP = ('SET', 'PRINT', 'USE', 'DECLARE', 'GRANT', 'EXEC', 'EXECUTE')


def translate(stmt_toks):
    """Returns (kind, sql) where kind is 'sql', 'noop', 'begin', 'commit', 'rollback'."""
    toks = [t for i, t in enumerate(stmt_toks)     # drop dbo. schema prefixes
            if not (t.text.strip('"').lower() == 'dbo' and i + 1 < len(stmt_toks)
                    and stmt_toks[i + 1].text == '.' and (i == 0 or stmt_toks[i - 1].text != '.'))
            and not (t.text == '.' and i > 0 and stmt_toks[i - 1].text.strip('"').lower() == 'dbo')]
    tree = nest(toks)
    first = toks[0].up
    second = toks[1].up if len(toks) > 1 else None
    if first in NOOP:
        return 'noop', None
    if first == 'BEGIN' and second in ('TRAN', 'TRANSACTION'):
        return 'begin', None
    if first in ('COMMIT', 'ROLLBACK'):
        return first.lower(), None
    if first == 'IF':                      # only IF ... DROP x  ->  DROP x IF EXISTS
        k = next((i for i, t in enumerate(toks) if t.up == 'DROP'), None)
        if k is None:
            raise SqlError('IF statements are not supported by the SQLite stand-in', 156)
        return translate(toks[k:])
    if first == 'CREATE' and second == 'TABLE':
        return 'sql', tx_create_table(tree)
    if first == 'CREATE' and second in ('UNIQUE', 'INDEX', 'CLUSTERED', 'NONCLUSTERED'):
        out = []
        for x in tree:
            if is_tok(x, 'CLUSTERED', 'NONCLUSTERED'):
                continue
            if is_tok(x, 'ON', 'WITH') and out and isinstance(out[-1], list):
                break                      # ON [PRIMARY] / WITH (...) after the column list
            out.append(x)
        return 'sql', render(out)
    if first == 'CREATE' and second == 'VIEW':
        k = next(i for i, x in enumerate(tree) if is_tok(x, 'AS'))
        return 'sql', render(tree[:k + 1]) + ' ' + render(tx_expr(tree[k + 1:]))
    if first == 'DROP' and second in ('TABLE', 'VIEW', 'INDEX'):
        rest = tree[2:]
        if len(rest) > 2 and is_tok(rest[0], 'IF'):
            rest = rest[2:]
        rest = _cut(rest, 'ON')
        if second == 'INDEX' and len(rest) == 3:   # DROP INDEX table.index
            rest = rest[2:]
        return 'sql', render(tree[:2] + [T('IF EXISTS', 'id')] + rest)
    return 'sql', render(tx_expr(tree))


GO_RE = re.compile(r'^[ \t]*GO[ \t]*(?:\d+)?[ \t]*\r?$', re.M | re.I)


def parse_batch(sql, params=None):
    """Split T-SQL text into translated statements: [(kind, sqlite_sql), ...]."""
    CTX.textvars = {k for k, v in (params or {}).items() if isinstance(v, str)}
    CTX.names = {}
    out = []
    for part in GO_RE.split(sql):
        for st in split_statements(tokenize(part)):
            out.append(translate(st))
    return out

# === TDS encoding helpers ===

def b_varchar(s):
    b = s.encode('utf-16-le')
    return bytes([len(s)]) + b

def us_varchar(s):
    return struct.pack('<H', len(s)) + s.encode('utf-16-le')

def envchange(typ, new, old=b''):
    body = bytes([typ]) + new + old
    return b'\xe3' + struct.pack('<H', len(body)) + body

def done(status=0, curcmd=0, count=0, token=0xFD):
    return struct.pack('<BHHQ', token, status, curcmd, count)

def error_token(msg, number=50000, cls=16, state=1):
    body = struct.pack('<iBB', number, state, cls) + us_varchar(msg[:4000]) + \
        b_varchar('sqlstub') + b_varchar('') + struct.pack('<i', 1)
    return b'\xaa' + struct.pack('<H', len(body)) + body

DT_RE = re.compile(r'^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}$')
EPOCH = datetime.datetime(1900, 1, 1)

def plp(b):
    if not b:
        return struct.pack('<QI', len(b), 0)
    return struct.pack('<QI', len(b), len(b)) + b + b'\x00\x00\x00\x00'

def result_set(desc, rows):
    ncol = len(desc)
    kinds = []
    for c in range(ncol):
        vals = [r[c] for r in rows if r[c] is not None]
        if not vals:
            kinds.append('nvarchar')
        elif all(isinstance(v, int) for v in vals):
            kinds.append('int')
        elif all(isinstance(v, (int, float)) for v in vals):
            kinds.append('float')
        elif all(isinstance(v, bytes) for v in vals):
            kinds.append('binary')
        elif all(isinstance(v, str) and DT_RE.match(v) for v in vals):
            kinds.append('datetime')
        elif any(len(str(v)) > 4000 for v in vals):
            kinds.append('nvarcharmax')
        else:
            kinds.append('nvarchar')
    out = bytearray(b'\x81' + struct.pack('<H', ncol))
    for (name, *_), k in zip(desc, kinds):
        out += b'\x00\x00\x00\x00\x01\x00'
        out += {'int': b'\x26\x08', 'float': b'\x6d\x08', 'binary': b'\xa5\xff\xff',
                'datetime': b'\x6f\x08', 'nvarcharmax': b'\xe7\xff\xff' + COLLATION,
                'nvarchar': b'\xe7\x40\x1f' + COLLATION}[k]
        out += b_varchar(name or '')
    for r in rows:
        out += b'\xd1'
        for v, k in zip(r, kinds):
            if k in ('int', 'float', 'datetime'):
                if v is None:
                    out += b'\x00'
                elif k == 'int':
                    out += b'\x08' + struct.pack('<q', v)
                elif k == 'float':
                    out += b'\x08' + struct.pack('<d', float(v))
                else:
                    d = datetime.datetime.strptime(v, '%Y-%m-%d %H:%M:%S.%f')
                    days = (d.date() - EPOCH.date()).days
                    ms = (d - datetime.datetime.combine(d.date(), datetime.time())).total_seconds()
                    out += b'\x08' + struct.pack('<iI', days, int(round(ms * 300)))
            elif k in ('binary', 'nvarcharmax'):
                if v is None:
                    out += b'\xff' * 8
                else:
                    out += plp(v if k == 'binary' else str(v).encode('utf-16-le'))
            else:
                if v is None:
                    out += b'\xff\xff'
                else:
                    b = str(v).encode('utf-16-le')
                    out += struct.pack('<H', len(b)) + b
    return bytes(out)

# === TDS decoding of RPC parameters ===

class Reader:
    def __init__(self, data, pos=0):
        self.d, self.p = data, pos
    def take(self, n):
        b = self.d[self.p:self.p + n]
        if len(b) < n:
            raise SqlError('Malformed TDS request')
        self.p += n
        return b
    def u8(self): return self.take(1)[0]
    def u16(self): return struct.unpack('<H', self.take(2))[0]
    def u32(self): return struct.unpack('<I', self.take(4))[0]
    def u64(self): return struct.unpack('<Q', self.take(8))[0]
    def more(self): return self.p < len(self.d)


def read_plp(r):
    total = r.u64()
    if total == 0xFFFFFFFFFFFFFFFF:
        return None
    chunks = []
    while True:
        n = r.u32()
        if n == 0:
            break
        chunks.append(r.take(n))
    return b''.join(chunks)


def dt_value(days, ticks300):
    d = EPOCH + datetime.timedelta(days=days, milliseconds=round(ticks300 * 10 / 3))
    return d.strftime('%Y-%m-%d %H:%M:%S.%f')[:23]


def read_param(r):
    """TYPE_INFO + value -> python value."""
    t = r.u8()
    if t in (0xA7, 0xAF, 0xE7, 0xEF, 0xA5, 0xAD):          # big var/char/binary
        maxlen = r.u16()
        if t in (0xA7, 0xAF, 0xE7, 0xEF):
            r.take(5)
        if maxlen == 0xFFFF:
            b = read_plp(r)
        else:
            n = r.u16()
            b = None if n == 0xFFFF else r.take(n)
        if b is None or t in (0xA5, 0xAD):
            return b
        return b.decode('utf-16-le') if t in (0xE7, 0xEF) else b.decode('cp1252', 'replace')
    if t in (0x23, 0x63, 0x22):                               # text, ntext, image
        r.u32()
        if t != 0x22:
            r.take(5)
        n = r.u32()
        if n == 0xFFFFFFFF:
            return None
        b = r.take(n)
        return b if t == 0x22 else b.decode('utf-16-le' if t == 0x63 else 'cp1252', 'replace')
    if t in (0x26, 0x6D, 0x68, 0x6E, 0x6F):                   # INTN, FLTN, BITN, MONEYN, DATETIMN
        r.u8()
        n = r.u8()
        if n == 0:
            return None
        b = r.take(n)
        if t == 0x26:
            return int.from_bytes(b, 'little', signed=n > 1)
        if t == 0x68:
            return b[0]
        if t == 0x6D:
            return struct.unpack('<d' if n == 8 else '<f', b)[0]
        if t == 0x6E:
            v = struct.unpack('<i', b)[0] if n == 4 else \
                struct.unpack('<q', b[4:8] + b[0:4])[0]
            return v / 10000.0
        if n == 4:
            days, mins = struct.unpack('<HH', b)
            return dt_value(days, mins * 60 * 300)
        return dt_value(*struct.unpack('<iI', b))
    if t in (0x6A, 0x6C):                                     # decimal / numeric
        r.u8(); r.u8(); scale = r.u8()
        n = r.u8()
        if n == 0:
            return None
        b = r.take(n)
        v = int.from_bytes(b[1:], 'little') * (1 if b[0] else -1)
        return v if scale == 0 else v / (10 ** scale)
    if t == 0x24:                                             # uniqueidentifier
        r.u8()
        n = r.u8()
        return str(uuid.UUID(bytes_le=r.take(n))).upper() if n else None
    if t == 0x28:                                             # date
        n = r.u8()
        if n == 0:
            return None
        days = int.from_bytes(r.take(3), 'little')
        return (datetime.date(1, 1, 1) + datetime.timedelta(days=days)).isoformat()
    if t in (0x29, 0x2A, 0x2B):                               # time, datetime2, datetimeoffset
        scale = r.u8()
        n = r.u8()
        if n == 0:
            return None
        b = r.take(n)
        tl = {0: 3, 1: 3, 2: 3, 3: 4, 4: 4}.get(scale, 5)
        ticks = int.from_bytes(b[:tl], 'little')
        tm = datetime.timedelta(microseconds=ticks * 10 ** (6 - scale) if scale <= 6 else ticks // 10)
        if t == 0x29:
            return str((datetime.datetime.min + tm).time())
        days = int.from_bytes(b[tl:tl + 3], 'little')
        d = datetime.datetime(1, 1, 1) + datetime.timedelta(days=days) + tm
        return d.strftime('%Y-%m-%d %H:%M:%S.%f')[:23]
    raise SqlError('Unsupported parameter type 0x%02x' % t)


# === Sessions ===

VAR_RE = re.compile(r"'(?:[^']|'')*'|\"[^\"]*\"|@(\w+)")


class Session(socketserver.BaseRequestHandler):
    def setup(self):
        self.db = None
        self.request.setsockopt(socket.IPPROTO_TCP, socket.TCP_NODELAY, 1)

    # --- packets
    def recv_exact(self, n):
        buf = bytearray()
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                raise EOFError
            buf += chunk
        return bytes(buf)

    def recv_message(self):
        data, first_status, typ = bytearray(), None, None
        while True:
            hdr = self.recv_exact(8)
            typ, status, length = hdr[0], hdr[1], struct.unpack('>H', hdr[2:4])[0]
            if first_status is None:
                first_status = status
            data += self.recv_exact(length - 8)
            if status & 0x01:
                return typ, first_status, bytes(data)

    def send_message(self, payload, typ=0x04):
        size = PKT - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b'']
        out = bytearray()
        for n, c in enumerate(chunks):
            last = n == len(chunks) - 1
            out += struct.pack('>BBHHBB', typ, 1 if last else 0, len(c) + 8, 0, (n + 1) & 0xFF, 0) + c
        self.request.sendall(out)

    # --- main loop
    def handle(self):
        try:
            while True:
                typ, status, data = self.recv_message()
                if status & 0x08 and self.db:
                    self.rollback_open()
                if typ == 0x12:
                    self.send_message(bytes.fromhex(
                        '00001a0006' '0100200001' '0200210001' '0300220000' '0400220001' 'ff'
                        '0f0007d00000' '02' '00' '00'))
                elif typ == 0x10:
                    self.login(data)
                elif typ in (0x01, 0x03, 0x0E):
                    self.request_msg(typ, data)
                elif typ == 0x06:   # attention
                    self.send_message(done(0x20))
        except (EOFError, ConnectionError, OSError):
            pass
        finally:
            if self.db:
                self.rollback_open()

    def rollback_open(self):
        try:
            self.db.end(self, False)
        except Exception:
            pass

    def login(self, data):
        off, ln = struct.unpack_from('<HH', data, 68)
        dbname = data[off:off + ln * 2].decode('utf-16-le') or 'master'
        self.dbname = dbname
        self.db = get_db(dbname)
        prog = 'Microsoft SQL Server'
        ack = b'\x01' + bytes.fromhex('74000004') + b_varchar(prog) + bytes.fromhex('0f0007d0')
        self.send_message(
            envchange(7, b'\x05' + COLLATION, b'\x00') +
            envchange(1, b_varchar(dbname), b_varchar('master')) +
            envchange(4, b_varchar(str(PKT)), b_varchar('4096')) +
            b'\xad' + struct.pack('<H', len(ack)) + ack + done())

    def request_msg(self, typ, data):
        r = Reader(data)
        hdr_len = r.u32()
        r.p = hdr_len
        db = self.db or get_db('master')
        with db.lock:
            if typ == 0x0E:
                return self.tx_request(db, r)
            if typ == 0x01:
                sql, params, rpc = data[r.p:].decode('utf-16-le', 'replace'), {}, False
            else:
                try:
                    sql, params = self.parse_rpc(r)
                except SqlError as e:
                    return self.send_message(error_token(str(e)) + done(0x02, 0, 0, 0xFE))
                rpc = True
            self.send_message(self.run_batch(db, sql, params, rpc))

    def tx_request(self, db, r):
        req = r.u16()
        try:
            if req == 5:
                tid = db.begin(self)
                self.send_message(b'\xe3\x0b\x00\x08\x08' + struct.pack('<Q', tid) + b'\x00' + done())
            elif req in (7, 8):
                tid = db.end(self, req == 7)
                self.send_message(b'\xe3\x0b\x00' + bytes([9 if req == 7 else 10]) + b'\x00\x08' +
                                  struct.pack('<Q', tid) + done())
            else:
                self.send_message(done())
        except SqlError as e:
            self.send_message(error_token(str(e), e.number) + done(0x02))
        except sqlite3.Error as e:
            self.send_message(error_token(str(e)) + done(0x02))

    def parse_rpc(self, r):
        n = r.u16()
        if n == 0xFFFF:
            proc = r.u16()
            if proc != 10:
                raise SqlError('Only sp_executesql is supported (ProcID %d)' % proc)
        else:
            name = r.take(n * 2).decode('utf-16-le')
            if name.lower() not in ('sp_executesql', 'sys.sp_executesql'):
                raise SqlError("Could not find stored procedure '%s'." % name, 2812)
        r.u16()
        values = []
        while r.more():
            if r.d[r.p] in (0x80, 0xFF, 0xFE):    # batch separator
                r.p += 1
                continue
            nlen = r.u8()
            name = r.take(nlen * 2).decode('utf-16-le')
            r.u8()                                 # status flags
            values.append((name, read_param(r)))
        if not values:
            raise SqlError('sp_executesql without a statement')
        sql = values[0][1]
        params = {}
        for name, v in values[2:]:
            params[name.lstrip('@').lower()] = v
        return sql, params

    # --- statement execution
    def run_batch(self, db, sql, params, rpc):
        """Run every statement; one DONE per statement (count only there), stop at an error."""
        results = []       # (tokens, status, curcmd, count)
        try:
            stmts = parse_batch(sql, params)
        except Exception as e:
            stmts = []
            results.append((error_token('Incorrect syntax: %s' % e, 102), 0x02, 0, 0))
        for kind, s in stmts:
            try:
                results.append(self.run_one(db, kind, s, params))
            except SqlError as e:
                results.append((error_token(str(e), e.number), 0x02, 0, 0))
                break
            except sqlite3.Error as e:
                results.append((error_token(*sqlite_error(e)), 0x02, 0, 0))
                break
        results = results or [(b'', 0, 0, 0)]
        out = bytearray()
        for i, (tokens, status, curcmd, count) in enumerate(results):
            more = 0x01 if (i < len(results) - 1 or rpc) else 0
            out += tokens + done(status | more, curcmd, count)
        if rpc:
            out += done(results[-1][1] & 0x02, 0, 0, 0xFE)
        return bytes(out)

    def run_one(self, db, kind, s, params):
        if kind == 'begin':
            db.begin(self)
        elif kind in ('commit', 'rollback'):
            db.end(self, kind == 'commit')
        if kind != 'sql':
            return b'', 0, 0, 0
        used = {}
        for m in VAR_RE.finditer(s):
            name = m.group(1)
            if name is None:
                continue
            if name not in params:
                raise SqlError('Must declare the scalar variable "%s".' % CTX.names.get(name, name), 137)
            used[name] = params[name]
        cur = db.conn.cursor()
        cur.execute(s, used)
        if cur.description is not None:
            rows = cur.fetchall()
            return result_set(cur.description, rows), 0x10, 0xC1, len(rows)
        verb = s.lstrip()[:6].upper()
        if cur.rowcount >= 0 and verb in ('INSERT', 'UPDATE', 'DELETE'):
            return b'', 0x10, {'INSERT': 0xC3, 'UPDATE': 0xC5, 'DELETE': 0xC4}[verb], cur.rowcount
        return b'', 0, 0, 0


def sqlite_error(e):
    msg = str(e)
    m = re.match(r'no such table: (?:\w+\.)?(.+)', msg)
    if m:
        return "Invalid object name '%s'." % m.group(1), 208
    m = re.match(r'no such column: (.+)', msg)
    if m:
        return "Invalid column name '%s'." % m.group(1), 207
    if msg.startswith('UNIQUE constraint failed'):
        return 'Violation of UNIQUE KEY constraint. Cannot insert duplicate key (%s).' % msg, 2627
    if msg.startswith('NOT NULL constraint failed'):
        return 'Cannot insert the value NULL into column (%s).' % msg, 515
    return msg, 50000

# === main ===

class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def load_script(dbname, path):
    db = get_db(dbname)
    with open(path, encoding='utf-8-sig', errors='replace') as f:
        text = f.read()
    for kind, s in parse_batch(text):
        if kind == 'sql':
            try:
                db.conn.execute(s)
            except sqlite3.Error as e:
                sys.stderr.write('load %s: %s\n  in: %s\n' % (path, e, s[:300]))


def main():
    global DATA_DIR
    ap = argparse.ArgumentParser(description='Stand-in SQL Server (TDS 7.4 over SQLite)')
    ap.add_argument('--host', default='127.0.0.1')
    ap.add_argument('--port', type=int, default=0)
    ap.add_argument('--data', default='.')
    ap.add_argument('--load', nargs='+', action='append', default=[], metavar=('DBNAME', 'FILE'))
    a = ap.parse_args()
    DATA_DIR = a.data
    os.makedirs(DATA_DIR, exist_ok=True)
    for spec in a.load:
        for path in spec[1:]:
            load_script(spec[0], path)
    srv = Server((a.host, a.port), Session)
    print('PORT %d' % srv.server_address[1], flush=True)

    def stop(*_):
        threading.Thread(target=srv.shutdown, daemon=True).start()
    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    srv.serve_forever()
    srv.server_close()


if __name__ == '__main__':
    main()
