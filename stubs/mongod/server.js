// A small stand-in for a MongoDB server, for development and tests where no real server can be had.
// It listens on 127.0.0.1 at the port given as its argument (27017 when none is given), keeps its
// databases in memory, and answers the commands of the wire protocol that the official drivers send:
// hello/isMaster, ping, listCollections, create, insert, find, aggregate, update, delete and
// findAndModify (remove). BSON comes from the bson package, query matching, sorting, aggregation
// and update operators from mingo. Any other command gets ok: 0 and an error message.
'use strict';

const net = require('net');
const { BSON, ObjectId, Long, Int32, Double, EJSON } = require('bson');
const mingo = require('mingo');

const OP_REPLY = 1;
const OP_QUERY = 2004;
const OP_MSG = 2013;

/** databases: name -> Map(collection name -> array of stored documents, BSON types kept) */
const databases = new Map();
let nextRequestId = 1;
let nextConnectionId = 1;

function collections(dbName)
{
    if (!databases.has(dbName)) databases.set(dbName, new Map());
    return databases.get(dbName);
}

function collection(dbName, name)
{
    const colls = collections(dbName);
    if (!colls.has(name)) colls.set(name, []);
    return colls.get(name);
}

class CommandError extends Error
{
    constructor(code, codeName, message)
    {
        super(message);
        this.code = code;
        this.codeName = codeName;
    }
}

/** Documents are stored with their BSON number types; queries see them as plain JS numbers. */
function promote(value)
{
    if (value instanceof Int32 || value instanceof Double) return value.valueOf();
    if (value instanceof Long) return value.toNumber();
    if (Array.isArray(value)) return value.map(promote);
    if (value && Object.getPrototypeOf(value) === Object.prototype)
    {
        const result = {};
        for (const [key, item] of Object.entries(value)) result[key] = promote(item);
        return result;
    }
    return value;
}

function idKey(id)
{
    return EJSON.stringify({ id: promote(id) }, { relaxed: true });
}

/** Each stored document's query view, mapped back to the stored document. */
function viewsOf(docs)
{
    return new Map(docs.map(doc => [promote(doc), doc]));
}

/** The stored documents that match filter, in sort order, after skip and limit. */
function select(docs, filter, sort, skip, limit)
{
    const views = viewsOf(docs);
    let cursor = mingo.find([...views.keys()], promote(filter || {}));
    if (sort && Object.keys(sort).length > 0) cursor = cursor.sort(promote(sort));
    if (skip) cursor = cursor.skip(skip);
    if (limit) cursor = cursor.limit(Math.abs(limit));
    return cursor.all().map(view => views.get(view));
}

function cursorReply(ns, batch)
{
    return { cursor: { id: Long.ZERO, ns, firstBatch: batch }, ok: 1 };
}

function hello(connectionId)
{
    return {
        helloOk: true,
        ismaster: true,
        isWritablePrimary: true,
        maxBsonObjectSize: 16 * 1024 * 1024,
        maxMessageSizeBytes: 48000000,
        maxWriteBatchSize: 100000,
        localTime: new Date(),
        logicalSessionTimeoutMinutes: 30,
        connectionId,
        minWireVersion: 0,
        maxWireVersion: 21,
        readOnly: false,
        ok: 1
    };
}

function insert(dbName, command)
{
    const docs = collection(dbName, command.insert);
    const writeErrors = [];
    let n = 0;
    for (const [index, doc] of (command.documents || []).entries())
    {
        if (doc._id === undefined) doc._id = new ObjectId();
        const key = idKey(doc._id);
        if (docs.some(existing => idKey(existing._id) === key))
        {
            writeErrors.push({ index, code: 11000, errmsg: `E11000 duplicate key error collection: ${dbName}.${command.insert} index: _id_ dup key: ${key}` });
            if (command.ordered !== false) break;
            continue;
        }
        docs.push(doc);
        n++;
    }
    return writeErrors.length > 0 ? { n, writeErrors, ok: 1 } : { n, ok: 1 };
}

/** Whether value is a document with an operator key, such as an update's $set or a query's $gt. */
function hasOperator(value)
{
    return Boolean(value) && typeof value === 'object' && Object.keys(value).some(key => key.startsWith('$'));
}

/** Applies an update or replacement u to doc in docs, or to a new document on upsert. */
function applyUpdate(docs, doc, u)
{
    if (hasOperator(u))
    {
        return mingo.update(doc, u).length > 0;
    }
    if (u._id !== undefined && idKey(u._id) !== idKey(doc._id))
    {
        throw new CommandError(66, 'ImmutableField', "After applying the update, the (immutable) field '_id' was found to have been altered");
    }
    docs[docs.indexOf(doc)] = { _id: doc._id, ...u };
    return true;
}

function upsert(docs, q, u)
{
    const doc = {};
    if (hasOperator(u))
    {
        for (const [key, value] of Object.entries(q))
        {
            if (!key.startsWith('$') && !hasOperator(value)) doc[key] = value;
        }
        mingo.update(doc, u);
    }
    else
    {
        Object.assign(doc, u);
        if (doc._id === undefined && q._id !== undefined && !hasOperator(q._id)) doc._id = q._id;
    }
    const stored = { _id: doc._id === undefined ? new ObjectId() : doc._id, ...doc };
    docs.push(stored);
    return stored._id;
}

function update(dbName, command)
{
    const docs = collection(dbName, command.update);
    let n = 0, nModified = 0;
    const upserted = [], writeErrors = [];
    for (const [index, spec] of (command.updates || []).entries())
    {
        try
        {
            const matched = select(docs, spec.q, null, 0, spec.multi ? 0 : 1);
            if (matched.length === 0 && spec.upsert)
            {
                upserted.push({ index, _id: upsert(docs, spec.q || {}, spec.u) });
                n++;
                continue;
            }
            for (const doc of matched)
            {
                n++;
                if (applyUpdate(docs, doc, spec.u)) nModified++;
            }
        }
        catch (error)
        {
            writeErrors.push({ index, code: error.code || 2, errmsg: error.message });
            if (command.ordered !== false) break;
        }
    }
    const reply = { n, nModified, ok: 1 };
    if (upserted.length > 0) reply.upserted = upserted;
    if (writeErrors.length > 0) reply.writeErrors = writeErrors;
    return reply;
}

function remove(docs, doomed)
{
    for (const doc of doomed) docs.splice(docs.indexOf(doc), 1);
    return doomed.length;
}

function runCommand(dbName, command, connectionId)
{
    const name = Object.keys(command)[0];
    const ns = `${dbName}.${command[name]}`;
    const colls = collections(dbName);
    switch (name)
    {
        case 'hello':
        case 'isMaster':
        case 'ismaster':
            return hello(connectionId);
        case 'ping':
            return { ok: 1 };
        case 'listCollections':
        {
            const infos = [...colls.keys()].map(coll => ({ name: coll, type: 'collection', options: {}, info: { readOnly: false } }));
            const matched = mingo.find(infos, promote(command.filter || {})).all();
            return cursorReply(`${dbName}.$cmd.listCollections`, command.nameOnly ? matched.map(c => ({ name: c.name, type: c.type })) : matched);
        }
        case 'create':
            if (colls.has(command.create)) throw new CommandError(48, 'NamespaceExists', `Collection ${ns} already exists.`);
            collection(dbName, command.create);
            return { ok: 1 };
        case 'insert':
            return insert(dbName, command);
        case 'find':
        {
            const docs = collection(dbName, command.find);
            return cursorReply(ns, select(docs, command.filter, command.sort, promote(command.skip), promote(command.limit)));
        }
        case 'aggregate':
        {
            const docs = collection(dbName, command.aggregate);
            const views = viewsOf(docs);
            const results = mingo.aggregate([...views.keys()], promote(command.pipeline || []));
            return cursorReply(ns, results.map(result => views.get(result) || result));
        }
        case 'update':
            return update(dbName, command);
        case 'delete':
        {
            const docs = collection(dbName, command.delete);
            let n = 0;
            for (const spec of command.deletes || [])
            {
                n += remove(docs, select(docs, spec.q, null, 0, promote(spec.limit)));
            }
            return { n, ok: 1 };
        }
        case 'findAndModify':
        {
            if (!command.remove) throw new CommandError(2, 'BadValue', 'This stand-in supports findAndModify with remove only.');
            const docs = collection(dbName, command.findAndModify);
            const found = select(docs, command.query, command.sort, 0, 1);
            remove(docs, found);
            return { lastErrorObject: { n: found.length }, value: found[0] || null, ok: 1 };
        }
        default:
            throw new CommandError(59, 'CommandNotFound', `no such command: '${name}'`);
    }
}

function execute(dbName, command, connectionId)
{
    try
    {
        return runCommand(dbName, command, connectionId);
    }
    catch (error)
    {
        return { ok: 0, errmsg: error.message, code: error.code || 2, codeName: error.codeName || 'BadValue' };
    }
}

function frame(opCode, responseTo, body)
{
    const header = Buffer.alloc(16);
    header.writeInt32LE(16 + body.length, 0);
    header.writeInt32LE(nextRequestId++, 4);
    header.writeInt32LE(responseTo, 8);
    header.writeInt32LE(opCode, 12);
    return Buffer.concat([header, body]);
}

function cstringEnd(buffer, offset)
{
    return buffer.indexOf(0, offset);
}

/** OP_QUERY carries only the first handshake; its answer is an OP_REPLY. */
function handleQuery(message, requestId, connectionId)
{
    const nameEnd = cstringEnd(message, 20);
    const fullName = message.toString('utf8', 20, nameEnd);
    const queryStart = nameEnd + 1 + 8;
    const size = message.readInt32LE(queryStart);
    let query = BSON.deserialize(message.subarray(queryStart, queryStart + size), { promoteValues: false });
    if (query.$query) query = query.$query;
    const reply = BSON.serialize(execute(fullName.split('.')[0], query, connectionId));
    const prefix = Buffer.alloc(20);
    prefix.writeInt32LE(1, 16);
    return frame(OP_REPLY, requestId, Buffer.concat([prefix, reply]));
}

/** OP_MSG: a body section (kind 0) and document sequences (kind 1) that belong to the command. */
function handleMsg(message, requestId, connectionId)
{
    const flags = message.readUInt32LE(16);
    const end = message.length - ((flags & 1) ? 4 : 0);
    let offset = 20;
    let command = null;
    const sequences = {};
    while (offset < end)
    {
        const kind = message[offset++];
        const size = message.readInt32LE(offset);
        if (kind === 0)
        {
            command = BSON.deserialize(message.subarray(offset, offset + size), { promoteValues: false });
        }
        else
        {
            const idEnd = cstringEnd(message, offset + 4);
            const identifier = message.toString('utf8', offset + 4, idEnd);
            const docs = [];
            for (let at = idEnd + 1; at < offset + size; at += message.readInt32LE(at))
            {
                docs.push(BSON.deserialize(message.subarray(at, at + message.readInt32LE(at)), { promoteValues: false }));
            }
            sequences[identifier] = docs;
        }
        offset += size;
    }
    Object.assign(command, sequences);
    const reply = execute(command.$db || 'admin', command, connectionId);
    if (flags & 2) return null; // moreToCome: the client wants no answer
    const body = Buffer.concat([Buffer.alloc(5), BSON.serialize(reply)]);
    return frame(OP_MSG, requestId, body);
}

function handleMessage(message, connectionId)
{
    const requestId = message.readInt32LE(4);
    const opCode = message.readInt32LE(12);
    if (opCode === OP_QUERY) return handleQuery(message, requestId, connectionId);
    if (opCode === OP_MSG) return handleMsg(message, requestId, connectionId);
    throw new Error(`unsupported opCode ${opCode}`);
}

const server = net.createServer(socket =>
{
    const connectionId = nextConnectionId++;
    let pending = Buffer.alloc(0);
    socket.on('data', chunk =>
    {
        pending = Buffer.concat([pending, chunk]);
        while (pending.length >= 4 && pending.length >= pending.readInt32LE(0))
        {
            const length = pending.readInt32LE(0);
            const message = pending.subarray(0, length);
            pending = pending.subarray(length);
            try
            {
                const reply = handleMessage(message, connectionId);
                if (reply) socket.write(reply);
            }
            catch (error)
            {
                console.error(error);
                socket.destroy();
                return;
            }
        }
    });
    socket.on('error', () => socket.destroy());
});

const port = Number(process.argv[2] || 27017);
server.listen(port, '127.0.0.1', () => console.log(`mongod stand-in listening on 127.0.0.1:${port}`));
