using System;

namespace CKEditorForSharePoint {
	/// <summary>
	/// Class for managing different versions including the internal ordering mechanism.
	/// </summary>
	public class ProductVersion : IComparable {
		private string _versionName;
		private Version _version;
		private string _versionExtra;
		private string _downloadLink;
		private DateTime _timestamp;

		/// <summary>
		/// Gets or sets the name of the version.
		/// </summary>
		/// <value>The name of the version.</value>
		public string VersionName {
			get { return _versionName; }
			set { _versionName = value; }
		}
		/// <summary>
		/// Gets or sets the version.
		/// </summary>
		/// <value>The version.</value>
		public Version Version {
			get { return _version; }
			set { _version = value; }
		}
		/// <summary>
		/// Gets or sets a description depending on whether the version is a stable one or a released candidate (RC, RC1),
		/// an alpha (A, A1), an beta (B, B1) version.
		/// <para>This field can contain arbitrary information.</para>
		/// </summary>
		/// <value>The version extra.</value>
		public string VersionExtra {
			get { return _versionExtra; }
			set { _versionExtra = value; }
		}
		/// <summary>
		/// Gets or sets the download link to the sources.
		/// </summary>
		/// <value>The download link.</value>
		public string DownloadLink {
			get { return _downloadLink; }
			set { _downloadLink = value; }
		}
		/// <summary>
		/// Gets or sets the timestamp of the last release.
		/// </summary>
		/// <value>The timestamp.</value>
		public DateTime Timestamp {
			get { return _timestamp; }
			set { _timestamp = value; }
		}

		/// <summary>
		/// Default constructor.
		/// </summary>
		public ProductVersion() {
			// The defaults make an unset instance rank as stable 0.0.0.0.
			VersionName = "";
			DownloadLink = "";
			Version = new Version(0, 0, 0, 0);
			VersionExtra = "stable";
			Timestamp = DateTime.MinValue;
		}

		/// <summary>
		/// Compares the current instance with another object of the same type and returns an integer that indicates whether
		/// the current instance precedes, follows, or occurs in the same position in the sort order as the other object.
		/// </summary>
		/// <param name="obj">An object to compare with this instance.</param>
		/// <returns>
		/// A signed number indicating the relative values of this instance and the obj parameter.
		/// </returns>
		/// <remarks>
		/// alpha/a	&lt;beta/b	&lt;RC	&lt;released version
		/// </remarks>
		public Int32 CompareTo(Object obj) {
			// A non-ProductVersion argument throws on the cast. A null one throws when
			// VersionExtra is read.
			ProductVersion vInstance = (ProductVersion)obj;
			// Different extras decide the order alone, by string comparison, so 1.0 "stable" ranks
			// above 2.0 "beta". The pairs beta/beta1 and rc/rc1 count as one tier.
			if (VersionExtra.CompareTo(vInstance.VersionExtra) != 0
				 && !(VersionExtra == "beta" && vInstance.VersionExtra == "beta1")
				 && !(VersionExtra == "beta1" && vInstance.VersionExtra == "beta")
				 && !(VersionExtra == "rc" && vInstance.VersionExtra == "rc1")
				 && !(VersionExtra == "rc1" && vInstance.VersionExtra == "rc")
				) {
				// "alpha" < "beta" < "rc" < "stable"
				if (VersionExtra.CompareTo(vInstance.VersionExtra) > 0) {
					return 1;
				} else {
					return -1;
				}
			} else {
				// Same tier is ordered by Version. Equal Versions return 0 even for "beta" versus
				// "beta1".
				if (Version > vInstance.Version) return 1;
				else if (Version < vInstance.Version) return -1;
				else return 0;
			}
		}
	}
}
