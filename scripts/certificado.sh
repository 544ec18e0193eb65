#!/bin/bash
# Creates, once, a self-signed certificate with its private key (CN=DrateVio_Certificado) in Mono's "My" store of the current
# user: the GNRE and EFD-Reinf services find it by serial, and EFD-Reinf signs its events with it (tests and README examples; its serial goes in configuracao_servico).
set -e
certmgr -list -c My 2>/dev/null | grep -q "CN=DrateVio_Certificado$" && exit 0
D=$(mktemp -d)
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=DrateVio_Certificado -keyout "$D/k.pem" -out "$D/c.pem" 2>/dev/null
openssl x509 -in "$D/c.pem" -outform DER -out "$D/c.cer"
# Mono reads only the older PKCS#12 algorithms
openssl pkcs12 -export $(openssl version | grep -q "^OpenSSL [3-9]" && echo -legacy) -inkey "$D/k.pem" -in "$D/c.pem" -out "$D/c.pfx" -passout pass:reinf
certmgr -add -c My "$D/c.cer" >/dev/null
certmgr -importKey -c -p reinf My "$D/c.pfx" >/dev/null
rm -rf "$D"
