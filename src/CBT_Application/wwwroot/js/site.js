// Script shared by the pages: the class -> subject selects, and posts with the antiforgery token.

function escapeHtml(text) {
    var div = document.createElement('div');
    div.textContent = text == null ? '' : String(text);
    return div.innerHTML;
}

function antiforgeryToken() {
    var input = document.querySelector('input[name="__RequestVerificationToken"]');
    return input ? input.value : '';
}

// POSTs to one of the page's handlers (keeping the page's own query) and returns the JSON answer.
// body: an object sent as JSON, or a URLSearchParams sent as a form.
async function postHandler(handler, body) {
    var url = new URL(location.href);
    url.searchParams.set('handler', handler);
    var headers = { 'RequestVerificationToken': antiforgeryToken() };
    if (!(body instanceof URLSearchParams)) {
        headers['Content-Type'] = 'application/json';
        body = JSON.stringify(body || {});
    }
    var response = await fetch(url, { method: 'POST', headers: headers, body: body });
    return response.json();
}

// A subject select with data-subjects-for="<class select id>" is filled from the page's
// Subjects handler whenever a class is chosen.
document.querySelectorAll('select[data-subjects-for]').forEach(function (subjectSelect) {
    var classSelect = document.getElementById(subjectSelect.dataset.subjectsFor);
    classSelect.addEventListener('change', async function () {
        var subjects = [];
        if (classSelect.value && classSelect.value !== '0') {
            var response = await fetch(location.pathname + '?handler=Subjects&classId=' + encodeURIComponent(classSelect.value));
            subjects = await response.json();
        }
        subjectSelect.innerHTML = '<option value="">-- choose a subject --</option>' + subjects.map(function (s) {
            return '<option value="' + s.id + '">' + escapeHtml(s.name) + '</option>';
        }).join('');
    });
});
