// Plain stand-in for the browser editor that the pages load (/_layouts/ckeditor/ckeditor.js), outside code that cannot be had here.
// It keeps the text area as the editing surface, draws nothing and has only the members that the pages call.
var CKEDITOR = {
	instances: {},
	tools: {
		// Copies into target each property of source that target does not have yet, and returns target.
		extend: function (target, source) {
			for (var name in source) {
				if (!(name in target))
					target[name] = source[name];
			}
			return target;
		}
	},
	// Puts an editor over the text area (the element or its id) into instances, under the text area's id, and returns it.
	replace: function (elementOrId, config) {
		var element = typeof elementOrId == 'string' ? document.getElementById(elementOrId) : elementOrId;
		var editor = {
			name: element.id,
			element: element,
			config: config,
			getData: function () { return element.value; }
		};
		CKEDITOR.instances[editor.name] = editor;
		return editor;
	}
};
