// The JS functions the admin pages call.
(function () {
    // A plain SVG bar chart: one bar per label, the money symbol on the tallest value.
    function barChart(id, labels, values, symbol) {
        const el = document.getElementById(id);
        if (!el) return;
        const max = Math.max(1, ...values), w = 100 / Math.max(1, values.length);
        el.innerHTML = '<svg viewBox="0 0 100 60" preserveAspectRatio="none" style="width:100%;height:220px">' +
            values.map((v, i) => `<rect x="${i * w + w * 0.1}" y="${60 - 55 * v / max}" width="${w * 0.8}" height="${55 * v / max}" fill="var(--mud-palette-primary)"><title>${labels[i]}: ${symbol}${v.toFixed(2)}</title></rect>`).join('') +
            '</svg>';
    }
    window.renderSalesChart = barChart;
    window.renderApexChart = barChart;
    window.destroyChart = function () { document.querySelectorAll('#salesChart').forEach(e => e.innerHTML = ''); };

    // The owner's approval alarm: a repeating two-tone beep until stopped.
    let timer = null, ctx = null;
    function beep() {
        ctx = ctx || new (window.AudioContext || window.webkitAudioContext)();
        [880, 660].forEach((f, i) => {
            const o = ctx.createOscillator(), g = ctx.createGain();
            o.frequency.value = f; g.gain.value = 0.15; o.connect(g); g.connect(ctx.destination);
            o.start(ctx.currentTime + i * 0.2); o.stop(ctx.currentTime + i * 0.2 + 0.18);
        });
    }
    window.ixApprovalSound = {
        start: function () { if (!timer) { beep(); timer = setInterval(beep, 2000); } },
        stop: function () { clearInterval(timer); timer = null; }
    };

    // Prints a receipt's HTML in a hidden frame.
    window.belvaTo = window.belvaTo || {};
    window.belvaTo.printReceipt = function (html) {
        const f = document.createElement('iframe');
        f.style.cssText = 'position:fixed;width:0;height:0;border:0';
        document.body.appendChild(f);
        f.contentDocument.write(html); f.contentDocument.close();
        f.contentWindow.focus(); f.contentWindow.print();
        setTimeout(() => f.remove(), 1000);
    };
})();
