// The conversation page: keeps the feed at its newest line, shows a found line, and hands files dropped, pasted or
// shared onto the page to .NET through the page's file input (input[data-attach]), as if they had been picked.
// A video over the size limit is first re-recorded smaller (VideoStarted, VideoProgress, VideoEnded); one that cannot
// be read is handed on as a file (VideoAsFile), one too long is refused (VideoTooLong).
const MOST = 10;                         // AttachMenu.MaxFiles
const LIMIT = 16 * 1024 * 1024;          // ChatPage.MaxFileSize
const FLOOR = 400_000;                   // the lowest bit rate still worth watching
const AUDIO = 64_000;
const LONGEST = Math.floor(LIMIT * 8 * 0.9 / (FLOOR + AUDIO));
const NEAR = 80;
const VIDEO = /\.(mp4|m4v|mov|3gp|webm|mkv)$/i;

export function follow(feed, page, owner) {
    const call = (name, ...args) => owner.invokeMethodAsync(name, ...args).catch(() => { });
    let atEnd = true, passing = false, queue = Promise.resolve(), preparing = null;

    const scrolled = () => { atEnd = feed.scrollHeight - feed.scrollTop - feed.clientHeight < NEAR; };

    const input = () => [...page.querySelectorAll('input[type=file][data-attach]')].pop()
        ?? [...document.querySelectorAll('input[type=file][data-attach]')].pop();

    // Into the input, and the change event InputFile listens for.
    const deliver = files => {
        const target = input();
        if (!target || !files.length)
            return;
        const list = new DataTransfer();
        files.forEach(file => list.items.add(file));
        target.files = list.files;
        passing = true;
        try { target.dispatchEvent(new Event('change', { bubbles: true })); }
        finally { passing = false; }
    };

    const isVideo = file => file.type.startsWith('video/') || VIDEO.test(file.name);

    const hand = files => {
        deliver(files.filter(file => !isVideo(file)));
        files.filter(isVideo).forEach(video => { queue = queue.then(() => prepare(video)); });
    };

    const prepare = async file => {
        if (file.size <= LIMIT)
            return deliver([file]);
        const url = URL.createObjectURL(file);
        const video = Object.assign(document.createElement('video'), { muted: true, playsInline: true, preload: 'auto', src: url });
        try {
            const loaded = await new Promise(done => {
                video.onloadeddata = () => done(true);
                video.onerror = () => done(false);
            });
            const capture = video.captureStream?.bind(video) ?? video.mozCaptureStream?.bind(video);
            if (!loaded || !capture || !window.MediaRecorder || !isFinite(video.duration)) {
                call('VideoAsFile');
                return deliver([file]);
            }
            if (video.duration > LONGEST)
                return call('VideoTooLong', LONGEST);

            const canvas = document.createElement('canvas');
            const scale = Math.min(1, 240 / Math.max(video.videoWidth, video.videoHeight, 1));
            canvas.width = video.videoWidth * scale;
            canvas.height = video.videoHeight * scale;
            canvas.getContext('2d').drawImage(video, 0, 0, canvas.width, canvas.height);
            call('VideoStarted', canvas.toDataURL('image/jpeg', 0.7), video.duration);

            const type = ['video/mp4', 'video/webm;codecs=vp8,opus', 'video/webm'].find(t => MediaRecorder.isTypeSupported(t)) ?? '';
            const recorder = new MediaRecorder(capture(), {
                mimeType: type,
                audioBitsPerSecond: AUDIO,
                videoBitsPerSecond: Math.min(2_500_000, Math.floor(LIMIT * 8 * 0.9 / video.duration) - AUDIO)
            });
            const chunks = [];
            let percent = 0;
            recorder.ondataavailable = e => chunks.push(e.data);
            video.ontimeupdate = () => {
                const now = Math.floor(video.currentTime / video.duration * 100);
                if (now !== percent)
                    call('VideoProgress', percent = now);
            };
            const done = new Promise((resolve, reject) => {
                recorder.onstop = resolve;
                recorder.onerror = e => reject(e.error);
                video.onended = () => recorder.state !== 'inactive' && recorder.stop();
                video.onerror = () => reject(video.error);
            });
            const job = preparing = {
                cancel() {
                    job.isCancelled = true;
                    video.pause();
                    if (recorder.state !== 'inactive')
                        recorder.stop();
                }
            };
            recorder.start(1000);
            await video.play();
            await done;
            call('VideoEnded');
            if (!job.isCancelled) {
                const kind = (recorder.mimeType || type).split(';')[0] || 'video/webm';
                const name = file.name.replace(/\.[^.]*$/, '') + (kind === 'video/mp4' ? '.mp4' : '.webm');
                deliver([new File(chunks, name, { type: kind })]);
            }
        } catch {
            call('VideoEnded');
            call('VideoFailed');
        } finally {
            preparing = null;
            video.removeAttribute('src');
            URL.revokeObjectURL(url);
        }
    };

    // A pick through the menu that carries a video goes through the preparation first.
    const picked = e => {
        const target = e.target;
        if (passing || !target.matches?.('input[type=file][data-attach]'))
            return;
        const files = [...target.files];
        if (!files.some(file => isVideo(file) && file.size > LIMIT))
            return;
        e.stopImmediatePropagation();
        hand(files);
    };
    const pasted = e => {
        const files = [...(e.clipboardData?.files ?? [])];
        if (!files.length)
            return;
        e.preventDefault();
        hand(files);
    };
    const over = e => {
        if (e.dataTransfer?.types.includes('Files'))
            e.preventDefault();
    };
    const dropped = e => {
        const files = [...(e.dataTransfer?.files ?? [])];
        if (!files.length)
            return;
        e.preventDefault();
        if (files.length > MOST)
            return call('TooManyDropped', MOST);
        hand(files);
    };

    const on = [['change', picked, true], ['paste', pasted], ['dragover', over], ['drop', dropped]];
    on.forEach(([name, fn, capture]) => page.addEventListener(name, fn, capture));
    feed.addEventListener('scroll', scrolled, { passive: true });

    return {
        toEnd(force) {
            if (force || atEnd) {
                feed.scrollTop = feed.scrollHeight;
                atEnd = true;
            }
        },
        show(id) {
            feed.querySelector(`[data-message="${CSS.escape(id)}"]`)?.scrollIntoView({ block: 'center' });
        },
        takeShared() {
            const files = window.pelratix?.shelf.take() ?? [];
            if (files.length)
                hand(files);
        },
        cancelVideo() {
            preparing?.cancel();
        },
        dispose() {
            preparing?.cancel();
            on.forEach(([name, fn, capture]) => page.removeEventListener(name, fn, capture));
            feed.removeEventListener('scroll', scrolled);
        }
    };
}
