#!/usr/bin/env bash
# STAND-IN for the maker's update server, which can't be had here: serves the update feed (feed/feed.json: the
# newest version and its installer's file) from files on 127.0.0.1. Nothing here is signed by the maker, so the
# program downloads the newer installer and then does not accept it. The setting UpdateServer points at it.
# Usage: serve.sh [port] [folder]   (defaults: 8766, feed/ beside this script)
here=$(cd "$(dirname "$0")" && pwd)
exec python3 -m http.server "${1:-8766}" --bind 127.0.0.1 --directory "${2:-$here/feed}"
