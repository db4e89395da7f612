#!/bin/bash
# Starts the script connector site (014) on http://127.0.0.1:8014/ and waits until it answers.
exec "$(dirname "$0")/connector-site.sh" ScriptConnector 8014
