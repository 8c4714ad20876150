// The JS functions the till's pages call.
window.hideSplash = function () { const s = document.getElementById('splash'); if (s) s.remove(); };

window.posInterop = (function () {
    let shortcuts = null;
    const modals = new Map();
    return {
        setBodyClass: (cls, on) => document.body.classList.toggle(cls, on),
        // F1 search, F2 sell/pay, F4 cash drawer.
        bindShortcuts: (ref) => {
            shortcuts = (e) => {
                const key = { F1: 'search', F2: 'pay', F4: 'cash' }[e.key];
                if (key) { e.preventDefault(); ref.invokeMethodAsync('OnShortcut', key); }
            };
            document.addEventListener('keydown', shortcuts);
        },
        unbindShortcuts: () => { if (shortcuts) document.removeEventListener('keydown', shortcuts); shortcuts = null; },
        // Escape and Enter inside an open modal reach the modal.
        bindModal: (el, ref) => {
            const h = (e) => {
                if (e.key === 'Escape') ref.invokeMethodAsync('EscapePressed');
                else if (e.key === 'Enter' && e.target.tagName !== 'TEXTAREA') ref.invokeMethodAsync('EnterPressed');
            };
            modals.set(el, h);
            document.addEventListener('keydown', h);
        },
        unbindModal: (el) => { const h = modals.get(el); if (h) document.removeEventListener('keydown', h); modals.delete(el); },
        focus: (el) => el && el.focus(),
        print: () => window.print(),
        // The receipt text drawn on a white canvas, as a PNG data URL (base64 part only).
        receiptPng: (text) => {
            const lines = text.split('\n'), c = document.createElement('canvas'), g = c.getContext('2d');
            c.width = 420; c.height = 24 + lines.length * 18;
            g.fillStyle = '#fff'; g.fillRect(0, 0, c.width, c.height);
            g.fillStyle = '#000'; g.font = '14px monospace';
            lines.forEach((l, i) => g.fillText(l, 12, 24 + i * 18));
            return c.toDataURL('image/png').split(',')[1];
        }
    };
})();

window.belvaTo = window.belvaTo || {};
window.belvaTo.printReceipt = function () { window.print(); };
