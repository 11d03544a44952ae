/* Stand-in for the Microsoft Access ODBC driver (Linux has none): registered in unixODBC as
 * "Microsoft Access Driver (*.mdb, *.accdb)" and "Microsoft Access Driver (*.mdb)", it hands every call to
 * Debian's SQLite ODBC driver (libsqlite3odbc.so, linked in, so unixODBC finds every entry point not defined
 * here in it). The database file is SQLite whatever its extension. Overrides (ANSI only: sqliteodbc exports
 * no W functions, so unixODBC converts Mono's W calls to these A calls):
 *   SQLDriverConnect            Dbq= -> Database=; NoCreat=1 (a missing file fails, as with Access); Timeout=5000 (a
 *                               locked database fails within seconds, as with Access); LoadExt=<this .so>;
 *                               ReadOnly=1 -> PRAGMA query_only (writes refused, as with Access)
 *   SQLExecDirect, SQLPrepare   Access SQL -> SQLite SQL: SELECT TOP n, @@IDENTITY, & (Null-safe), IsNull(,
 *                               True/False, Access DDL types (COUNTER, LONG, YESNO, MEMO, TEXT(n)...); LIKE keeps
 *                               ODBC's % and _ (a * is literal, as through the Access ODBC driver)
 *   SQLBindParameter, SQLExecute, SQLSetDescField, SQLGetFunctions, SQLFreeStmt, SQLFreeHandle
 *                               System.Decimal parameters (SQL_C_NUMERIC) rebound as SQL_C_DOUBLE
 *   SQLGetData                  SQL_C_BIT: Access True (-1) reads as true
 * The same .so is an SQLite extension (sqlite3_extension_init) adding the Access functions the POS calls:
 * IsNull, Len, UCase, Val, CStr, Now, Year, DateValue (IIf, Trim, Abs are SQLite's own). Built by build.sh. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include <time.h>
#include <pthread.h>
#include <sqlite3.h>

#ifndef REAL_DRIVER
#define REAL_DRIVER "libsqlite3odbc.so"
#endif
typedef short SQLRETURN, SQLSMALLINT;
typedef unsigned short SQLUSMALLINT;
typedef int SQLINTEGER;
typedef unsigned char SQLCHAR;
typedef void *SQLHANDLE;
typedef unsigned long SQLULEN;
typedef long SQLLEN;
#define SQL_NTS (-3)
#define SQL_ERROR (-1)
#define SQL_SUCCESS 0
#define SQL_C_NUMERIC 2
#define SQL_C_DOUBLE 8
#define SQL_API_SQLSETDESCFIELD 1017
#define SQL_API_ODBC3_ALL_FUNCTIONS 999

static void *real(const char *name)
{
    static void *h;
    if (!h) h = dlopen(REAL_DRIVER, RTLD_NOW | RTLD_LOCAL);   /* already loaded: same handle */
    return h ? dlsym(h, name) : NULL;
}

/* ---- growable output buffer ---- */
typedef struct { char *p; size_t n, cap; } buf_t;
static void put(buf_t *b, const char *s, size_t n)
{
    if (b->n + n + 1 > b->cap) {
        b->cap = (b->n + n + 1) * 2;
        b->p = realloc(b->p, b->cap);
    }
    memcpy(b->p + b->n, s, n);
    b->n += n;
    b->p[b->n] = 0;
}
static void puts_(buf_t *b, const char *s) { put(b, s, strlen(s)); }

/* ---- Access SQL -> SQLite SQL, on tokens; literals and [names] are copied untouched ---- */
typedef struct {
    const char *p; size_t n;
    char kind;            /* w word/number, q 'literal', b [name] or "name", s space, p punctuation */
    const char *rep;      /* replacement text (static) or NULL */
    char pre[48];         /* inserted before the token */
    int close;            /* ")" appended after the token */
    int chain;            /* token ends an acc_cat(...): index of its first token + 1 */
} tok_t;

static int is(const tok_t *t, const char *k) { return t->kind == 'w' && strlen(k) == t->n && !strncasecmp(t->p, k, t->n); }

static size_t tokenize(const char *s, size_t n, tok_t *t)
{
    size_t i = 0, k = 0;
    while (i < n) {
        size_t j = i + 1; char c = s[i], kind = 'p';
        if (c == '\'' || c == '"' || c == '[') {
            char end = c == '[' ? ']' : c;
            while (j < n && !(s[j] == end && !(end != ']' && j + 1 < n && s[j + 1] == end))) j += (s[j] == end) ? 2 : 1;
            if (j < n) j++;
            kind = c == '\'' ? 'q' : 'b';
        } else if (isalnum((unsigned char) c) || c == '_' || (c == '@' && j < n && s[j] == '@')) {
            if (c == '@') j++;
            while (j < n && (isalnum((unsigned char) s[j]) || s[j] == '_' || (isdigit((unsigned char) c) && s[j] == '.'))) j++;
            kind = 'w';
        } else if (isspace((unsigned char) c)) {
            while (j < n && isspace((unsigned char) s[j])) j++;
            kind = 's';
        }
        if (t) t[k] = (tok_t) {s + i, j - i, kind, NULL, "", 0, 0};
        k++; i = j;
    }
    return k;
}

static long skip(tok_t *t, long i, long n, int dir) { while (i >= 0 && i < n && t[i].kind == 's') i += dir; return i; }
static long match(tok_t *t, long i, long n, int dir)   /* index of the paren matching t[i] */
{
    for (int d = 0; i >= 0 && i < n; i += dir) {
        if (t[i].kind == 'p' && *t[i].p == (dir > 0 ? '(' : ')')) d++;
        if (t[i].kind == 'p' && *t[i].p == (dir > 0 ? ')' : '(') && --d == 0) return i;
    }
    return -1;
}
static int operand(const tok_t *t) { return t->kind == 'w' || t->kind == 'q' || t->kind == 'b'; }

/* first token of the operand ending at i (a name, [a].[b], literal, f(...), (...) or an earlier acc_cat) */
static long left_operand(tok_t *t, long i, long n)
{
    if (i < 0) return -1;
    if (t[i].chain) return t[i].chain - 1;
    if (t[i].kind == 'p' && *t[i].p == ')') {
        long j = match(t, i, n, -1);
        return j > 0 && t[j - 1].kind == 'w' ? j - 1 : j;
    }
    if (!operand(&t[i])) return -1;
    while (i >= 2 && t[i - 1].kind == 'p' && *t[i - 1].p == '.' && operand(&t[i - 2])) i -= 2;
    return i;
}
/* last token of the operand starting at i */
static long right_operand(tok_t *t, long i, long n)
{
    if (i >= n) return -1;
    if (t[i].kind == 'p' && *t[i].p == '(') return match(t, i, n, 1);
    if (!operand(&t[i])) return -1;
    while (i + 2 < n && t[i + 1].kind == 'p' && *t[i + 1].p == '.' && operand(&t[i + 2])) i += 2;
    if (t[i].kind == 'w' && i + 1 < n && t[i + 1].kind == 'p' && *t[i + 1].p == '(') return match(t, i + 1, n, 1);
    return i;
}

static char *rewrite(const char *s, size_t len)
{
    long n = (long) tokenize(s, len, NULL), end_limit = 0;
    tok_t *t = calloc(n + 1, sizeof *t);
    tokenize(s, len, t);
    long first = skip(t, 0, n, 1);
    int ddl = first < n && (is(&t[first], "CREATE") || is(&t[first], "ALTER")), counter = 0;
    for (long i = 0; i < n; i++) {
        tok_t *w = &t[i];
        long next = skip(t, i + 1, n, 1), prev = skip(t, i - 1, n, -1);
        int call = next < n && t[next].kind == 'p' && *t[next].p == '(';
        int dotted = prev >= 0 && t[prev].kind == 'p' && *t[prev].p == '.';
        if (w->kind == 'p' && *w->p == '&') {                    /* Access concatenation: Null counts as '' */
            long a = left_operand(t, prev, n), z = right_operand(t, next, n);
            if (a < 0 || z < 0) continue;
            size_t k = strlen(t[a].pre);
            if (k + 9 < sizeof t[a].pre) strcpy(t[a].pre + k, "acc_cat(");
            w->rep = ",";
            t[z].close++;
            t[z].chain = (int) a + 1;
        } else if (is(w, "SELECT")) {                            /* SELECT [DISTINCT] TOP n -> ... LIMIT n */
            long k = next;
            if (k < n && (is(&t[k], "DISTINCT") || is(&t[k], "ALL"))) k = skip(t, k + 1, n, 1);
            long num = skip(t, k + 1, n, 1);
            if (k >= n || !is(&t[k], "TOP") || num >= n || !isdigit((unsigned char) *t[num].p)) continue;
            long limit = strtol(t[num].p, NULL, 10), e = num + 1;
            t[k].rep = t[num].rep = "";
            for (int d = 0; e < n; e++) {
                if (t[e].kind == 'p' && *t[e].p == '(') d++;
                if (t[e].kind == 'p' && *t[e].p == ')' && d-- == 0) break;
            }
            if (e < n) snprintf(t[e].pre, sizeof t[e].pre, " LIMIT %ld", limit);
            else end_limit = limit;
        } else if (w->kind != 'w' || dotted) {
            continue;
        } else if (is(w, "@@IDENTITY")) w->rep = "last_insert_rowid()";
        else if (call && is(w, "IsNull")) w->rep = "acc_isnull";   /* ISNULL is an SQLite operator */
        else if (!call && is(w, "True")) w->rep = "-1";
        else if (!call && is(w, "False")) w->rep = "0";
        else if (!ddl) continue;
        else if (is(w, "COUNTER") || is(w, "AUTOINCREMENT")) { w->rep = "INTEGER"; counter = 1; }
        else if (is(w, "LONG")) w->rep = "INTEGER";
        else if (is(w, "YESNO")) w->rep = "BIT";
        else if (is(w, "CURRENCY") || is(w, "MONEY")) w->rep = "NUMERIC";
        else if (is(w, "MEMO") || is(w, "LONGTEXT") || is(w, "LONGCHAR")) w->rep = "TEXT";
        else if (is(w, "BYTE") || is(w, "SHORT")) w->rep = "SMALLINT";
        else if (is(w, "SINGLE")) w->rep = "REAL";
        else if (call && is(w, "TEXT")) w->rep = "VARCHAR";
        else if (counter && is(w, "KEY") && prev >= 0 && is(&t[prev], "PRIMARY")) { w->rep = "KEY AUTOINCREMENT"; counter = 0; }
    }
    buf_t b = {0};
    put(&b, "", 0);
    for (long i = 0; i < n; i++) {
        puts_(&b, t[i].pre);
        if (t[i].rep) puts_(&b, t[i].rep); else put(&b, t[i].p, t[i].n);
        for (int k = 0; k < t[i].close; k++) put(&b, ")", 1);
    }
    free(t);
    if (end_limit) {
        while (b.n && (isspace((unsigned char) b.p[b.n - 1]) || b.p[b.n - 1] == ';')) b.p[--b.n] = 0;
        char l[32]; snprintf(l, sizeof l, " LIMIT %ld", end_limit); puts_(&b, l);
    }
    if (getenv("ACCSHIM_TRACE")) fprintf(stderr, "accshim: %s\n", b.p);
    return b.p;
}

/* ---- decimal parameters: Mono's System.Data.Odbc binds System.Decimal as SQL_C_NUMERIC and then
 * sets SQL_DESC_TYPE/PRECISION/SCALE/DATA_PTR with SQLSetDescField; sqliteodbc supports neither.
 * Rebind such parameters as SQL_C_DOUBLE into a slot we own, refreshed before every execution. ---- */
typedef struct { SQLHANDLE stmt; int par; const unsigned char *num; double d; } slot_t;
static slot_t slots[512];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static double numeric_value(const unsigned char *n)      /* SQL_NUMERIC_STRUCT: prec, scale, sign, val[16] LE */
{
    double m = 0, p = 1;
    for (int i = 15; i >= 0; i--) m = m * 256 + n[3 + i];
    for (int k = (signed char) n[1]; k > 0; k--) p *= 10;
    for (int k = (signed char) n[1]; k < 0; k++) m *= 10;
    return (n[2] ? 1 : -1) * m / p;
}
static void refresh(SQLHANDLE stmt)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 512; i++) if (slots[i].stmt == stmt && slots[i].num) slots[i].d = numeric_value(slots[i].num);
    pthread_mutex_unlock(&lock);
}
static void forget(SQLHANDLE stmt, int par)               /* par < 0: every parameter of stmt */
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 512; i++) if (slots[i].stmt == stmt && (par < 0 || slots[i].par == par)) slots[i].stmt = NULL;
    pthread_mutex_unlock(&lock);
}
SQLRETURN SQLBindParameter(SQLHANDLE stmt, SQLUSMALLINT par, SQLSMALLINT io, SQLSMALLINT ctype, SQLSMALLINT sqltype,
                           SQLULEN size, SQLSMALLINT scale, void *val, SQLLEN max, SQLLEN *ind)
{
    typedef SQLRETURN (*fn)(SQLHANDLE, SQLUSMALLINT, SQLSMALLINT, SQLSMALLINT, SQLSMALLINT, SQLULEN, SQLSMALLINT, void *, SQLLEN, SQLLEN *);
    fn f = (fn) real("SQLBindParameter");
    if (!f) return SQL_ERROR;
    forget(stmt, par);
    if (ctype != SQL_C_NUMERIC || !val) return f(stmt, par, io, ctype, sqltype, size, scale, val, max, ind);
    slot_t *s = NULL;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 512 && !s; i++) if (!slots[i].stmt) { s = &slots[i]; s->stmt = stmt; s->par = par; s->num = val; s->d = numeric_value(val); }
    pthread_mutex_unlock(&lock);
    if (!s) return SQL_ERROR;
    return f(stmt, par, io, SQL_C_DOUBLE, 8 /* SQL_DOUBLE */, 15, 0, &s->d, sizeof(double), ind);
}
SQLRETURN SQLSetDescField(SQLHANDLE desc, SQLSMALLINT rec, SQLSMALLINT field, void *val, SQLINTEGER len)
{
    typedef SQLRETURN (*fn)(SQLHANDLE, SQLSMALLINT, SQLSMALLINT, void *, SQLINTEGER);
    if (field == 1002 || field == 1005 || field == 1006 || field == 1010) return SQL_SUCCESS; /* TYPE PRECISION SCALE DATA_PTR */
    fn f = (fn) real("SQLSetDescField");
    return f ? f(desc, rec, field, val, len) : SQL_ERROR;
}
SQLRETURN SQLGetFunctions(SQLHANDLE dbc, SQLUSMALLINT func, SQLUSMALLINT *flags)  /* let unixODBC pass SQLSetDescField on */
{
    typedef SQLRETURN (*fn)(SQLHANDLE, SQLUSMALLINT, SQLUSMALLINT *);
    fn f = (fn) real("SQLGetFunctions");
    SQLRETURN r = f ? f(dbc, func, flags) : SQL_ERROR;
    if (r == SQL_SUCCESS && func == SQL_API_ODBC3_ALL_FUNCTIONS) flags[SQL_API_SQLSETDESCFIELD >> 4] |= 1 << (SQL_API_SQLSETDESCFIELD & 15);
    if (r == SQL_SUCCESS && func == SQL_API_SQLSETDESCFIELD) *flags = 1;
    return r;
}
SQLRETURN SQLFreeHandle(SQLSMALLINT type, SQLHANDLE h)
{
    typedef SQLRETURN (*fn)(SQLSMALLINT, SQLHANDLE);
    fn f = (fn) real("SQLFreeHandle");
    if (type == 3 /* SQL_HANDLE_STMT */) forget(h, -1);
    return f ? f(type, h) : SQL_ERROR;
}
SQLRETURN SQLFreeStmt(SQLHANDLE stmt, SQLUSMALLINT opt)
{
    typedef SQLRETURN (*fn)(SQLHANDLE, SQLUSMALLINT);
    fn f = (fn) real("SQLFreeStmt");
    if (opt == 1 /* SQL_DROP */ || opt == 3 /* SQL_RESET_PARAMS */) forget(stmt, -1);
    return f ? f(stmt, opt) : SQL_ERROR;
}
/* Access stores Yes/No True as -1; sqliteodbc's SQL_C_BIT conversion only accepts "1".."9"/"T"/"Y". */
SQLRETURN SQLGetData(SQLHANDLE stmt, SQLUSMALLINT col, SQLSMALLINT type, void *val, SQLLEN max, SQLLEN *ind)
{
    typedef SQLRETURN (*fn)(SQLHANDLE, SQLUSMALLINT, SQLSMALLINT, void *, SQLLEN, SQLLEN *);
    fn f = (fn) real("SQLGetData");
    if (!f) return SQL_ERROR;
    if (type != -7 /* SQL_C_BIT */ || !val) return f(stmt, col, type, val, max, ind);
    double v = 0; SQLLEN n = 0;
    SQLRETURN r = f(stmt, col, SQL_C_DOUBLE, &v, sizeof v, &n);
    if (r == SQL_SUCCESS || r == 1) {
        if (ind) *ind = n == -1 ? -1 : 1;
        *(unsigned char *) val = n != -1 && v != 0;
    }
    return r;
}
SQLRETURN SQLExecute(SQLHANDLE stmt)
{
    typedef SQLRETURN (*fn)(SQLHANDLE);
    fn f = (fn) real("SQLExecute");
    refresh(stmt);
    return f ? f(stmt) : SQL_ERROR;
}

typedef SQLRETURN (*exec_fn)(SQLHANDLE, SQLCHAR *, SQLINTEGER);
static SQLRETURN run(const char *name, SQLHANDLE stmt, SQLCHAR *sql, SQLINTEGER len)
{
    exec_fn f = (exec_fn) real(name);
    if (!f) return SQL_ERROR;
    refresh(stmt);
    if (!sql) return f(stmt, sql, len);
    char *q = rewrite((const char *) sql, len == SQL_NTS ? strlen((char *) sql) : (size_t) len);
    SQLRETURN r = f(stmt, (SQLCHAR *) q, SQL_NTS);
    free(q);
    return r;
}
SQLRETURN SQLExecDirect(SQLHANDLE stmt, SQLCHAR *sql, SQLINTEGER len) { return run("SQLExecDirect", stmt, sql, len); }
SQLRETURN SQLPrepare(SQLHANDLE stmt, SQLCHAR *sql, SQLINTEGER len) { return run("SQLPrepare", stmt, sql, len); }

SQLRETURN SQLDriverConnect(SQLHANDLE dbc, SQLHANDLE hwnd, SQLCHAR *in, SQLSMALLINT inLen,
                           SQLCHAR *out, SQLSMALLINT outMax, SQLSMALLINT *outLen, SQLUSMALLINT compl)
{
    typedef SQLRETURN (*fn)(SQLHANDLE, SQLHANDLE, SQLCHAR *, SQLSMALLINT, SQLCHAR *, SQLSMALLINT, SQLSMALLINT *, SQLUSMALLINT);
    fn f = (fn) real("SQLDriverConnect");
    if (!f) return SQL_ERROR;
    size_t n = in ? (inLen == SQL_NTS ? strlen((char *) in) : (size_t) inLen) : 0;
    buf_t b = {0};
    put(&b, "", 0);
    for (size_t i = 0; i < n;) {                          /* copy key=value pairs, renaming Dbq */
        size_t j = i; int brace = 0;
        while (j < n && (brace || in[j] != ';')) { if (in[j] == '{') brace = 1; else if (in[j] == '}') brace = 0; j++; }
        const char *kv = (const char *) in + i; size_t kn = j - i;
        if (kn > 4 && !strncasecmp(kv, "Dbq=", 4)) { puts_(&b, "Database="); put(&b, kv + 4, kn - 4); }
        else put(&b, kv, kn);
        put(&b, ";", 1);
        i = j + 1;
    }
    if (!strcasestr(b.p, "NoCreat=")) puts_(&b, "NoCreat=1;");
    if (!strcasestr(b.p, "Timeout=")) puts_(&b, "Timeout=5000;");  /* lock wait in ms: fail like Access, not after 100 s */
    Dl_info di;                                           /* static symbol: not interposed by libodbc */
    if (!strcasestr(b.p, "LoadExt=") && dladdr((void *) real, &di) && di.dli_fname) {
        puts_(&b, "LoadExt="); puts_(&b, di.dli_fname); put(&b, ";", 1);
    }
    SQLRETURN r = f(dbc, hwnd, (SQLCHAR *) b.p, SQL_NTS, out, outMax, outLen, compl);
    const char *ro = strcasestr(b.p, ";ReadOnly=");                   /* sqliteodbc ignores it; Access refuses writes */
    SQLHANDLE stmt = NULL;
    typedef SQLRETURN (*alloc_fn)(SQLSMALLINT, SQLHANDLE, SQLHANDLE *);
    alloc_fn alloc = (alloc_fn) real("SQLAllocHandle");
    exec_fn exec = (exec_fn) real("SQLExecDirect");
    typedef SQLRETURN (*free_fn)(SQLSMALLINT, SQLHANDLE);    /* the driver's own: SQLFreeHandle here is libodbc's */
    free_fn release = (free_fn) real("SQLFreeHandle");
    if ((r == SQL_SUCCESS || r == 1) && ro && (ro[10] == '1' || !strncasecmp(ro + 10, "true", 4)) && alloc && exec && release
        && alloc(3 /* SQL_HANDLE_STMT */, dbc, &stmt) == SQL_SUCCESS) {
        exec(stmt, (SQLCHAR *) "PRAGMA query_only=1", SQL_NTS);
        release(3, stmt);
    }
    free(b.p);
    return r;
}

/* ---- SQLite extension: the Access functions (loaded through sqliteodbc's LoadExt=) ---- */
static void f_isnull(sqlite3_context *c, int n, sqlite3_value **v) { (void) n; sqlite3_result_int(c, sqlite3_value_type(v[0]) == SQLITE_NULL ? -1 : 0); }
static void f_cat(sqlite3_context *c, int n, sqlite3_value **v)      /* a & b: Null & Null is Null */
{
    (void) n;
    if (sqlite3_value_type(v[0]) == SQLITE_NULL && sqlite3_value_type(v[1]) == SQLITE_NULL) { sqlite3_result_null(c); return; }
    const char *a = (const char *) sqlite3_value_text(v[0]), *z = (const char *) sqlite3_value_text(v[1]);
    sqlite3_result_text(c, sqlite3_mprintf("%s%s", a ? a : "", z ? z : ""), -1, sqlite3_free);
}
static void f_len(sqlite3_context *c, int n, sqlite3_value **v)
{
    (void) n;
    if (sqlite3_value_type(v[0]) == SQLITE_NULL) { sqlite3_result_null(c); return; }
    const unsigned char *s = sqlite3_value_text(v[0]); int k = 0;
    for (; s && *s; s++) k += (*s & 0xC0) != 0x80;        /* count UTF-8 characters */
    sqlite3_result_int(c, k);
}
static void f_ucase(sqlite3_context *c, int n, sqlite3_value **v)
{
    (void) n;
    if (sqlite3_value_type(v[0]) == SQLITE_NULL) { sqlite3_result_null(c); return; }
    char *s = sqlite3_mprintf("%s", sqlite3_value_text(v[0]));
    for (unsigned char *p = (unsigned char *) s; p && *p; p++) {
        if (*p < 0x80) *p = toupper(*p);
        else if (*p == 0xC3 && p[1] >= 0xA0 && p[1] <= 0xBE && p[1] != 0xB7) p[1] -= 0x20;  /* Latin-1 letters */
    }
    sqlite3_result_text(c, s, -1, sqlite3_free);
}
static void f_val(sqlite3_context *c, int n, sqlite3_value **v)         /* leading number, 0 if none */
{
    (void) n;
    const char *s = (const char *) sqlite3_value_text(v[0]);
    while (s && (*s == ' ' || *s == '\t')) s++;
    sqlite3_result_double(c, s && (isdigit((unsigned char) *s) || strchr("+-.", *s)) ? strtod(s, NULL) : 0.0);
}
static void f_cstr(sqlite3_context *c, int n, sqlite3_value **v)
{
    (void) n;
    if (sqlite3_value_type(v[0]) == SQLITE_NULL) sqlite3_result_null(c);
    else sqlite3_result_text(c, (const char *) sqlite3_value_text(v[0]), -1, SQLITE_TRANSIENT);
}
static void f_now(sqlite3_context *c, int n, sqlite3_value **v)
{
    (void) n; (void) v;
    char t[32]; time_t now = time(NULL); struct tm tm; localtime_r(&now, &tm);
    strftime(t, sizeof t, "%Y-%m-%d %H:%M:%S", &tm);          /* local time, like Access Now() */
    sqlite3_result_text(c, t, -1, SQLITE_TRANSIENT);
}
static void f_year(sqlite3_context *c, int n, sqlite3_value **v)          /* dates are stored 'YYYY-MM-DD ...' */
{
    (void) n;
    const char *s = (const char *) sqlite3_value_text(v[0]);
    int y, m, d;
    if (!s || sscanf(s, "%d-%d-%d", &y, &m, &d) != 3) sqlite3_result_null(c);
    else sqlite3_result_int(c, y);
}
static void f_datevalue(sqlite3_context *c, int n, sqlite3_value **v)     /* the date, as a Date parameter binds it */
{
    (void) n;
    const char *s = (const char *) sqlite3_value_text(v[0]);
    if (!s || strlen(s) < 10) sqlite3_result_null(c);
    else sqlite3_result_text(c, s, 10, SQLITE_TRANSIENT);
}

int sqlite3_extension_init(sqlite3 *db, char **err, const void *api)
{
    (void) err; (void) api;
    static const struct { const char *name; int args; void (*fn)(sqlite3_context *, int, sqlite3_value **); } F[] = {
        {"acc_isnull", 1, f_isnull}, {"acc_cat", 2, f_cat}, {"len", 1, f_len}, {"ucase", 1, f_ucase},
        {"val", 1, f_val}, {"cstr", 1, f_cstr}, {"now", 0, f_now}, {"year", 1, f_year}, {"datevalue", 1, f_datevalue},
    };
    for (size_t i = 0; i < sizeof F / sizeof F[0]; i++)
        sqlite3_create_function(db, F[i].name, F[i].args, SQLITE_UTF8 | (F[i].args ? SQLITE_DETERMINISTIC : 0), NULL, F[i].fn, NULL, NULL);
    return SQLITE_OK;
}
