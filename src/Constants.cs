/*
 * Holds shared values: the license keys, the feature id, the property bag key names read by the
 * settings and license code, editor names and widths, and CKEditor configuration fragments written
 * as JavaScript object members for String.Format.
 */
using System;

namespace CKEditorForSharePoint
{
    public class Constants
    {

        /// <summary>
        /// Used by the license form as the product key when verifying a serial, as the Guid passed
        /// to ExtendExpirationDate, and, lowercased, as the property bag entry the delete button
        /// removes.
        /// </summary>
        public const string PRODUCT_KEY = "618D6E1E-1AD5-47b1-AE7B-9CA322425174";
        public const string PRODUCT_KEY_TO_EXTEND_LICENCE = "8E4C16A8-4E18-4EC5-8A8D-2A7BDC275690";

        /// <summary>
        /// Returns a newly built Guid on each read, equal in value every time.
        /// </summary>
        public static Guid CKEDITOR_FEATURE_ID { get { return new Guid("B037B4BD-28F1-46D3-AA4C-F569BB4EBFE0"); } }

        public const string PROPERTY_BAG_CONFIG_SITE = "ckeditorsettings_site_config_";
        public const string PROPERTY_BAG_STATUS = "ckeditorsettings_status_";
        public const string PROPERTY_BAG_INHERIT = "ckeditorsettings_inherit_";
        public const string PROPERTY_BAG_CONFIG = "ckeditorsettings_config_";

        public const string PROPERTY_BAG_CKFINDER_CONFIG_SITE = "ckfindersettings_site_config_";
        public const string PROPERTY_BAG_CKFINDER_CONFIG = "ckfindersettings_config_";

        public const string PROPERTY_BAG_VERSION = "ckeditorforsharepoint_new_version";


        /// <summary>
        /// Read by the tool part to choose ckeditor_source.js over ckeditor.js.
        /// </summary>
        public const string PROPERTY_BAG_DEBUGGER = "ckeditorsettings_debugger_";

        public const string CONFIGXML_ROOT_NODE = "CKConfig";

        public const int EDITOR_WIDTH_HTML_EDIT = 620;
        public const int EDITOR_WIDTH_LIST = 800;

        /// <summary>
        /// Passed by the tool part to getCustomCKEditorConfig as its type argument.
        /// </summary>
        public const string EDITOR_FULL_NAME = "enhancedRTE";
        public const string EDITOR_BASIC_NAME = "RTE";

        public const string VERSION_URL_SP2007 = "http://ckeditor.com/ckeditor_sharepoint_2007.xml";
        public const string VERSION_URL_SP2010 = "http://ckeditor.com/ckeditor_sharepoint_2010.xml";

        /// <summary>
        /// Format arguments are {0} language and {1} link-browser address, as CKEditorToolPart
        /// fills them.
        /// </summary>
        public const string CONFIG_FULL_WEBPART = @"resize_minWidth: '500',
language: '{0}',
customConfig : '',
linkbrowserPath: '{1}'";
        //0-{0}->width, 1-{1}->language, 2-{2}->url
        public const string CONFIG_FULL = @"resize_minWidth: '200',width: '{0}',language: '{1}',customConfig : '',linkbrowserPath: '{2}'";
        //0-{0}->language, 1-{1}->url
        public const string CONFIG_FULL_CONTENT = @"resize_minWidth: '400',language: '{0}',customConfig : '',linkbrowserPath: '{1}'";

        /// <summary>
        /// Parsed by String.Format, so the doubled braces become single ones in the output; {0} is
        /// width, {1} language and {2} link-browser address.
        /// </summary>
        public const string CONFIG_BASIC = @"width: '{0}',
resize_minWidth: '200',
removePlugins: 'flash,format,forms,horizontalrule,image,link,liststyle,pagebreak,smiley,stylescombo,table,tabletools,templates',
language: '{1}',
linkbrowserPath: '{2}',
fontSize_sizes:'1/1;2/2;3/3;4/4;5/5;6/6;7/7',
extraPlugins:'ajax,linkbrowser',
customConfig : '',
fontSize_style :
{{	
	element		: 'font',
	attributes	: {{ 'size' : '#(size)' }}
}},
font_style :
{{
	element		: 'font',
	attributes	: {{ 'face' : '#(family)' }}
}},
colorButton_colors:
	'000000,800000,8B4513,2F4F4F,008080,000080,4B0082,696969,' +
	'B22222,A52A2A,DAA520,006400,40E0D0,0000CD,800080,808080,' +
	'FF0000,FF8C00,FFD700,008000,00FFFF,0000FF,EE82EE,A9A9A9,' +
	'FFA07A,FFA500,FFFF00,00FF00,AFEEEE,ADD8E6,DDA0DD,D3D3D3,' +
	'FFF0F5,FAEBD7,FFFFE0,F0FFF0,F0FFFF,F0F8FF,E6E6FA,FFFFFF',
colorButton_backStyle :
{{
	element		: 'font',
	styles		: {{ 'background-color' : '#(color)' }}
}},
colorButton_foreStyle :
{{
	element		: 'font',
	attributes		: {{ 'color' : '#(color)' }}
}}";

        //0 - {0} -> location 
        public const string CONFIG_REPLACE_CKFINDER = @" filebrowserBrowseUrl : '{0}/ckfinder/ckfinder.html' ";
    }
}
