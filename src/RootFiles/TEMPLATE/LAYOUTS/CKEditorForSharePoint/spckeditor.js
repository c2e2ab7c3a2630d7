// Puts the editor in place of the text box clientId, with the given config, and returns the editor.
// With removeRichHelp, the help of the original rich text editor beside the box is hidden.
function CKEditorConvert(webUrl, editorMode, locale, clientId, config, removeRichHelp) {
	var textBox = document.getElementById(clientId);
	if (removeRichHelp && textBox != null && textBox.parentNode != null && textBox.parentNode.parentNode != null) {
		var elements = textBox.parentNode.parentNode.getElementsByTagName('span');
		for (var i = 0; i < elements.length; i++) {
			if (elements[i].className == 'ms-formdescription')
				elements[i].style.display = 'none';
		}
	}
	return CKEDITOR.replace(clientId, config);
}
