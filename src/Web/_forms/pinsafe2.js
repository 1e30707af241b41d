// btnLogin2 asks ./CheckUser.aspx whether the user is a PINsafe user: such a user is shown the
// code and image rows, any other signs in without a code (or, where pinsafe3.js set
// pinsafeOther, is handled by that).
window.onload = function () {
    var next = document.getElementById('btnLogin2');
    next.onclick = function () {
        var username = document.getElementById('txtUsername').value, xhr = new XMLHttpRequest();
        xhr.open('GET', './CheckUser.aspx?username=' + encodeURIComponent(username));
        xhr.onload = function () {
            if (xhr.responseText == 'True') {
                var image = document.getElementById('imgTuring');
                if (image) image.src = './SCImage.aspx?username=' + encodeURIComponent(username);
                document.getElementById('otcRow').style.display = '';
                if (document.getElementById('imgRow')) document.getElementById('imgRow').style.display = '';
                next.style.display = 'none';
            } else if (window.pinsafeOther) {
                pinsafeOther();
            } else {
                document.getElementById('btnLogin').click();
            }
        };
        xhr.send();
        return false;
    };
};
