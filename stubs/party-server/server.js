// Stand-in for the Symerex party server, which can't be had: keeps parties in
// memory and serves the REST routes and socket.io events that the Symerex
// client library uses.
//
// Start: node server.js   (PORT env, default 0 = any free port; host 127.0.0.1)
// Prints one line: listening on http://127.0.0.1:<port>/
'use strict';

const http = require('http');
const crypto = require('crypto');
const socketIo = require('socket.io');

const parties = new Map(); // _id -> { party, queue, fallbackIndex }

class HttpError extends Error {
  constructor(status, message) { super(message); this.status = status; }
}

const hex = (bytes) => crypto.randomBytes(bytes).toString('hex');
const now = () => new Date().toISOString();
const list = (x) => (Array.isArray(x) ? x : []);

function normalizeBlacklist(b) {
  return { artists: list(b && b.artists), tracks: list(b && b.tracks) };
}

function normalizePlaylist(p) {
  return {
    url: p.url, name: p.name, owner: p.owner,
    tracks: list(p.tracks),
  };
}

function publicView(party) {
  const { adminPassword, ...rest } = party;
  return rest;
}

function newPublicPartyId() {
  const used = new Set([...parties.values()].map((e) => e.party.publicPartyID));
  for (;;) {
    const n = crypto.randomInt(1, 1000000);
    if (!used.has(n)) return n;
  }
}

function entryFor(id) {
  const entry = parties.get(id);
  if (!entry) throw new HttpError(404, 'party not found');
  return entry;
}

function requireAdmin(req, entry) {
  if (req.headers['admin-password'] !== entry.party.adminPassword) {
    throw new HttpError(403, 'wrong admin password');
  }
}

// Head stays in place; the rest by votes descending, then added ascending.
// Array.prototype.sort is stable, so ties keep their order.
function reorder(entry) {
  const [head, ...rest] = entry.queue;
  if (head === undefined) return;
  rest.sort((a, b) => (b.votes || 0) - (a.votes || 0) ||
    String(a.added).localeCompare(String(b.added)));
  entry.queue = [head, ...rest];
}

function queueFallbackTrack(entry) {
  const fallback = entry.party.fallbackPlaylist;
  const tracks = fallback ? list(fallback.tracks) : [];
  if (entry.queue.length > 0 || tracks.length === 0) return false;
  const t = tracks[entry.fallbackIndex % tracks.length];
  entry.fallbackIndex = (entry.fallbackIndex + 1) % tracks.length;
  entry.queue.push({
    name: t.name, spotifyID: t.spotifyID, votes: 0, added: now(), isFallbackTrack: true,
  });
  return true;
}

function findQueued(entry, spotifyID) {
  const index = entry.queue.findIndex((t) => t.spotifyID === spotifyID);
  if (index < 0) throw new HttpError(404, 'track not queued');
  return index;
}

let io; // set below, used by the handlers to emit to a party's room
const emit = (partyId, event, data = {}) => io.to(partyId).emit(event, data);

// Route table: [method, path pattern, handler(req, params, body) -> answer].
// Patterns are relative to /api/; ":x" segments become params.x.
const routes = [
  ['POST', 'parties', (req, p, body) => {
    for (const field of ['name', 'countryCode', 'spotifyUser']) {
      if (typeof body[field] !== 'string' || !body[field].trim()) {
        throw new HttpError(400, `${field} is required`);
      }
    }
    const party = {
      _id: hex(12),
      adminPassword: hex(16),
      blacklist: normalizeBlacklist(body.blacklist),
      countryCode: body.countryCode,
      dateAdded: now(),
      name: body.name,
      publicPartyID: newPublicPartyId(),
      spotifyUser: body.spotifyUser,
    };
    if (body.fallbackPlaylist) party.fallbackPlaylist = normalizePlaylist(body.fallbackPlaylist);
    if (body.maxTrackLength != null) party.maxTrackLength = body.maxTrackLength;
    parties.set(party._id, { party, queue: [], fallbackIndex: 0 });
    return party;
  }],
  ['GET', 'parties/byPublicID/:n', (req, p) => {
    const entry = [...parties.values()].find((e) => String(e.party.publicPartyID) === p.n);
    if (!entry) throw new HttpError(404, 'party not found');
    return publicView(entry.party);
  }],
  ['GET', 'parties/:id', (req, p) => publicView(entryFor(p.id).party)],
  ['PUT', 'parties/:id', (req, p, body) => {
    const entry = entryFor(p.id);
    requireAdmin(req, entry);
    const party = entry.party;
    if (typeof body.name === 'string' && body.name.trim()) party.name = body.name;
    party.blacklist = normalizeBlacklist(body.blacklist);
    if (body.maxTrackLength != null) party.maxTrackLength = body.maxTrackLength;
    else delete party.maxTrackLength;
    return publicView(party);
  }],
  ['GET', 'parties/:id/queue', (req, p) => entryFor(p.id).queue],
  ['POST', 'parties/:id/queue', (req, p, body) => {
    const entry = entryFor(p.id);
    if (!body.spotifyID) throw new HttpError(400, 'spotifyID is required');
    if (entry.party.blacklist.tracks.includes(body.spotifyID)) {
      throw new HttpError(403, 'track is blacklisted');
    }
    const queued = entry.queue.find((t) => t.spotifyID === body.spotifyID);
    if (queued) queued.votes = (queued.votes || 0) + 1;
    else {
      entry.queue.push({
        name: body.name, spotifyID: body.spotifyID, votes: 1, added: now(), isFallbackTrack: false,
      });
    }
    reorder(entry);
    emit(p.id, 'playlistChange');
    return {};
  }],
  ['POST', 'parties/:id/queue/removeVote', (req, p, body) => {
    const entry = entryFor(p.id);
    const index = findQueued(entry, body.spotifyID);
    const track = entry.queue[index];
    track.votes = (track.votes || 0) - 1;
    if (track.votes <= 0) entry.queue.splice(index, 1);
    reorder(entry);
    emit(p.id, 'playlistChange');
    return {};
  }],
  ['POST', 'parties/:id/queue/removeTrack', (req, p, body) => {
    const entry = entryFor(p.id);
    requireAdmin(req, entry);
    entry.queue.splice(findQueued(entry, body.spotifyID), 1);
    emit(p.id, 'playlistChange');
    return {};
  }],
  ['POST', 'parties/:id/queue/nextTrack', (req, p) => {
    const entry = entryFor(p.id);
    requireAdmin(req, entry);
    entry.queue.shift();
    queueFallbackTrack(entry);
    reorder(entry);
    emit(p.id, 'nextTrack');
    emit(p.id, 'playlistChange');
    return {};
  }],
  ['POST', 'parties/:id/queue/fallbackTracks', (req, p, body) => {
    const entry = entryFor(p.id);
    requireAdmin(req, entry);
    entry.party.fallbackPlaylist = normalizePlaylist(body);
    entry.fallbackIndex = 0;
    if (queueFallbackTrack(entry)) emit(p.id, 'playlistChange');
    return {};
  }],
  ['GET', 'parties/:id/nextTrack', (req, p) => {
    const next = entryFor(p.id).queue[1];
    if (!next) throw new HttpError(404, 'no next track');
    return next;
  }],
  ['POST', 'parties/:id/remote/:action', (req, p, body) => {
    const entry = entryFor(p.id);
    if (!['play', 'pause', 'skip', 'changeVolume'].includes(p.action)) {
      throw new HttpError(404, 'unknown remote action');
    }
    requireAdmin(req, entry);
    if (p.action === 'changeVolume') emit(p.id, 'changeVolume', { volume: body.volume });
    else emit(p.id, p.action);
    return {};
  }],
].map(([method, pattern, handler]) => ({ method, parts: pattern.split('/'), handler }));

function match(method, segments) {
  for (const route of routes) {
    if (route.method !== method || route.parts.length !== segments.length) continue;
    const params = {};
    const ok = route.parts.every((part, i) => {
      if (part.startsWith(':')) { params[part.slice(1)] = segments[i]; return true; }
      return part === segments[i];
    });
    if (ok) return { route, params };
  }
  return null;
}

function readBody(req) {
  return new Promise((resolve, reject) => {
    const chunks = [];
    req.on('data', (c) => chunks.push(c));
    req.on('end', () => resolve(Buffer.concat(chunks).toString('utf8')));
    req.on('error', reject);
  });
}

function send(res, status, value) {
  const text = JSON.stringify(value);
  res.writeHead(status, {
    'Content-Type': 'application/json; charset=utf-8',
    'Content-Length': Buffer.byteLength(text),
  });
  res.end(text);
}

async function handle(req, res) {
  try {
    const path = new URL(req.url, 'http://localhost').pathname;
    if (!path.startsWith('/api/')) throw new HttpError(404, 'not found');
    const segments = path.slice('/api/'.length).replace(/\/+$/, '').split('/')
      .map(decodeURIComponent);
    const found = match(req.method, segments);
    if (!found) throw new HttpError(404, 'not found');
    const text = await readBody(req);
    let body = {};
    if (text.trim()) {
      try { body = JSON.parse(text); } catch { throw new HttpError(400, 'malformed JSON'); }
      if (body === null || typeof body !== 'object') body = {};
    }
    send(res, 200, found.route.handler(req, found.params, body));
  } catch (err) {
    if (!(err instanceof HttpError)) console.error(err);
    send(res, err.status || 500, { error: err.message });
  }
}

const server = http.createServer(handle);
io = socketIo(server); // serves /socket.io on the same server

io.on('connection', (socket) => {
  const partyId = socket.handshake.query.partyId;
  if (partyId) socket.join(String(partyId));
});

server.listen(Number(process.env.PORT || 0), '127.0.0.1', () => {
  console.log(`listening on http://127.0.0.1:${server.address().port}/`);
});

for (const signal of ['SIGTERM', 'SIGINT']) {
  process.on(signal, () => {
    io.close(); // also closes the http server
    process.exit(0);
  });
}
