#!/bin/sh
# Installs the front-end packages of package.json from npm and copies the files the web admin loads into wwwroot/lib
# (not committed). Run once before publishing: sh 007_DxWebAdmin/fetch-assets.sh
set -e
cd "$(dirname "$0")"
npm install --no-audit --no-fund --loglevel=error
rm -rf wwwroot/lib
mkdir -p wwwroot/lib/bootstrap wwwroot/lib/fontawesome wwwroot/lib/bootstrap-icons wwwroot/lib/open-iconic
cp -r node_modules/bootstrap/dist/css node_modules/bootstrap/dist/js wwwroot/lib/bootstrap/
cp -r node_modules/@fortawesome/fontawesome-free/css node_modules/@fortawesome/fontawesome-free/webfonts wwwroot/lib/fontawesome/
cp -r node_modules/bootstrap-icons/font/. wwwroot/lib/bootstrap-icons/
cp -r node_modules/open-iconic/font/. wwwroot/lib/open-iconic/
