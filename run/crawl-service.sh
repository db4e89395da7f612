#!/bin/bash
# Starts the crawl service site (005) on http://127.0.0.1:8005/ and waits until its Ping answers.
exec "$(dirname "$0")/connector-site.sh" CrawlService 8005 api/crawlapi/ping
