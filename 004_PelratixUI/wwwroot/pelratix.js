// window.pelratix: the browser's side of the Pelratix UI, a classic script the host page loads before Blazor.
// .NET calls these as "pelratix.x.y"; `owner` is a DotNetObjectReference that is called back by method name.
(() => {
    'use strict';

    const call = (owner, name, ...args) => owner?.invokeMethodAsync(name, ...args).catch(() => { });
    const fromBase64 = text => Uint8Array.from(atob(text), c => c.charCodeAt(0));
    const stopAll = stream => stream?.getTracks().forEach(track => track.stop());

    // --- Levels: how loud a stream is, 0 to 1, reported on change. ---
    let audio;
    const meter = (stream, report) => {
        audio ??= new AudioContext();
        audio.resume().catch(() => { });
        const source = audio.createMediaStreamSource(stream), analyser = audio.createAnalyser();
        analyser.fftSize = 512;
        source.connect(analyser);
        const samples = new Float32Array(analyser.fftSize);
        let last = -1;
        const timer = setInterval(() => {
            analyser.getFloatTimeDomainData(samples);
            let sum = 0;
            for (const sample of samples)
                sum += sample * sample;
            const level = Math.min(1, Math.sqrt(sum / samples.length) * 4);
            if (Math.abs(level - last) >= 0.02)
                report(last = level);
        }, 150);
        return () => { clearInterval(timer); source.disconnect(); };
    };

    // --- WebRTC, shared by the 1:1 call and the group mesh. ---
    const media = async (hasVideo, microphone) => {
        if (!window.RTCPeerConnection || !navigator.mediaDevices?.getUserMedia)
            throw new Error('This browser cannot make calls.');
        return navigator.mediaDevices.getUserMedia({ audio: microphone ? { deviceId: microphone } : true, video: hasVideo && { facingMode: 'user' } });
    };

    // A peer connection whose candidates wait for the remote description, and whose received tracks gather in
    // one stream. Candidates cross as JSON, descriptions as plain SDP.
    const connect = (servers, isRelayOnly, onCandidate, onState, onTrack) => {
        const pc = new RTCPeerConnection({
            iceServers: (servers ?? []).map(({ urls, username, credential }) =>
                Object.assign({ urls }, username && { username }, credential && { credential })),
            iceTransportPolicy: isRelayOnly ? 'relay' : 'all'
        });
        const peer = { pc, remote: new MediaStream(), waiting: [] };
        pc.onicecandidate = e => e.candidate && onCandidate(JSON.stringify(e.candidate));
        pc.onconnectionstatechange = () => onState(pc.connectionState);
        pc.ontrack = e => { peer.remote.addTrack(e.track); onTrack?.(e.track); };
        return peer;
    };
    const candidate = async (peer, text) => {
        if (!peer.pc.remoteDescription)
            return peer.waiting.push(text);
        await peer.pc.addIceCandidate(JSON.parse(text)).catch(() => { });
    };
    const described = async (peer, type, sdp) => {
        await peer.pc.setRemoteDescription({ type, sdp });
        for (const text of peer.waiting.splice(0))
            await candidate(peer, text);
    };
    // The offerer always carries an audio and a video line, so a camera added later needs no new negotiation.
    const offer = async (peer, local) => {
        for (const kind of ['audio', 'video'])
            peer.pc.addTransceiver(local.getTracks().find(track => track.kind === kind) ?? kind, { direction: 'sendrecv', streams: [local] });
        await peer.pc.setLocalDescription(await peer.pc.createOffer());
        return peer.pc.localDescription.sdp;
    };
    const answer = async (peer, local, sdp) => {
        await peer.pc.setRemoteDescription({ type: 'offer', sdp });
        for (const transceiver of peer.pc.getTransceivers()) {
            const track = local.getTracks().find(t => t.kind === transceiver.receiver.track.kind);
            transceiver.direction = 'sendrecv';
            if (track) {
                await transceiver.sender.replaceTrack(track);
                transceiver.sender.setStreams?.(local);
            }
        }
        await peer.pc.setLocalDescription(await peer.pc.createAnswer());
        for (const text of peer.waiting.splice(0))
            await candidate(peer, text);
        return peer.pc.localDescription.sdp;
    };
    const show = (element, stream, isMuted) => {
        if (!element)
            return;
        if (element.srcObject !== stream)
            element.srcObject = stream;
        element.muted = isMuted;
        element.play?.().catch(() => { });
    };
    const sender = (pc, kind) => pc?.getTransceivers().find(t => t.receiver.track.kind === kind)?.sender;

    // The 1:1 call. A negotiated data channel tells the other side whether this camera is on (OnPeerVideo).
    const rtc = { owner: null, peer: null, local: null, channel: null, unmeter: null, facing: 'user', microphone: null, speaker: null };
    const camera = () => rtc.local?.getVideoTracks()[0];
    const tell = () => rtc.channel?.readyState === 'open' && rtc.channel.send(JSON.stringify({ video: !!camera()?.enabled }));
    const swap = async (kind, track) => {
        const old = rtc.local.getTracks().find(t => t.kind === kind);
        if (old) {
            track.enabled = old.enabled;
            rtc.local.removeTrack(old);
            old.stop();
        }
        rtc.local.addTrack(track);
        await sender(rtc.peer?.pc, kind)?.replaceTrack(track);
        if (kind === 'audio') {
            rtc.unmeter?.();
            rtc.unmeter = meter(rtc.local, level => call(rtc.owner, 'OnLevel', level));
        }
    };

    // The group mesh: one connection per participant, the same local stream sent to all. Candidates that come
    // before their participant's connection wait in `early`.
    const mesh = { owner: null, servers: [], isRelayOnly: false, local: null, peers: new Map(), early: new Map() };
    const linkPeer = participant => {
        const early = mesh.early.get(participant) ?? [];
        unlinkPeer(participant);
        const peer = connect(mesh.servers, mesh.isRelayOnly,
            c => call(mesh.owner, 'OnMeshCandidate', participant, c),
            state => call(mesh.owner, 'OnMeshState', participant, state),
            track => {
                if (track.kind !== 'audio' || peer.unmeter)
                    return;
                // A remote stream reaches Web Audio only while a media element holds it too.
                peer.sink = Object.assign(new Audio(), { muted: true, srcObject: peer.remote });
                peer.sink.play().catch(() => { });
                peer.unmeter = meter(new MediaStream([track]), level => call(mesh.owner, 'OnMeshLevel', participant, level));
            });
        peer.waiting.push(...early);
        mesh.peers.set(participant, peer);
        // A tile drawn before its connection was made gets the picture now.
        show(document.getElementById('mesh-' + participant), peer.remote, false);
        return peer;
    };
    const unlinkPeer = participant => {
        const peer = mesh.peers.get(participant);
        mesh.peers.delete(participant);
        mesh.early.delete(participant);
        if (!peer)
            return;
        peer.unmeter?.();
        peer.pc.close();
        if (peer.sink)
            peer.sink.srcObject = null;
    };

    // --- Sounds: cached by name, the bytes arriving only with a name's first use. ---
    const sounds = new Map();
    let ringing = null;
    const sound = (name, wav) => {
        if (wav) {
            URL.revokeObjectURL(sounds.get(name));
            sounds.set(name, URL.createObjectURL(new Blob([fromBase64(wav)], { type: 'audio/wav' })));
        }
        return sounds.has(name) ? new Audio(sounds.get(name)) : null;
    };

    // --- Voice notes: one clip playing, one recording at a time. ---
    const voice = { clip: null, url: null, rate: 1, recorder: null, chunks: null, started: 0 };
    const endRecording = () => {
        const recorder = voice.recorder;
        voice.recorder = null;
        if (recorder?.state === 'recording')
            recorder.stop();
        stopAll(recorder?.stream);
    };

    // --- The shelf: files shared into the app, kept until a chat takes them. ---
    let shelf = [];

    // --- Scanning: the camera into a video element, read by BarcodeDetector. ---
    const scan = { stream: null, timer: 0 };

    let phone = null, scheme = null, locker = null;

    window.pelratix = {
        async copy(text) {
            try {
                await navigator.clipboard.writeText(text ?? '');
            } catch {
                const field = Object.assign(document.createElement('textarea'), { value: text ?? '' });
                document.body.append(field);
                field.select();
                document.execCommand('copy');
                field.remove();
            }
        },

        async share(text) {
            if (!navigator.share)
                return window.pelratix.copy(text);
            await navigator.share({ text }).catch(() => { });
        },

        reload: () => location.reload(),

        deviceName() {
            const agent = navigator.userAgent;
            const pick = pairs => pairs.find(([mark]) => agent.includes(mark))?.[1];
            const system = pick([['iPhone', 'iPhone'], ['iPad', 'iPad'], ['Android', 'Android'], ['Windows', 'Windows'],
                ['Mac OS X', 'Mac'], ['CrOS', 'ChromeOS'], ['Linux', 'Linux']]) ?? 'device';
            const browser = pick([['Edg/', 'Edge'], ['OPR/', 'Opera'], ['Firefox/', 'Firefox'], ['Chrome/', 'Chrome'],
                ['Safari/', 'Safari']]) ?? 'Browser';
            return `${browser} on ${system}`;
        },

        dismissKeyboard: () => document.activeElement?.blur?.(),

        // The application put away (hidden) starts the wait before the session locks; back in view, or a new page, ends it.
        lockKeys(owner) {
            if (!locker)
                document.addEventListener('visibilitychange', () =>
                    call(locker, document.visibilityState === 'hidden' ? 'Leave' : 'Return'));
            locker = owner;
            if (document.visibilityState === 'visible')
                call(locker, 'Return');
        },

        phone: {
            watch(owner) {
                phone ??= matchMedia('(max-width: 767px)');
                phone.onchange = () => call(owner, 'OnPhoneChanged', phone.matches);
                return phone.matches;
            }
        },

        looks: {
            // Theme "automatic" follows the system; the palette is the accent's hue (1000: awaiting a temporary account).
            apply(theme, palette, hideChatBackground) {
                const root = document.documentElement;
                scheme ??= matchMedia('(prefers-color-scheme: dark)');
                const paint = () => {
                    root.dataset.theme = theme === 'automatic' ? (scheme.matches ? 'dark' : 'light') : theme;
                };
                scheme.onchange = paint;
                paint();
                root.dataset.palette = palette;
                root.style.setProperty('--hue', palette);
                root.toggleAttribute('data-plain-chat', hideChatBackground);
            }
        },

        shelf: {
            // Each file's stream is read here and now: .NET disposes of it once this returns.
            async put(files) {
                for (const { name, mediaType, data } of files)
                    shelf.push(new File([await data.arrayBuffer()], name, { type: mediaType }));
            },
            has: () => shelf.length > 0,
            peek: () => shelf.length === 0 ? null : {
                count: shelf.length,
                shown: shelf.slice(0, 3).map(file => ({
                    url: file.type.startsWith('image/') ? URL.createObjectURL(file) : null,
                    isVideo: file.type.startsWith('video/')
                }))
            },
            clear() { shelf = []; },
            release: urls => (urls ?? []).forEach(url => url && URL.revokeObjectURL(url)),
            // For the chat page that takes the files over.
            take() {
                const taken = shelf;
                shelf = [];
                return taken;
            }
        },

        circle: {
            async toggle(video) {
                if (!video.paused) {
                    video.pause();
                    return false;
                }
                await video.play();
                return true;
            }
        },

        photo: {
            url: (bytes, mediaType) => URL.createObjectURL(new Blob([bytes], { type: mediaType })),
            revoke: url => URL.revokeObjectURL(url),
            save(url, name, mediaType) {
                const link = Object.assign(document.createElement('a'), { href: url, download: name, type: mediaType });
                document.body.append(link);
                link.click();
                link.remove();
            },
            // A JPEG no larger than `side` on either edge; throws when the image cannot be decoded.
            async reencode(bytes, mediaType, side) {
                const image = await createImageBitmap(new Blob([bytes], { type: mediaType }));
                const scale = Math.min(1, side / Math.max(image.width, image.height));
                const canvas = Object.assign(document.createElement('canvas'),
                    { width: Math.round(image.width * scale), height: Math.round(image.height * scale) });
                const context = canvas.getContext('2d');
                context.fillStyle = '#fff';
                context.fillRect(0, 0, canvas.width, canvas.height);
                context.drawImage(image, 0, 0, canvas.width, canvas.height);
                image.close();
                const jpeg = await new Promise(resolve => canvas.toBlob(resolve, 'image/jpeg', 0.85));
                if (!jpeg)
                    throw new Error('The photo could not be redrawn.');
                return jpeg;
            }
        },

        voice: {
            async play(data, mediaType) {
                window.pelratix.voice.pause();
                if (voice.url)
                    URL.revokeObjectURL(voice.url);
                voice.url = URL.createObjectURL(new Blob([fromBase64(data)], { type: mediaType }));
                voice.clip = new Audio(voice.url);
                voice.clip.playbackRate = voice.rate;
                await voice.clip.play();
            },
            pause: () => voice.clip?.pause(),
            async resume() {
                if (!voice.clip || voice.clip.ended)
                    return false;
                try {
                    await voice.clip.play();
                    return true;
                } catch {
                    return false;
                }
            },
            rate(rate) {
                voice.rate = rate;
                if (voice.clip)
                    voice.clip.playbackRate = rate;
            },
            position: () => voice.clip && {
                at: voice.clip.currentTime,
                length: isFinite(voice.clip.duration) ? voice.clip.duration : 0,
                isPlaying: !voice.clip.paused && !voice.clip.ended
            },
            // Throws when the microphone is refused. AAC in MP4 first: Opus and WebM are cut short on Apple devices.
            async start() {
                endRecording();
                const mimeType = ['audio/mp4;codecs=mp4a.40.2', 'audio/mp4', 'audio/webm;codecs=opus', 'audio/ogg;codecs=opus',
                    'audio/webm'].find(type => MediaRecorder.isTypeSupported(type)) ?? '';
                const stream = await navigator.mediaDevices.getUserMedia({ audio: true });
                const recorder = voice.recorder = new MediaRecorder(stream, { mimeType });
                const chunks = voice.chunks = [];
                recorder.ondataavailable = e => e.data.size && chunks.push(e.data);
                recorder.start();
                voice.started = performance.now();
            },
            async stop() {
                const recorder = voice.recorder, chunks = voice.chunks;
                if (!recorder)
                    return null;
                voice.recorder = null;
                const milliseconds = performance.now() - voice.started;
                if (recorder.state !== 'inactive') {
                    const stopped = new Promise(resolve => recorder.onstop = resolve);
                    recorder.stop();
                    await stopped;
                }
                stopAll(recorder.stream);
                const mediaType = recorder.mimeType || chunks[0]?.type || 'audio/webm';
                const blob = new Blob(chunks, { type: mediaType });
                // The clip as a stream: an answer over a server circuit is too small to carry it whole.
                return blob.size ? { data: DotNet.createJSStreamReference(blob), mediaType, milliseconds } : null;
            },
            cancel: endRecording
        },

        sound: {
            play(name, wav) {
                sound(name, wav)?.play().catch(() => { });
            },
            ring(name, wav) {
                window.pelratix.sound.hush();
                ringing = sound(name, wav);
                if (ringing) {
                    ringing.loop = true;
                    ringing.play().catch(() => { });
                }
            },
            hush() {
                ringing?.pause();
                ringing = null;
            }
        },

        scan: {
            // Throws when there is no decoder or the camera is refused; each reading goes to OnScanned, after which
            // scanning pauses until started again.
            async start(owner, videoId) {
                if (!('BarcodeDetector' in window))
                    throw new Error('This browser cannot read QR codes (no BarcodeDetector).');
                const detector = new BarcodeDetector({ formats: ['qr_code'] });
                clearInterval(scan.timer);
                if (!scan.stream?.active)
                    scan.stream = await navigator.mediaDevices.getUserMedia({ video: { facingMode: 'environment' } });
                const video = document.getElementById(videoId);
                show(video, scan.stream, true);
                let busy = false;
                scan.timer = setInterval(async () => {
                    if (busy || !video || video.readyState < 2)
                        return;
                    busy = true;
                    try {
                        const [code] = await detector.detect(video);
                        if (code?.rawValue && scan.timer) {
                            clearInterval(scan.timer);
                            scan.timer = 0;
                            call(owner, 'OnScanned', code.rawValue);
                        }
                    } catch { } finally { busy = false; }
                }, 250);
            },
            stop() {
                clearInterval(scan.timer);
                scan.timer = 0;
                stopAll(scan.stream);
                scan.stream = null;
            }
        },

        rtc: {
            // Throws without a microphone (or camera, when asked for) or WebRTC.
            async open(owner, servers, isRelayOnly, hasVideo) {
                await window.pelratix.rtc.close();
                rtc.owner = owner;
                rtc.facing = 'user';
                rtc.local = await media(hasVideo, rtc.microphone);
                rtc.peer = connect(servers, isRelayOnly, c => call(owner, 'OnCandidate', c), state => call(owner, 'OnState', state));
                rtc.channel = rtc.peer.pc.createDataChannel('state', { negotiated: true, id: 0 });
                rtc.channel.onopen = tell;
                rtc.channel.onmessage = e => call(owner, 'OnPeerVideo', !!JSON.parse(e.data).video);
                rtc.unmeter = meter(rtc.local, level => call(owner, 'OnLevel', level));
            },
            offer: () => offer(rtc.peer, rtc.local),
            answer: sdp => answer(rtc.peer, rtc.local, sdp),
            accept: sdp => described(rtc.peer, 'answer', sdp),
            candidate: text => rtc.peer && candidate(rtc.peer, text),
            mute(isMuted) {
                rtc.local?.getAudioTracks().forEach(track => track.enabled = !isMuted);
            },
            camera(isOn) {
                const track = camera();
                if (track)
                    track.enabled = isOn;
                tell();
            },
            async flip() {
                if (!camera())
                    return;
                rtc.facing = rtc.facing === 'user' ? 'environment' : 'user';
                const stream = await navigator.mediaDevices.getUserMedia({ video: { facingMode: rtc.facing } });
                await swap('video', stream.getVideoTracks()[0]);
                window.pelratix.rtc.attach();
            },
            // The camera into the video line every call carries; false when there is no camera to be had.
            async addCamera() {
                if (camera())
                    return true;
                if (!rtc.local)
                    return false;
                try {
                    const stream = await navigator.mediaDevices.getUserMedia({ video: { facingMode: rtc.facing } });
                    await swap('video', stream.getVideoTracks()[0]);
                    tell();
                    window.pelratix.rtc.attach();
                    return true;
                } catch {
                    return false;
                }
            },
            attach() {
                const remote = document.getElementById('remote-media');
                if (rtc.peer)
                    show(remote, rtc.peer.remote, false);
                if (rtc.speaker)
                    remote?.setSinkId?.(rtc.speaker).catch(() => { });
                if (rtc.local)
                    show(document.getElementById('local-media'), rtc.local, true);
            },
            async close() {
                rtc.unmeter?.();
                rtc.unmeter = null;
                rtc.channel?.close();
                rtc.peer?.pc.close();
                stopAll(rtc.local);
                rtc.peer = rtc.local = rtc.channel = rtc.owner = null;
            },
            async devices() {
                const all = await navigator.mediaDevices.enumerateDevices();
                const of = kind => all.filter(device => device.kind === kind)
                    .map((device, i) => ({ id: device.deviceId, label: device.label || `${kind === 'audioinput' ? 'Microphone' : 'Speaker'} ${i + 1}` }));
                return {
                    microphones: of('audioinput'),
                    speakers: of('audiooutput'),
                    microphone: rtc.microphone ?? rtc.local?.getAudioTracks()[0]?.getSettings().deviceId ?? null,
                    speaker: rtc.speaker
                };
            },
            // A device that cannot be switched to leaves the one in use.
            async useMicrophone(id) {
                rtc.microphone = id;
                if (rtc.local)
                    await navigator.mediaDevices.getUserMedia({ audio: { deviceId: { exact: id } } })
                        .then(stream => swap('audio', stream.getAudioTracks()[0]), () => { });
            },
            async useSpeaker(id) {
                rtc.speaker = id;
                await document.getElementById('remote-media')?.setSinkId?.(id).catch(() => { });
            }
        },

        mesh: {
            async open(owner, servers, isRelayOnly, hasVideo) {
                window.pelratix.mesh.close();
                Object.assign(mesh, { owner, servers, isRelayOnly });
                mesh.local = await media(hasVideo);
            },
            // A new connection to the participant; the offer when this end initiates, else null to await theirs.
            async link(participant, initiates) {
                const peer = linkPeer(participant);
                return initiates ? offer(peer, mesh.local) : null;
            },
            answer: (participant, sdp) => answer(mesh.peers.get(participant) ?? linkPeer(participant), mesh.local, sdp),
            async accept(participant, sdp) {
                const peer = mesh.peers.get(participant);
                if (peer)
                    await described(peer, 'answer', sdp);
            },
            async candidate(participant, text) {
                const peer = mesh.peers.get(participant);
                if (peer)
                    return candidate(peer, text);
                mesh.early.set(participant, [...(mesh.early.get(participant) ?? []), text]);
            },
            unlink: unlinkPeer,
            mute(isMuted) {
                mesh.local?.getAudioTracks().forEach(track => track.enabled = !isMuted);
            },
            camera(isOn) {
                mesh.local?.getVideoTracks().forEach(track => track.enabled = isOn);
            },
            attach() {
                for (const [participant, peer] of mesh.peers)
                    show(document.getElementById('mesh-' + participant), peer.remote, false);
                if (mesh.local)
                    show(document.getElementById('mesh-local'), mesh.local, true);
            },
            close() {
                [...mesh.peers.keys()].forEach(unlinkPeer);
                mesh.early.clear();
                stopAll(mesh.local);
                mesh.local = mesh.owner = null;
            }
        }
    };
})();
