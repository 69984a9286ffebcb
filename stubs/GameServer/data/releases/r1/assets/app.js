// Sample release code: the page's own update check reads /assets/client-refresh.json.
fetch('/assets/client-refresh.json').then(function (r) { return r.json(); }).then(function (s) { console.log('release', s.release, s.code); });
