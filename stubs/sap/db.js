// Stand-in for SAP Business One for local runs and tests (not SAP Business One): the company
// database. SAP Business One's own tables live in SQLite (sql.js), seeded from data.json; the SQL
// Server and HANA functions the program's queries use are added to SQLite or rewritten to it.
const fs = require('fs');
const path = require('path');
const initSqlJs = require('sql.js');

const seed = JSON.parse(fs.readFileSync(path.join(__dirname, 'data.json'), 'utf8'));
const docs = seed.documents;
const udfTypes = { A: 'TEXT', M: 'TEXT', D: 'TEXT', B: 'REAL', N: 'INTEGER' };

// Marketing documents share their user fields: one added to a header, line or expense table is
// added to every table of that kind, as SAP Business One does.
function family(table) {
  for (const kind of ['headers', 'lines', 'expenses']) if (docs[kind].includes(table)) return docs[kind];
  return [table];
}

const q = (name) => '"' + String(name).replace(/"/g, '""') + '"';

// 'MM/dd/yy', 'MM/dd/yyyy', 'yyyyMMdd' or 'yyyy-MM-dd' -> 'yyyy-MM-dd' (two-digit years below 50 are 20xx).
function isoDate(text) {
  if (text === null || text === undefined) return null;
  const s = String(text).trim();
  let m = s.match(/^(\d{1,2})[/.-](\d{1,2})[/.-](\d{2}|\d{4})$/);
  if (m) {
    const y = m[3].length === 2 ? (Number(m[3]) < 50 ? 2000 : 1900) + Number(m[3]) : Number(m[3]);
    return `${y}-${m[1].padStart(2, '0')}-${m[2].padStart(2, '0')}`;
  }
  if ((m = s.match(/^(\d{4})-?(\d{2})-?(\d{2})/))) return `${m[1]}-${m[2]}-${m[3]}`;
  return null;
}
const compactDate = (v) => { const d = isoDate(v); return d === null ? (v === null ? null : String(v)) : d.replace(/-/g, ''); };
const dayOf = (v) => { const d = isoDate(v); return d === null ? null : Number(d.slice(8, 10)); };

// SQL Server and HANA constructs that SQLite does not parse, rewritten outside string literals.
function rewrite(sql) {
  const top = sql.match(/^\s*SELECT\s+TOP\s+(\d+)\s+/i);
  if (top) sql = 'SELECT ' + sql.slice(top[0].length) + ' LIMIT ' + top[1];
  return sql.split(/('(?:[^']|'')*')/).map((part, i) => i % 2 ? part : part
    .replace(/\bCONVERT\s*\(\s*(N?VARCHAR|N?CHAR)\s*(\(\s*\d+\s*\))?\s*,/gi, "CONVERT('VARCHAR',")
    .replace(/\bCONVERT\s*\(\s*(DATETIME|DATE)\s*,/gi, "CONVERT('DATETIME',")
    .replace(/\bISNULL\s*\(/gi, 'IFNULL(')
    .replace(/\bGETDATE\s*\(\s*\)/gi, 'CURRENT_DATE')).join('');
}

function addFunctions(db) {
  db.create_function('CONVERT', (type, value, style) => {
    if (value === null) return null;
    if (type === 'DATETIME') return isoDate(value);
    return style === 112 ? compactDate(value) : String(value);
  });
  db.create_function('DAY', dayOf);
  db.create_function('DAYOFMONTH', dayOf);
  db.create_function('TO_DATE', (value, format) => isoDate(value));
  const toText = (value, format) => value === null ? null : /^YYYYMMDD$/i.test(format || '') ? compactDate(value) : String(value);
  db.create_function('TO_VARCHAR', toText);
  db.create_function('TO_NVARCHAR', toText);
}

function columnType(rows, index) {
  const values = rows.map((r) => r[index]).filter((v) => v !== null && v !== undefined);
  if (values.length && values.every((v) => typeof v === 'number')) return values.every(Number.isInteger) ? 'INTEGER' : 'REAL';
  return 'TEXT';
}

async function open() {
  const SQL = await initSqlJs();
  const db = new SQL.Database();
  addFunctions(db);
  for (const [table, def] of Object.entries(seed.tables)) {
    const cols = def.cols || (docs.headers.includes(table) ? docs.header : docs.lines.includes(table) ? docs.line : docs.expense);
    const types = cols.map((c, i) => columnType(def.rows, i));
    db.run(`CREATE TABLE ${q(table)} (${cols.map((c, i) => q(c) + ' ' + types[i]).join(', ')})`);
    const insert = db.prepare(`INSERT INTO ${q(table)} VALUES (${cols.map(() => '?').join(', ')})`);
    for (const row of def.rows) insert.run(row.map((v) => v === undefined ? null : v));
    insert.free();
  }
  for (const kind of ['headers', 'lines', 'expenses'])
    for (const table of docs[kind]) if (!seed.tables[table]) createLike(db, table, kind === 'headers' ? docs.header : kind === 'lines' ? docs.line : docs.expense, seed.tables[docs[kind][1]]);
  // The add-on's user fields are on the tables from the start, empty; their definitions (CUFD)
  // come when the program creates them.
  for (const [table, fields] of Object.entries(seed.userFields))
    for (const [name, type] of fields) for (const t of family(table)) addColumn(db, t, 'U_' + name, type);
  for (const field of all(db, 'SELECT * FROM CUFD'))
    for (const t of family(field.TableID)) if (t !== field.TableID) insert(db, 'CUFD', { ...field, TableID: t });
  return db;
}

function createLike(db, table, cols, sample) {
  const rows = sample ? sample.rows : [];
  db.run(`CREATE TABLE ${q(table)} (${cols.map((c, i) => q(c) + ' ' + columnType(rows, i)).join(', ')})`);
}

function columns(db, table) {
  return all(db, `SELECT name FROM pragma_table_info(?)`, [table]).map((r) => r.name);
}

function addColumn(db, table, column, typeId) {
  if (columns(db, table).some((c) => c.toLowerCase() === column.toLowerCase())) return;
  db.run(`ALTER TABLE ${q(table)} ADD COLUMN ${q(column)} ${udfTypes[typeId] || 'TEXT'}`);
}

function tableExists(db, table) {
  return all(db, `SELECT name FROM sqlite_master WHERE type = 'table' AND name = ?`, [table]).length > 0;
}

// Runs one statement with parameters; returns { columns, rows } (rows as objects).
function query(db, sql, params) {
  const stmt = db.prepare(sql);
  try {
    if (params) stmt.bind(params);
    const rows = [];
    while (stmt.step()) rows.push(stmt.getAsObject());
    return { columns: stmt.getColumnNames(), rows };
  } finally { stmt.free(); }
}

const all = (db, sql, params) => query(db, sql, params).rows;

// Inserts a row given as { column: value }, keeping only the table's columns.
function insert(db, table, row) {
  const cols = columns(db, table).filter((c) => row[c] !== undefined);
  db.run(`INSERT INTO ${q(table)} (${cols.map(q).join(', ')}) VALUES (${cols.map(() => '?').join(', ')})`, cols.map((c) => row[c]));
}

// Runs a query text as the program sends it, in SQL Server or HANA dialect.
const execute = (db, sql) => query(db, rewrite(sql));

module.exports = { open, execute, query, all, insert, columns, addColumn, tableExists, family, isoDate, q, seed, docs };
