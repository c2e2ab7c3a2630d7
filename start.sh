#!/usr/bin/env bash
# Starts the example host: installs what is missing, builds, lays the hive out under run/, and serves
# host/ with fastcgi-mono-server4 behind nginx on 127.0.0.1:PORT (first argument, 8080 by default)
# until stopped; then stops both servers by the process ids it started.
set -euo pipefail
cd "$(dirname "$0")"
PORT="${1:-8080}"
REPO="$PWD"
RUN="$REPO/run"
HIVE="$RUN/C:/Program Files/Common Files/Microsoft Shared/web server extensions/12"

missing=""
command -v mono >/dev/null || missing="$missing mono-complete"
command -v fastcgi-mono-server4 >/dev/null || missing="$missing mono-fastcgi-server4"
command -v nginx >/dev/null || missing="$missing nginx-light"
if [ -n "$missing" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi
dotnet build src/CKEditorForSharePoint.csproj

# The hive under the server's working directory, read there with MONO_IOMAP=all.
rm -rf "$RUN"
mkdir -p "$RUN/tmp" host/bin host/sub
./hive.sh "$RUN"
cp src/bin/Debug/net48/*.dll host/bin/
# SharePoint serves _layouts below every web.
ln -sfn "$HIVE/TEMPLATE/LAYOUTS" host/_layouts
ln -sfn "$HIVE/TEMPLATE/LAYOUTS" host/sub/_layouts
echo "<appSettings><add key=\"SiteUrl\" value=\"http://127.0.0.1:$PORT\" /></appSettings>" > host/site.config

cat > "$RUN/nginx.conf" <<CONF
daemon off;
user root;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
    access_log off;
    client_body_temp_path $RUN/tmp;
    fastcgi_temp_path $RUN/tmp;
    server {
        listen 127.0.0.1:$PORT;
        root $REPO/host;
        location / {
            index default.aspx;
            fastcgi_index default.aspx;
            fastcgi_pass unix:$RUN/fastcgi.sock;
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
        }
    }
}
CONF

cd "$RUN"
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$REPO/host" /socket=unix:"$RUN/fastcgi.sock" > "$RUN/fastcgi.log" 2>&1 &
FASTCGI=$!
nginx -c "$RUN/nginx.conf" &
NGINX=$!
trap 'kill $NGINX $FASTCGI 2>/dev/null; wait $NGINX $FASTCGI 2>/dev/null' EXIT INT TERM

URL="http://127.0.0.1:$PORT"
echo "Serving $URL (Ctrl+C stops):"
echo "  $URL/default.aspx                                  web part page (edit: ?ToolPaneView=2)"
echo "  $URL/EditForm.aspx?RichTextMode=FullHtml            list item form (or Compatible)"
echo "  $URL/_layouts/htmledit.aspx                         HTML editor dialog"
echo "  $URL/_layouts/CKEditorForSharePoint/WebSettingForm.aspx?Scope=Site"
echo "  $URL/sub/_layouts/CKEditorForSharePoint/WebSettingForm.aspx?Scope=Web"
echo "  $URL/_layouts/CKEditorForSharePoint/LicenseForm.aspx"
echo "  $URL/_layouts/CKEditorForSharePoint/Structure.aspx?type=web"
echo "  $URL/_layouts/CKEditorForSharePoint/FileUpload.aspx?GUID=field"
wait $FASTCGI $NGINX
