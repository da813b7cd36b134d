#!/usr/bin/env python3
"""Stand-in for the MinIO (S3) server that holds KeySwitcher's profiles, phrase lists and updates.

Not MinIO: the S3 server of the `moto` package, on 127.0.0.1 only, data in memory. It accepts any
key pair. Unlike MinIO, whose bucket its admin makes, it creates the bucket itself.

    python3 stubs/s3_server.py PORT [BUCKET]      (bucket: keyswitcher)

Prints "ready" once the bucket exists and serves until it is killed.
"""
import sys
import time
import types

# moto's server mode imports flask_cors, which is not installed here; CORS is not needed.
shim = types.ModuleType("flask_cors")
shim.CORS = lambda app, *args, **kwargs: app
sys.modules["flask_cors"] = shim

import boto3  # noqa: E402
from moto.server import ThreadedMotoServer  # noqa: E402


def main():
    port = int(sys.argv[1])
    bucket = sys.argv[2] if len(sys.argv) > 2 else "keyswitcher"
    server = ThreadedMotoServer(ip_address="127.0.0.1", port=port)
    server.start()
    boto3.client("s3", endpoint_url=f"http://127.0.0.1:{port}", region_name="us-east-1",
                 aws_access_key_id="stub", aws_secret_access_key="stub").create_bucket(Bucket=bucket)
    print("ready", flush=True)
    try:
        while True:
            time.sleep(3600)
    finally:
        server.stop()


if __name__ == "__main__":
    main()
