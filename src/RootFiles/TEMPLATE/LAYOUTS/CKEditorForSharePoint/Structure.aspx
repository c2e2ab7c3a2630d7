<%@ Page Language="C#" Inherits="CKEditorForSharePoint.StructureForm" %>
