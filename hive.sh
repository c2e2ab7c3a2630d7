#!/usr/bin/env bash
# Lays the SharePoint hive into the folder given, the working directory of the server or of the tests:
# src/RootFiles and stubs/hive under "C:/Program Files/.../12/", where the code's Windows paths land with
# MONO_IOMAP=all; links among them are copied as the files they name, since the server would send a link
# with the link's own length. This Mono's File.Exists and Directory.Exists do not map paths, so the hive paths that the
# code tests that way also get a link under their literal Windows name. A link makes its name exist even
# while its target does not, so the "_old" backups that FeatureInstalled makes get none here.
set -euo pipefail
cd "$(dirname "$0")"
DIR="$1"
HIVE="C:/Program Files/Common Files/Microsoft Shared/web server extensions/12"
mkdir -p "$DIR/$HIVE"
cp -rL src/RootFiles/. stubs/hive/. "$DIR/$HIVE/"
cd "$DIR"
for name in LAYOUTS/ LAYOUTS/htmledit.aspx LAYOUTS/RTE2PUEditor.aspx; do
    ln -sfn "$HIVE/TEMPLATE/$name" "$(echo "$HIVE/TEMPLATE/$name" | tr / '\\')"
done
