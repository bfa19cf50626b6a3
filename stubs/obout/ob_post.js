// Client side of the AJAX page stand-in (stubs/obout/Ajax.cs): ob_post.post(control, method, callback) with
// ob_post.AddParam(name, value) before it posts the callback (header OBPostReq) and applies the answer: scripts to
// run before, each script response (with response.content), the result to the callback, the scripts to run after.
var ob_post = {
    params: {},
    AddParam: function (name, value) { ob_post.params[name] = value; },
    post: function (control, method, callback) {
        var form = new URLSearchParams();
        form.append("__OBEvent", control ? control + ":" + method : method);
        for (var name in ob_post.params) form.append("__OBParam_" + name, ob_post.params[name]);
        ob_post.params = {};
        var request = new XMLHttpRequest();
        request.open("POST", document.location.pathname, true);
        request.setRequestHeader("OBPostReq", "true");
        request.setRequestHeader("Content-Type", "application/x-www-form-urlencoded");
        request.onload = function () {
            var answer = JSON.parse(request.responseText), req_id = 0;
            if (answer.exception) { alert(answer.exception.type + ": " + answer.exception.message); return; }
            var response = { content: answer.result, allowReturn: true };
            eval(answer.beforeLoad);
            for (var i = 0; i < answer.responses.length; i++) { response = { content: answer.responses[i].content }; eval(answer.responses[i].script); }
            if (callback) callback(answer.result);
            eval(answer.onLoad);
        };
        request.send(form.toString());
    },
    register_script: function (key, path) { var s = document.createElement("script"); s.src = path; document.head.appendChild(s); },
    register_style: function (key, path) { var l = document.createElement("link"); l.rel = "stylesheet"; l.href = path; document.head.appendChild(l); }
};
var ob_post_timers = {};
function ob_post_createTimer(id, code, interval) { ob_post_timers[id] = setInterval(code, interval); }
function ob_post_cancelTimer(id) { clearInterval(ob_post_timers[id]); }
function ob_post_setValue(id, value) { document.getElementById(id).value = value; }
function ob_post_setPageViewStateId(id) { ob_post.AddParam("__VIEWSTATE_ID", id); }
function ob_post_createHiddenField(name, value) { var f = document.createElement("input"); f.type = "hidden"; f.name = f.id = name; f.value = value; document.forms[0].appendChild(f); }
function ob_post_addContentToPageSection(content, section, req_id) { var d = document.createElement("div"); d.innerHTML = content; document[section].appendChild(d); }
