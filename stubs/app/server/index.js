// Stand-in for the dashboard server that the launcher starts with node; the real server is another
// program that this repo does not hold. It listens on localhost port 38080, prints one line once it
// listens, answers every request with a plain page and runs until it is ended.
const http = require('http');

const server = http.createServer((req, res) => {
    res.writeHead(200, { 'Content-Type': 'text/plain' });
    res.end('Stand-in dashboard server: ' + req.url + '\n');
});

server.listen(38080, 'localhost', () => {
    console.log('Server listening on localhost:38080');
});
