<%@ Page Language="C#" %>
<%-- Example host: a web part page, with the part of SharePoint's tool pane that the web part needs. --%>
<%@ Import Namespace="System.Web.UI.WebControls.WebParts" %>
<script runat="server">
    // The tool pane's part, as SharePoint plays it: in edit mode (?ToolPaneView=2) the web part's editor
    // parts are shown with the web part to edit, synchronised, and on OK applied; DisplayText is kept
    // for later requests as SharePoint keeps personalized properties. Mono's EditorPart keeps the web part,
    // its zone and whether it is displayed in private fields, which the tool pane fills.
    private EditorPartCollection editorParts;

    protected override void OnInit(EventArgs e)
    {
        base.OnInit(e);
        WebPart1.DisplayText = (string)Application["WebPart1.DisplayText"] ?? "";
        if (Request.QueryString["ToolPaneView"] != "2")
            return;
        editorParts = ((IWebEditable)WebPart1).CreateEditorParts();
        foreach (EditorPart part in editorParts)
        {
            SetField(part, "webPartToEdit", WebPart1);
            SetField(part, "zone", ToolPane);
            SetField(part, "display", true);
            ToolPane.Controls.Add(part);
            if (!IsPostBack)
                part.SyncChanges();
        }
        btnOK.Visible = true;
    }

    private static void SetField(EditorPart part, string name, object value)
    {
        typeof(EditorPart).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(part, value);
    }

    protected void btnOK_Click(object sender, EventArgs e)
    {
        foreach (EditorPart part in editorParts)
            part.ApplyChanges();
        Application["WebPart1.DisplayText"] = WebPart1.DisplayText;
        Response.Redirect("default.aspx");
    }
</script>
<html>
<head>
    <title>Web part page</title>
    <script type="text/javascript">
        function MSOTlPn_ShowToolPane2Wrapper(mode, element, webPartId) {
            location.href = 'default.aspx?ToolPaneView=2';
        }
    </script>
</head>
<body>
    <form id="formWebPartPage" runat="server">
        <CKEditor:CKEditorWebPart ID="WebPart1" runat="server" />
        <asp:PlaceHolder ID="ToolPane" runat="server" />
        <asp:Button ID="btnOK" runat="server" Text="OK" OnClick="btnOK_Click" Visible="false" />
    </form>
</body>
</html>
