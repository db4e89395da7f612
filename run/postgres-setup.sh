#!/bin/bash
# Starts the database the SQL crawl source of 029 crawls in tests/Crawl.Tests: an own PostgreSQL
# instance (Debian's postgresql, run as the postgres user) on 127.0.0.1:55432, data folder
# site/run/Postgres/data, created once. Its postmaster pid is copied to site/run/Postgres/postgres.pid
# for run/stop-sites.sh. Database crawlsource, user crawl / crawl-secret (password login over TCP),
# and the items the tests crawl, reloaded on every run. Reached through Debian's unixodbc and
# odbc-postgresql, driver {PostgreSQL Unicode}.
set -e
REPO="$(cd "$(dirname "$0")/.." && pwd)"
RUN="$REPO/site/run/Postgres"; DATA="$RUN/data"; PORT=55432
BIN="$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)"
as_pg() { runuser -u postgres -- "$@"; }
mkdir -p "$RUN"; chown postgres: "$RUN"
if [ ! -f "$DATA/PG_VERSION" ]; then
  as_pg "$BIN/initdb" -D "$DATA" -U postgres -E UTF8 --auth-local=trust --auth-host=scram-sha-256 >/dev/null
fi
if ! as_pg "$BIN/pg_ctl" -D "$DATA" status >/dev/null 2>&1; then
  as_pg "$BIN/pg_ctl" -D "$DATA" -w -l "$RUN/postgres.log" \
    -o "-p $PORT -k $RUN -c listen_addresses=127.0.0.1 -c timezone=UTC" start >/dev/null
fi
head -1 "$DATA/postmaster.pid" > "$RUN/postgres.pid"
psql() { command psql -q -v ON_ERROR_STOP=1 -h "$RUN" -p $PORT "$@"; }
[ -n "$(psql -U postgres -tAc "SELECT 1 FROM pg_roles WHERE rolname='crawl'")" ] ||
  psql -U postgres -c "CREATE USER crawl PASSWORD 'crawl-secret'"
[ -n "$(psql -U postgres -tAc "SELECT 1 FROM pg_database WHERE datname='crawlsource'")" ] ||
  psql -U postgres -c "CREATE DATABASE crawlsource OWNER crawl"
# Items (times in UTC) and who may read them; grants.changed dates security changes.
psql -U crawl -d crawlsource <<'SQL'
SET client_min_messages = warning;
DROP TABLE IF EXISTS grants, items;
CREATE TABLE items (id bigint PRIMARY KEY, subid text NOT NULL, title text, url text, author text,
  lastupdate timestamp NOT NULL, delflag char(1) NOT NULL DEFAULT 'N', body text);
CREATE TABLE grants (item_id bigint REFERENCES items, principal text NOT NULL, is_group boolean NOT NULL,
  changed timestamp NOT NULL DEFAULT '2024-01-01');
INSERT INTO items VALUES
  (1, 'a', 'Quarterly report', 'http://intranet/docs/1', 'alice', '2024-01-01 10:00', 'N', 'Sales rose in the third quarter.'),
  (2, 'b', 'Travel policy', 'http://intranet/docs/2', 'bob', '2024-01-02 10:00', 'N', 'Book trains for trips under 500 km.'),
  (3, 'c', 'Onboarding', 'http://intranet/docs/3', 'carol', '2024-01-03 10:00', 'N', 'Welcome aboard.'),
  (4, 'd', 'Old price list', 'http://intranet/docs/4', 'dave', '2024-01-04 10:00', 'N', 'Prices of 2023.'),
  (5, 'e', 'Holiday calendar', 'http://intranet/docs/5', 'erin', '2024-01-05 10:00', 'N', 'Offices close on 24 December.');
INSERT INTO grants (item_id, principal, is_group) VALUES
  (1, 'alice', false), (1, 'bob', false), (1, 'sales', true), (2, 'staff', true);
SQL
echo "Postgres up on 127.0.0.1:$PORT (database crawlsource)"
