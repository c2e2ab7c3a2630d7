<%@ Page Language="C#" Inherits="CKEditorForSharePoint.LicenseForm" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<html>
<head>
    <title><%= PageTitle %></title>
</head>
<body>
    <h1><%= PageTitleInArea %></h1>
    <p><%= PageDescription %></p>
    <form id="formLicense" runat="server">
        <SharePoint:InputFormSection ID="ifsLicense" runat="server">
            <asp:Panel ID="pnlProduckKey" runat="server">
                <table>
                    <tr><td><%= ProductNameDesc %></td><td><%= ProductName %></td></tr>
                    <tr><td><%= HardwareKeyDesc %></td><td id="hardwareKey"><%= HardwareKey %></td></tr>
                    <tr><td><%= LicenseStatusDesc %></td><td id="licenseStatus"><%= LicenseStatus %></td></tr>
                </table>
            </asp:Panel>
            <SharePoint:InputFormControl ID="ifcLicense" runat="server">
                <%= SerialNumberDesc %> <asp:TextBox ID="txtSerialNo" runat="server" Columns="60" />
            </SharePoint:InputFormControl>
            <asp:Label ID="lblError" runat="server" Visible="false" ForeColor="Red" />
        </SharePoint:InputFormSection>
        <p>
            <asp:Button ID="btnDeleteLicense" runat="server" OnClick="btnDeleteLicense_OnClick" />
            <asp:Button ID="btnExtend" runat="server" OnClick="CmdExtend_OnClick" />
            <asp:Button ID="btnOK" runat="server" OnClick="CmdOK_OnClick" />
            <asp:Button ID="btnCancel" runat="server" OnClick="CmdCancel_OnClick" />
        </p>
    </form>
</body>
</html>
