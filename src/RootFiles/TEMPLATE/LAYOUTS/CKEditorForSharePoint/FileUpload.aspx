<%@ Page Language="C#" Inherits="CKEditorForSharePoint.FileUploadForm" %>
<html>
<head>
    <title>Upload</title>
</head>
<body>
    <form id="formUpload" runat="server" enctype="multipart/form-data">
        <asp:FileUpload ID="fileUploader" runat="server" />
        <asp:Label ID="errorLabel" runat="server" Visible="false" ForeColor="Red" />
        <p>
            <asp:Button ID="btnUpload" runat="server" OnClick="btnUpload_Click" />
            <asp:Button ID="btnCancel" runat="server" OnClick="btnCancel_Click" />
        </p>
    </form>
</body>
</html>
