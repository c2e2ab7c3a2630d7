using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint.Utilities;
using System.Collections.Generic;

#region web part sources

namespace CKEditorForSharePoint {
	/// <summary>
	/// Web part displaying HTML content that is edited with the editor tool part.
	/// </summary>
	public class CKEditorWebPart : Microsoft.SharePoint.WebPartPages.WebPart, System.Web.UI.WebControls.WebParts.IWebEditable {
		/// <summary>
		/// Empty by default, so a new part shows the help text instead of content.
		/// </summary>
		private string _displayText = "";
		/// <summary>
		/// Persisted through personalization but hidden from the default property pane, so editing
		/// goes through the tool part.
		/// </summary>
		[Personalizable(true)]
		[System.Web.UI.WebControls.WebParts.WebBrowsable(false)]
		public string DisplayText {
			get {
				return this._displayText;
			}
			set {
				this._displayText = value;
			}
		}

		public CKEditorWebPart()
			: base() {
			// Export mode All includes DisplayText in exported web part definitions.
			this.ExportMode = System.Web.UI.WebControls.WebParts.WebPartExportMode.All;
		}

		///<summary>
		///Creates the child controls that make up this control.
		///</summary>
		protected override void CreateChildControls() {
			// The preview page returns before the activation check, so it never shows user
			// content.
			if (this.Page.Request.RawUrl.Contains("WPPrevw.aspx")) {
				lblContent = new Label();
				lblContent.Text = "<img src=\"/_layouts/images/CKEditorForSharePoint/WebPartPreview.gif\" />";
				lblContent.Text += SPUtils.GetResource(SPContext.Current.Web, "CopyrightInfo");
				Controls.Add(lblContent);
				return;
			}

			try {
				SecurityUtilities.ActivationState state = SPUtils.getActivationState();
				if (state == SecurityUtilities.ActivationState.Expired) {
					Control trialInfo = SPUtils.generateTrialInfoPanel(false);
					Controls.Add(trialInfo);
					return;
				}

				// display content
				lblContent = new Label();

				lblContent.Text = DisplayText;
				Controls.Add(lblContent);

				// load html editor if necessary
				// help text
				string editLinkStart;
				// On build 14 the link checks that SP.Ribbon is defined before opening the tool
				// pane.
				if (SPFarm.Local.BuildVersion.Major == 14) {
					editLinkStart = "<a href=\"javascript:if(SP.Ribbon != undefined){MSOTlPn_ShowToolPane2Wrapper('Edit', this, '" + ID + "')}\">";
				} else {
					editLinkStart = "<a href=\"javascript:MSOTlPn_ShowToolPane2Wrapper('Edit', this, '" + ID + "')\">";
				}

				lblHelp = new Label();
				// The resource text is used as a format string, so it must contain {0} for the
				// opening anchor and {1} for the closing tag.
				lblHelp.Text = string.Format("<P><DIV class=\"UserGeneric\">" + SPUtils.GetResource(SPContext.Current.Web, "CKEditorWebPartHelpText") + "</DIV></P>", editLinkStart, "</a>");
				if (string.IsNullOrEmpty(DisplayText)) {
					Controls.Add(lblHelp);

					if (SPFarm.Local.BuildVersion.Major == 14) {
						string openDialogScript = @"
function dhtmlLoadScript(url) {
	var el = document.createElement(""script"");
	el.src = url;
	el.type = ""text/javascript"";
	document.getElementsByTagName(""head"")[0].appendChild(el);
}
" + string.Format("dhtmlLoadScript(\"/_layouts/{0}/IE55UP.JS\");", SPContext.Current.Web.Language);
						// The key comes from the hex hash of ID, so each part instance registers
						// its loader script once per page.
						Page.ClientScript.RegisterStartupScript(Page.GetType(), "ie55upLoad" + ID.GetHashCode().ToString("X"), openDialogScript, true);
					}
				}

				if (SPFarm.Local.BuildVersion.Major == 14) {
					// The script clears the class of the element with id 'WebPartctl00_m_' plus ID
					// by calling the function right away, because the listener lines are commented
					// out.
					string removeHighlight = String.Format(@"
//if (window.addEventListener)
//	window.addEventListener('load', func_{0}, false);
//else if (window.attachEvent)
//	window.attachEvent('onload', func_{0});
//else if (document.getElementById)
//	window.onload=func_{0};
function func_{0}(){{
var el = document.getElementById('WebPartctl00_m_{0}');
if(el!=null) {{el.className = '';}}
}}
func_{0}();", ID);
					Page.ClientScript.RegisterStartupScript(Page.GetType(), "ckeditorWebpart" + ID.ToString(), removeHighlight, true);
				}

				// append eval info
				if (state.Equals(SecurityUtilities.ActivationState.Trial)) {
					Control trialInfo = SPUtils.generateTrialInfoPanel(true);
					Controls.Add(trialInfo);
				}
			} catch {
				//Do nothing
			}
		}

		EditorPartCollection IWebEditable.CreateEditorParts() {
			List<EditorPart> editors = new List<EditorPart>();

			SecurityUtilities.ActivationState state =
				 SPUtils.getActivationState();

			// With expired activation the collection is empty and no editor is offered.
			if (!state.Equals(SecurityUtilities.ActivationState.Expired)) {
				editors.Add(new CKEditorToolPart(ID));
			}

			return new EditorPartCollection(editors);
		}

		object IWebEditable.WebBrowsableObject {
			// Returning this lets editor parts read and write this part's properties, DisplayText
			// included.
			get { return this; }
		}
		Label lblContent;
		Label lblHelp;
	}
}
#endregion
