// As pinsafe2.js, but a user who is not a PINsafe user is sent to the redirect URL that
// hfRedirectUrl holds.
var pinsafeOther = function () {
    window.location = document.getElementById('hfRedirectUrl').value;
};
document.write('<script src="./pinsafe2.js"></script>');
