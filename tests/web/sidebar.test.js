// Tests of the sidebar page src/Sidebar/Web/index.html. jsdom and the window.chrome.webview
// stand-in below play the WebView2 host as BralevexSidebarControl drives it: snapshots as CreateWebPayload
// builds them go in, the strings the page posts are what CoreOnWebMessageReceived reads.
'use strict';
const test = require('node:test');
const assert = require('node:assert/strict');
const fs = require('node:fs');
const path = require('node:path');
const { JSDOM } = require('jsdom');

const html = fs.readFileSync(path.join(__dirname, '../../src/Sidebar/Web/index.html'), 'utf8');
const GUID = /^[0-9a-f]{8}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{12}$/;

function snapshot(fields) {
  return Object.assign({
    type: 'snapshot', theme: 'dark', ownName: 'Anna Berg', connectionCode: 'connected', connectionLabel: 'Verbunden',
    sessionRevision: 1, capabilitiesLoaded: true, capabilities: [], presenceLoaded: true, presence: [], activeCall: null,
    callHistoryLoaded: false, callHistory: [], chatConversationsLoaded: false, chatConversations: [],
    chatMessagesPeerExtension: '', chatMessagesLoaded: false, chatMessages: [], contactsQuery: '', contactsLoaded: false,
    contactsLoading: false, contactsTotal: 0, contactsTruncated: false, contacts: [], contactsMetaLoaded: false,
    contactsMetaLoading: false, contactSalutations: [], contactNumberTypes: [], contactNotesMaxLength: 2000,
    contactWriteToken: '', contactWriteState: 'idle', contactWriteErrorCode: ''
  }, fields);
}

function open(fields) {
  const listeners = [];
  const posted = [];
  const dom = new JSDOM(html, {
    runScripts: 'dangerously',
    beforeParse(window) {
      window.chrome = { webview: {
        addEventListener: (type, listener) => { if (type === 'message') listeners.push(listener); },
        postMessage: (message) => posted.push(message)
      } };
    }
  });
  const doc = dom.window.document;
  const page = {
    doc,
    posted,
    state: {},
    send(more) {
      Object.assign(page.state, more);
      listeners.forEach((listener) => listener({ data: snapshot(page.state) }));
    },
    take() {
      const messages = posted.splice(0).map((message) => {
        assert.equal(typeof message, 'string');
        return JSON.parse(message);
      });
      return messages;
    },
    $: (selector) => doc.querySelector(selector),
    text: (selector) => doc.querySelector(selector).textContent,
    button(label, scope) {
      const found = [...(scope || doc).querySelectorAll('button')].find((b) => b.textContent.trim() === label && !hiddenUp(b));
      assert.ok(found, 'visible button ' + label);
      return found;
    },
    click(label, scope) { page.button(label, scope).click(); },
    type(selector, value) { doc.querySelector(selector).value = value; },
    shown: (selector) => !hiddenUp(doc.querySelector(selector))
  };
  if (fields) page.send(fields);
  return page;
}

function hiddenUp(node) {
  for (; node && node.nodeType === 1; node = node.parentNode) {
    if (node.hidden) return true;
  }
  return false;
}

const callCard = (page) => ['#callTitle', '#callName', '#callState'].map(page.text);

const CONTACT = {
  id: '7', name: 'Paul Krämer', company: 'Krämer GmbH', initials: 'PK', sortLastName: 'Krämer', sortFirstName: 'Paul',
  sortCompany: 'Krämer GmbH', letter: 'K', anrede: 'herr', vorname: 'Paul', nachname: 'Krämer', firma: 'Krämer GmbH',
  email: 'paul@kraemer.de', strasse: 'Hauptstr. 1', plz: '10115', ort: 'Berlin', notizen: '',
  numbers: [{ typ: 'mobil', label: 'Mobil', number: '0171 555' }],
  callableNumbers: [{ typ: 'mobil', label: 'Mobil', number: '0171 555' }]
};
const META = {
  contactsMetaLoaded: true,
  contactSalutations: [{ key: 'frau', label: 'Frau' }, { key: 'herr', label: 'Herr' }],
  contactNumberTypes: [{ key: 'buero', label: 'Büro' }, { key: 'mobil', label: 'Mobil' }]
};

test('posts ready once loaded and shows header and theme of the snapshot', () => {
  const page = open();
  assert.deepEqual(page.take(), [{ type: 'ready' }]);
  page.send({ theme: 'light', connectionCode: 'connecting', connectionLabel: 'Verbindung wird hergestellt' });
  assert.equal(page.text('#ownName'), 'Anna Berg');
  assert.equal(page.text('#connectionLabel'), 'Verbindung wird hergestellt');
  assert.equal(page.$('#connectionDot').className, 'connecting');
  assert.equal(page.doc.body.className, 'light');
});

test('hide button posts hide', () => {
  const page = open({});
  page.take();
  page.$('#hideButton').click();
  assert.deepEqual(page.take(), [{ type: 'hide' }]);
});

test('dial field posts dial with the number; an empty field posts nothing', () => {
  const page = open({});
  page.take();
  page.type('#dialInput', '   ');
  page.click('Anrufen');
  assert.deepEqual(page.take(), []);
  page.type('#dialInput', ' 030 1234 ');
  page.click('Anrufen');
  assert.deepEqual(page.take(), [{ type: 'dial', number: '030 1234' }]);
});

test('incoming ringing call offers Annehmen and Ablehnen with the call id', () => {
  const page = open({ activeCall: { callId: 'c1', state: 'ringing', number: '0301', name: '', incoming: true } });
  page.take();
  assert.deepEqual(callCard(page), ['EINGEHENDER ANRUF', 'Unbekannter Teilnehmer', 'Klingelt']);
  assert.equal(page.shown('#hangupButton'), false);
  page.click('Annehmen');
  page.click('Ablehnen');
  assert.deepEqual(page.take(), [{ type: 'answerCall', callId: 'c1' }, { type: 'rejectCall', callId: 'c1' }]);
});

test('active call shows state and Auflegen posts hangup', () => {
  const page = open({ activeCall: { callId: 'c2', state: 'connected', number: '0302', name: 'Eva Roth', incoming: false } });
  page.take();
  assert.deepEqual(callCard(page), ['LAUFENDER ANRUF', 'Eva Roth', 'Verbunden']);
  assert.equal(page.shown('#answerButton'), false);
  page.click('Auflegen');
  assert.deepEqual(page.take(), [{ type: 'hangup' }]);
  page.send({ activeCall: { callId: 'c2', state: 'ended', number: '0302', name: 'Eva Roth', incoming: false } });
  assert.equal(page.text('#callState'), 'Anruf beendet');
  assert.equal(page.$('#hangupButton').disabled, true);
});

test('J10: call history is requested when shown, listed and dials back', () => {
  const page = open({ capabilities: ['callHistory'] });
  page.take();
  page.click('Anrufliste');
  assert.deepEqual(page.take(), [{ type: 'requestCallHistory' }]);
  assert.match(page.text('#historyList'), /Anrufliste wird geladen/);
  page.send({ callHistoryLoaded: true, callHistory: [
    { id: 'h1', direction: 'in', state: 'missed', number: '0305', name: 'Olaf Kern', extension: '', startedAt: '2024-05-02T09:15:00Z', durationSeconds: 0, isGroupCall: false, answeredByName: '' },
    { id: 'h2', direction: 'out', state: 'answered', number: '', name: 'Ute Lenz', extension: '21', startedAt: '2024-05-02T10:00:00Z', durationSeconds: 65, isGroupCall: false, answeredByName: '' }
  ] });
  const rows = page.doc.querySelectorAll('#historyList .row');
  assert.equal(rows.length, 2);
  assert.match(rows[0].textContent, /Olaf Kern.*Eingehend · Verpasst/);
  assert.match(rows[1].textContent, /Ute Lenz.*Ausgehend · Angenommen · .* · 1:05/);
  rows[1].click();
  assert.deepEqual(page.take(), [{ type: 'dial', number: '21' }]);
});

test('J11: chat lists conversations, opens one, shows its messages and sends', () => {
  const page = open({ capabilities: ['chat'] });
  page.take();
  page.click('Chat');
  assert.deepEqual(page.take(), [{ type: 'requestChatConversations' }]);
  page.send({ chatConversationsLoaded: true, chatConversations: [
    { peerId: 'p1', peerExtension: '22', peerName: 'Ida Wolf', peerOnline: true, lastBody: 'Hallo', lastAt: '', unread: 3 }
  ] });
  const row = page.$('#chatConversations .row');
  assert.equal(row.querySelector('.badge').textContent, '3');
  row.click();
  assert.deepEqual(page.take(), [{ type: 'openChat', peerExtension: '22' }]);
  assert.match(page.text('#chatMessages'), /Nachrichten werden geladen/);
  page.send({ chatMessagesPeerExtension: '22', chatMessagesLoaded: true, chatMessages: [
    { id: 'm1', fromMe: false, body: 'Hallo', sentAt: '', deliveredAt: '', readAt: '' },
    { id: 'm2', fromMe: true, body: 'Servus', sentAt: '', deliveredAt: '', readAt: '' }
  ] });
  const bubbles = page.doc.querySelectorAll('#chatMessages .msg');
  assert.deepEqual([...bubbles].map((b) => b.className + ':' + b.textContent), ['msg:Hallo', 'msg me:Servus']);
  page.type('#chatInput', '  ');
  page.click('Senden');
  page.type('#chatInput', 'Bis gleich');
  page.click('Senden');
  assert.deepEqual(page.take(), [{ type: 'sendChat', peerExtension: '22', body: 'Bis gleich' }]);
  page.send({ sessionRevision: 2, chatMessagesPeerExtension: '', chatMessagesLoaded: false });
  assert.deepEqual(page.take(), [{ type: 'requestChatConversations' }, { type: 'openChat', peerExtension: '22' }]);
});

test('J12: contacts are searched, listed by letter, called, created, edited and deleted', () => {
  const page = open({ capabilities: ['contacts', 'contactsWrite'] });
  page.take();
  page.click('Kontakte');
  assert.deepEqual(page.take(), [{ type: 'requestContacts', query: '' }, { type: 'requestContactsMeta' }]);
  const digitName = Object.assign({}, CONTACT, { id: '8', name: '3M', sortLastName: '3M', letter: '#' });
  page.send({ contactsLoaded: true, contactsTotal: 2, contacts: [digitName, CONTACT] });
  assert.equal(page.button('Löschen').disabled, true);
  page.send(META);
  assert.deepEqual([...page.doc.querySelectorAll('#contactList .letter')].map((letter) => letter.textContent), ['K', '#']);
  page.click('☎ Mobil: 0171 555');
  assert.deepEqual(page.take(), [{ type: 'dial', number: '0171 555' }]);

  page.click('Neuer Kontakt');
  page.$('#f_anrede').value = 'frau';
  page.type('#f_nachname', ' Lenz ');
  page.type('#formNumbers input', '0302 99');
  page.click('Speichern');
  page.click('Speichern');
  const [create, twice] = page.take();
  assert.equal(twice, undefined);
  assert.equal(create.type, 'createContact');
  assert.match(create.requestToken, GUID);
  assert.deepEqual(create.contact, { anrede: 'frau', vorname: '', nachname: 'Lenz', firma: '', email: '', strasse: '',
    plz: '', ort: '', notizen: '', numbers: [{ typ: 'buero', nummer: '0302 99' }] });
  assert.match(page.text('#contactWriteStatus'), /wird gespeichert/);
  page.send({ contactWriteToken: create.requestToken, contactWriteState: 'success' });
  assert.equal(page.text('#contactWriteStatus'), 'Kontakt gespeichert.');
  assert.equal(page.shown('#contactForm'), false);
  assert.deepEqual(page.take(), [{ type: 'requestContacts', query: '' }]);

  page.click('Bearbeiten');
  page.type('#f_ort', 'Potsdam');
  page.click('Speichern');
  const [update] = page.take();
  assert.equal(update.type, 'updateContact');
  assert.equal(update.id, 7);
  assert.notEqual(update.requestToken, create.requestToken);
  assert.deepEqual(update.contact, { anrede: 'herr', vorname: 'Paul', nachname: 'Krämer', firma: 'Krämer GmbH',
    email: 'paul@kraemer.de', strasse: 'Hauptstr. 1', plz: '10115', ort: 'Potsdam', notizen: '',
    numbers: [{ typ: 'mobil', nummer: '0171 555' }] });
  assert.equal(page.button('Löschen').disabled, true);
  page.send({ contactWriteToken: update.requestToken, contactWriteState: 'success' });
  assert.deepEqual(page.take(), [{ type: 'requestContacts', query: '' }]);

  page.click('Löschen');
  assert.deepEqual(page.take(), []);
  page.click('Wirklich löschen?');
  const [remove] = page.take();
  assert.deepEqual(remove, { type: 'deleteContact', id: 7, requestToken: remove.requestToken });
  assert.match(remove.requestToken, GUID);
});

test('J13: mute, hold, DTMF keypad and bringing the app to front', () => {
  const call = { callId: 'c3', state: 'connected', number: '0303', name: 'Eva Roth', incoming: false };
  const page = open({ capabilities: ['setHold', 'sendDtmf'], activeCall: call });
  page.take();
  page.click('Stumm');
  assert.equal(page.button('Stumm').getAttribute('aria-pressed'), 'true');
  page.click('Stumm');
  page.click('Halten');
  page.click('5', page.$('#keypad'));
  page.click('#', page.$('#keypad'));
  page.$('#focusButton').click();
  assert.deepEqual(page.take(), [
    { type: 'setMute', muted: true }, { type: 'setMute', muted: false }, { type: 'setHold', held: true },
    { type: 'sendDtmf', digit: '5' }, { type: 'sendDtmf', digit: '#' }, { type: 'focusApp' }
  ]);
  page.send({ activeCall: Object.assign({}, call, { state: 'held' }) });
  assert.equal(page.text('#callState'), 'Gehalten');
  page.click('Halten');
  assert.deepEqual(page.take(), [{ type: 'setHold', held: false }]);
});

test('sections, hold and keypad are not shown without their capability', () => {
  const page = open({ capabilities: ['contacts'],
    activeCall: { callId: 'c4', state: 'connected', number: '0304', name: '', incoming: false } });
  page.take();
  assert.equal(page.shown('nav [data-tab="history"]'), false);
  assert.equal(page.shown('nav [data-tab="chat"]'), false);
  assert.equal(page.shown('#holdButton'), false);
  assert.equal(page.shown('#keypad'), false);
  assert.equal(page.shown('#muteButton'), true);
  page.click('Kontakte');
  assert.deepEqual(page.take(), [{ type: 'requestContacts', query: '' }]);
  page.send({ contactsLoaded: true, contacts: [CONTACT] });
  assert.equal(page.shown('#contactNew'), false);
  assert.throws(() => page.button('Bearbeiten'));
  page.send({ capabilities: [] });
  assert.equal(page.shown('#contacts'), false);
  assert.equal(page.shown('#presence'), true);
});

test('contact search posts only an empty query or one of at least 2 characters', () => {
  const page = open({ capabilities: ['contacts'] });
  page.click('Kontakte');
  page.take();
  page.type('#contactSearch', ' a ');
  page.click('Suchen');
  assert.deepEqual(page.take(), []);
  assert.equal(page.shown('#contactHint'), true);
  page.type('#contactSearch', ' ab ');
  page.click('Suchen');
  assert.deepEqual(page.take(), [{ type: 'requestContacts', query: 'ab' }]);
  assert.equal(page.shown('#contactHint'), false);
});

test('contact form needs a name or company and a number; write errors show only for its own token', () => {
  const page = open(Object.assign({ capabilities: ['contacts', 'contactsWrite'], contactsLoaded: true }, META));
  page.click('Kontakte');
  page.click('Neuer Kontakt');
  page.take();
  page.type('#formNumbers input', '0301');
  page.click('Speichern');
  assert.match(page.text('#formError'), /Vorname, Nachname oder Firma/);
  page.type('#f_firma', 'Lenz AG');
  page.type('#formNumbers input', ' ');
  page.click('Speichern');
  assert.match(page.text('#formError'), /Rufnummer/);
  assert.deepEqual(page.take(), []);
  page.type('#formNumbers input', '0301');
  page.click('Speichern');
  const [create] = page.take();
  page.send({ contactWriteToken: 'e6f1c7a2-0000-4000-8000-000000000000', contactWriteState: 'error', contactWriteErrorCode: 'OTHER' });
  assert.match(page.text('#contactWriteStatus'), /wird gespeichert/);
  page.send({ contactWriteToken: create.requestToken, contactWriteState: 'error', contactWriteErrorCode: 'DUPLICATE' });
  assert.equal(page.text('#contactWriteStatus'), 'Kontakt konnte nicht gespeichert werden (DUPLICATE).');
  assert.equal(page.shown('#contactForm'), true);
  assert.deepEqual(page.take(), []);
});
