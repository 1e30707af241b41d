// Every user needs a one-time code: the TURing image is loaded for the username typed.
window.onload = function () {
    var username = document.getElementById('txtUsername');
    var image = document.getElementById('imgTuring');
    if (image) username.onchange = function () {
        image.src = './SCImage.aspx?username=' + encodeURIComponent(username.value);
    };
};
