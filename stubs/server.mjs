// Stand-in for the AKAPEN server (server.mjs), which is not in this repository. Node's built-ins only.
// Serves a small page at / and {"instanceId": AKAPEN_INSTANCE_ID} at /api/status on 127.0.0.1:AKAPEN_PORT,
// and exits when the launcher (AKAPEN_PARENT_PID) is gone.
import http from 'node:http';

const port = Number(process.env.AKAPEN_PORT || 8768);
const instanceId = process.env.AKAPEN_INSTANCE_ID;
const parent = Number(process.env.AKAPEN_PARENT_PID);
const page = '<!doctype html>\n<html><head><meta charset="utf-8"><title>AKAPEN</title></head>\n<body><h1>AKAPEN</h1><p>Stand-in server</p></body></html>\n';

http.createServer((request, response) => {
    if (request.method === 'GET' && request.url === '/api/status') {
        response.writeHead(200, { 'Content-Type': 'application/json' });
        response.end(JSON.stringify({ instanceId }));
    } else if (request.method === 'GET' && request.url === '/') {
        response.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
        response.end(page);
    } else {
        response.writeHead(404);
        response.end();
    }
}).listen(port, '127.0.0.1', () => console.log(`AKAPEN server listening on http://127.0.0.1:${port}/`));

if (parent) {
    setInterval(() => {
        try { process.kill(parent, 0); }
        catch (error) { if (error.code === 'ESRCH') process.exit(0); }
    }, 500);
}
