#!/bin/bash
# Creates the database "syterel" afresh on the local MariaDB, with the stand-ins' tables and
# SyteRel's schema, and the user the configuration files name.
set -e
cd "$(dirname "$0")/.."
mysql -e "DROP DATABASE IF EXISTS syterel; CREATE DATABASE syterel CHARACTER SET utf8mb4;
  CREATE USER IF NOT EXISTS 'syterel'@'localhost' IDENTIFIED BY 'syterel';
  CREATE USER IF NOT EXISTS 'syterel'@'127.0.0.1' IDENTIFIED BY 'syterel';
  GRANT ALL ON syterel.* TO 'syterel'@'localhost'; GRANT ALL ON syterel.* TO 'syterel'@'127.0.0.1';"
for f in stubs/*/sql/*.sql */sql/*.sql; do
  case "$f" in stubs/*/sql/*|SyteRel.*/sql/*) mysql syterel < "$f";; esac
done
