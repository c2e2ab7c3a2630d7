<%@ Page Language="C#" %>
<%@ Register TagPrefix="CKEditor" Namespace="CKEditorForSharePoint" Assembly="CKEditorForSharePoint" %>
<html>
<head>
    <title>HTML editor</title>
</head>
<body>
    <form id="formHtmlEdit" runat="server">
        <asp:Panel ID="originalEditorContainer" runat="server">
            <asp:TextBox ID="TextField" runat="server" TextMode="MultiLine" Rows="20" Columns="80" />
        </asp:Panel>
        <script type="text/javascript">
            // The opener hands its hidden field as the dialog argument; its value is the HTML to edit.
            var htmlEditBox = document.getElementById('<%= TextField.ClientID %>');
            if (window.dialogArguments != null)
                htmlEditBox.value = window.dialogArguments.value;
            function htmlEditOK() {
                window.returnValue = (typeof editorHTML != 'undefined' && editorHTML != null) ? editorHTML.getData() : htmlEditBox.value;
                window.close();
            }
        </script>
        <CKEditor:CKEditorTextField ID="CKEditorField" runat="server" />
        <p>
            <input type="button" value="OK" onclick="htmlEditOK()" />
            <input type="button" value="Cancel" onclick="window.close()" />
        </p>
    </form>
</body>
</html>
