// The composer's field: the textarea stays the input, and the div behind it ("shown") draws the same text with its
// marks styled. Each piece is a span whose classes follow MarkStyle's flags (Bold 1, Italic 2, Struck 4, Code 8,
// Quote 16); 32 is a mark character itself. The selection is reported to .NET (Select) with the point, relative to
// the composer's row, where the formatting bar should stand.
const FLAGS = [[1, 'bold'], [2, 'italic'], [4, 'struck'], [8, 'code'], [16, 'quote'], [32, 'mark']];

export function mark(field, shown, row, owner) {
    let last = '';

    // Where a text offset falls among the shown spans.
    const locate = offset => {
        const walker = document.createTreeWalker(shown, NodeFilter.SHOW_TEXT);
        let node = null;
        while ((node = walker.nextNode())) {
            if (offset <= node.length)
                return [node, offset];
            offset -= node.length;
        }
        return [shown, shown.childNodes.length];
    };

    const selected = () => {
        if (document.activeElement !== field)
            return;
        const start = field.selectionStart, end = field.selectionEnd;
        const range = document.createRange();
        range.setStart(...locate(start));
        range.setEnd(...locate(end));
        const box = range.getBoundingClientRect(), origin = row.getBoundingClientRect();
        const x = Math.round(box.left + box.width / 2 - origin.left), y = Math.round(box.top - origin.top);
        const now = [start, end, x, y].join();
        if (now === last)
            return;
        last = now;
        owner.invokeMethodAsync('Select', start, end, x, y).catch(() => { });
    };
    document.addEventListener('selectionchange', selected);
    // Enter sends (.NET's keydown) where the field says so; the line break it would type is kept out.
    const entered = e => { if (e.key === 'Enter' && !e.shiftKey && !e.isComposing && field.dataset.send === 'enter') e.preventDefault(); };
    field.addEventListener('keydown', entered);

    return {
        show(text, ends) {
            const pieces = [];
            for (let i = 0, from = 0; i < ends.length; i += 2) {
                const span = document.createElement('span');
                span.className = FLAGS.filter(([flag]) => ends[i + 1] & flag).map(([, name]) => name).join(' ');
                span.textContent = text.slice(from, ends[i]);
                pieces.push(span);
                from = ends[i];
            }
            const covered = ends.length ? ends[ends.length - 2] : 0;
            // The rest unstyled, and a last empty line kept tall.
            shown.replaceChildren(...pieces, text.slice(covered) + '\u200b');
        },
        selection: () => [field.selectionStart, field.selectionEnd, field.value.length],
        replace(from, to, text, selectionStart, selectionEnd) {
            field.focus();
            field.setSelectionRange(from, to);
            // insertText keeps the edit undoable and fires input itself; the fallback fires it for @bind.
            if (!document.execCommand('insertText', false, text)) {
                field.setRangeText(text, from, to);
                field.dispatchEvent(new Event('input', { bubbles: true }));
            }
            field.setSelectionRange(selectionStart, selectionEnd);
        },
        dispose() {
            document.removeEventListener('selectionchange', selected);
            field.removeEventListener('keydown', entered);
        }
    };
}
