<%@ Page Language="C#" Inherits="Nordenex.UI.BXJsPage" ContentType="text/javascript" EnableViewState="false" %>
window.BX_MESS = {
	'Save': '<%= GetMessage("Save") %>',
	'Cancel': '<%= GetMessage("Cancel") %>',
	'Bold': '<%= GetMessage("Bold") %>',
	'Italic': '<%= GetMessage("Italic") %>',
	'Underline': '<%= GetMessage("Underline") %>'
};
