// Posts each action to Studio as {n, action, args} and shows every reply beside its request.
var n = 0, rows = {}, log = $('log');

function row(text) {
  var item = document.createElement('li');
  item.textContent = text;
  return log.appendChild(item);
}

function send(action, args) {
  rows[++n] = row(n + ' ' + action + ' ' + JSON.stringify(args) + ' →');
  window.chrome.webview.postMessage({ n: n, action: action, args: args });
}

window.chrome.webview.addEventListener('message', function (e) {
  var item = rows[e.data.n] || row(e.data.n + ' →');
  item.textContent += ' ' + JSON.stringify(e.data);
});

function $(id) { return document.getElementById(id); }
$('folder').onclick = function () { send('folder', {}); };
$('file').onclick = function () { send('file', {}); };
$('busy').onchange = function () { send('busy', { value: this.checked }); };
$('pin').onchange = function () { send('pin', { on: this.checked }); };
$('capture').onclick = function () { send('capture', {}); };
$('notice').onclick = function () { send('notice', { title: $('title').value, body: $('body').value }); };

$('save').onclick = function () {
  var link = document.createElement('a');
  link.href = URL.createObjectURL(new Blob([log.innerText], { type: 'text/plain' }));
  link.download = 'risposte.txt';
  link.click();
};

$('camera').onclick = function () {
  navigator.mediaDevices.getUserMedia({ video: true }).then(function (stream) {
    stream.getTracks().forEach(function (track) { track.stop(); });
    row('webcam: consentita');
  }, function (error) { row('webcam: ' + error.name); });
};
