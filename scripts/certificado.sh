#!/bin/bash
# Creates a self-signed certificate with its private key (CN=DrateVio_Certificado) in Mono's "My" store of the current
# user: the GNRE and EFD-Reinf services find it by serial, and EFD-Reinf signs its events with it (tests and README examples; its serial goes in configuracao_servico).
# One is kept only when X509Store, as the program opens it, gives it with its key: Mono's native certificates refuse some
# keys drawn (a key number whose top byte is zero), so such a certificate is removed and made again.
set -e
# removes the DrateVio certificates that X509Store gives without their key, and succeeds when one with its key is left
com_chave() {
    csharp <<'EOF' 2>&1 | grep -qx True
using System.Security.Cryptography.X509Certificates;
var s = new X509Store(StoreName.My, StoreLocation.CurrentUser);
s.Open(OpenFlags.ReadWrite);
var ok = false;
foreach (var c in s.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=DrateVio_Certificado", false)) { if (c.HasPrivateKey) ok = true; else s.Remove(c); }
print(ok);
EOF
}
for tentativa in 1 2 3 4 5 6 7 8 9 10; do
    com_chave && exit 0
    D=$(mktemp -d)
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=DrateVio_Certificado -keyout "$D/k.pem" -out "$D/c.pem" 2>/dev/null
    openssl x509 -in "$D/c.pem" -outform DER -out "$D/c.cer"
    # Mono reads only the older PKCS#12 algorithms
    openssl pkcs12 -export $(openssl version | grep -q "^OpenSSL [3-9]" && echo -legacy) -inkey "$D/k.pem" -in "$D/c.pem" -out "$D/c.pfx" -passout pass:reinf
    certmgr -add -c My "$D/c.cer" >/dev/null
    certmgr -importKey -c -p reinf My "$D/c.pfx" >/dev/null
    rm -rf "$D"
done
echo "certificado.sh: no certificate made reached X509Store with its key" >&2
exit 1
