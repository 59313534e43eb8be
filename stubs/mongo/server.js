// A small stand-in for a MongoDB server, used by PharmaApi's tests and start
// script because no MongoDB server can be installed on this machine.
// It speaks just enough of the MongoDB wire protocol for MongoDB.Driver 3.x
// (legacy OP_QUERY handshake, then OP_MSG) and keeps collections in memory,
// in insertion order, keyed by "db.collection". Query, projection, update and
// aggregation work is handed to mingo; BSON encoding and decoding to bson.
// Nothing is persisted: restarting the process empties every collection.
//
// Usage: node server.js   (env MONGO_HOST, default 127.0.0.1; MONGO_PORT, default 27017;
// MONGO_STUB_LOG=1 prints every command received)
'use strict';

const net = require('net');
const { EJSON, Long, ObjectId, deserialize, serialize } = require('bson');
const mingo = require('mingo');

const OP_REPLY = 1, OP_QUERY = 2004, OP_MSG = 2013; // opcodes
const MAX_MESSAGE = 48000000;

const collections = new Map(); // "db.coll" -> { docs: [...] in insertion order, ids: Set of idKey(_id) }
let nextRequestId = 1, nextConnectionId = 1;

function commandError(code, message) { return Object.assign(new Error(message), { code }); }

function getColl(ns, create) {
  let coll = collections.get(ns);
  if (!coll && create) { coll = { docs: [], ids: new Set() }; collections.set(ns, coll); }
  return coll || { docs: [], ids: new Set() };
}

// Key used to compare _id values (ObjectId, number, string, ...).
function idKey(id) {
  if (id instanceof ObjectId) return `oid:${id.toHexString()}`;
  return EJSON.stringify({ v: id }, { relaxed: false });
}

// Appends a document, refusing a second document with the same _id (as the _id index does).
function addDoc(ns, coll, doc) {
  const key = idKey(doc._id);
  if (coll.ids.has(key)) {
    throw commandError(11000, `E11000 duplicate key error collection: ${ns} index: _id_ dup key: { _id: ${EJSON.stringify(doc._id)} }`);
  }
  coll.ids.add(key);
  coll.docs.push(doc);
}

// Put _id first, as MongoDB does.
function withId(doc, id) {
  const { _id, ...rest } = doc;
  return { _id: id !== undefined ? id : (_id !== undefined ? _id : new ObjectId()), ...rest };
}

// Fields fixed by equality in a query; they seed an upserted document.
function equalityFields(q) {
  const seed = {};
  for (const [k, v] of Object.entries(q || {})) {
    if (k.startsWith('$') || k.includes('.')) continue;
    const isCondition = v && v.constructor === Object && Object.keys(v).some((x) => x.startsWith('$'));
    if (!isCondition) seed[k] = v; else if ('$eq' in v) seed[k] = v.$eq;
  }
  return seed;
}

function cursorReply(ns, batch, key = 'firstBatch') {
  return { cursor: { [key]: batch, id: Long.ZERO, ns }, ok: 1 };
}

function helloReply(connectionId) {
  return {
    helloOk: true, ismaster: true, isWritablePrimary: true,
    maxBsonObjectSize: 16777216, maxMessageSizeBytes: MAX_MESSAGE, maxWriteBatchSize: 100000,
    localTime: new Date(), logicalSessionTimeoutMinutes: 30, connectionId,
    minWireVersion: 0, maxWireVersion: 21, readOnly: false, ok: 1,
  };
}

function findDocs(ns, cmd) {
  const projection = cmd.projection && Object.keys(cmd.projection).length ? cmd.projection : undefined;
  let cursor = mingo.find(getColl(ns).docs, cmd.filter || {}, projection);
  if (cmd.sort && Object.keys(cmd.sort).length) cursor = cursor.sort(cmd.sort);
  if (cmd.skip) cursor = cursor.skip(Number(cmd.skip));
  if (cmd.limit) cursor = cursor.limit(Math.abs(Number(cmd.limit)));
  return cursor.all();
}

function aggregateDocs(db, ns, pipeline) {
  return mingo.aggregate(getColl(ns).docs, pipeline || [], {
    processingMode: mingo.ProcessingMode.CLONE_INPUT, // stages like $addFields must not alter stored docs
    collectionResolver: (name) => getColl(`${db}.${name}`).docs,
  });
}

// Runs a write command's statements in turn; an ordered batch stops at the first error.
function eachWrite(statements, ordered, apply) {
  const writeErrors = [];
  (statements || []).forEach((stmt, index) => {
    if (writeErrors.length && ordered !== false) return;
    try { apply(stmt, index); } catch (e) { writeErrors.push({ index, code: e.code || 1, errmsg: e.message }); }
  });
  return writeErrors.length ? { writeErrors } : {};
}

function insertDocs(ns, cmd) {
  const coll = getColl(ns, true);
  let n = 0;
  const errors = eachWrite(cmd.documents, cmd.ordered, (doc) => { addDoc(ns, coll, withId(doc)); n++; });
  return { n, ...errors, ok: 1 };
}

// Applies one update statement {q, u, upsert, multi}; returns { n, nModified, upsertedId }.
function applyUpdate(ns, stmt) {
  const coll = getColl(ns, true);
  const u = stmt.u || {};
  if (Array.isArray(u)) throw commandError(9, 'pipeline updates are not supported by this stand-in');
  const operator = Object.keys(u).some((k) => k.startsWith('$'));
  const { $setOnInsert, ...mod } = u;
  if (!operator && stmt.multi) throw commandError(9, 'multi update is not supported with a replacement document');
  const matches = mingo.find(coll.docs, stmt.q || {}).all();
  const targets = stmt.multi ? matches : matches.slice(0, 1);

  if (targets.length === 0) {
    if (!stmt.upsert) return { n: 0, nModified: 0 };
    const seed = equalityFields(stmt.q);
    let doc;
    if (operator) {
      mingo.update(seed, mod);
      if ($setOnInsert) mingo.update(seed, { $set: $setOnInsert });
      doc = withId(seed);
    } else {
      doc = withId(u, u._id !== undefined ? u._id : seed._id);
    }
    addDoc(ns, coll, doc);
    return { n: 1, nModified: 0, upsertedId: doc._id };
  }

  let nModified = 0;
  for (const target of targets) {
    if (operator) {
      if (Object.keys(mod).length && mingo.update(target, mod).length) nModified++;
      continue;
    }
    if (u._id !== undefined && idKey(u._id) !== idKey(target._id)) {
      throw commandError(66, "Performing an update on the path '_id' would modify the immutable field '_id'");
    }
    const replacement = withId(u, target._id);
    if (EJSON.stringify(replacement) !== EJSON.stringify(target)) nModified++;
    coll.docs[coll.docs.indexOf(target)] = replacement; // keeps the document's position
  }
  return { n: targets.length, nModified };
}

function updateDocs(ns, cmd) {
  let n = 0, nModified = 0;
  const upserted = [];
  const errors = eachWrite(cmd.updates, cmd.ordered, (stmt, index) => {
    const r = applyUpdate(ns, stmt);
    n += r.n;
    nModified += r.nModified;
    if (r.upsertedId !== undefined) upserted.push({ index, _id: r.upsertedId });
  });
  return { n, nModified, ...(upserted.length && { upserted }), ...errors, ok: 1 };
}

// Each delete statement {q, limit}: limit 0 removes every match, 1 the first.
function deleteDocs(ns, cmd) {
  const coll = getColl(ns);
  let n = 0;
  const errors = eachWrite(cmd.deletes, cmd.ordered, (stmt) => {
    let matches = mingo.find(coll.docs, stmt.q || {}).all();
    if (Number(stmt.limit) === 1) matches = matches.slice(0, 1);
    const gone = new Set(matches);
    coll.docs = coll.docs.filter((d) => !gone.has(d));
    for (const d of matches) coll.ids.delete(idKey(d._id));
    n += matches.length;
  });
  return { n, ...errors, ok: 1 };
}

function runCommand(cmd, connectionId) {
  const name = Object.keys(cmd)[0];
  const db = cmd.$db || 'admin';
  const ns = `${db}.${cmd[name]}`;
  switch (name) {
    case 'hello': case 'isMaster': case 'ismaster': return helloReply(connectionId);
    case 'ping': return { ok: 1 };
    case 'buildInfo': case 'buildinfo': return { version: '7.0.0', versionArray: [7, 0, 0, 0], bits: 64, ok: 1 };
    case 'find': return cursorReply(ns, findDocs(ns, cmd));
    case 'aggregate': return cursorReply(ns, aggregateDocs(db, ns, cmd.pipeline));
    case 'insert': return insertDocs(ns, cmd);
    case 'update': return updateDocs(ns, cmd);
    case 'delete': return deleteDocs(ns, cmd);
    case 'count': return { n: findDocs(ns, { filter: cmd.query, skip: cmd.skip, limit: cmd.limit }).length, ok: 1 };
    case 'getMore': return cursorReply(`${db}.${cmd.collection}`, [], 'nextBatch');
    case 'killCursors': return { cursorsKilled: cmd.cursors || [], cursorsNotFound: [], cursorsAlive: [], ok: 1 };
    case 'create': getColl(ns, true); return { ok: 1 };
    case 'drop': collections.delete(ns); return { ns, nIndexesWas: 1, ok: 1 };
    case 'listCollections': {
      const infos = [...collections.keys()].filter((k) => k.startsWith(`${db}.`))
        .map((k) => ({ name: k.slice(db.length + 1), type: 'collection', options: {}, info: { readOnly: false } }));
      return cursorReply(`${db}.$cmd.listCollections`, mingo.find(infos, cmd.filter || {}).all());
    }
    default: return { ok: 1 }; // endSessions, createIndexes, ... are accepted and ignored
  }
}

function safeRun(cmd, connectionId) {
  if (process.env.MONGO_STUB_LOG) console.log(`[${connectionId}] ${EJSON.stringify(cmd)}`);
  try { return runCommand(cmd, connectionId); } catch (e) {
    return { ok: 0, errmsg: String(e && e.message || e), code: (e && Number.isInteger(e.code)) ? e.code : 1 };
  }
}

// A reply: 16-byte header, then the opcode's fixed fields (all zero but OP_REPLY's
// numberReturned), then one BSON document.
function reply(opCode, responseTo, doc) {
  const body = serialize(doc);
  const fields = Buffer.alloc(opCode === OP_MSG ? 5 : 20); // OP_MSG: flagBits 0 + section kind 0
  if (opCode === OP_REPLY) fields.writeInt32LE(1, 16); // responseFlags, cursorID, startingFrom, numberReturned
  const header = Buffer.alloc(16);
  header.writeInt32LE(16 + fields.length + body.length, 0);
  header.writeInt32LE(nextRequestId++, 4);
  header.writeInt32LE(responseTo, 8);
  header.writeInt32LE(opCode, 12);
  return Buffer.concat([header, fields, body]);
}

// BSON documents laid end to end in msg[from, to).
function readDocs(msg, from, to) {
  const docs = [];
  for (let p = from, size; p < to; p += size) {
    size = msg.readInt32LE(p);
    if (size < 5) throw new Error(`bad BSON document size ${size}`);
    docs.push(deserialize(msg.subarray(p, p + size)));
  }
  return docs;
}

// Parses an OP_MSG into one command: the kind-0 body plus each kind-1 section
// (documents/updates/deletes) as an array field named by its identifier.
function parseOpMsg(msg) {
  const flagBits = msg.readUInt32LE(16);
  const end = msg.length - ((flagBits & 1) ? 4 : 0); // skip the checksum if present
  let pos = 20, cmd = {};
  const extra = {};
  while (pos < end) {
    const kind = msg[pos++];
    const size = msg.readInt32LE(pos);
    if (kind === 0) {
      cmd = readDocs(msg, pos, pos + size)[0];
    } else if (kind === 1) {
      const nameEnd = msg.indexOf(0, pos + 4);
      const id = msg.toString('utf8', pos + 4, nameEnd);
      (extra[id] = extra[id] || []).push(...readDocs(msg, nameEnd + 1, pos + size));
    } else {
      throw new Error(`unknown OP_MSG section kind ${kind}`);
    }
    pos += size;
  }
  return { cmd: Object.assign(cmd, extra), moreToCome: (flagBits & 2) !== 0 };
}

function handleMessage(socket, msg, connectionId) {
  const requestId = msg.readInt32LE(4);
  const opCode = msg.readInt32LE(12);
  if (opCode === OP_MSG) {
    const { cmd, moreToCome } = parseOpMsg(msg);
    const result = safeRun(cmd, connectionId);
    if (!moreToCome) socket.write(reply(OP_MSG, requestId, result));
  } else if (opCode === OP_QUERY) {
    // flags(4) fullCollectionName(cstring) numberToSkip(4) numberToReturn(4) query
    const nameEnd = msg.indexOf(0, 20);
    const docStart = nameEnd + 1 + 8;
    const query = deserialize(msg.subarray(docStart, docStart + msg.readInt32LE(docStart)));
    const cmd = query.$query || query; // a wrapped query carries $query/$readPreference
    cmd.$db = msg.toString('utf8', 20, nameEnd).split('.')[0];
    socket.write(reply(OP_REPLY, requestId, safeRun(cmd, connectionId)));
  } else {
    throw new Error(`unsupported opCode ${opCode}`);
  }
}

function onConnection(socket) {
  const connectionId = nextConnectionId++;
  let chunks = [], buffered = 0; // bytes received but not yet handled
  socket.setNoDelay(true);
  socket.on('error', () => {}); // a client going away must not stop the server
  socket.on('data', (chunk) => {
    chunks.push(chunk);
    buffered += chunk.length;
    try {
      while (buffered >= 4) { // a message may span several chunks, or a chunk hold several messages
        if (chunks[0].length < 4) chunks = [Buffer.concat(chunks)];
        const length = chunks[0].readInt32LE(0);
        if (length < 16 || length > MAX_MESSAGE) throw new Error(`bad message length ${length}`);
        if (buffered < length) break;
        const all = chunks.length === 1 ? chunks[0] : Buffer.concat(chunks);
        chunks = all.length > length ? [all.subarray(length)] : [];
        buffered -= length;
        handleMessage(socket, all.subarray(0, length), connectionId);
      }
    } catch (e) {
      console.error(`mongo stub: connection ${connectionId}: ${e.message}`);
      socket.destroy();
    }
  });
}

const host = process.env.MONGO_HOST || '127.0.0.1';
const port = Number(process.env.MONGO_PORT || 27017);
const server = net.createServer(onConnection);
server.listen(port, host, () => console.log(`mongo stub listening on ${host}:${port}`));
