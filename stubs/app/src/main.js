// Stand-in for the panel app (app/src/main.js), written only from the launcher's calls.
// `panel --quit-on-stdin-end [--no-open]` serves the panel until its stdin ends;
// `panel [--no-open]` asks the running panel to show its screen.
'use strict';
const http = require('http');

const args = process.argv.slice(2);
const port = Number(process.env.ALRITO_PANEL_PORT || 47615);
const flags = args.filter(a => a !== 'panel' && a !== '--quit-on-stdin-end').join(' ') || '(none)';

if (args[0] !== 'panel') {
    console.error('usage: main.js panel [--quit-on-stdin-end] [--no-open]');
    process.exit(2);
} else if (args.includes('--quit-on-stdin-end')) {
    const server = http.createServer((req, res) => {
        console.log('show screen, flags: ' + decodeURIComponent(req.url.slice(1)));
        res.end('ok');
    });
    server.listen(port, '127.0.0.1', () => {
        console.log('panel at http://127.0.0.1:' + port + '/, flags: ' + flags);
        console.error('관제 화면 준비됨');
        console.log('ALRITO_PANEL_READY');
        if (!args.includes('--no-open')) {
            console.log('opening the panel screen');
        }
    });
    process.stdin.on('end', () => {
        console.log('stdin ended, stopping');
        process.exit(0);
    });
    process.stdin.resume();
} else {
    http.get({ host: '127.0.0.1', port, path: '/' + encodeURIComponent(flags) }, res => {
        res.resume();
        res.on('end', () => process.exit(0));
    }).on('error', e => {
        console.error('no panel answers at port ' + port + ': ' + e.message);
        process.exit(1);
    });
}
