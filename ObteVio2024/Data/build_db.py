"""Builds one SQLite database from its text schema/data file: python3 build_db.py <name>.sql <name>.db

The database is written fresh (to a temporary file, then moved into place), so a rebuild never
keeps rows from an older build."""
import os
import sqlite3
import sys

src, dst = sys.argv[1], sys.argv[2]
os.makedirs(os.path.dirname(os.path.abspath(dst)), exist_ok=True)
tmp = dst + ".tmp"
if os.path.exists(tmp):
    os.remove(tmp)
con = sqlite3.connect(tmp)
with open(src, encoding="utf-8") as f:
    con.executescript(f.read())
con.commit()
con.close()
os.replace(tmp, dst)
