// Stand-in for SAP Business One for local runs and tests (not SAP Business One): the DI Server
// SOAP endpoint. It answers Login, Logout, ExecuteSQL, GetByKey, GetByParams, Add, Update,
// AddObject and CloseObject, one envelope or a batch (Envelopes), from the company database.
const crypto = require('crypto');
const { DOMParser } = require('@xmldom/xmldom');
const data = require('./db');

const ENV = 'http://schemas.xmlsoap.org/soap/envelope/';
const DIS = 'http://www.sap.com/SBO/DIS';
const sessions = new Set();

const services = {
  QuotationsService: 'OQUT', OrdersService: 'ORDR', DeliveryNotesService: 'ODLN', ReturnsService: 'ORDN',
  InvoicesService: 'OINV', CreditNotesService: 'ORIN', DownPaymentsService: 'ODPI', DraftsService: 'ODRF'
};
const objects = {
  oQuotations: 'OQUT', oOrders: 'ORDR', oDeliveryNotes: 'ODLN', oReturns: 'ORDN',
  oInvoices: 'OINV', oCreditNotes: 'ORIN', oDownPayments: 'ODPI', oDrafts: 'ODRF'
};
const objTypes = { 23: 'oQuotations', 17: 'oOrders', 15: 'oDeliveryNotes', 16: 'oReturns', 13: 'oInvoices', 14: 'oCreditNotes', 203: 'oDownPayments', 112: 'oDrafts' };
const tableObjType = { OQUT: '23', ORDR: '17', ODLN: '15', ORDN: '16', OINV: '13', ORIN: '14', ODPI: '203', ODRF: '13' };

// Document properties as the DI Server names them -> column, with the enum texts of coded values.
const yesNo = { Y: 'tYES', N: 'tNO' };
const fields = {
  header: {
    DocEntry: 'DocEntry', DocNum: 'DocNum', DocObjectCode: ['ObjType', objTypes], DocType: ['DocType', { I: 'dDocument_Items', S: 'dDocument_Service' }],
    Cancelled: ['CANCELED', { Y: 'tYES', N: 'tNO', C: 'tNO' }], DocumentStatus: ['DocStatus', { O: 'bost_Open', C: 'bost_Close' }],
    DocDate: 'DocDate', DocDueDate: 'DocDueDate', TaxDate: 'TaxDate', CardCode: 'CardCode', CardName: 'CardName',
    Address: 'Address', Address2: 'Address2', ShipToCode: 'ShipToCode', PayToCode: 'PayToCode', NumAtCard: 'NumAtCard',
    DiscountPercent: 'DiscPrcnt', DocTotal: 'DocTotal', VatSum: 'VatSum', Comments: 'Comments', SalesPersonCode: 'SlpCode',
    BPL_IDAssignedToInvoice: 'BPLId', DocCurrency: 'DocCur'
  },
  line: {
    LineNum: 'LineNum', ItemCode: 'ItemCode', ItemDescription: 'Dscription', Quantity: 'Quantity', RemainingOpenQuantity: 'OpenQty',
    UnitPrice: 'Price', Price: 'Price', LineTotal: 'LineTotal', WarehouseCode: 'WhsCode', TaxCode: 'TaxCode', VatGroup: 'VatGroup',
    TaxLiable: ['TaxStatus', yesNo], ShipToCode: 'ShipToCode', LineStatus: ['LineStatus', { O: 'bost_Open', C: 'bost_Close' }],
    BaseEntry: 'BaseEntry', BaseType: 'BaseType', BaseLine: 'BaseLine'
  },
  expense: {
    ExpenseCode: 'ExpnsCode', LineNum: 'LineNum', LineTotal: 'LineTotal', TaxCode: 'TaxCode', VatGroup: 'VatGroup',
    Status: ['Status', { O: 'bost_Open', C: 'bost_Close' }], Remarks: 'Comments'
  }
};

class Fault extends Error {
  constructor(code, message) { super(message); this.code = code; }
}

const esc = (v) => String(v).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;');
const el = (name, value) => value === null || value === undefined || value === '' ? `<${name}/>` : `<${name}>${esc(value)}</${name}>`;
const xmlName = (name) => String(name).replace(/[^A-Za-z0-9_.-]/g, '_').replace(/^([^A-Za-z_])/, '_$1');
const kids = (node) => node ? Array.from(node.childNodes).filter((n) => n.nodeType === 1) : [];
const child = (node, name) => kids(node).find((n) => n.localName === name);
const text = (node, name) => { const n = name ? child(node, name) : node; return n ? n.textContent : undefined; };
const find = (node, name) => { for (const k of kids(node)) { if (k.localName === name) return k; const f = find(k, name); if (f) return f; } };

// { column: value } for the DI properties (and U_ fields) of an XML node.
function toColumns(node, map, cols) {
  const row = {};
  for (const k of kids(node)) {
    if (kids(k).length) continue;
    const name = k.localName, f = map[name], value = k.textContent;
    if (f) {
      const [col, codes] = Array.isArray(f) ? f : [f];
      const code = codes && Object.keys(codes).find((c) => codes[c] === value);
      row[col] = code !== undefined ? code : value;
    } else if (name.startsWith('U_') && cols.includes(name)) row[name] = value;
  }
  for (const c of Object.keys(row)) if (row[c] === '') row[c] = null;
  return row;
}

// XML of a row with DI property names (and U_ fields).
function fromColumns(row, map) {
  let xml = '';
  for (const [name, f] of Object.entries(map)) {
    const [col, codes] = Array.isArray(f) ? f : [f];
    const value = row[col];
    xml += el(name, codes && value !== null && codes[value] !== undefined ? codes[value] : value);
  }
  for (const [col, value] of Object.entries(row)) if (col.startsWith('U_')) xml += el(col, value);
  return xml;
}

const rowXml = (row) => Object.entries(row).map(([c, v]) => el(xmlName(c), v)).join('');
const dis = (name, inner) => `<dis:${name} xmlns:dis="${DIS}">${inner}</dis:${name}>`;

function linesOf(table) {
  const i = data.docs.headers.indexOf(table);
  return [data.docs.lines[i], data.docs.expenses[i]];
}

function documentXml(db, table, docEntry) {
  const doc = data.all(db, `SELECT * FROM ${data.q(table)} WHERE DocEntry = ?`, [Number(docEntry)])[0];
  if (!doc) throw new Fault(-2028, `No matching records found (${table} ${docEntry})`);
  const [lines, expenses] = linesOf(table);
  const ship = data.all(db, `SELECT * FROM CRD1 WHERE CardCode = ? AND Address = ? AND AdresType = 'S'`, [doc.CardCode, doc.ShipToCode])[0] || {};
  const rows = (t) => data.all(db, `SELECT * FROM ${data.q(t)} WHERE DocEntry = ? ORDER BY LineNum`, [doc.DocEntry]);
  return '<Document>' + fromColumns(doc, fields.header) +
    '<AddressExtension>' + ['Street', 'Block', 'City', 'ZipCode', 'County', 'State', 'Country'].map((f) => el('ShipTo' + f, ship[f])).join('') + '</AddressExtension>' +
    '<DocumentLines>' + rows(lines).map((l) => '<DocumentLine>' + fromColumns(l, fields.line) + el('LineType', 'dlt_Regular') +
      '<DocumentLineAdditionalExpenses/><LineTaxJurisdictions/></DocumentLine>').join('') + '</DocumentLines>' +
    '<DocumentAdditionalExpenses>' + rows(expenses).map((e) => '<DocumentAdditionalExpense>' + fromColumns(e, fields.expense) + '</DocumentAdditionalExpense>').join('') +
    '</DocumentAdditionalExpenses><DocumentSpecialLines/></Document>';
}

function businessPartnerXml(db, cardCode) {
  const bp = data.all(db, 'SELECT * FROM OCRD WHERE CardCode = ?', [cardCode])[0];
  if (!bp) throw new Fault(-2028, `No matching records found (OCRD ${cardCode})`);
  const addresses = data.all(db, 'SELECT * FROM CRD1 WHERE CardCode = ? ORDER BY AdresType, LineNum', [cardCode]);
  const bill = addresses.find((a) => a.AdresType === 'B' && a.Address === bp.BillToDef) || {};
  const { FatherType, ...columns } = bp;
  return '<BusinessPartners><row>' + rowXml(columns) + el('FatherType', { P: 'cPayments_sum', D: 'cDelivery_sum' }[FatherType]) + el('VatLiable', bp.VatStatus === 'Y' ? 'vLiable' : 'vExempted') +
    el('BilltoDefault', bp.BillToDef) + el('ShipToDefault', bp.ShipToDef) + el('Address', bill.Street) + el('FederalTaxID', bp.LicTradNum) +
    el('EmailAddress', bp.E_Mail) + '</row></BusinessPartners><BPAddresses>' +
    addresses.map((a) => {
      const { CardCode, Address, AdresType, ...rest } = a;
      return '<row>' + el('AddressName', Address) + el('AddressType', AdresType === 'B' ? 'bo_BillTo' : 'bo_ShipTo') + el('BPCode', CardCode) + rowXml(rest) + '</row>';
    }).join('') + '</BPAddresses>';
}

// BusinessPartnersService's BusinessPartner: the partner's fields and its addresses as BPAddresses/BPAddress.
function businessPartnerServiceXml(db, cardCode) {
  const bp = data.all(db, 'SELECT * FROM OCRD WHERE CardCode = ?', [cardCode])[0];
  if (!bp) throw new Fault(-2028, `No matching records found (OCRD ${cardCode})`);
  const addresses = data.all(db, 'SELECT * FROM CRD1 WHERE CardCode = ? ORDER BY AdresType, LineNum', [cardCode]);
  return '<BusinessPartner>' + rowXml(bp) + '<BPAddresses>' + addresses.map(({ CardCode, Address, AdresType, LineNum, ...rest }) => '<BPAddress>' +
    el('AddressName', Address) + el('AddressType', AdresType === 'B' ? 'bo_BillTo' : 'bo_ShipTo') + el('BPCode', CardCode) + el('RowNum', LineNum) + rowXml(rest) + '</BPAddress>').join('') +
    '</BPAddresses></BusinessPartner>';
}

// { column: value } of a node's leaf children named like the table's columns, but the keys.
const leafColumns = (db, node, table, keys) => Object.fromEntries(kids(node).filter((k) => !kids(k).length && !keys.includes(k.localName) &&
  data.columns(db, table).includes(k.localName)).map((k) => [k.localName, k.textContent === '' ? null : k.textContent]));

function updateRow(db, table, row, where) {
  const set = Object.keys(row), keys = Object.keys(where);
  if (set.length) db.run(`UPDATE ${data.q(table)} SET ${set.map((c) => data.q(c) + ' = ?').join(', ')} WHERE ${keys.map((c) => data.q(c) + ' = ?').join(' AND ')}`,
    [...set.map((c) => row[c]), ...keys.map((c) => where[c])]);
}

// Update on BusinessPartnersService: the partner's fields, and its addresses matched by name and type (others added).
function updateBusinessPartner(db, bpNode) {
  const CardCode = text(bpNode, 'CardCode');
  if (!data.all(db, 'SELECT 1 FROM OCRD WHERE CardCode = ?', [CardCode || '']).length) throw new Fault(-2028, `No matching records found (OCRD ${CardCode})`);
  updateRow(db, 'OCRD', leafColumns(db, bpNode, 'OCRD', ['CardCode']), { CardCode });
  for (const a of kids(child(bpNode, 'BPAddresses')).filter((n) => n.localName === 'BPAddress')) {
    const key = { CardCode, Address: text(a, 'AddressName'), AdresType: text(a, 'AddressType') === 'bo_BillTo' ? 'B' : 'S' };
    const row = leafColumns(db, a, 'CRD1', ['CardCode', 'Address', 'AdresType', 'LineNum']);
    if (data.all(db, 'SELECT 1 FROM CRD1 WHERE CardCode = ? AND Address = ? AND AdresType = ?', Object.values(key)).length) updateRow(db, 'CRD1', row, key);
    else data.insert(db, 'CRD1', { ...row, ...key, LineNum: data.all(db, 'SELECT IFNULL(MAX(LineNum) + 1, 0) AS n FROM CRD1 WHERE CardCode = ?', [CardCode])[0].n });
  }
}

function warehouseXml(db, code) {
  const w = data.all(db, 'SELECT * FROM OWHS WHERE WhsCode = ?', [code])[0];
  if (!w) throw new Fault(-2028, `No matching records found (OWHS ${code})`);
  const { WhsCode, WhsName, ...rest } = w;
  return '<Warehouses><row>' + el('WarehouseCode', WhsCode) + el('WarehouseName', WhsName) + rowXml(rest) + '</row></Warehouses>';
}

const bo = (object, inner) => `<BOM><BO><AdmInfo><Object>${object}</Object></AdmInfo>${inner}</BO></BOM>`;

function serviceTable(cmd) {
  const table = services[text(cmd, 'Service')];
  if (!table) throw new Fault(-5002, `Service not supported: ${text(cmd, 'Service')}`);
  return table;
}

function writeLines(db, table, docEntry, container, itemName, map, defaults) {
  const cols = data.columns(db, table);
  const existing = data.all(db, `SELECT LineNum FROM ${data.q(table)} WHERE DocEntry = ?`, [docEntry]).map((r) => r.LineNum);
  let next = existing.length ? Math.max(...existing) + 1 : 0;
  for (const node of kids(container).filter((n) => n.localName === itemName)) {
    const row = toColumns(node, map, cols);
    const lineNum = row.LineNum === undefined || row.LineNum === null ? null : Number(row.LineNum);
    if (lineNum !== null && existing.includes(lineNum)) {
      const set = Object.keys(row).filter((c) => c !== 'LineNum' && cols.includes(c));
      if (set.length) db.run(`UPDATE ${data.q(table)} SET ${set.map((c) => data.q(c) + ' = ?').join(', ')} WHERE DocEntry = ? AND LineNum = ?`, [...set.map((c) => row[c]), docEntry, lineNum]);
    } else {
      data.insert(db, table, { ...defaults(row), ...row, DocEntry: docEntry, LineNum: lineNum === null ? next++ : lineNum });
    }
  }
}

function addDocument(db, table, docNode) {
  const cols = data.columns(db, table);
  const row = toColumns(docNode, fields.header, cols);
  const max = data.all(db, `SELECT IFNULL(MAX(DocEntry), 0) AS e, IFNULL(MAX(DocNum), 0) AS n FROM ${data.q(table)}`)[0];
  const bp = data.all(db, 'SELECT * FROM OCRD WHERE CardCode = ?', [row.CardCode || ''])[0];
  if (!bp) throw new Fault(-10, `Invalid BP code '${row.CardCode || ''}'`);
  const docEntry = max.e + 1, today = new Date().toISOString().slice(0, 10);
  const [lines, expenses] = linesOf(table);
  data.insert(db, table, {
    ObjType: tableObjType[table], DocType: 'I', CANCELED: 'N', DocStatus: 'O', DocDate: today, DocDueDate: row.DocDate || today,
    TaxDate: row.DocDate || today, CardName: bp.CardName, ShipToCode: bp.ShipToDef, PayToCode: bp.BillToDef, DiscPrcnt: 0, VatSum: 0,
    ...row, DocEntry: docEntry, DocNum: max.n + 1
  });
  writeLines(db, lines, docEntry, child(docNode, 'DocumentLines'), 'DocumentLine', fields.line, (l) => ({
    OpenQty: l.Quantity, LineStatus: 'O', TaxStatus: 'Y', LineTotal: Number(l.Quantity || 0) * Number(l.Price || 0),
    Dscription: (data.all(db, 'SELECT ItemName FROM OITM WHERE ItemCode = ?', [l.ItemCode || ''])[0] || {}).ItemName
  }));
  writeLines(db, expenses, docEntry, child(docNode, 'DocumentAdditionalExpenses'), 'DocumentAdditionalExpense', fields.expense, () => ({ Status: 'O' }));
  if (row.DocTotal === undefined) db.run(`UPDATE ${data.q(table)} SET DocTotal = IFNULL(VatSum, 0)
    + (SELECT IFNULL(SUM(LineTotal), 0) FROM ${data.q(lines)} WHERE DocEntry = ?) + (SELECT IFNULL(SUM(LineTotal), 0) FROM ${data.q(expenses)} WHERE DocEntry = ?)
    WHERE DocEntry = ?`, [docEntry, docEntry, docEntry]);
  return docEntry;
}

function updateDocument(db, table, docNode) {
  const cols = data.columns(db, table);
  const row = toColumns(docNode, fields.header, cols);
  const docEntry = Number(row.DocEntry);
  if (!data.all(db, `SELECT DocEntry FROM ${data.q(table)} WHERE DocEntry = ?`, [docEntry]).length) throw new Fault(-2028, `No matching records found (${table} ${row.DocEntry})`);
  const set = Object.keys(row).filter((c) => !['DocEntry', 'DocNum', 'ObjType'].includes(c));
  if (set.length) db.run(`UPDATE ${data.q(table)} SET ${set.map((c) => data.q(c) + ' = ?').join(', ')} WHERE DocEntry = ?`, [...set.map((c) => row[c]), docEntry]);
  const [lines, expenses] = linesOf(table);
  writeLines(db, lines, docEntry, child(docNode, 'DocumentLines'), 'DocumentLine', fields.line, (l) => ({ OpenQty: l.Quantity, LineStatus: 'O' }));
  writeLines(db, expenses, docEntry, child(docNode, 'DocumentAdditionalExpenses'), 'DocumentAdditionalExpense', fields.expense, () => ({ Status: 'O' }));
}

const fieldTypes = { db_Alpha: 'A', db_Memo: 'M', db_Numeric: 'N', db_Date: 'D', db_Float: 'B' };
const subTypes = { st_Price: 'P', st_Rate: 'R', st_Quantity: 'Q', st_Percentage: '%', st_Sum: 'S', st_Measurement: 'M' };

function addObject(db, boNode) {
  const object = text(find(boNode, 'AdmInfo'), 'Object');
  if (object === 'oUserTables') {
    const row = child(find(boNode, 'UserTablesMD'), 'row');
    const name = text(row, 'TableName');
    if (data.tableExists(db, '@' + name)) throw new Fault(-2035, `Table '@${name}' already exists`);
    db.run(`CREATE TABLE ${data.q('@' + name)} (Code TEXT PRIMARY KEY, Name TEXT)`);
    data.insert(db, 'OUTB', { TableName: name, Descr: text(row, 'TableDescription'), ObjectType: '0', Archivable: 'N' });
    return;
  }
  if (object !== 'oUserFields') throw new Fault(-5002, `Object not supported: ${object}`);
  const row = child(find(boNode, 'UserFieldsMD'), 'row');
  let table = text(row, 'TableName');
  if (!data.tableExists(db, table) && data.tableExists(db, '@' + table)) table = '@' + table;
  if (!data.tableExists(db, table)) throw new Fault(-1029, `Table '${table}' not found`);
  const name = text(row, 'Name'), type = fieldTypes[text(row, 'Type')] || 'A';
  if (data.all(db, 'SELECT 1 FROM CUFD WHERE TableID = ? AND AliasID = ?', [table, name]).length) throw new Fault(-2035, `Field 'U_${name}' already exists on ${table}`);
  const values = kids(find(boNode, 'ValidValuesMD')).map((v) => [text(v, 'Value'), text(v, 'Description')]);
  for (const t of data.family(table)) {
    const fieldId = data.all(db, 'SELECT IFNULL(MAX(FieldID) + 1, 0) AS id FROM CUFD WHERE TableID = ?', [t])[0].id;
    data.insert(db, 'CUFD', {
      TableID: t, FieldID: fieldId, AliasID: name, Descr: text(row, 'Description'), TypeID: type, EditType: subTypes[text(row, 'SubType')] || '',
      EditSize: Number(text(row, 'EditSize') || text(row, 'Size') || 0), RTable: text(row, 'LinkedTable') || null, Dflt: text(row, 'DefaultValue') || null, NotNull: text(row, 'Mandatory') === 'tYES' ? 'Y' : 'N'
    });
    values.forEach(([value, descr], i) => data.insert(db, 'UFD1', { TableID: t, FieldID: fieldId, IndexID: i, FldValue: value, Descr: descr }));
    data.addColumn(db, t, 'U_' + name, type);
  }
}

// Answers one command (the first element of a Body); returns the response body XML.
function command(db, cmd, sessionId) {
  const name = cmd.localName;
  if (name === 'Login') {
    const company = data.seed.company;
    const user = text(cmd, 'CompanyUsername') || '';
    if ((text(cmd, 'DatabaseName') || '').toUpperCase() !== company.database.toUpperCase()) throw new Fault(-111, `Company database '${text(cmd, 'DatabaseName')}' not found`);
    if (!Object.prototype.hasOwnProperty.call(company.users, user) || company.users[user] !== text(cmd, 'CompanyPassword'))
      throw new Fault(-4008, 'Login failed: wrong company user name or password');
    const id = crypto.randomUUID();
    sessions.add(id);
    return dis('LoginResponse', el('SessionID', id));
  }
  if (!sessions.has(sessionId)) throw new Fault(-1001, 'Invalid session or session already timeout');
  switch (name) {
    case 'Logout':
      sessions.delete(sessionId);
      return dis('LogoutResponse', '');
    case 'ExecuteSQL': {
      let result;
      try { result = data.execute(db, text(cmd, 'DoQuery') || ''); } catch (e) { throw new Fault(-1, `SQL error: ${e.message}`); }
      return dis('ExecuteSQLResponse', bo('oRecordSet', result.rows.map((r) => '<row>' + rowXml(r) + '</row>').join('')));
    }
    case 'GetByKey': {
      const object = text(cmd, 'Object');
      if (object === 'oBusinessPartners') return dis('GetByKeyResponse', bo(object, businessPartnerXml(db, text(cmd, 'CardCode'))));
      if (object === 'oWarehouses') return dis('GetByKeyResponse', bo(object, warehouseXml(db, text(cmd, 'WarehouseCode'))));
      throw new Fault(-5002, `Object not supported: ${object}`);
    }
    case 'GetByParams': {
      if (text(cmd, 'Service') === 'BusinessPartnersService') return dis('GetByParamsResponse', businessPartnerServiceXml(db, text(child(cmd, 'BusinessPartnerParams'), 'CardCode')));
      return dis('GetByParamsResponse', documentXml(db, serviceTable(cmd), text(child(cmd, 'DocumentParams'), 'DocEntry')));
    }
    case 'Add': {
      const docEntry = addDocument(db, serviceTable(cmd), child(cmd, 'Document'));
      return dis('AddResponse', '<DocumentParams>' + el('DocEntry', docEntry) + '</DocumentParams>');
    }
    case 'Update':
      if (text(cmd, 'Service') === 'BusinessPartnersService') { updateBusinessPartner(db, child(cmd, 'BusinessPartner')); return dis('UpdateResponse', ''); }
      updateDocument(db, serviceTable(cmd), child(cmd, 'Document'));
      return dis('UpdateResponse', '');
    case 'AddObject':
      addObject(db, find(cmd, 'BO'));
      return dis('AddObjectResponse', '');
    case 'CloseObject': {
      const bom = find(cmd, 'BO'), table = objects[text(find(bom, 'AdmInfo'), 'Object')];
      if (!table) throw new Fault(-5002, `Object not supported: ${text(find(bom, 'AdmInfo'), 'Object')}`);
      const docEntry = Number(text(find(bom, 'QueryParams'), 'DocEntry'));
      db.run(`UPDATE ${data.q(table)} SET DocStatus = 'C' WHERE DocEntry = ?`, [docEntry]);
      db.run(`UPDATE ${data.q(linesOf(table)[0])} SET LineStatus = 'C', OpenQty = 0 WHERE DocEntry = ?`, [docEntry]);
      return dis('CloseObjectResponse', '');
    }
    default:
      throw new Fault(-5002, `Command not supported: ${name}`);
  }
}

function fault(code, message, commandName) {
  return `<env:Fault><env:Code><env:Value>env:Receiver</env:Value><env:Subcode><env:Value>${code}</env:Value></env:Subcode></env:Code>` +
    `<env:Reason><env:Text xml:lang="en">${esc(message)}</env:Text></env:Reason><env:Detail><Command>${esc(commandName)}</Command></env:Detail></env:Fault>`;
}

function envelope(db, env) {
  const body = child(env, 'Body'), cmd = kids(body)[0];
  let inner;
  try {
    if (!cmd) throw new Fault(-5002, 'Empty body');
    inner = command(db, cmd, (text(find(child(env, 'Header'), 'SessionID')) || '').trim());
  } catch (e) {
    if (!(e instanceof Fault)) console.error(e);
    inner = fault(e.code || -1, e.message, cmd ? cmd.localName : '');
  }
  return `<env:Envelope xmlns:env="${ENV}"><env:Body>${inner}</env:Body></env:Envelope>`;
}

// Answers a SOAP request text: one Envelope, or Envelopes holding several.
function handle(db, soap) {
  let root;
  try {
    root = new DOMParser({ onError: (level, msg) => { if (level !== 'warning') throw new Error(msg); } })
      .parseFromString(soap.replace(/^\s*<\?xml[^>]*\?>/, ''), 'text/xml').documentElement;
  } catch (e) {
    return `<env:Envelope xmlns:env="${ENV}"><env:Body>${fault(-1, 'Malformed request: ' + e.message, '')}</env:Body></env:Envelope>`;
  }
  if (root.localName === 'Envelopes') return `<env:Envelopes xmlns:env="${ENV}">${kids(root).map((e) => envelope(db, e)).join('')}</env:Envelopes>`;
  return envelope(db, root);
}

module.exports = { handle };
// Shared with the Service Layer side (sl.js), which speaks the same property names in JSON.
Object.assign(module.exports, { fields, fieldTypes, subTypes, addDocument, updateDocument });
