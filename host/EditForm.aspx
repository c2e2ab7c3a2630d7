<%@ Page Language="C#" %>
<%-- Example host: a list item form with a rich-text field, as SharePoint renders one. --%>
<%@ Import Namespace="Microsoft.SharePoint" %>
<script runat="server">
    // A list item form: the rich-text field's RichTextMode comes from the query (Compatible by default).
    protected override void OnInit(EventArgs e)
    {
        base.OnInit(e);
        RichField.Field = new SPFieldMultiLineText { RichTextMode = (SPRichTextMode)Enum.Parse(typeof(SPRichTextMode), Request.QueryString["RichTextMode"] ?? "Compatible") };
    }
</script>
<html>
<head>
    <title>Edit item</title>
</head>
<body>
    <form id="formEdit" runat="server">
        <SharePoint:BaseFieldControl ID="RichField" runat="server">
            <asp:Panel ID="fieldPanel" runat="server">
                <asp:Panel ID="originalEditorContainer" runat="server">
                    <asp:TextBox ID="TextField" runat="server" TextMode="MultiLine" Rows="10" Columns="80" />
                </asp:Panel>
                <CKEditor:CKEditorTextField ID="CKEditorField" runat="server" />
            </asp:Panel>
        </SharePoint:BaseFieldControl>
    </form>
</body>
</html>
