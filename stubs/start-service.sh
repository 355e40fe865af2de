#!/usr/bin/env bash
# Starts the connector service here against the Retail API stand-in (stubs/RetailApi). Run as root: the
# stored configuration lives in /usr/share/RENNETOR. Without one, or with a token that this run of the
# stand-in does not know (it keeps its tokens in memory), it signs in through the stand-in as the
# configurator does and stores the token and the first connector of the list.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build RENNETOR.slnx
api=http://127.0.0.1:5080
(cd stubs/RetailApi/bin/Debug/net10.0 && exec dotnet RetailApi.dll) &
api_pid=$!
trap "kill $api_pid 2>/dev/null" EXIT
until curl -s -o /dev/null $api; do sleep 0.2; done

config=/usr/share/RENNETOR/config.json
stored=$(python3 -c 'import json,sys; print(json.load(open(sys.argv[1]))["ApiToken"]["access_token"])' $config 2>/dev/null || true)
if [ "$(curl -s -o /dev/null -w '%{http_code}' -H "Authorization: Bearer $stored" $api/v3/api/auth/info)" != 200 ]; then
  client="client_id=rennetor-connector"
  redirect="redirect_uri=nl.elreza%3A%2F%2Flocalhost%2Fauth_complete"
  code=$(curl -s -o /dev/null -w '%{redirect_url}' "$api/v3/oauth2/auth?response_type=code&scope=all&$client&$redirect")
  token=$(curl -s -d grant_type=authorization_code -d "code=${code#*code=}" -d $client -d client_secret=rennetor-secret -d $redirect $api/v3/oauth2/token)
  access=$(python3 -c 'import json,sys; print(json.loads(sys.argv[1])["access_token"])' "$token")
  entries=$(curl -s -H "Authorization: Bearer $access" $api/v3/api/hardware/connectors)
  mkdir -p "$(dirname $config)"
  # No ExpiresAt is stored, so the service refreshes the token at start and stores the new one.
  python3 -c 'import json,sys; print(json.dumps({"ApiToken": json.loads(sys.argv[1]), "ConfigEntry": json.loads(sys.argv[2])["data"][0]}))' \
    "$token" "$entries" > $config
  echo "Signed in through the stand-in; stored configuration written to $config"
fi

cd RENNETOR.Service/bin/Debug/net10.0
dotnet RENNETOR.Service.dll
