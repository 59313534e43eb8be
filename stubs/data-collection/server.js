// Stand-in for the data-collection service, another program of the larger system. DeviceController
// posts to http://localhost:5003/restart-hosted after a device parameter is saved so that service
// reloads its topics; this stand-in only accepts that post and counts it.
const http = require('http');

let restarts = 0;
http.createServer((req, res) => {
  if (req.method === 'POST' && req.url === '/restart-hosted') {
    restarts++;
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify({ restarted: true, restarts }));
  } else {
    res.writeHead(404);
    res.end();
  }
}).listen(Number(process.env.DATA_COLLECTION_PORT || 5003), '127.0.0.1');
