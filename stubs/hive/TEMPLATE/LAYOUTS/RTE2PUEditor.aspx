<%-- Blank placeholder for SharePoint's own RTE2PUEditor.aspx, the rich text editor dialog that the solution replaces on install. --%>
