using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace CKEditorForSharePoint {
	/// <summary>
	/// Modes defining the scopes on which ChEditorForSharePoint configuration should / can be executed
	/// </summary>
	public enum SettingsScope { Site, Web, List };

	/// <summary>
	/// Text field replacing the SharePoint rich html editor with this text field somewhere on a list edit form
	/// </summary>
	[
			ToolboxData("<{0}:CKEditorTextField runat=\"server\" />"
				   ),
				   System.Web.AspNetHostingPermission
				  (
					  System.Security.Permissions.SecurityAction.LinkDemand,
					  Level = System.Web.AspNetHostingPermissionLevel.Minimal)
				  ,
				   System.Web.AspNetHostingPermission
				  (
					  System.Security.Permissions.SecurityAction.InheritanceDemand,
					  Level = System.Web.AspNetHostingPermissionLevel.Minimal)
	]
	public class CKEditorTextField : System.Web.UI.Control {
		#region Render this control

		/// <summary>
		/// Replaces the SharePoint rich html editor of the surrounding field control before rendering.
		/// </summary>
		/// <param name="e"> The event data </param>
		protected override void OnPreRender(EventArgs e) {
			base.OnPreRender(e);

			// derive html editor type and whatsoever
			SPRichTextMode richTextMode = SPRichTextMode.Compatible;
			// Only a multi-line text field of the surrounding field control can change the mode.
			// Anything else stays Compatible and gets the basic editor.
			if (Parent.NamingContainer is BaseFieldControl) {
				BaseFieldControl fieldControl = (BaseFieldControl)Parent.NamingContainer;

				SPFieldMultiLineText multilineTextField = fieldControl.Field as SPFieldMultiLineText;
				richTextMode = SPRichTextMode.Compatible;
				if (multilineTextField != null)
					richTextMode = multilineTextField.RichTextMode;
			}

			// get the original sharepoint htmleditor
			TextBox tbHtmlTextbox = FindHtmlTextBox(Parent);

			// Wiki page text boxes are left untouched. When no text box is found, nothing is
			// replaced.
			if (tbHtmlTextbox != null && !tbHtmlTextbox.ClientID.Contains("WikiField"))
			{
				// set static html editor container, so it can be hid when the rich html editor is initialized
				string originalEditorClientID = string.Empty;
				// Without both ancestors the id stays empty, so no original container id is passed
				// on.
				if (tbHtmlTextbox.Parent != null && tbHtmlTextbox.Parent.Parent != null) {
					// any rich field style class is applied to a control which ClientID extended with '_RichHtmlField'
					// we need a correct id here to hide the original after replace
					originalEditorClientID = tbHtmlTextbox.Parent.Parent.ClientID + "_RichHtmlField";
				}

				// maybe people put some dirty stuff from sharepoint ajax editor to source text field
				if (!string.IsNullOrEmpty(tbHtmlTextbox.Text) && Regex.IsMatch(tbHtmlTextbox.Text, "^(\\s*)<div(\\s*)class=((\"??)ExternalClass(\\w+)(\"??))><", RegexOptions.IgnoreCase)) {
					try {
						// Content may carry several nested ExternalClass wrappers. Each pass
						// removes one leading opening tag, which shortens the text, so the loop
						// ends once no wrapper is left at the start.
						while (Regex.IsMatch(tbHtmlTextbox.Text, "^(\\s*)<div(\\s*)class=((\"??)ExternalClass(\\w+)(\"??))><", RegexOptions.IgnoreCase)) {
							string content = Regex.Replace(tbHtmlTextbox.Text, "^(\\s*)<div(\\s*)class=((\"??)ExternalClass(\\w+)(\"??))><", "<", RegexOptions.IgnoreCase);
							// This drops one closing div at the very end to pair with the removed
							// opening tag. It assumes the wrapper's closing tag is last.
							content = Regex.Replace(content, "</div>(\\s*)$", "");
							tbHtmlTextbox.Text = content;
						}
					} catch {
						// ignore due to the optional cleanup
					}
				}

				// load specific editor type
				string editorType = richTextMode == SPRichTextMode.Compatible ? Constants.EDITOR_BASIC_NAME : Constants.EDITOR_FULL_NAME;

				// The stand-alone html edit pages always get the full editor at html-edit width,
				// whatever the field's rich text mode.
				if (Page.AppRelativeVirtualPath.Contains("htmledit.aspx") || Page.AppRelativeVirtualPath.Contains("RTE2PUEditor.aspx"))
					SPUtils.ReplaceRTE(Page, tbHtmlTextbox, originalEditorClientID, Constants.EDITOR_FULL_NAME, Constants.EDITOR_WIDTH_HTML_EDIT, 1);
				else
					SPUtils.ReplaceRTE(Page, tbHtmlTextbox, originalEditorClientID, editorType, Constants.EDITOR_WIDTH_LIST, 1);
			}
		}

		/// <summary>
		/// Locates the text box of the SharePoint rich html editor
		/// </summary>
		/// <param name="templateContainer">form or control template container containing the text field</param>
		private static TextBox FindHtmlTextBox(Control templateContainer) {
			// A container named originalEditorContainer wins over the fallback search.
			Control originalCtrlContainer = templateContainer.FindControl("originalEditorContainer");
			if (originalCtrlContainer == null) {
				// rather than writing an elaborate code to walk the page as in legacy, this crafted out code simply checks control
				// ancestors which are prone to contain the html rich editor text field
				for (int i = templateContainer.Controls.Count - 1; i >= 0; i--) {
					if (templateContainer.Controls[i].FindControl("TextField") != null) {
						originalCtrlContainer = templateContainer.Controls[i];
						break;
					}
				}
			}

			if (originalCtrlContainer == null)
				return null;

			// The cast throws if the control named TextField is not a TextBox.
			return (TextBox)originalCtrlContainer.FindControl("TextField");
		}

		#endregion
	}
}
