// Stand-in for SAP Business One for local runs and tests (not SAP Business One): the Service Layer
// (REST, OData) under /b1s/v1, on the same company database as the DI Server side (dis.js). It
// answers Login/Logout, entity sets and single entities, $crossjoin with $expand, $filter, $select,
// $orderby, $top, $skip (pages of 20, or the Prefer odata.maxpagesize), POST and PATCH of documents,
// a document's Close, DELETE of drafts, PATCH of business partners, CompanyService_GetAdminInfo/GetCompanyInfo
// and SQLQueries.
const crypto = require('crypto');
const { DOMParser } = require('@xmldom/xmldom');
const data = require('./db');
const dis = require('./dis');

const prefix = '/b1s/v1/';
const sessions = new Map(), timeout = 30;
const sqlQueries = new Map();

class Failure extends Error {
  constructor(status, code, message) { super(message); this.status = status; this.code = code; }
}
const bad = (message) => new Failure(400, -1, message);
const notFound = () => new Failure(404, -2028, 'No matching records found (ODBC -2028)');

// Entities: property -> column, [column, { code: enum name }] or a function of the row; U_ columns
// pass through under their own names; children are collections read with the row.
const yesNo = { Y: 'tYES', N: 'tNO' };
const invert = (map) => Object.fromEntries(Object.entries(map).map(([k, v]) => [v, k]));
const list = (db, entity, where, params) =>
  data.all(db, `SELECT * FROM ${data.q(entity.table)} WHERE ${where} ORDER BY ${entity.key.map((k) => data.q(column(entity.props[k]))).join(', ')}`, params)
    .map((r) => shape(db, entity, r));
const column = (def) => Array.isArray(def) ? def[0] : def;

const addresses = {
  table: 'CRD1', key: ['BPCode', 'RowNum'], props: {
    AddressName: 'Address', AddressType: ['AdresType', { B: 'bo_BillTo', S: 'bo_ShipTo' }], BPCode: 'CardCode', RowNum: 'LineNum',
    Street: 'Street', Block: 'Block', City: 'City', County: 'County', State: 'State', ZipCode: 'ZipCode', Country: 'Country',
    TaxCode: 'TaxCode', TaasEnabled: ['TaaSEnbl', yesNo]
  }
};
const adminInfo = {
  table: 'OADM', props: {
    CompanyName: 'CompnyName', DefaultWarehouse: 'DfltWhs', EnableBranches: ['MltpBrnchs', yesNo], ThousandsSeparator: 'ThousSep',
    LocalCurrency: 'MainCurncy', SystemCurrency: 'SysCurrncy', TotalsAccuracy: 'SumDec', AccuracyofQuantities: 'QtyDec',
    PriceAccuracy: 'PriceDec', RateAccuracy: 'RateDec', PercentageAccuracy: 'PercentDec', MeasuringAccuracy: 'MeasureDec'
  }
};
const companyInfo = { table: 'OADM', props: { CompanyName: 'CompnyName', Version: 'Version', EnableExpensesManagement: ['EnblExpns', yesNo] } };

const entities = {
  BusinessPartners: {
    table: 'OCRD', key: ['CardCode'], props: {
      CardCode: 'CardCode', CardName: 'CardName', CardType: ['CardType', { C: 'cCustomer', S: 'cSupplier', L: 'cLid' }], GroupCode: 'GroupCode',
      FederalTaxID: 'LicTradNum', EmailAddress: 'E_Mail', VatLiable: ['VatStatus', { Y: 'vLiable', N: 'vExempted' }], FatherCard: 'FatherCard',
      BilltoDefault: 'BillToDef', ShipToDefault: 'ShipToDef'
    },
    children: { BPAddresses: (db, r) => list(db, addresses, 'CardCode = ?', [r.CardCode]) }
  },
  'BusinessPartners/BPAddresses': addresses,
  BusinessPartnerGroups: { table: 'OCRG', key: ['Code'], props: { Code: 'GroupCode', Name: 'GroupName', Type: ['GroupType', { C: 'bbpgt_CustomerGroup', S: 'bbpgt_VendorGroup' }] } },
  AdditionalExpenses: {
    table: 'OEXD', key: ['ExpensCode'], props: {
      ExpensCode: 'ExpnsCode', Name: 'ExpnsName', DistributionRule: 'OcrCode', DistributionRule2: 'OcrCode2', DistributionRule3: 'OcrCode3',
      DistributionRule4: 'OcrCode4', DistributionRule5: 'OcrCode5', TaxLiable: ['TaxLiable', yesNo], OutputVATGroup: 'VatGroup'
    }
  },
  BusinessPlaces: { table: 'OBPL', key: ['BPLID'], props: { BPLID: 'BPLId', BPLName: 'BPLName', Disabled: ['Disabled', yesNo], DefaultWarehouseID: 'DflWhs' } },
  Items: {
    table: 'OITM', key: ['ItemCode'], props: {
      ItemCode: 'ItemCode', ItemName: 'ItemName', ItemsGroupCode: 'ItmsGrpCod', SWW: 'SWW', InventoryItem: ['InvntItem', yesNo], SalesItem: ['SellItem', yesNo]
    }
  },
  ItemGroups: { table: 'OITB', key: ['Number'], props: { Number: 'ItmsGrpCod', GroupName: 'ItmsGrpNam' } },
  Warehouses: {
    table: 'OWHS', key: ['WarehouseCode'], props: {
      WarehouseCode: 'WhsCode', WarehouseName: 'WhsName', Street: 'Street', Block: 'Block', City: 'City', County: 'County', State: 'State',
      ZipCode: 'ZipCode', Country: 'Country', BusinessPlaceID: 'BPLid'
    }
  },
  SalesTaxAuthoritiesTypes: { table: 'OSTT', key: ['Numerator'], props: { Numerator: 'AbsId', Name: 'Name' } },
  SalesTaxAuthorities: { table: 'OSTA', key: ['Code', 'Type'], props: { Code: 'Code', Name: 'Name', Type: 'Type', Rate: 'Rate' } },
  SalesTaxCodes: {
    table: 'OSTC', key: ['Code'], props: { Code: 'Code', Name: 'Name', Rate: 'Rate' },
    children: {
      SalesTaxCodes_Lines: (db, r) => list(db, { table: 'STC1', key: ['STAType'], props: { STCCode: 'STCCode', STACode: 'STACode', STAType: 'STAType', EffectiveRate: 'EfctivRate' } }, 'STCCode = ?', [r.Code])
    }
  },
  VatGroups: { table: 'OVTG', key: ['Code'], props: { Code: 'Code', Name: 'Name', Category: ['Category', { O: 'bovcOutputTax', I: 'bovcInputTax' }], Inactive: ['Inactive', yesNo] } },
  Dimensions: { table: 'ODIM', key: ['DimensionCode'], props: { DimensionCode: 'DimCode', DimensionName: 'DimName', DimensionDescription: 'DimDesc', IsActive: ['DimActive', yesNo] } },
  UserFieldsMD: {
    table: 'CUFD', key: ['TableName', 'FieldID'], props: {
      TableName: 'TableID', FieldID: 'FieldID', Name: 'AliasID', Description: 'Descr', Type: ['TypeID', invert(dis.fieldTypes)],
      SubType: ['EditType', { '': 'st_None', ...invert(dis.subTypes) }], EditSize: 'EditSize', LinkedTable: 'RTable', DefaultValue: 'Dflt', Mandatory: ['NotNull', yesNo]
    }
  }
};

// Marketing documents: the DI Server's property names, plus the Service Layer's CancelStatus and TotalDiscount.
const documentSets = { Quotations: 'OQUT', Orders: 'ORDR', DeliveryNotes: 'ODLN', Returns: 'ORDN', Invoices: 'OINV', CreditNotes: 'ORIN', DownPayments: 'ODPI', Drafts: 'ODRF' };
const header = {
  ...dis.fields.header, CancelStatus: ['CANCELED', { Y: 'csYes', N: 'csNo', C: 'csCancellation' }],
  TotalDiscount: (r) => Math.round((r.DocTotal - (r.VatSum || 0)) * (r.DiscPrcnt || 0) / (100 - (r.DiscPrcnt || 0)) * 100) / 100
};
const addressOf = (db, cardCode, name, type) => data.all(db, 'SELECT * FROM CRD1 WHERE CardCode = ? AND Address = ? AND AdresType = ?', [cardCode, name, type])[0] || {};
function addressExtension(db, r) {
  const ext = {};
  for (const [side, name, type] of [['ShipTo', r.ShipToCode, 'S'], ['BillTo', r.PayToCode, 'B']]) {
    const a = addressOf(db, r.CardCode, name, type);
    for (const f of ['Street', 'Block', 'City', 'ZipCode', 'County', 'State', 'Country']) ext[side + f] = a[f] === undefined ? null : a[f];
  }
  return ext;
}
for (const [set, table] of Object.entries(documentSets)) {
  const i = data.docs.headers.indexOf(table);
  const lines = { table: data.docs.lines[i], key: ['LineNum'], props: dis.fields.line };
  const expenses = { table: data.docs.expenses[i], key: ['LineNum'], props: dis.fields.expense };
  entities[set] = {
    table, key: ['DocEntry'], props: header, document: true, lines: lines.table, expenses: expenses.table, children: {
      DocumentLines: (db, r) => list(db, lines, 'DocEntry = ?', [r.DocEntry]),
      DocumentAdditionalExpenses: (db, r) => list(db, expenses, 'DocEntry = ?', [r.DocEntry]),
      AddressExtension: addressExtension
    }
  };
}

// Lines added with a base line (BaseType, BaseEntry, BaseLine) take their quantity off it; a base line with
// nothing left is closed, and a base document whose lines are all closed is closed, as SAP Business One does.
const baseTables = { 23: 'OQUT', 17: 'ORDR', 15: 'ODLN', 16: 'ORDN', 13: 'OINV', 14: 'ORIN', 203: 'ODPI' };
function drawFromBases(db, lines) {
  for (const l of lines || []) {
    const table = baseTables[l.BaseType], baseLines = data.docs.lines[data.docs.headers.indexOf(table)];
    if (!table || l.BaseEntry == null || l.BaseLine == null) continue;
    db.run(`UPDATE ${data.q(baseLines)} SET OpenQty = MAX(OpenQty - ?, 0), LineStatus = CASE WHEN OpenQty - ? <= 0 THEN 'C' ELSE LineStatus END
      WHERE DocEntry = ? AND LineNum = ?`, [Number(l.Quantity || 0), Number(l.Quantity || 0), l.BaseEntry, l.BaseLine]);
    db.run(`UPDATE ${data.q(table)} SET DocStatus = 'C' WHERE DocEntry = ? AND NOT EXISTS (SELECT 1 FROM ${data.q(baseLines)} WHERE DocEntry = ? AND LineStatus = 'O')`,
      [l.BaseEntry, l.BaseEntry]);
  }
}

// A row as the entity's JSON: the selected properties, or all with the U_ fields and children.
function shape(db, entity, raw, select) {
  const out = {};
  for (const name of select || [...Object.keys(entity.props), ...Object.keys(raw).filter((c) => c.startsWith('U_')), ...Object.keys(entity.children || {})]) {
    const def = entity.props[name], child = entity.children && entity.children[name];
    if (child) out[name] = child(db, raw);
    else if (typeof def === 'function') out[name] = def(raw);
    else if (def !== undefined) {
      const [col, codes] = Array.isArray(def) ? def : [def];
      out[name] = codes && raw[col] !== null && codes[raw[col]] !== undefined ? codes[raw[col]] : raw[col];
    } else if (name.startsWith('U_') && name in raw) out[name] = raw[name];
    else throw bad(`Property '${name}' of '${entity.table}' is invalid`);
  }
  return out;
}

// JSON properties -> { column: value } (enum names to codes; nulls and unknown names left out).
function toColumns(db, entity, json) {
  const cols = data.columns(db, entity.table), row = {};
  for (const [name, value] of Object.entries(json)) {
    const def = entity.props[name];
    if (value === null || typeof value === 'object' || typeof def === 'function') continue;
    if (def === undefined) { if (name.startsWith('U_') && cols.includes(name)) row[name] = value; continue; }
    const [col, codes] = Array.isArray(def) ? def : [def];
    row[col] = codes ? (invert(codes)[value] !== undefined ? invert(codes)[value] : value) : value;
  }
  return row;
}

function update(db, table, row, where, params) {
  const cols = Object.keys(row);
  if (cols.length) db.run(`UPDATE ${data.q(table)} SET ${cols.map((c) => data.q(c) + ' = ?').join(', ')} WHERE ${where}`, [...cols.map((c) => row[c]), ...params]);
}

// $filter -> SQL with the values as parameters. resolve(path) gives { sql, codes, name } of a property.
function filterSql(text, resolve, params) {
  const t = text.match(/'(?:[^']|'')*'|-?\d+(?:\.\d+)?|[A-Za-z_$][\w$/]*|\S/g) || [];
  let i = 0;
  const ops = { eq: '=', ne: '<>', gt: '>', ge: '>=', lt: '<', le: '<=' }, flip = { gt: 'lt', ge: 'le', lt: 'gt', le: 'ge' };
  const escLike = (v) => String(v).replace(/[\\%_]/g, '\\$&');
  const like = { startswith: (v) => escLike(v) + '%', endswith: (v) => '%' + escLike(v), contains: (v) => '%' + escLike(v) + '%', substringof: (v) => '%' + escLike(v) + '%' };
  const expect = (s) => { if (t[i++] !== s) throw bad(`Syntax error in $filter near '${t[i - 1] || 'its end'}'`); };
  const or = () => { let s = and(); while (t[i] === 'or') { i++; s = `(${s} OR ${and()})`; } return s; };
  const and = () => { let s = not(); while (t[i] === 'and') { i++; s = `${s} AND ${not()}`; } return s; };
  const not = () => t[i] === 'not' ? (i++, `NOT ${not()}`) : comparison();
  function codesOf(prop, value) {
    const names = Object.keys(prop.codes).filter((c) => prop.codes[c] === value);
    if (names.length) return names;
    if (Object.prototype.hasOwnProperty.call(prop.codes, String(value))) return [String(value)];
    throw bad(`Enum value '${value}' is invalid for property '${prop.name}'`);
  }
  function comparison() {
    let l = operand();
    if (!(t[i] in ops)) { if (l.bool) return l.bool; throw bad(`Syntax error in $filter near '${t[i] || 'its end'}'`); }
    let op = t[i++], r = operand();
    if (l.sql === undefined) [l, r, op] = [r, l, flip[op] || op];
    if (l.sql === undefined) throw bad('A comparison in $filter needs a property');
    if (r.sql !== undefined) return `${l.sql} ${ops[op]} ${r.sql}`;
    if (r.value === null) {
      if (op === 'eq' || op === 'ne') return `${l.sql} IS ${op === 'ne' ? 'NOT ' : ''}NULL`;
      throw bad(`Operator '${op}' does not take null`);
    }
    const values = l.codes ? codesOf(l, r.value) : [r.value];
    params.push(...values);
    if (values.length > 1) return `${l.sql} ${op === 'ne' ? 'NOT ' : ''}IN (${values.map(() => '?').join(', ')})`;
    return `${l.sql} ${ops[op]} ?`;
  }
  function operand() {
    const tok = t[i++];
    if (tok === undefined) throw bad('Unexpected end of $filter');
    if (tok === '(') { const s = or(); expect(')'); return { bool: `(${s})` }; }
    if (tok[0] === "'") return { value: tok.slice(1, -1).replace(/''/g, "'") };
    if (/^-?\d/.test(tok)) return { value: Number(tok) };
    if (tok === 'null') return { value: null };
    if (like[tok] && t[i] === '(') {
      i++;
      const a = operand(); expect(','); const b = operand(); expect(')');
      const [prop, lit] = tok === 'substringof' ? [b, a] : [a, b];
      if (prop.sql === undefined || lit.value === undefined) throw bad(`${tok} needs a property and a text`);
      params.push(like[tok](lit.value));
      return { bool: `${prop.sql} LIKE ? ESCAPE '\\'` };
    }
    return resolve(tok);
  }
  const sql = or();
  if (i < t.length) throw bad(`Syntax error in $filter near '${t[i]}'`);
  return sql;
}

// Rows of one entity set or of a $crossjoin (sources: [{ name, entity }]), filtered and ordered.
function rows(db, sources, opts, single) {
  sources.forEach((s, n) => { s.alias = 't' + n; s.cols = data.columns(db, s.entity.table); });
  const resolve = (path) => {
    let src = sources[0], prop = path;
    if (!single) {
      src = sources.filter((s) => path.startsWith(s.name + '/')).sort((a, b) => b.name.length - a.name.length)[0];
      if (!src) throw bad(`Invalid property path '${path}'`);
      prop = path.slice(src.name.length + 1);
    }
    const def = src.entity.props[prop] || (prop.startsWith('U_') && src.cols.includes(prop) ? prop : undefined);
    if (def === undefined || typeof def === 'function') throw bad(`Property '${prop}' of '${src.name}' is invalid`);
    const [col, codes] = Array.isArray(def) ? def : [def];
    return { sql: `${src.alias}.${data.q(col)}`, codes, name: prop };
  };
  const params = [];
  const where = opts.$filter ? filterSql(opts.$filter, resolve, params) : '1 = 1';
  const order = (opts.$orderby ? opts.$orderby.split(',') : sources[0].entity.key.map((k) => single ? k : sources[0].name + '/' + k))
    .map((part) => { const [path, dir] = part.trim().split(/\s+/); return resolve(path).sql + (/^desc$/i.test(dir || '') ? ' DESC' : ''); });
  const stmt = db.prepare(`SELECT ${sources.map((s) => s.alias + '.*').join(', ')} FROM ${sources.map((s) => data.q(s.entity.table) + ' ' + s.alias).join(', ')} WHERE ${where} ORDER BY ${order.join(', ')}`);
  const out = [];
  try {
    stmt.bind(params);
    while (stmt.step()) {
      const values = stmt.get();
      let k = 0;
      out.push(sources.map((s) => Object.fromEntries(s.cols.map((c) => [c, values[k++]]))));
    }
  } finally { stmt.free(); }
  return out;
}

// One page of a collection: $skip/$top, pages of 20 or Prefer: odata.maxpagesize=n (0: all).
function page(req, path, opts, items) {
  const skip = Number(opts.$skip || 0), top = opts.$top === undefined ? Infinity : Number(opts.$top);
  const m = /odata\.maxpagesize=(\d+)/.exec(req.headers.prefer || ''), size = m ? Number(m[1]) || Infinity : 20;
  const rest = items.slice(skip, skip + top), out = { value: rest.slice(0, size) };
  if (rest.length > size) {
    const next = { ...opts, $skip: skip + size };
    if (top !== Infinity) next.$top = top - size;
    out['odata.nextLink'] = path + '?' + Object.entries(next).map(([k, v]) => k + '=' + encodeURI(String(v)).replace(/[&#]/g, encodeURIComponent)).join('&');
  }
  return out;
}

const selectList = (text) => text === undefined ? undefined : text.split(',').map((s) => s.trim()).filter(Boolean);

function crossjoin(db, req, path, names, opts) {
  const sources = names.split(',').map((name) => {
    if (!entities[name.trim()]) throw bad(`Resource not found for the segment '${name}'`);
    return { name: name.trim(), entity: entities[name.trim()] };
  });
  const expand = {};
  for (const m of (opts.$expand || '').matchAll(/([^,(]+)(?:\(\$select=([^)]*)\))?/g)) expand[m[1].trim()] = selectList(m[2]) || null;
  const items = rows(db, sources, opts, false).map((raws) => {
    const item = {};
    sources.forEach((s, n) => { if (!opts.$expand || s.name in expand) item[s.name] = shape(db, s.entity, raws[n], expand[s.name] || undefined); });
    return item;
  });
  return page(req, path, opts, items);
}

// A JSON document as the DI Server's XML, for dis.js to add or update.
function documentNode(json) {
  const esc = (v) => String(v).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;');
  const xml = (name, obj) => `<${name}>` + Object.entries(obj).filter(([k, v]) => v !== null && /^[A-Za-z_][\w.-]*$/.test(k)).map(([k, v]) =>
    Array.isArray(v) ? `<${k}>${v.map((item) => xml(k.replace(/s$/, ''), item)).join('')}</${k}>` : typeof v === 'object' ? xml(k, v) : `<${k}>${esc(v)}</${k}>`).join('') + `</${name}>`;
  return new DOMParser().parseFromString(xml('Document', json), 'text/xml').documentElement;
}

function login(body) {
  const company = data.seed.company, user = body.UserName || '';
  if (String(body.CompanyDB || '').toUpperCase() !== company.database.toUpperCase()) throw new Failure(401, -111, `Company database '${body.CompanyDB}' not found`);
  if (!Object.prototype.hasOwnProperty.call(company.users, user) || company.users[user] !== body.Password)
    throw new Failure(401, -304, 'Login failed: wrong company user name or password');
  const id = crypto.randomUUID();
  sessions.set(id, Date.now() + timeout * 60000);
  return id;
}

function send(res, status, body, headers) {
  res.writeHead(status, { 'Content-Type': 'application/json; charset=utf-8', ...headers });
  res.end(body === undefined ? undefined : JSON.stringify(body));
}

// Answers one request under /b1s/v1/.
function handle(db, req, res, text, url) {
  try {
    const path = decodeURIComponent(url.pathname.slice(prefix.length));
    const opts = {};
    for (const part of url.search.replace(/^\?/, '').split(/&(?=\$)/).filter(Boolean)) {
      const eq = part.indexOf('='), decode = (s) => { try { return decodeURIComponent(s); } catch (e) { return s; } };
      opts[decode(eq < 0 ? part : part.slice(0, eq))] = eq < 0 ? '' : decode(part.slice(eq + 1));
    }
    let body = {};
    if (text.trim() && req.method !== 'GET') try { body = JSON.parse(text); } catch (e) { throw bad('Malformed JSON body: ' + e.message); }
    if (req.method === 'POST' && path === 'Login') {
      const id = login(body);
      return send(res, 200, { 'odata.metadata': `${prefix}$metadata#B1Sessions/@Element`, SessionId: id, Version: '1000230', SessionTimeout: timeout },
        { 'Set-Cookie': [`B1SESSION=${id}; HttpOnly`, 'ROUTEID=.node0; path=/b1s'] });
    }
    const session = (/(?:^|;\s*)B1SESSION=([^;]+)/.exec(req.headers.cookie || '') || [])[1];
    if (!sessions.has(session) || sessions.get(session) < Date.now()) { sessions.delete(session); throw new Failure(401, 301, 'Invalid session or session already timeout.'); }
    sessions.set(session, Date.now() + timeout * 60000);
    if (req.method === 'POST' && path === 'Logout') { sessions.delete(session); return send(res, 204); }
    if (req.method === 'POST' && path === 'CompanyService_GetAdminInfo') return send(res, 200, shape(db, adminInfo, data.all(db, 'SELECT * FROM OADM')[0]));
    if (req.method === 'POST' && path === 'CompanyService_GetCompanyInfo') return send(res, 200, shape(db, companyInfo, data.all(db, 'SELECT * FROM OADM')[0]));

    const m = /^([A-Za-z_$][\w$]*)(?:\((.*)\))?(?:\/(\w+))?$/.exec(path);
    if (!m) throw new Failure(404, -1, `Resource not found for the segment '${path}'`);
    const [, set, keyText, action] = m;
    const key = keyText === undefined ? undefined : /^'.*'$/.test(keyText) ? keyText.slice(1, -1).replace(/''/g, "'") : Number(keyText);
    if (set === '$crossjoin' && req.method === 'GET') return send(res, 200, crossjoin(db, req, path, keyText || '', opts));
    if (set === 'SQLQueries') {
      if (req.method === 'POST' && key === undefined) {
        if (!body.SqlCode || !body.SqlText) throw bad('SqlCode and SqlText are required');
        if (sqlQueries.has(body.SqlCode)) throw new Failure(400, -2035, `This entry already exists in the following tables (OUQR) '${body.SqlCode}'`);
        const item = { SqlCode: body.SqlCode, SqlName: body.SqlName || body.SqlCode, SqlText: body.SqlText, CreateDate: new Date().toISOString().slice(0, 10) };
        sqlQueries.set(item.SqlCode, item);
        return send(res, 201, item);
      }
      if (req.method === 'GET' && key === undefined) return send(res, 200, page(req, path, opts, [...sqlQueries.values()]));
      const item = sqlQueries.get(key);
      if (!item) throw notFound();
      if (req.method === 'GET' && !action) return send(res, 200, item);
      if (req.method === 'GET' && action === 'List') {
        let result;
        try { result = data.execute(db, item.SqlText); } catch (e) { throw bad('SQL error: ' + e.message); }
        return send(res, 200, { SqlText: item.SqlText, ...page(req, path, opts, result.rows) });
      }
    }
    const entity = entities[set];
    if (!entity || (action && !(action === 'Close' && entity.document && req.method === 'POST'))) throw new Failure(404, -1, `Resource not found for the segment '${path}'`);
    const keyCol = column(entity.props[entity.key[0]]);
    const one = () => {
      const raw = data.all(db, `SELECT * FROM ${data.q(entity.table)} WHERE ${data.q(keyCol)} = ?`, [key])[0];
      if (!raw) throw notFound();
      return raw;
    };
    if (req.method === 'GET' && key === undefined) {
      const items = rows(db, [{ name: set, entity }], opts, true).map(([raw]) => shape(db, entity, raw, selectList(opts.$select)));
      return send(res, 200, page(req, path, opts, items));
    }
    if (req.method === 'GET') return send(res, 200, shape(db, entity, one(), selectList(opts.$select)));
    if (action === 'Close') {
      one();
      db.run(`UPDATE ${data.q(entity.table)} SET DocStatus = 'C' WHERE DocEntry = ?`, [key]);
      db.run(`UPDATE ${data.q(entity.lines)} SET LineStatus = 'C', OpenQty = 0 WHERE DocEntry = ?`, [key]);
      return send(res, 204);
    }
    if (req.method === 'DELETE' && key !== undefined && set === 'Drafts') {
      one();
      for (const t of [entity.table, entity.lines, entity.expenses]) db.run(`DELETE FROM ${data.q(t)} WHERE DocEntry = ?`, [key]);
      return send(res, 204);
    }
    if (req.method === 'POST' && key === undefined && entity.document) {
      const docEntry = dis.addDocument(db, entity.table, documentNode(body));
      if (set !== 'Drafts') drawFromBases(db, body.DocumentLines);
      return send(res, 201, shape(db, entity, data.all(db, `SELECT * FROM ${data.q(entity.table)} WHERE DocEntry = ?`, [docEntry])[0]));
    }
    if (req.method === 'PATCH' && key !== undefined && entity.document) {
      one();
      dis.updateDocument(db, entity.table, documentNode({ ...body, DocEntry: key }));
      return send(res, 204);
    }
    if (req.method === 'PATCH' && key !== undefined && set === 'BusinessPartners') {
      one();
      const { CardCode, ...bp } = toColumns(db, entity, body);
      update(db, 'OCRD', bp, 'CardCode = ?', [key]);
      for (const a of body.BPAddresses || []) {
        const { CardCode: c, LineNum, ...row } = toColumns(db, addresses, a);
        if (LineNum !== undefined && data.all(db, 'SELECT 1 FROM CRD1 WHERE CardCode = ? AND LineNum = ?', [key, LineNum]).length) update(db, 'CRD1', row, 'CardCode = ? AND LineNum = ?', [key, LineNum]);
        else data.insert(db, 'CRD1', { ...row, CardCode: key, LineNum: data.all(db, 'SELECT IFNULL(MAX(LineNum) + 1, 0) AS n FROM CRD1 WHERE CardCode = ?', [key])[0].n });
      }
      return send(res, 204);
    }
    throw new Failure(405, -1, `${req.method} is not supported on '${path}'`);
  } catch (e) {
    if (!(e instanceof Failure) && e.code === undefined) console.error(e);
    send(res, e.status || 400, { error: { code: e.code || -1, message: { lang: 'en-us', value: e.message } } });
  }
}

module.exports = { prefix, handle };
