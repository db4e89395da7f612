#!/bin/bash
# Starts the admin Web API site (023, site/WebApp) on http://127.0.0.1:8023/ and waits until it answers.
exec "$(dirname "$0")/connector-site.sh" WebApp 8023 UserNativeGroups.asmx
