// MongoDB server stand-in for local runs and tests of this project; not MongoDB.
// Speaks the wire protocol the way MongoDB.Driver and Hangfire.Mongo use it (OP_QUERY handshake,
// then OP_MSG), keeps databases in memory (optionally persisted to an EJSON file) and uses mingo for
// query matching and aggregation. Listens on 127.0.0.1 only.
'use strict';
const net = require('net');
const fs = require('fs');
const BSON = require('bson');
const { ObjectId, Long, Int32, Double, Decimal128, Timestamp, EJSON } = BSON;
const mingo = require('mingo');
const { compare: mcmp, isEqual: meq } = require('mingo/util');

// ---------------------------------------------------------------- options
const argv = process.argv.slice(2);
const arg = (name) => { const i = argv.indexOf('--' + name); return i >= 0 ? argv[i + 1] : undefined; };
const PORT = +(arg('port') || process.env.PORT || process.env.MONGO_PORT || 27017);
const SEED = arg('seed') || process.env.MONGO_SEED;
const DATA = arg('data') || process.env.MONGO_DATA;
const VERBOSE = argv.includes('--verbose') || !!process.env.MONGO_VERBOSE;
const log = (...a) => console.error('[mongo-standin]', ...a);

// ---------------------------------------------------------------- errors
class MErr extends Error {
  constructor(code, msg, codeName, extra) { super(msg); this.code = code; this.codeName = codeName; this.extra = extra; }
}
const CODE_NAMES = { 2: 'BadValue', 9: 'FailedToParse', 14: 'TypeMismatch', 26: 'NamespaceNotFound', 27: 'IndexNotFound',
  28: 'PathNotViable', 43: 'CursorNotFound', 48: 'NamespaceExists', 59: 'CommandNotFound', 66: 'ImmutableField',
  85: 'IndexOptionsConflict', 175: 'QueryPlanKilled', 11000: 'DuplicateKey' };
const err = (code, msg, extra) => new MErr(code, msg, CODE_NAMES[code] || 'Error', extra);

// ---------------------------------------------------------------- values
// Stored documents keep the exact BSON wrappers the driver sent (Int32, Double, Long, Decimal128...).
// For matching, sorting and aggregation a "view" with plain JS numbers is given to mingo.
const isDoc = (v) => v !== null && typeof v === 'object' && !Array.isArray(v) && !v._bsontype &&
  !(v instanceof Date) && !(v instanceof RegExp) && !Buffer.isBuffer(v) && !ArrayBuffer.isView(v);
function view(v) {
  if (v === null || typeof v !== 'object') return v;
  switch (v._bsontype) {
    case 'Int32': case 'Double': return v.value;
    case 'Long': return v.toNumber();
    case 'Decimal128': return parseFloat(v.toString());
    case undefined: break;
    default: return v;
  }
  if (Array.isArray(v)) return v.map(view);
  if (!isDoc(v)) return v;
  const o = {};
  for (const k of Object.keys(v)) o[k] = view(v[k]);
  return o;
}
const vcache = new WeakMap(); // stored docs are never mutated in place, so their view can be cached
const V = (d) => { let x = vcache.get(d); if (!x) vcache.set(d, (x = view(d))); return x; };
function unview(v) {
  if (typeof v === 'number') {
    if (Number.isInteger(v) && v >= -2147483648 && v <= 2147483647) return new Int32(v);
    return Number.isSafeInteger(v) ? Long.fromNumber(v) : new Double(v);
  }
  if (Array.isArray(v)) return v.map(unview);
  if (!isDoc(v)) return v;
  const o = {};
  for (const k of Object.keys(v)) if (v[k] !== undefined) o[k] = unview(v[k]);
  return o;
}
function unviewLike(v, orig) { // unview, but keep the original BSON value wherever the value did not change
  if (orig !== undefined && keyStr(v) === keyStr(view(orig))) return orig;
  if (!isDoc(v) || !isDoc(orig)) return unview(v);
  const o = {};
  for (const k of Object.keys(v)) if (v[k] !== undefined) o[k] = unviewLike(v[k], orig[k]);
  return o;
}
const num = (v, def) => (v === undefined || v === null ? def : Number(view(v)));
const truthy = (v) => { const x = view(v); return x !== undefined && x !== null && x !== false && x !== 0; };
function clone(v) {
  if (Array.isArray(v)) return v.map(clone);
  if (!isDoc(v)) return v;
  const o = {};
  for (const k of Object.keys(v)) o[k] = clone(v[k]);
  return o;
}
const idFirst = (d) => ('_id' in d && Object.keys(d)[0] !== '_id' ? { _id: d._id, ...d } : d);
function getv(o, path) { // value at a dotted path in a view (undefined when missing)
  for (const p of path.split('.')) {
    if (o === null || typeof o !== 'object') return undefined;
    if (Array.isArray(o) && !/^\d+$/.test(p)) { const xs = o.map((e) => getv(e, p)).filter((x) => x !== undefined); return xs.length ? xs : undefined; }
    o = o[p];
  }
  return o;
}
function keyStr(v) { // canonical string of a view value, for unique keys and de-duplication
  if (v === undefined || v === null) return 'null';
  if (typeof v === 'number') return 'n' + v;
  if (typeof v === 'string') return 's' + JSON.stringify(v);
  if (typeof v === 'boolean') return 'b' + v;
  if (v instanceof Date) return 'd' + v.getTime();
  if (Array.isArray(v)) return '[' + v.map(keyStr).join(',') + ']';
  if (isDoc(v)) return '{' + Object.keys(v).map((k) => JSON.stringify(k) + ':' + keyStr(v[k])).join(',') + '}';
  if (v._bsontype === 'ObjectId') return 'o' + v.toHexString();
  return (v._bsontype || typeof v) + ':' + (v._bsontype === 'Binary' ? v.toString('base64') : String(v));
}
const ejs = (v) => { try { return EJSON.stringify(v, { relaxed: true }); } catch { return String(v); } };

// ---------------------------------------------------------------- storage
const dbs = new Map(); // db name -> Map(collection name -> coll)
const ID_INDEX = { v: 2, key: { _id: 1 }, name: '_id_' };
function makeColl(db, name, options = {}) {
  const c = { db, name, docs: [], indexes: [], options: {}, seq: 0, bytes: 0, waiters: [], pos: new WeakMap(), size: new WeakMap() };
  if (truthy(options.capped)) c.options = { capped: true, size: num(options.size, 4096), ...(options.max ? { max: num(options.max) } : {}) };
  addIndex(c, ID_INDEX, true);
  return c;
}
function getColl(db, name, create) {
  let d = dbs.get(db);
  if (!d) { if (!create) return null; dbs.set(db, (d = new Map())); }
  let c = d.get(name);
  if (!c && create) { if (typeof name !== 'string' || !name || name.includes('$')) throw err(73, `Invalid collection name: ${name}`); d.set(name, (c = makeColl(db, name))); }
  return c || null;
}
function ixKey(ix, d) { // unique key string, or null when the index does not cover the document
  const vd = V(d);
  const vals = Object.keys(ix.spec.key).map((k) => getv(vd, k));
  if (ix.spec.sparse && vals.every((x) => x === undefined)) return null;
  if (ix.partial && !ix.partial(d)) return null;
  return vals.map(keyStr).join('|');
}
function dupErr(c, ix, d) {
  const vd = V(d), kv = {};
  for (const k of Object.keys(ix.spec.key)) kv[k] = getv(vd, k) ?? null;
  return err(11000, `E11000 duplicate key error collection: ${c.db}.${c.name} index: ${ix.spec.name} dup key: ${ejs(kv).replace(/"([^"]+)":/g, '$1: ')}`,
    { keyPattern: ix.spec.key, keyValue: unview(kv) });
}
function addIndex(c, spec, internal) {
  const ix = { spec, unique: internal || truthy(spec.unique), map: null, partial: spec.partialFilterExpression ? matcher(spec.partialFilterExpression) : null };
  if (ix.unique) {
    ix.map = new Map();
    for (const d of c.docs) { const k = ixKey(ix, d); if (k === null) continue; if (ix.map.has(k)) throw dupErr(c, ix, d); ix.map.set(k, d); }
  }
  c.indexes.push(ix);
}
function insertDoc(c, d) {
  d = idFirst(d);
  const keys = c.indexes.filter((ix) => ix.unique).map((ix) => [ix, ixKey(ix, d)]);
  for (const [ix, k] of keys) if (k !== null && ix.map.has(k)) throw dupErr(c, ix, d);
  for (const [ix, k] of keys) if (k !== null) ix.map.set(k, d);
  c.docs.push(d);
  c.pos.set(d, ++c.seq);
  if (c.options.capped) {
    const sz = BSON.calculateObjectSize(d); c.size.set(d, sz); c.bytes += sz;
    while (c.docs.length > 1 && (c.bytes > c.options.size || (c.options.max && c.docs.length > c.options.max))) removeDoc(c, c.docs[0]);
  }
  const w = c.waiters; c.waiters = []; w.forEach((f) => f());
  return d;
}
function replaceDoc(c, old, nd) {
  nd = idFirst(nd);
  const keys = c.indexes.filter((ix) => ix.unique).map((ix) => [ix, ixKey(ix, old), ixKey(ix, nd)]);
  for (const [ix, ko, kn] of keys) if (kn !== null && kn !== ko && ix.map.has(kn)) throw dupErr(c, ix, nd);
  for (const [ix, ko, kn] of keys) { if (ko !== null && ix.map.get(ko) === old) ix.map.delete(ko); if (kn !== null) ix.map.set(kn, nd); }
  c.docs[c.docs.indexOf(old)] = nd;
  c.pos.set(nd, c.pos.get(old));
  if (c.options.capped) { const sz = BSON.calculateObjectSize(nd); c.bytes += sz - (c.size.get(old) || 0); c.size.set(nd, sz); }
  return nd;
}
function removeDocs(c, list) {
  if (!list.length) return;
  const gone = new Set(list);
  for (const d of list) for (const ix of c.indexes) if (ix.unique) { const k = ixKey(ix, d); if (k !== null && ix.map.get(k) === d) ix.map.delete(k); }
  c.docs = c.docs.filter((d) => !gone.has(d));
  if (c.options.capped) for (const d of list) c.bytes -= c.size.get(d) || 0;
}
const removeDoc = (c, d) => removeDocs(c, [d]);

// ---------------------------------------------------------------- query, sort, projection
const MOPTS = { idKey: '_id' };
function matcher(filter) {
  const f = view(filter || {});
  if (!Object.keys(f).length) return () => true;
  const q = new mingo.Query(f, MOPTS);
  return (d) => q.test(V(d));
}
function findMatching(c, filter) {
  if (!c) return [];
  const keys = filter ? Object.keys(filter) : [];
  if (keys.length === 1 && keys[0] === '_id' && !isDoc(filter._id) && !(filter._id instanceof RegExp) && !Array.isArray(filter._id)) {
    const d = c.indexes[0].map.get(keyStr(view(filter._id)));
    return d ? [d] : [];
  }
  const m = matcher(filter);
  return c.docs.filter(m);
}
function sortDocs(docs, spec) {
  const keys = Object.keys(spec || {});
  if (!keys.length) return docs;
  if (keys[0] === '$natural') return num(spec.$natural) < 0 ? docs.slice().reverse() : docs;
  const dirs = keys.map((k) => [k, isDoc(spec[k]) ? 1 : num(spec[k]) < 0 ? -1 : 1]);
  return docs.slice().sort((a, b) => {
    for (const [k, dir] of dirs) { const c = mcmp(getv(V(a), k) ?? null, getv(V(b), k) ?? null); if (c) return c * dir; }
    return 0;
  });
}
function pathTree(paths) {
  const t = {};
  for (const p of paths) {
    const parts = p.split('.'); let o = t;
    parts.forEach((x, i) => { if (i === parts.length - 1) o[x] = true; else o = o[x] === true ? o[x] : (o[x] = o[x] || {}); });
  }
  return t;
}
function include(src, tree) {
  if (Array.isArray(src)) return src.filter((e) => isDoc(e) || Array.isArray(e)).map((e) => include(e, tree));
  const o = {};
  for (const k of Object.keys(src)) {
    if (!(k in tree)) continue;
    if (tree[k] === true) o[k] = src[k];
    else if (isDoc(src[k]) || Array.isArray(src[k])) o[k] = include(src[k], tree[k]);
  }
  return o;
}
function exclude(src, tree) {
  if (Array.isArray(src)) return src.map((e) => (isDoc(e) || Array.isArray(e) ? exclude(e, tree) : e));
  const o = {};
  for (const k of Object.keys(src)) {
    if (tree[k] === true) continue;
    o[k] = tree[k] && (isDoc(src[k]) || Array.isArray(src[k])) ? exclude(src[k], tree[k]) : src[k];
  }
  return o;
}
function project(d, spec) {
  if (!d || !spec || !Object.keys(spec).length) return d;
  const ents = Object.entries(spec);
  if (ents.some(([k, v]) => k.includes('$') || isDoc(v) || typeof v === 'string')) { // operators / expressions: mingo on the view
    return idFirst(unviewLike(new mingo.Query({}, MOPTS).find([view(d)], view(spec)).all()[0], d));
  }
  const others = ents.filter(([k]) => k !== '_id');
  const idOn = spec._id === undefined || truthy(spec._id);
  const incl = others.length ? others.some(([, v]) => truthy(v)) : idOn;
  if (incl) {
    const o = include(d, pathTree(others.filter(([, v]) => truthy(v)).map(([k]) => k)));
    return idOn && '_id' in d ? { _id: d._id, ...o } : o;
  }
  return exclude(d, pathTree(ents.filter(([, v]) => !truthy(v)).map(([k]) => k)));
}

// ---------------------------------------------------------------- updates
function setPath(d, path, val) {
  const parts = path.split('.'); let o = d;
  for (let i = 0; i < parts.length - 1; i++) {
    let n = o[parts[i]];
    if (n === undefined) n = o[parts[i]] = {};
    else if (n === null || typeof n !== 'object' || n._bsontype || n instanceof Date)
      throw err(28, `Cannot create field '${parts[i + 1]}' in element {${parts[i]}: ${ejs(n)}}`);
    o = n;
  }
  o[parts[parts.length - 1]] = val;
}
function ref(d, path) { // parent object and key of a path, or null if the parent does not exist
  const parts = path.split('.'); let o = d;
  for (let i = 0; i < parts.length - 1; i++) { o = o[parts[i]]; if (o === null || typeof o !== 'object' || o._bsontype || o instanceof Date) return null; }
  return { o, k: parts[parts.length - 1] };
}
const getp = (d, path) => { const r = ref(d, path); return r ? r.o[r.k] : undefined; };
function ntype(v) {
  if (typeof v === 'number') return Number.isInteger(v) ? 'Int32' : 'Double';
  return v && ['Int32', 'Double', 'Long', 'Decimal128'].includes(v._bsontype) ? v._bsontype : null;
}
function arith(a, b, op, path) {
  const ta = ntype(a), tb = ntype(b);
  if (!tb) throw err(14, `Cannot ${op === 'add' ? 'increment' : 'multiply'} with non-numeric argument: {${path}: ${ejs(b)}}`);
  if (!ta) throw err(14, `Cannot apply ${op === 'add' ? '$inc' : '$mul'} to a value of non-numeric type. {_id: ...} has the field '${path}' of non-numeric type`);
  const x = view(a), y = view(b), r = op === 'add' ? x + y : x * y;
  if (ta === 'Decimal128' || tb === 'Decimal128') return Decimal128.fromString(String(r));
  if (ta === 'Double' || tb === 'Double') return new Double(r);
  const la = Long.fromValue(ta === 'Long' ? a : x), lb = Long.fromValue(tb === 'Long' ? b : y);
  const lr = op === 'add' ? la.add(lb) : la.multiply(lb);
  if (ta === 'Long' || tb === 'Long' || lr.gt(2147483647) || lr.lt(-2147483648)) return lr;
  return new Int32(lr.toNumber());
}
const veq = (a, b) => keyStr(view(a)) === keyStr(view(b));
function pullTest(cond) {
  if (isDoc(cond)) {
    const ks = Object.keys(cond);
    if (ks.length && ks.every((k) => k[0] === '$')) { const q = new mingo.Query({ v: view(cond) }, MOPTS); return (e) => q.test({ v: view(e) }); }
    const q = new mingo.Query(view(cond), MOPTS); return (e) => isDoc(e) && q.test(view(e));
  }
  if (cond instanceof RegExp) return (e) => typeof e === 'string' && cond.test(e);
  return (e) => veq(e, cond);
}
const isReplacement = (u) => !Array.isArray(u) && !Object.keys(u).some((k) => k[0] === '$');
function applyUpdate(doc, u, inserting) {
  if (Array.isArray(u)) { // aggregation pipeline update
    const out = new mingo.Aggregator(view(u), MOPTS).run([view(doc)])[0] || {};
    if ('_id' in doc && !veq(out._id, doc._id)) throw err(66, "Performing an update on the path '_id' would modify the immutable field '_id'");
    return idFirst(unviewLike(out, doc));
  }
  if (isReplacement(u)) {
    if ('_id' in u && '_id' in doc && !veq(u._id, doc._id)) throw err(66, "Performing an update on the path '_id' would modify the immutable field '_id'");
    return '_id' in doc ? { _id: doc._id, ...clone(u) } : clone(u);
  }
  const d = clone(doc);
  for (const [op, fields] of Object.entries(u)) {
    for (const [path, val] of Object.entries(fields || {})) {
      if ((path === '_id' || path.startsWith('_id.')) && !inserting && op !== '$setOnInsert' &&
          !(op === '$set' && veq(getp(doc, path), val)) && !(op === '$min' || op === '$max'))
        throw err(66, `Performing an update on the path '${path}' would modify the immutable field '_id'`);
      const r = ref(d, path), cur = r ? r.o[r.k] : undefined;
      const arr = () => {
        if (cur === undefined) { const a = []; setPath(d, path, a); return a; }
        if (!Array.isArray(cur)) throw err(2, `The field '${path}' must be an array but is of type ${typeof cur} in document`);
        return cur;
      };
      switch (op) {
        case '$set': setPath(d, path, clone(val)); break;
        case '$setOnInsert': if (inserting) setPath(d, path, clone(val)); break;
        case '$unset': if (r && r.k in r.o) { if (Array.isArray(r.o)) r.o[r.k] = null; else delete r.o[r.k]; } break;
        case '$inc': setPath(d, path, cur === undefined ? val : arith(cur, val, 'add', path)); break;
        case '$mul': setPath(d, path, arith(cur === undefined ? (ntype(val) === 'Long' ? Long.ZERO : ntype(val) === 'Double' ? new Double(0) : new Int32(0)) : cur, val, 'mul', path)); break;
        case '$min': case '$max': {
          const c = cur === undefined ? null : mcmp(view(val), view(cur));
          if (c === null || (op === '$min' ? c < 0 : c > 0)) setPath(d, path, clone(val));
          break;
        }
        case '$currentDate': {
          const ts = isDoc(val) && view(val.$type) === 'timestamp';
          setPath(d, path, ts ? new Timestamp({ t: Math.floor(Date.now() / 1000), i: 1 }) : new Date());
          break;
        }
        case '$rename':
          if (r && r.k in r.o) { const v = r.o[r.k]; delete r.o[r.k]; setPath(d, String(val), v); }
          break;
        case '$push': {
          const a = arr();
          const each = isDoc(val) && '$each' in val;
          const items = (each ? val.$each : [val]).map(clone);
          const at = each && val.$position !== undefined ? num(val.$position) : a.length;
          a.splice(at < 0 ? Math.max(0, a.length + at) : at, 0, ...items);
          if (each && val.$sort !== undefined) {
            const s = val.$sort;
            a.sort(isDoc(s) ? (x, y) => { for (const [k, dir] of Object.entries(s)) { const c = mcmp(getv(view(x), k) ?? null, getv(view(y), k) ?? null); if (c) return c * Math.sign(num(dir)); } return 0; }
              : (x, y) => mcmp(view(x), view(y)) * Math.sign(num(s)));
          }
          if (each && val.$slice !== undefined) { const n = num(val.$slice); const kept = n >= 0 ? a.slice(0, n) : a.slice(Math.max(0, a.length + n)); a.length = 0; a.push(...kept); }
          break;
        }
        case '$addToSet': {
          const a = arr();
          for (const it of isDoc(val) && '$each' in val ? val.$each : [val]) if (!a.some((e) => veq(e, it))) a.push(clone(it));
          break;
        }
        case '$pull': case '$pullAll': {
          if (cur === undefined) break;
          if (!Array.isArray(cur)) throw err(2, `Cannot apply ${op} to a non-array value`);
          const tests = op === '$pull' ? [pullTest(val)] : val.map(pullTest);
          r.o[r.k] = cur.filter((e) => !tests.some((t) => t(e)));
          break;
        }
        case '$pop': {
          if (cur === undefined) break;
          if (!Array.isArray(cur)) throw err(14, `Path '${path}' contains an element of non-array type`);
          if (num(val) < 0) cur.shift(); else cur.pop();
          break;
        }
        default: throw err(9, `Unknown modifier: ${op}. Expected a valid update modifier or pipeline-style update specified as an array`);
      }
    }
  }
  return d;
}
function upsertFields(filter, out = {}) { // the equality fields of a query, seeding an upserted document
  for (const [k, v] of Object.entries(filter || {})) {
    if (k === '$and') v.forEach((f) => upsertFields(f, out));
    else if (k[0] === '$' || v instanceof RegExp) continue;
    else if (isDoc(v) && Object.keys(v).some((x) => x[0] === '$')) { if ('$eq' in v) setPath(out, k, clone(v.$eq)); }
    else setPath(out, k, clone(v));
  }
  return out;
}
function doUpsert(c, q, u) {
  let nd = isReplacement(u) ? { ...clone(u) } : applyUpdate(upsertFields(q), u, true);
  if (isReplacement(u) && nd._id === undefined) { const f = upsertFields(q); if (f._id !== undefined) nd._id = f._id; }
  if (nd._id === undefined) nd = { _id: new ObjectId(), ...nd };
  return insertDoc(c, nd);
}
const sameBson = (a, b) => Buffer.compare(BSON.serialize(a), BSON.serialize(b)) === 0;

// ---------------------------------------------------------------- cursors
const cursors = new Map();
let nextCursor = Date.now() % 1000000 * 1000;
function takeBatch(cur, size) {
  const out = []; let bytes = 0;
  while (cur.i < cur.docs.length && out.length < size && bytes < 8 * 1024 * 1024) {
    const d = cur.docs[cur.i++]; out.push(d);
    if (cur.docs.length > 100) bytes += BSON.calculateObjectSize(d);
  }
  if (cur.i > 1000 && cur.i === cur.docs.length) { cur.docs = []; cur.i = 0; }
  return out;
}
function openCursor(ns, docs, batchSize, keep, extra = {}) {
  const cur = { ns, docs, i: 0, used: Date.now(), ...extra };
  const first = takeBatch(cur, batchSize);
  let id = Long.ZERO;
  if (keep && (cur.i < cur.docs.length || cur.tailable)) { id = Long.fromNumber(++nextCursor); cur.id = id; cursors.set(id.toString(), cur); }
  return { cursor: { firstBatch: first, id, ns } };
}
function refillTailable(cur) {
  const c = cur.coll;
  const fresh = c.docs.filter((d) => c.pos.get(d) > cur.pos && cur.match(d)).map((d) => project(d, cur.proj));
  cur.pos = c.seq;
  if (fresh.length) { cur.docs = cur.docs.slice(cur.i).concat(fresh); cur.i = 0; }
}
setInterval(() => { const old = Date.now() - 10 * 60 * 1000; for (const [k, c] of cursors) if (c.used < old) cursors.delete(k); }, 60000).unref();

// ---------------------------------------------------------------- commands
const collName = (cmd) => cmd[Object.keys(cmd)[0]];
let saveTimer = null;
const dirty = () => { if (DATA && !saveTimer) saveTimer = setTimeout(saveNow, 200); };
const writeResult = (r, writeErrors) => { if (writeErrors.length) r.writeErrors = writeErrors; dirty(); return r; };
const asWriteError = (e, index) => { if (!(e instanceof MErr)) throw e; return { index, code: e.code, errmsg: e.message, ...(e.extra || {}) }; };

function helloReply(cmd, db, conn) {
  return { helloOk: true, ismaster: true, isWritablePrimary: true, maxBsonObjectSize: 16 * 1024 * 1024,
    maxMessageSizeBytes: 48000000, maxWriteBatchSize: 100000, localTime: new Date(), logicalSessionTimeoutMinutes: 30,
    connectionId: conn.id, minWireVersion: 0, maxWireVersion: 17, readOnly: false };
}
const CMDS = {
  hello: helloReply,
  ismaster: helloReply,
  buildinfo: () => ({ version: '6.0.0', gitVersion: 'mongo-standin', versionArray: [6, 0, 0, 0], bits: 64, debug: false,
    maxBsonObjectSize: 16 * 1024 * 1024, storageEngines: ['memory'], javascriptEngine: 'none', modules: [], openssl: { running: 'disabled' } }),
  ping: () => ({}),
  getlasterror: () => ({ n: 0, err: null }),
  endsessions: () => ({}),
  killsessions: () => ({}),
  committransaction: () => ({}),
  aborttransaction: () => ({}),
  whatsmyuri: (cmd, db, conn) => ({ you: conn.remote }),
  getcmdlineopts: () => ({ argv: ['mongod'], parsed: {} }),
  hostinfo: () => ({ system: { hostname: '127.0.0.1', currentTime: new Date() }, os: { type: process.platform }, extra: {} }),
  serverstatus: (cmd, db, conn) => ({ host: '127.0.0.1', version: '6.0.0', process: 'mongod', pid: Long.fromNumber(process.pid),
    uptime: process.uptime(), localTime: new Date(), connections: { current: conn.open(), available: 1000 } }),
  connectionstatus: () => ({ authInfo: { authenticatedUsers: [], authenticatedUserRoles: [] } }),
  getparameter: () => ({ featureCompatibilityVersion: { version: '6.0' } }),

  listdatabases(cmd) {
    let list = [...dbs.entries()].filter(([, d]) => d.size).map(([name, d]) => ({ name, sizeOnDisk: [...d.values()].reduce((s, c) => s + c.docs.length * 100, 0), empty: false }));
    if (cmd.filter) list = list.filter(matcher(cmd.filter));
    if (truthy(cmd.nameOnly)) return { databases: list.map(({ name }) => ({ name })) };
    return { databases: list, totalSize: list.reduce((s, x) => s + x.sizeOnDisk, 0) };
  },
  listcollections(cmd, db) {
    let list = [...(dbs.get(db) || new Map()).values()].map((c) => ({ name: c.name, type: 'collection', options: c.options,
      info: { readOnly: false }, idIndex: ID_INDEX }));
    if (cmd.filter) list = list.filter(matcher(cmd.filter));
    if (truthy(cmd.nameOnly)) list = list.map(({ name, type }) => ({ name, type }));
    return openCursor(`${db}.$cmd.listCollections`, list, num(cmd.cursor?.batchSize, 101), true);
  },
  create(cmd, db) {
    const name = collName(cmd);
    if (getColl(db, name, false)) throw err(48, `Collection ${db}.${name} already exists.`);
    getColl(db, name, true);
    dbs.get(db).set(name, makeColl(db, name, cmd));
    dirty(); return {};
  },
  drop(cmd, db) {
    const name = collName(cmd), c = getColl(db, name, false);
    if (!c) return {};
    dbs.get(db).delete(name); dirty();
    const w = c.waiters; c.waiters = []; w.forEach((f) => f());
    return { nIndexesWas: c.indexes.length, ns: `${db}.${name}` };
  },
  dropdatabase(cmd, db) { dbs.delete(db); dirty(); return { dropped: db }; },
  renamecollection(cmd) {
    const [fdb, ...fr] = String(cmd.renameCollection).split('.'), [tdb, ...tr] = String(cmd.to).split('.');
    const from = getColl(fdb, fr.join('.'), false);
    if (!from) throw err(26, 'source namespace does not exist');
    if (getColl(tdb, tr.join('.'), false)) { if (!truthy(cmd.dropTarget)) throw err(48, 'target namespace exists'); dbs.get(tdb).delete(tr.join('.')); }
    dbs.get(fdb).delete(from.name);
    const to = getColl(tdb, tr.join('.'), true);
    Object.assign(to, { docs: from.docs, indexes: from.indexes, options: from.options, seq: from.seq, bytes: from.bytes, pos: from.pos, size: from.size });
    dirty(); return {};
  },
  createindexes(cmd, db) {
    const created = !getColl(db, collName(cmd), false);
    const c = getColl(db, collName(cmd), true), before = c.indexes.length;
    for (const spec of cmd.indexes || []) {
      const name = spec.name || Object.entries(spec.key).map(([k, v]) => `${k}_${view(v)}`).join('_');
      const same = c.indexes.find((ix) => ix.spec.name === name);
      if (same) {
        if (keyStr(view(same.spec.key)) !== keyStr(view(spec.key))) throw err(85, `An existing index has the same name as the requested index. Requested index: ${ejs(spec)}, existing index: ${ejs(same.spec)}`);
        continue;
      }
      if (c.indexes.some((ix) => keyStr(view(ix.spec.key)) === keyStr(view(spec.key)) && truthy(ix.spec.unique) === truthy(spec.unique))) continue;
      addIndex(c, { v: 2, ...spec, name });
    }
    dirty();
    return { numIndexesBefore: before, numIndexesAfter: c.indexes.length, createdCollectionAutomatically: created };
  },
  listindexes(cmd, db) {
    const c = getColl(db, collName(cmd), false);
    if (!c) throw err(26, `ns does not exist: ${db}.${collName(cmd)}`);
    return openCursor(`${db}.${c.name}`, c.indexes.map((ix) => ix.spec), num(cmd.cursor?.batchSize, 101), true);
  },
  dropindexes(cmd, db) {
    const c = getColl(db, collName(cmd), false);
    if (!c) throw err(26, `ns not found ${db}.${collName(cmd)}`);
    const before = c.indexes.length, which = cmd.index;
    const hit = (ix) => ix.spec.name !== '_id_' && (which === '*' || (Array.isArray(which) ? which.includes(ix.spec.name)
      : typeof which === 'string' ? ix.spec.name === which : keyStr(view(ix.spec.key)) === keyStr(view(which))));
    if (which !== '*' && !c.indexes.some(hit)) throw err(27, `index not found with name [${typeof which === 'string' ? which : ejs(which)}]`);
    c.indexes = c.indexes.filter((ix) => !hit(ix));
    dirty(); return { nIndexesWas: before };
  },

  find(cmd, db) {
    const name = collName(cmd), c = getColl(db, name, false), ns = `${db}.${name}`;
    const tailable = truthy(cmd.tailable);
    if (tailable && !(c && c.options.capped)) throw err(2, `error processing query: ns=${ns} tailable cursor requested on non capped collection`);
    let docs = sortDocs(findMatching(c, cmd.filter), cmd.sort);
    let limit = num(cmd.limit, 0), single = truthy(cmd.singleBatch);
    if (limit < 0) { limit = -limit; single = true; }
    const skip = num(cmd.skip, 0);
    if (skip || limit) docs = docs.slice(skip, limit ? skip + limit : undefined);
    if (cmd.projection) docs = docs.map((d) => project(d, cmd.projection));
    let batch = num(cmd.batchSize, 101);
    if (single && !cmd.batchSize) batch = Infinity;
    const extra = tailable ? { tailable, await: truthy(cmd.awaitData), coll: c, match: matcher(cmd.filter), proj: cmd.projection, pos: c.seq } : {};
    return openCursor(ns, docs, batch, !single, extra);
  },
  async getmore(cmd, db) {
    const key = String(cmd.getMore), cur = cursors.get(key);
    if (!cur) throw err(43, `cursor id ${key} not found`);
    cur.used = Date.now();
    const size = num(cmd.batchSize, 0) || Infinity;
    if (cur.tailable) {
      const deadline = Date.now() + num(cmd.maxTimeMS, 1000);
      for (;;) {
        if (getColl(db, cur.coll.name, false) !== cur.coll) { cursors.delete(key); throw err(175, `collection dropped: ${cur.ns}`); }
        refillTailable(cur);
        const left = deadline - Date.now();
        if (cur.i < cur.docs.length || !cur.await || left <= 0) break;
        await new Promise((res) => { const t = setTimeout(res, left); cur.coll.waiters.push(() => { clearTimeout(t); res(); }); });
      }
    }
    const batch = takeBatch(cur, size);
    const done = !cur.tailable && cur.i >= cur.docs.length;
    if (done) cursors.delete(key);
    return { cursor: { nextBatch: batch, id: done ? Long.ZERO : cur.id, ns: cur.ns } };
  },
  killcursors(cmd) {
    const killed = [], notFound = [];
    for (const id of cmd.cursors || []) (cursors.delete(String(id)) ? killed : notFound).push(id);
    return { cursorsKilled: killed, cursorsNotFound: notFound, cursorsAlive: [], cursorsUnknown: [] };
  },
  count(cmd, db) {
    let n = findMatching(getColl(db, collName(cmd), false), cmd.query).length;
    n = Math.max(0, n - num(cmd.skip, 0));
    if (num(cmd.limit, 0)) n = Math.min(n, Math.abs(num(cmd.limit)));
    return { n };
  },
  distinct(cmd, db) {
    const seen = new Set(), values = [];
    for (const d of findMatching(getColl(db, collName(cmd), false), cmd.query)) {
      let v = getpAll(d, String(cmd.key));
      for (const x of v) { const k = keyStr(view(x)); if (!seen.has(k)) { seen.add(k); values.push(x); } }
    }
    values.sort((a, b) => mcmp(view(a), view(b)));
    return { values };
  },
  aggregate(cmd, db) {
    const name = collName(cmd), c = typeof name === 'string' ? getColl(db, name, false) : null;
    const pipeline = cmd.pipeline || [];
    let docs = c ? c.docs : [], i = 0;
    for (; i < pipeline.length; i++) { // leading stages on the stored docs keep BSON types exact
      const [op, a] = Object.entries(pipeline[i])[0];
      if (op === '$match') docs = docs.filter(matcher(a));
      else if (op === '$sort') docs = sortDocs(docs, a);
      else if (op === '$skip') docs = docs.slice(num(a));
      else if (op === '$limit') docs = docs.slice(0, num(a));
      else break;
    }
    let out = pipeline[pipeline.length - 1] || {};
    const target = out.$out || out.$merge;
    const rest = pipeline.slice(i, target ? -1 : undefined);
    if (rest.length) {
      const opts = { ...MOPTS, collectionResolver: (n) => (getColl(db, n, false)?.docs || []).map(view) };
      const byId = new Map(docs.map((d) => [keyStr(V(d)._id), d]));
      docs = new mingo.Aggregator(view(rest), opts).run(docs.map(view)).map((o) => unviewLike(o, byId.get(keyStr(o._id))));
    }
    if (target) {
      const tname = typeof target === 'string' ? target : target.coll || target.into?.coll || target.into;
      const t = getColl(db, tname, true);
      if (out.$out) removeDocs(t, t.docs.slice());
      for (const d of docs) { const ex = d._id !== undefined && findMatching(t, { _id: d._id })[0]; ex ? replaceDoc(t, ex, d) : insertDoc(t, d._id === undefined ? { _id: new ObjectId(), ...d } : d); }
      dirty(); docs = [];
    }
    return openCursor(`${db}.${typeof name === 'string' ? name : '$cmd.aggregate'}`, docs, num(cmd.cursor?.batchSize, 101), true);
  },
  collstats(cmd, db) {
    const c = getColl(db, collName(cmd), false);
    if (!c) throw err(26, `ns not found ${db}.${collName(cmd)}`);
    const size = c.docs.reduce((s, d) => s + BSON.calculateObjectSize(d), 0);
    return { ns: `${db}.${c.name}`, count: c.docs.length, size, storageSize: size, capped: !!c.options.capped, ...(c.options.capped ? { maxSize: c.options.size } : {}), nindexes: c.indexes.length };
  },
  dbstats(cmd, db) {
    const d = dbs.get(db) || new Map();
    return { db, collections: d.size, objects: [...d.values()].reduce((s, c) => s + c.docs.length, 0), dataSize: 0, storageSize: 0, indexes: 0, indexSize: 0 };
  },

  insert(cmd, db) {
    const c = getColl(db, collName(cmd), true), errs = [];
    let n = 0;
    (cmd.documents || []).every((d, i) => {
      try { insertDoc(c, d._id === undefined ? { _id: new ObjectId(), ...d } : d); n++; }
      catch (e) { errs.push(asWriteError(e, i)); return cmd.ordered === false; }
      return true;
    });
    return writeResult({ n }, errs);
  },
  update(cmd, db) {
    const c = getColl(db, collName(cmd), true), errs = [], upserted = [];
    let n = 0, nModified = 0;
    (cmd.updates || []).every((s, i) => {
      try {
        const multi = truthy(s.multi);
        if (multi && isReplacement(s.u)) throw err(9, 'multi update is not supported for replacement-style update');
        let targets = findMatching(c, s.q);
        if (!multi) targets = sortDocs(targets, s.sort).slice(0, 1);
        if (!targets.length && truthy(s.upsert)) { upserted.push({ index: i, _id: doUpsert(c, s.q, s.u)._id }); n++; return true; }
        for (const d of targets) { const nd = applyUpdate(d, s.u, false); n++; if (!sameBson(d, nd)) { replaceDoc(c, d, nd); nModified++; } }
      } catch (e) { errs.push(asWriteError(e, i)); return cmd.ordered === false; }
      return true;
    });
    const r = { n, nModified };
    if (upserted.length) r.upserted = upserted;
    return writeResult(r, errs);
  },
  delete(cmd, db) {
    const c = getColl(db, collName(cmd), false);
    let n = 0;
    for (const s of cmd.deletes || []) {
      let hits = findMatching(c, s.q);
      if (num(s.limit, 0) === 1) hits = hits.slice(0, 1);
      removeDocs(c, hits); n += hits.length;
    }
    return writeResult({ n }, []);
  },
  findandmodify(cmd, db) {
    const c = getColl(db, collName(cmd), true);
    const d = sortDocs(findMatching(c, cmd.query), cmd.sort)[0];
    if (truthy(cmd.remove)) {
      if (d) { removeDoc(c, d); dirty(); }
      return { lastErrorObject: { n: d ? 1 : 0 }, value: d ? project(d, cmd.fields) : null };
    }
    if (!cmd.update) throw err(9, 'Either an update or remove=true must be specified');
    if (d) {
      let nd = applyUpdate(d, cmd.update, false);
      if (!sameBson(d, nd)) nd = replaceDoc(c, d, nd);
      dirty();
      return { lastErrorObject: { n: 1, updatedExisting: true }, value: project(truthy(cmd.new) ? nd : d, cmd.fields) };
    }
    if (!truthy(cmd.upsert)) return { lastErrorObject: { n: 0, updatedExisting: false }, value: null };
    const nd = doUpsert(c, cmd.query, cmd.update);
    dirty();
    return { lastErrorObject: { n: 1, updatedExisting: false, upserted: nd._id }, value: truthy(cmd.new) ? project(nd, cmd.fields) : null };
  },
};
CMDS.deleteindexes = CMDS.dropindexes;
function getpAll(d, path) { // values at a path, descending into arrays (for distinct)
  let vals = [d];
  for (const p of path.split('.')) {
    vals = vals.flatMap((v) => (Array.isArray(v) && !/^\d+$/.test(p) ? v : [v])).map((v) => (v && typeof v === 'object' && !v._bsontype ? v[p] : undefined)).filter((v) => v !== undefined);
  }
  return vals.flatMap((v) => (Array.isArray(v) ? v : [v]));
}

async function runCommand(cmd, conn) {
  const name = Object.keys(cmd)[0] || '';
  const db = typeof cmd.$db === 'string' ? cmd.$db : 'admin';
  const h = CMDS[name.toLowerCase()];
  if (VERBOSE) log(`#${conn.id} ${db} ${name} ${typeof cmd[name] === 'string' ? cmd[name] : ''}`);
  if (!h || !Object.prototype.hasOwnProperty.call(CMDS, name.toLowerCase())) {
    log(`unknown command: ${name} (db ${db}) ${ejs(cmd).slice(0, 300)}`);
    return { ok: 0, errmsg: `no such command: '${name}'`, code: 59, codeName: 'CommandNotFound' };
  }
  try {
    const r = await h(cmd, db, conn);
    r.ok = 1;
    return r;
  } catch (e) {
    if (e instanceof MErr) { if (VERBOSE) log(`  -> error ${e.code}: ${e.message}`); return { ok: 0, errmsg: e.message, code: e.code, codeName: e.codeName, ...(e.extra || {}) }; }
    log(`internal error in ${name}:`, e && e.stack);
    return { ok: 0, errmsg: String(e && e.message), code: 1, codeName: 'InternalError' };
  }
}

// ---------------------------------------------------------------- wire protocol
const DOPTS = { promoteValues: false, bsonRegExp: false };
let requestCounter = 0;
function frame(opCode, responseTo, body) {
  const h = Buffer.alloc(16);
  h.writeInt32LE(16 + body.length, 0); h.writeInt32LE(++requestCounter, 4); h.writeInt32LE(responseTo, 8); h.writeInt32LE(opCode, 12);
  return Buffer.concat([h, body]);
}
const ser = (d) => BSON.serialize(d, { ignoreUndefined: true });
async function handleMessage(sock, msg, conn) {
  const requestId = msg.readInt32LE(4), opCode = msg.readInt32LE(12);
  if (opCode === 2013) { // OP_MSG
    const flags = msg.readUInt32LE(16), end = msg.length - (flags & 1 ? 4 : 0);
    let off = 20, body = null; const seqs = {};
    while (off < end) {
      const kind = msg[off++], size = msg.readInt32LE(off);
      if (kind === 0) body = BSON.deserialize(msg.subarray(off, off + size), DOPTS);
      else if (kind === 1) {
        const z = msg.indexOf(0, off + 4), id = msg.toString('utf8', off + 4, z), docs = [];
        for (let p = z + 1; p < off + size; p += msg.readInt32LE(p)) docs.push(BSON.deserialize(msg.subarray(p, p + msg.readInt32LE(p)), DOPTS));
        seqs[id] = docs;
      } else throw new Error('unknown OP_MSG section kind ' + kind);
      off += size;
    }
    const reply = await runCommand(Object.assign(body, seqs), conn);
    if (flags & 2) return; // moreToCome: the client wants no answer
    const payload = Buffer.concat([Buffer.from([0, 0, 0, 0, 0]), ser(reply)]);
    if (!sock.destroyed) sock.write(frame(2013, requestId, payload));
  } else if (opCode === 2004) { // legacy OP_QUERY, used for the first handshake
    const z = msg.indexOf(0, 20), ns = msg.toString('utf8', 20, z), p = z + 9;
    let q = BSON.deserialize(msg.subarray(p, p + msg.readInt32LE(p)), DOPTS);
    if (isDoc(q.$query)) q = q.$query;
    const reply = ns.endsWith('.$cmd') ? await runCommand({ ...q, $db: ns.split('.')[0] }, conn)
      : { $err: 'OP_QUERY is only supported for commands', code: 352, ok: 0 };
    const head = Buffer.alloc(20); head.writeInt32LE(0, 0); head.writeInt32LE(1, 16); // flags, cursorId 0, startingFrom 0, numberReturned 1
    if (!sock.destroyed) sock.write(frame(1, requestId, Buffer.concat([head, ser(reply)])));
  } else {
    log(`unsupported opcode ${opCode}; closing connection #${conn.id}`);
    sock.destroy();
  }
}
let connCounter = 0, openConns = 0;
const server = net.createServer((sock) => {
  const conn = { id: ++connCounter, remote: `${sock.remoteAddress}:${sock.remotePort}`, open: () => openConns };
  openConns++;
  let buf = Buffer.alloc(0), chain = Promise.resolve();
  sock.setNoDelay(true);
  sock.on('data', (chunk) => {
    buf = buf.length ? Buffer.concat([buf, chunk]) : chunk;
    while (buf.length >= 4) {
      const len = buf.readInt32LE(0);
      if (len < 16 || len > 48000000) { log('bad message length, closing'); sock.destroy(); return; }
      if (buf.length < len) break;
      const msg = buf.subarray(0, len); buf = buf.subarray(len);
      chain = chain.then(() => handleMessage(sock, msg, conn)).catch((e) => { log('protocol error:', e && e.stack); sock.destroy(); });
    }
  });
  sock.on('error', () => {});
  sock.on('close', () => { openConns--; });
});

// ---------------------------------------------------------------- persistence and seed
function saveNow() {
  saveTimer = null;
  if (!DATA) return;
  const out = {};
  for (const [dn, colls] of dbs) {
    out[dn] = {};
    for (const [cn, c] of colls) out[dn][cn] = { options: c.options, indexes: c.indexes.slice(1).map((ix) => ix.spec), docs: c.docs };
  }
  try { fs.writeFileSync(DATA + '.tmp', EJSON.stringify(out, { relaxed: false })); fs.renameSync(DATA + '.tmp', DATA); }
  catch (e) { log('could not write data file:', e.message); }
}
function loadData(file) {
  const all = EJSON.parse(fs.readFileSync(file, 'utf8'), { relaxed: false });
  for (const [dn, colls] of Object.entries(all)) for (const [cn, x] of Object.entries(colls)) {
    const c = getColl(dn, cn, true);
    Object.assign(c, makeColl(dn, cn, x.options || {}));
    for (const spec of x.indexes || []) addIndex(c, spec);
    for (const d of x.docs || []) insertDoc(c, d);
  }
}
function loadSeed(file) { // { "<database>": { "<collection>": [ documents ] } }, loaded into empty collections only
  const all = EJSON.parse(fs.readFileSync(file, 'utf8'), { relaxed: false });
  for (const [dn, colls] of Object.entries(all)) for (const [cn, docs] of Object.entries(colls)) {
    const c = getColl(dn, cn, true);
    if (c.docs.length) continue;
    for (const d of docs) insertDoc(c, d._id === undefined ? { _id: new ObjectId(), ...d } : d);
    log(`seeded ${docs.length} document(s) into ${dn}.${cn}`);
  }
  dirty();
}
setInterval(() => { // TTL indexes (expireAfterSeconds)
  const now = Date.now();
  for (const colls of dbs.values()) for (const c of colls.values()) for (const ix of c.indexes) {
    if (ix.spec.expireAfterSeconds === undefined) continue;
    const field = Object.keys(ix.spec.key)[0], ms = num(ix.spec.expireAfterSeconds) * 1000;
    const old = c.docs.filter((d) => [].concat(getv(V(d), field)).some((v) => v instanceof Date && v.getTime() + ms < now));
    if (old.length) { removeDocs(c, old); dirty(); }
  }
}, 60000).unref();

if (DATA && fs.existsSync(DATA)) { loadData(DATA); log(`loaded data from ${DATA}`); }
if (SEED) loadSeed(SEED);
server.listen(PORT, '127.0.0.1', () => log(`listening on 127.0.0.1:${PORT}${DATA ? `, data file ${DATA}` : ''}`));
for (const sig of ['SIGINT', 'SIGTERM']) process.on(sig, () => { if (saveTimer) { clearTimeout(saveTimer); saveNow(); } process.exit(0); });
