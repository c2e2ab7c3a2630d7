<%@ Page Language="C#" Inherits="CKEditorForSharePoint.WebSettingsForm" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<html>
<head>
    <title><%= PageTitle %></title>
</head>
<body>
    <h1><%= PageTitleInArea %></h1>
    <p><%= PageDescription %></p>
    <form id="formSettings" runat="server">
        <SharePoint:InputFormSection ID="ifsEditorEnabled" runat="server">
            <SharePoint:InputFormControl ID="ifcEditorEnabled" runat="server">
                <asp:RadioButton ID="radEnableFunctionYes" runat="server" GroupName="EnableFunction" AutoPostBack="true" />
                <asp:RadioButton ID="radEnableFunctionNo" runat="server" GroupName="EnableFunction" AutoPostBack="true" />
            </SharePoint:InputFormControl>
        </SharePoint:InputFormSection>
        <SharePoint:InputFormSection ID="ifsEditorInherit" runat="server">
            <SharePoint:InputFormControl ID="ifcEditorInherit" runat="server">
                <asp:RadioButton ID="radInheritYes" runat="server" GroupName="Inherit" AutoPostBack="true" />
                <asp:RadioButton ID="radInheritNo" runat="server" GroupName="Inherit" AutoPostBack="true" />
            </SharePoint:InputFormControl>
        </SharePoint:InputFormSection>
        <SharePoint:InputFormSection ID="ifsEditorConfig" runat="server">
            <SharePoint:InputFormControl ID="ifcToolbar" runat="server">
                <asp:TextBox ID="tbToolbar" runat="server" TextMode="MultiLine" Rows="6" Columns="60" />
                <asp:RegularExpressionValidator ID="tbToolbarValidator" runat="server" ControlToValidate="tbToolbar" Display="Dynamic" />
                <asp:Button ID="btnToolbarDelete" runat="server" OnClick="btnToolbarDelete_OnClick" CausesValidation="false" />
            </SharePoint:InputFormControl>
            <SharePoint:InputFormControl ID="ifcToolbarBasic" runat="server">
                <asp:TextBox ID="tbToolbarBasic" runat="server" TextMode="MultiLine" Rows="3" Columns="60" />
                <asp:RegularExpressionValidator ID="tbToolbarBasicValidator" runat="server" ControlToValidate="tbToolbarBasic" Display="Dynamic" />
                <asp:Button ID="btnToolbarBasicDelete" runat="server" OnClick="btnToolbarBasicDelete_OnClick" CausesValidation="false" />
            </SharePoint:InputFormControl>
            <SharePoint:InputFormControl ID="ifcContentsCss" runat="server">
                <asp:Table ID="tblContentsCss" runat="server" />
                <asp:Button ID="btnAddtblContentsCss" runat="server" OnClick="btnAddFileDicValue_Click" CommandArgument="tblContentsCss" CausesValidation="false" />
            </SharePoint:InputFormControl>
            <SharePoint:InputFormControl ID="ifcExtraPlugins" runat="server">
                <asp:Table ID="tblExtraPlugins" runat="server" />
                <asp:Button ID="btnAddtblExtraPlugins" runat="server" OnClick="btnAddDicValue_Click" CommandArgument="tblExtraPlugins" CausesValidation="false" />
            </SharePoint:InputFormControl>
            <SharePoint:InputFormControl ID="ifcFonts" runat="server">
                <asp:Table ID="tblFontNames" runat="server" />
                <asp:Button ID="btnAddtblFontNames" runat="server" OnClick="btnAddDicValue_Click" CommandArgument="tblFontNames" CausesValidation="false" />
            </SharePoint:InputFormControl>
            <SharePoint:InputFormControl ID="ifcFontSizes" runat="server">
                <asp:TextBox ID="tbFontSizes" runat="server" Columns="60" />
            </SharePoint:InputFormControl>
            <SharePoint:InputFormControl ID="ifcFormats" runat="server">
                <asp:TextBox ID="tbFormats" runat="server" Columns="60" />
            </SharePoint:InputFormControl>
            <SharePoint:InputFormControl ID="ifcStyles" runat="server">
                <asp:Table ID="tblStyles" runat="server" />
            </SharePoint:InputFormControl>
            <SharePoint:InputFormControl ID="ifcPlainText" runat="server">
                <asp:CheckBox ID="cbPlainText" runat="server" />
            </SharePoint:InputFormControl>
            <SharePoint:InputFormControl ID="ifcUIColor" runat="server">
                <asp:TextBox ID="tbUIColor" runat="server" />
            </SharePoint:InputFormControl>
            <SharePoint:InputFormControl ID="ifcSkin" runat="server">
                <asp:DropDownList ID="ddlSkin" runat="server">
                    <asp:ListItem Value="kama" />
                    <asp:ListItem Value="office2003" />
                    <asp:ListItem Value="v2" />
                </asp:DropDownList>
            </SharePoint:InputFormControl>
            <SharePoint:InputFormControl ID="ifcTemplateFiles" runat="server">
                <asp:Table ID="tblTemplateFiles" runat="server" />
            </SharePoint:InputFormControl>
            <SharePoint:InputFormControl ID="ifcConfig" runat="server">
                <asp:TextBox ID="tbConfig" runat="server" TextMode="MultiLine" Rows="6" Columns="60" />
            </SharePoint:InputFormControl>
        </SharePoint:InputFormSection>
        <SharePoint:InputFormSection ID="ifsFinderEnabled" runat="server">
            <SharePoint:InputFormControl ID="ifcFinderEnabled" runat="server">
                <asp:RadioButton ID="radEnableCKFinderYes" runat="server" GroupName="EnableCKFinder" AutoPostBack="true" />
                <asp:RadioButton ID="radEnableCKFinderNo" runat="server" GroupName="EnableCKFinder" AutoPostBack="true" />
            </SharePoint:InputFormControl>
        </SharePoint:InputFormSection>
        <SharePoint:InputFormSection ID="ifsFinderSettings" runat="server">
            <SharePoint:InputFormControl ID="ifcCKFinderWebUrl" runat="server">
                <asp:DropDownList ID="ddlFinderWebUrl" runat="server" AutoPostBack="true" />
                <asp:RequiredFieldValidator ID="ddlFinderWebUrlValidator" runat="server" ControlToValidate="ddlFinderWebUrl" Display="Dynamic" />
            </SharePoint:InputFormControl>
            <SharePoint:InputFormControl ID="ifcCKFinderListUrl" runat="server">
                <asp:DropDownList ID="ddlFinderListUrl" runat="server" />
                <asp:RequiredFieldValidator ID="ddlFinderListUrlValidator" runat="server" ControlToValidate="ddlFinderListUrl" Display="Dynamic" />
            </SharePoint:InputFormControl>
        </SharePoint:InputFormSection>
        <SharePoint:InputFormSection ID="ifsDebugger" runat="server">
            <SharePoint:InputFormControl ID="ifcDebugger" runat="server">
                <asp:CheckBox ID="cbDebugger" runat="server" />
            </SharePoint:InputFormControl>
        </SharePoint:InputFormSection>
        <SharePoint:InputFormSection ID="ifsLicense" runat="server">
            <SharePoint:InputFormControl ID="ifcLicense" runat="server">
                <asp:Label ID="lblLicenseStatus" runat="server" />
            </SharePoint:InputFormControl>
        </SharePoint:InputFormSection>
        <SharePoint:InputFormSection ID="ifsVersion" runat="server">
            <SharePoint:InputFormControl ID="ifcVersion" runat="server">
                <asp:Label ID="lblVersionInfo" runat="server" />
                <asp:Label ID="lblNewVersionInfo" runat="server" />
            </SharePoint:InputFormControl>
        </SharePoint:InputFormSection>
        <p>
            <asp:Button ID="btnResetSettings" runat="server" OnClick="btnResetSettings_OnClick" CausesValidation="false" />
            <asp:Button ID="btnLoadSettings" runat="server" OnClick="btnLoadSettings_OnClick" CausesValidation="false" />
            <asp:Button ID="btnOK" runat="server" OnClick="CmdOK_OnClick" />
            <asp:Button ID="btnCancel" runat="server" OnClick="CmdCancel_OnClick" CausesValidation="false" />
        </p>
    </form>
</body>
</html>
