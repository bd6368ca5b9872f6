// Nexus admin panel: plain script over the coordinator's admin API, no framework and no build step.
'use strict';

let token = sessionStorage.getItem('nexus.session');
let me = null, ticket = null, ticketRequest = null, live = null, updates = 0, refreshTimer = null;
let section = location.hash.slice(1) || 'media';
const view = { media: {}, openMedia: null, openReview: null, openMember: null, pairing: null };
const main = document.getElementById('main');
const sections = { media: Media, reviews: Reviews, workers: Workers, folders: Folders, team: Team, settings: Settings, account: Account };
const titles = { media: 'Media', reviews: 'Reviews', workers: 'Workers', folders: 'Shared folders', team: 'Team', settings: 'Settings', account: 'Account' };
const adminOnly = ['workers', 'folders', 'team', 'settings'];
// Which sections an update from /connections/admin concerns.
const affects = { WorkerChanged: ['workers'], SharedFolderChanged: ['folders', 'workers', 'team'], MediaChanged: ['media', 'reviews'],
	MediaProcessingUpdate: ['media'], MediaVisibilityChanged: ['media'], ReviewChanged: ['reviews', 'media'], RenderJobChanged: ['reviews'] };

// ---- helpers ----
function h(tag, attrs, ...kids) {
	const e = document.createElement(tag);
	for (const [k, v] of Object.entries(attrs || {})) {
		if (v == null || v === false) continue;
		if (k.startsWith('on')) e.addEventListener(k.slice(2), v);
		else if (k in e) e[k] = v;
		else e.setAttribute(k, v);
	}
	for (const k of kids.flat(Infinity)) if (k != null && k !== false) e.append(k instanceof Node ? k : String(k));
	return e;
}
const box = (title, ...kids) => h('section', {}, h('h2', {}, title), kids);
const table = (heads, rows) => rows.length ? h('table', {}, h('tr', {}, heads.map(x => h('th', {}, x))), rows.map(r => h('tr', {}, r.map(c => h('td', {}, c))))) : h('p', {}, 'None.');
const dl = pairs => h('dl', {}, pairs.map(([k, v]) => [h('dt', {}, k), h('dd', {}, v == null || v === '' || v.length === 0 ? '–' : v)]));
const button = (text, fn, reload = true) => h('button', { type: 'button', onclick: act(fn, reload) }, text);
const bytes = n => n == null ? '–' : n < 1024 ? n + ' B' : n < 1048576 ? (n / 1024).toFixed(1) + ' KB' : n < 1073741824 ? (n / 1048576).toFixed(1) + ' MB' : (n / 1073741824).toFixed(2) + ' GB';
const when = s => s ? new Date(s).toLocaleString() : '–';
const q = (path, params) => path + '?' + new URLSearchParams(Object.entries(params).filter(([, v]) => v));

function flash(text, error) {
	const f = document.getElementById('flash');
	f.textContent = text || '';
	f.className = text ? (error ? 'error' : 'ok') : '';
}

// fields: [name, label, type, value, options]; type 'select' takes options as values or [value, label] pairs.
function form(fields, label, submit) {
	return h('form', { onsubmit: act(ev => submit(Object.fromEntries(new FormData(ev.target)), ev.target)) },
		fields.map(([name, text, type = 'text', value = '', options = []]) => h('label', {}, text,
			type === 'select'
				? h('select', { name }, options.map(o => Array.isArray(o) ? h('option', { value: o[0], selected: o[0] === value }, o[1]) : h('option', { selected: o === value }, o)))
				: type === 'textarea' ? h('textarea', { name, value, rows: 2, cols: 40 }) : h('input', { name, type, value }))),
		h('button', {}, label));
}

// Runs an action; a returned string is shown as success, a failure as error, then the section is redrawn.
function act(fn, reload = true) {
	return async ev => {
		ev?.preventDefault?.();
		try {
			const message = await fn(ev);
			flash(typeof message === 'string' ? message : '');
			if (reload) await show();
		} catch (e) {
			flash(e.message, true);
		}
	};
}

async function api(method, path, body) {
	const headers = token ? { Authorization: 'Bearer ' + token } : {};
	if (body !== undefined) headers['Content-Type'] = 'application/json';
	const res = await fetch(path, { method, headers, body: body === undefined ? undefined : JSON.stringify(body) });
	if (res.status === 401 && path !== '/api/auth/login') {
		signedOut();
		throw new Error('Your session has ended. Sign in again.');
	}
	const text = res.status === 204 ? '' : await res.text();
	let data = text;
	try { data = text ? JSON.parse(text) : null; } catch { }
	if (!res.ok) throw new Error((typeof data === 'string' ? data : data?.error || data?.message || data?.title) || res.status + ' ' + res.statusText);
	return data;
}
const get = path => api('GET', path);

// Image, video and download links cannot send the session header, so they carry a media ticket.
async function withTicket(url) {
	if (!url) return null;
	if (!ticket || new Date(ticket.expiresAt) - Date.now() < 30000)
		ticket = await (ticketRequest ??= api('POST', '/api/auth/media-ticket').finally(() => { ticketRequest = null; }));
	return url + (url.includes('?') ? '&' : '?') + 'ticket=' + encodeURIComponent(ticket.ticket);
}

// ---- frame ----
function signedOut() {
	token = null; me = null; ticket = null;
	sessionStorage.removeItem('nexus.session');
	live?.abort();
	live = null;
	start();
}

async function start() {
	if (token) {
		try { me = await get('/api/auth/me'); } catch { me = null; }
	}
	if (!me) return login();
	document.getElementById('who').replaceChildren(me.displayName + ' (' + me.role + ') ', button('Sign out', async () => {
		await api('POST', '/api/auth/logout').catch(() => { });
		signedOut();
	}, false));
	if (!live) listen();
	await show();
}

function login() {
	document.getElementById('nav').replaceChildren();
	document.getElementById('who').replaceChildren();
	main.replaceChildren(h('div', { className: 'login' }, box('Sign in', form(
		[['loginName', 'Username or email'], ['password', 'Password', 'password']], 'Sign in', async v => {
			const result = await api('POST', '/api/auth/login', v);
			token = result.sessionToken;
			sessionStorage.setItem('nexus.session', token);
			await start();
		}))));
}

async function show() {
	if (!me) return login();
	const admin = me.role === 'Admin';
	if (!admin && adminOnly.includes(section)) section = 'media';
	document.getElementById('nav').replaceChildren(...Object.keys(sections).filter(s => admin || !adminOnly.includes(s)).map(s =>
		h('button', { type: 'button', className: s === section ? 'on' : '', onclick: () => { section = s; location.hash = s; flash(''); show(); } }, titles[s])),
		h('span', { id: 'live' }, live ? 'live · ' + updates + ' updates' : ''));
	try {
		const content = await sections[section](admin);
		main.replaceChildren(...[content].flat().filter(Boolean));
	} catch (e) {
		if (me) main.replaceChildren(box(titles[section], h('p', { className: 'error' }, e.message)));
	}
}

// Server-sent events need the session header, so the stream is read with fetch instead of EventSource.
async function listen() {
	const controller = live = new AbortController();
	while (live === controller && token) {
		try {
			const res = await fetch('/connections/admin', { headers: { Authorization: 'Bearer ' + token }, signal: controller.signal });
			if (res.status === 401) return signedOut();
			const reader = res.body.pipeThrough(new TextDecoderStream()).getReader();
			let buffer = '';
			for (; ;) {
				const { value, done } = await reader.read();
				if (done) break;
				buffer += value;
				let end;
				while ((end = buffer.indexOf('\n\n')) >= 0) {
					for (const line of buffer.slice(0, end).split('\n'))
						if (line.startsWith('data:')) updated(JSON.parse(line.slice(5)));
					buffer = buffer.slice(end + 2);
				}
			}
		} catch { }
		if (live !== controller) return;
		await new Promise(r => setTimeout(r, 3000));
	}
}

function updated(update) {
	updates++;
	const label = document.getElementById('live');
	if (label) label.textContent = 'live · ' + updates + ' updates';
	if (!(affects[update.type] || []).includes(section)) return;
	clearTimeout(refreshTimer);
	refreshTimer = setTimeout(() => {
		// Leave the page alone while someone types or a player runs; the next update or click redraws it.
		const busy = main.contains(document.activeElement) && /INPUT|TEXTAREA|SELECT/.test(document.activeElement.tagName);
		const playing = [...main.querySelectorAll('video,audio')].some(p => !p.paused);
		if (!busy && !playing) show();
	}, 700);
}

// ---- sections ----
async function Media() {
	if (view.openMedia) return MediaItem(view.openMedia);
	const f = view.media;
	const [options, owners, tags, stats, list] = await Promise.all([get('/api/media/filter-options'), get('/api/media/owner-options'),
		get('/api/media/tag-options'), get('/api/media/stats'), get(q('/api/media', f))]);
	const any = [['', 'Any']];
	const cards = await Promise.all(list.items.map(async m => h('div', { className: 'card', onclick: () => { view.openMedia = m.id; show(); } },
		h('img', { src: await withTicket(m.thumbnailUrl), alt: '', loading: 'lazy' }), h('b', {}, m.fileName), h('br'),
		m.mediaType, ' · ', bytes(m.fileSize), ' · ', m.machineName, h('br'), 'Proxy ', m.proxyStatus ?? '–', ' · AI ', m.aiStatus ?? '–')));
	return [box('Media', h('p', {}, stats.totalAssets, ' assets, ', bytes(stats.totalBytes), ' in total; ', list.total, ' shown.'),
		form([['q', 'Search', 'search', f.q],
			['origin', 'Origin', 'select', f.origin, [['', 'All'], ['source', 'Originals'], ['workspace', 'Edited']]],
			['mediaType', 'Type', 'select', f.mediaType, [['', 'All'], 'Video', 'Image', 'Audio']],
			['tags', 'Tag', 'select', f.tags, [...any, ...tags]],
			['ownerUserIds', 'Owner', 'select', f.ownerUserIds, [...any, ...owners.map(o => [o.ownerUserId, o.ownerUsername + (o.isFormerMember ? ' (former)' : '')])]],
			['machineIds', 'Source', 'select', f.machineIds, [...any, ...options.machines.map(o => [o.value, o.label])]],
			['folderIds', 'Folder', 'select', f.folderIds, [...any, ...options.folders.map(o => [o.value, o.label])]]],
		'Search', v => { view.media = v; })),
		list.items.length ? h('div', { className: 'grid' }, cards) : h('p', {}, 'No media.')];
}

async function MediaItem(id) {
	const m = await get('/api/media/' + id);
	const path = '/api/media/' + id;
	const proxy = await withTicket(m.proxyUrl), original = await withTicket(m.originalUrl);
	const player = !proxy ? h('img', { className: 'thumb', src: await withTicket(m.thumbnailUrl), alt: '' })
		: m.mediaType === 'Audio' ? h('audio', { controls: true, src: proxy }) : m.mediaType === 'Image' ? h('img', { className: 'thumb', src: proxy, alt: '' })
		: h('video', { controls: true, src: proxy, poster: await withTicket(m.thumbnailUrl) });
	return box(m.fileName,
		button('← Back to media', () => { view.openMedia = null; }),
		player,
		h('p', {}, proxy && h('a', { href: proxy, target: '_blank' }, 'Open proxy'), ' ', original && h('a', { href: original, download: m.fileName }, 'Download original')),
		dl([['Type', m.mediaType + ' · ' + m.status], ['Size', bytes(m.fileSize)], ['Format', [m.format, m.videoCodec, m.audioCodec].filter(Boolean).join(' · ')],
			['Duration', m.duration && m.duration.toFixed(1) + ' s'], ['Frame', m.width && m.width + '×' + m.height + (m.frameRate ? ' @ ' + m.frameRate.toFixed(2) + ' fps' : '')],
			['Source', m.machineName + ' (' + m.machineRole + ') · ' + m.folderName], ['Owner', m.ownerDisplayName], ['Added', when(m.createdAt)],
			['Original', m.availability + (m.sourceCount > 1 ? ' · ' + m.sourceCount + ' copies' : '')],
			['Proxy', [m.proxyStatus, m.proxyResolution, m.proxyLength && bytes(m.proxyLength), m.proxyError].filter(Boolean).join(' · ')],
			['AI', [m.aiStatus, m.aiError].filter(Boolean).join(' · ')], ['AI tags', m.aiTags.map(t => h('span', { className: 'tag' }, t))],
			['Review', m.reviewStatus && [m.reviewStatus, m.reviewUpdatedByUsername, when(m.reviewUpdatedAt), m.reviewReason].filter(Boolean).join(' · ')],
			['Your tags', m.userTags.map(t => h('span', { className: 'tag' }, t, button('×', () => api('DELETE', q(path + '/tags', { value: t })))))]]),
		form([['name', 'Add tag']], 'Add', v => api('POST', path + '/tags', v).then(() => 'Tag added.')),
		form([['resolution', 'Proxy resolution', 'select', m.proxyResolution || m.proxyResolutions[1], m.proxyResolutions]], 'Request proxy',
			v => api('POST', path + '/proxy', v).then(() => 'Proxy requested.')),
		button('Retry AI', () => api('POST', path + '/ai/retry').then(() => 'AI retry queued.')));
}

async function Reviews(admin) {
	if (view.openReview) return Review(view.openReview, admin);
	const list = await get('/api/reviews');
	return box('Reviews (' + list.total + ')', table(['File', 'Type', 'Size', 'Editor', 'State', 'Reviewer', 'Updated', ''],
		list.items.map(r => [r.fileName, r.mediaType, bytes(r.fileSize), r.editorDisplayName, r.state, r.reviewerDisplayName ?? '–', when(r.updatedAt),
			button('Open', () => { view.openReview = r.reviewId; })])));
}

async function Review(id, admin) {
	const d = await get('/api/reviews/' + id), r = d.review;
	const proxy = await withTicket(r.proxyUrl), original = await withTicket(r.originalUrl);
	const history = [...d.comments.map(c => [c.sequence, when(c.createdAt), c.authorDisplayName + ' (' + c.authorRole + ')', c.body]),
		...d.decisions.map(x => [x.sequence, when(x.createdAt), x.adminDisplayName, x.previousState + ' → ' + x.newState])].sort((a, b) => a[0] - b[0]);
	return box('Review: ' + r.fileName,
		button('← Back to reviews', () => { view.openReview = null; }),
		proxy ? h('video', { controls: true, src: proxy, poster: await withTicket(r.thumbnailUrl) }) : h('img', { className: 'thumb', src: await withTicket(r.thumbnailUrl), alt: '' }),
		h('p', {}, original && h('a', { href: original, download: r.fileName }, 'Download original')),
		dl([['State', r.state], ['Editor', r.editorDisplayName], ['Reviewer', r.reviewerDisplayName], ['Size', bytes(r.fileSize) + (r.proxySize ? ' (proxy ' + bytes(r.proxySize) + ')' : '')],
			['Created', when(r.createdAt)], ['Updated', when(r.updatedAt)]]),
		h('h2', {}, 'History'), table(['#', 'When', 'Who', 'Comment or decision'], history),
		form([['body', 'Comment', 'textarea']], 'Comment', v => api('POST', '/api/reviews/' + id + '/comments', v).then(() => 'Comment added.')),
		admin && form([['state', 'Decision', 'select', r.state, ['Approved', 'Rejected', 'Pending']], ['comment', 'Note', 'textarea']], 'Decide',
			v => api('PUT', '/api/reviews/' + id + '/decision', v).then(() => 'Decision saved.')));
}

// { sharedFolderCount: 2, mediaCount: 5 } → "2 shared folder, 5 media …"
const describe = (m, a) => Object.entries(a).map(([k, v]) => v + ' ' + k.replace(/Count$/, '').replace(/[A-Z]/g, c => ' ' + c.toLowerCase())).join(', ') + ' ' + m;

async function Workers() {
	const machines = await get('/api/workers');
	const row = (m, worker) => {
		const s = m.systemInformation || {}, c = m.activeProcessingCounts || {};
		return [h('b', {}, m.name), m.role, m.connectionState, m.registrationState ?? '–',
			[s.operatingSystem, s.architecture, s.productVersion].filter(Boolean).join(' · '),
			[s.cpuModel, s.cpuLogicalProcessorCount && s.cpuLogicalProcessorCount + ' threads', bytes(s.totalMemoryBytes)].filter(Boolean).join(' · '),
			(s.gpus || []).map(g => g.model).join(', ') || '–', s.aiReadiness ?? '–', m.sharedFolderCount,
			'thumb ' + c.metadataAndThumbnail + ' · proxy ' + c.proxy + ' · AI ' + c.ai + ' · upload ' + c.upload, when(m.lastStatusAt),
			worker && [m.registrationState !== 'Approved' && button('Approve', () => api('POST', '/api/workers/' + m.id + '/approve').then(() => 'Worker approved.')),
				button('Impact', async () => describe('would be affected.', await get('/api/workers/' + m.id + '/removal-impact')), false),
				button('Remove', async () => {
					const impact = await get('/api/workers/' + m.id + '/removal-impact');
					if (!confirm('Remove ' + m.name + '? ' + describe('are affected.', impact))) return;
					await api('DELETE', '/api/workers/' + m.id);
					return 'Worker removed.';
				})]];
	};
	const p = view.pairing;
	return box('Workers',
		button('Create pairing code', async () => { view.pairing = await api('POST', '/api/workers/pairing-code'); }),
		p && dl([['Pairing code', h('b', {}, p.code)], ['Coordinator', p.coordinatorAddress], ['Expires', when(p.expiresAt)]]),
		table(['Name', 'Role', 'Connection', 'Registration', 'System', 'CPU / memory', 'GPU', 'AI', 'Folders', 'Active', 'Last status', ''],
			[row(machines.coordinator, false), ...machines.workers.map(m => row(m, true))]));
}

async function Folders() {
	const data = await get('/api/shared-folders');
	const path = id => '/api/shared-folders/' + id;
	return [box('Machines', table(['Name', 'Role', 'Connection', 'Folders'], data.machines.map(m => [m.name, m.role, m.connectionState, m.folderCount]))),
		box('Shared folders', table(['Folder', 'Machine', 'Connection', 'Approval', 'State', 'Proxy', 'AI', 'Access', 'Files', 'Size', 'Added', ''],
			data.folders.map(f => [h('b', {}, f.name), f.machineName + ' (' + f.machineRole + ')', f.connectionState, f.approvalState, f.state,
				f.proxyState ?? '–', f.aiState ?? '–', f.accessState ?? '–', f.fileCount ?? '–', bytes(f.totalSizeBytes), when(f.createdAt),
				[f.approvalState !== 'Approved' && button('Approve', () => api('POST', path(f.id) + '/approve').then(() => 'Folder approved.')),
					f.approvalState === 'Pending' && button('Reject', () => api('POST', path(f.id) + '/reject').then(() => 'Folder rejected.')),
					button('Impact', async () => describe('would be affected.', await get(path(f.id) + '/removal-impact')), false),
					button('Remove', async () => {
						const impact = await get(path(f.id) + '/removal-impact');
						if (!confirm('Remove ' + f.name + '? ' + describe('are affected.', impact))) return;
						await api('DELETE', path(f.id));
						return 'Folder removed.';
					})]])))];
}

async function Team() {
	const [members, data] = await Promise.all([get('/api/team-members'), get('/api/shared-folders')]);
	const folderName = id => data.folders.find(f => f.id === id)?.name ?? id;
	const open = members.find(m => m.id === view.openMember);
	const path = open && '/api/team-members/' + open.id;
	return [box('Team members', table(['Username', 'Name', 'Email', 'Role', 'Status', 'Access', 'Folders', 'Files', 'Last activity', ''],
		members.map(m => [h('b', {}, m.username), m.displayName, m.email ?? '–', m.role, m.status, m.currentAccess, m.folderIds.map(folderName).join(', ') || '–',
			m.workspaceFileCount, when(m.lastActivityUtc), button('Edit', () => { view.openMember = m.id; })]))),
		open && box('Edit ' + open.username,
			form([['displayName', 'Display name', 'text', open.displayName]], 'Rename', v => api('PUT', path + '/display-name', v).then(() => 'Renamed.')),
			form([['role', 'Role', 'select', open.role, ['Admin', 'Editor']]], 'Change role', v => api('PUT', path + '/role', v).then(() => 'Role changed.')),
			form([['password', 'New password', 'password']], 'Set password', v => api('PUT', path + '/password', v).then(() => 'Password set.')),
			h('form', { onsubmit: act(ev => api('PUT', path + '/folders', { folderIds: new FormData(ev.target).getAll('folder') }).then(() => 'Folders saved.')) },
				'Folders:', data.folders.filter(f => f.approvalState === 'Approved' || open.folderIds.includes(f.id)).map(f =>
					h('label', {}, h('input', { type: 'checkbox', name: 'folder', value: f.id, checked: open.folderIds.includes(f.id) }), f.name + ' (' + f.machineName + ')')),
				h('button', {}, 'Save folders')),
			button('Remove member', async () => {
				const impact = await get(path + '/removal-impact');
				if (!confirm('Remove ' + open.username + '? ' + (impact.buckets.map(b => b.count + ' ' + b.disposition).join(', ') || 'Nothing else is affected.'))) return;
				await api('DELETE', path);
				view.openMember = null;
				return 'Member removed.';
			}),
			button('Close', () => { view.openMember = null; })),
		box('Add member', form([['displayName', 'Display name'], ['username', 'Username'], ['email', 'Email', 'email'], ['role', 'Role', 'select', 'Editor', ['Editor', 'Admin']],
			['password', 'Password', 'password']], 'Add', v => api('POST', '/api/team-members', v).then(m => 'Added ' + m.username + '.')))];
}

async function Settings() {
	const [storage, network, logs, about] = await Promise.all([get('/api/settings/storage'), get('/api/admin/network'), get('/api/settings/logs'), get('/api/about')]);
	return [box('Storage', dl([['Proxy storage', storage.proxyStoragePath], ['Workspaces', storage.workspaceStoragePath], ['Proxies use', bytes(storage.usedBytes)]]),
		form([['resolution', 'Proxy resolution', 'select', storage.proxyResolution, storage.proxyResolutions]], 'Save', v => api('PUT', '/api/settings/storage', v).then(() => 'Storage saved.'))),
		box('Network', dl([['Worker address', network.coordinatorAddress], ['Admin web', network.adminWebAddress], ['Certificate SHA-256', network.certificateFingerprint]])),
		box('Logs', dl([['Logging', logs.enabled ? 'On' : 'Off'], ['Files', logs.fileCount], ['Size', bytes(logs.totalBytes)], ['Last entry', when(logs.lastActivityUtc)],
			['Kept for', logs.retentionDays + ' days'], ['Largest file', bytes(logs.maximumFileBytes)]]),
			button('Download logs', async () => {
				const res = await fetch('/api/settings/logs/download', { headers: { Authorization: 'Bearer ' + token } });
				if (!res.ok) throw new Error('Download failed: ' + res.status);
				const name = /filename="?([^";]+)/.exec(res.headers.get('content-disposition') || '')?.[1] || 'nexus-logs.zip';
				const link = h('a', { href: URL.createObjectURL(await res.blob()), download: name });
				link.click();
				URL.revokeObjectURL(link.href);
				return 'Downloaded ' + name + '.';
			}, false),
			button('Clear logs', async () => {
				if (!confirm('Delete all diagnostic log files?')) return;
				await api('DELETE', '/api/settings/logs');
				return 'Logs cleared.';
			})),
		box('About', dl([['Product', about.name + ' ' + about.component], ['Version', about.version], ['Build', about.buildIdentifier]]))];
}

async function Account() {
	return [box('Account', dl([['Username', me.loginName], ['Name', me.displayName], ['Email', me.email], ['Role', me.role]])),
		box('Change password', form([['currentPassword', 'Current password', 'password'], ['newPassword', 'New password', 'password']], 'Change password',
			v => api('PUT', '/api/auth/password', v).then(() => 'Password changed.'))),
		box('Change username', form([['username', 'New username', 'text', me.loginName], ['currentPassword', 'Current password', 'password']], 'Change username',
			async v => { const r = await api('PUT', '/api/auth/username', v); me = { ...me, loginName: r.loginName }; return 'Username changed.'; }))];
}

start();
