#!/bin/sh
# Test helper (not part of the product): makes a throwaway local CA and one server
# certificate signed by it, for the stand-in servers in stubs/manager and stubs/portal.
#
#   stubs/certs.sh [DIR]        DIR defaults to stubs/certs beside this script
#
# Writes into DIR:
#   ca.pem, ca.key        the local CA (basicConstraints CA:TRUE, keyUsage keyCertSign/cRLSign)
#   server.pem, server.key  server certificate signed by the CA, SAN DNS:localhost,
#                         DNS:portal.example, IP:127.0.0.1, extendedKeyUsage serverAuth
#   bundle.pem            the system CA bundle (if present) followed by ca.pem; point
#                         SSL_CERT_FILE at it so .NET / OpenSSL clients trust the stand-ins
#   hashed/               ca.pem plus its `openssl rehash` link, usable as SSL_CERT_DIR
# Idempotent: when all files are there already it does nothing.
set -eu

here=$(cd "$(dirname "$0")" && pwd)
dir=${1:-$here/certs}
mkdir -p "$dir"
cd "$dir"

if [ -s ca.pem ] && [ -s ca.key ] && [ -s server.pem ] && [ -s server.key ] && [ -s bundle.pem ] && [ -d hashed ]; then
    echo "certs.sh: certificates already present in $dir" >&2
    exit 0
fi

umask 077
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT

if [ ! -s ca.pem ] || [ ! -s ca.key ]; then
    cat > "$tmp/ca.cnf" <<'EOF'
[req]
distinguished_name = dn
prompt = no
x509_extensions = v3_ca
[dn]
CN = rensaRia test stand-in CA
O = rensaRia client tests
[v3_ca]
basicConstraints = critical, CA:TRUE
keyUsage = critical, keyCertSign, cRLSign
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid:always
EOF
    openssl req -x509 -new -newkey rsa:2048 -nodes -sha256 -days 3650 \
        -keyout ca.key -out ca.pem -config "$tmp/ca.cnf" 2>/dev/null
    # a new CA invalidates any old server certificate
    rm -f server.pem server.key bundle.pem
    rm -rf hashed
fi

if [ ! -s server.pem ] || [ ! -s server.key ]; then
    cat > "$tmp/server.cnf" <<'EOF'
[req]
distinguished_name = dn
prompt = no
[dn]
CN = localhost
O = rensaRia client tests
[v3_server]
basicConstraints = critical, CA:FALSE
keyUsage = critical, digitalSignature, keyEncipherment
extendedKeyUsage = serverAuth
subjectAltName = DNS:localhost, DNS:portal.example, IP:127.0.0.1
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid, issuer
EOF
    openssl req -new -newkey rsa:2048 -nodes -sha256 \
        -keyout server.key -out "$tmp/server.csr" -config "$tmp/server.cnf" 2>/dev/null
    openssl x509 -req -in "$tmp/server.csr" -CA ca.pem -CAkey ca.key -CAcreateserial \
        -CAserial "$tmp/ca.srl" -sha256 -days 825 \
        -extfile "$tmp/server.cnf" -extensions v3_server -out server.pem 2>/dev/null
    rm -f bundle.pem
fi

if [ ! -s bundle.pem ]; then
    : > bundle.pem
    if [ -f /etc/ssl/certs/ca-certificates.crt ]; then
        cat /etc/ssl/certs/ca-certificates.crt >> bundle.pem
        echo >> bundle.pem
    fi
    cat ca.pem >> bundle.pem
fi

if [ ! -d hashed ]; then
    mkdir hashed
    cp ca.pem hashed/rensaria-test-ca.pem
    openssl rehash hashed >/dev/null 2>&1 || {
        h=$(openssl x509 -hash -noout -in ca.pem)
        ln -sf rensaria-test-ca.pem "hashed/$h.0"
    }
fi

# the certificates are public; the keys stay private to the owner
chmod 644 ca.pem server.pem bundle.pem
chmod 600 ca.key server.key
chmod 755 hashed
chmod 644 hashed/*

openssl verify -CAfile ca.pem server.pem >&2
echo "certs.sh: made CA and server certificate in $dir" >&2
