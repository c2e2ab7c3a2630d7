using System.Xml;
namespace CKEditorForSharePoint
{
	/// <summary>
	/// Provides a static functions to make easier working with XML.
	/// </summary>
	public class XmlUtil
	{
		#region Static functions
		/// <summary>
		/// Appends a new child element to a given element.
		/// </summary>
		/// <param name="node">The element/document to create and append the new element/node to.</param>
		/// <param name="newElementName">The name of the new array element.</param>
		/// <param name="innerValue">The inner value of the new element. May be <c>null</c>.</param>
		public static XmlNode AppendElement(XmlNode node, string newElementName, string innerValue)
		{
			XmlNode newElement;
			// An XmlDocument has no OwnerDocument, so it must create the element itself.
			if (node is XmlDocument)
				newElement = node.AppendChild(((XmlDocument)node).CreateElement(newElementName));
			else
				newElement = node.AppendChild(node.OwnerDocument.CreateElement(newElementName));
			if (innerValue != null)
				newElement.AppendChild(newElement.OwnerDocument.CreateTextNode(innerValue));
			return newElement;
		}

		public static string GetNodeValue(XmlNode parentNode, string nodeXPath, string defaultValue)
		{
			XmlNode pathNode = parentNode.SelectSingleNode(nodeXPath);
			if (pathNode == null)
				return defaultValue;

			// For elements and attributes the text is in the first child. Only that child is read,
			// so mixed content yields its first piece.
			if (pathNode.FirstChild != null)
				return pathNode.FirstChild.Value ?? defaultValue;
			else if (pathNode != null)
				return pathNode.Value ?? defaultValue;
			else return defaultValue;
		}

		#endregion
	}
}
