# Sourced by tests/run.sh: starts on 127.0.0.1 the mail servers of the Mail tests, when they are installed:
# Debian's aiosmtpd on port 2525, with AUTH LOGIN/PLAIN without TLS for one user, delivering into a Maildir, and
# Dovecot IMAP on port 1143 serving that same Maildir as the user's inbox. Exports UTILIDADES_SMTP_PUERTO,
# UTILIDADES_IMAP_PUERTO, UTILIDADES_CORREO_USUARIO, UTILIDADES_CORREO_CLAVE and UTILIDADES_CORREO_DIR (the Maildir).
correo_dir=/tmp/utilidades-correo
correo_usuario=pruebas@localhost
correo_clave=clave-pruebas
mkdir -p "$correo_dir/Maildir/new" "$correo_dir/Maildir/cur" "$correo_dir/Maildir/tmp" "$correo_dir/run"
# Dovecot serves no mail as root: the Maildir belongs to nobody, and root (the SMTP server and the tests) writes into it.
chown -R nobody:nogroup "$correo_dir/Maildir"
# The tests find their messages by subject; messages older than a day are dropped.
find "$correo_dir/Maildir/new" "$correo_dir/Maildir/cur" -type f -mmin +1440 -delete
if /usr/bin/python3 -c "import aiosmtpd" 2>/dev/null && ! (exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null; then
    # aiosmtpd's command line offers no authenticator, so its Controller is configured here: the Mailbox handler
    # stores each message and answers DATA as real servers do ("250 2.0.0 OK queued as ..."), and AUTH is required
    # and accepted without TLS for the one user and password.
    /usr/bin/python3 -c '
import sys, threading
from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult
usuario, clave = sys.argv[3].encode(), sys.argv[4].encode()
class Buzon(Mailbox):
    async def handle_DATA(self, servidor, sesion, sobre):
        await super().handle_DATA(servidor, sesion, sobre)
        return "250 2.0.0 OK queued as %x" % id(sobre)
def autentica(servidor, sesion, sobre, mecanismo, datos):
    return AuthResult(success=(datos.login, datos.password) == (usuario, clave))
Controller(Buzon(sys.argv[1]), hostname="127.0.0.1", port=int(sys.argv[2]), authenticator=autentica,
           auth_require_tls=False, auth_required=True).start()
threading.Event().wait()' "$correo_dir/Maildir" 2525 "$correo_usuario" "$correo_clave" </dev/null >"$correo_dir/smtp.log" 2>&1 &
    for _ in $(seq 40); do (exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null && break; sleep 0.25; done
fi
if command -v dovecot >/dev/null 2>&1 && ! (exec 3<>/dev/tcp/127.0.0.1/1143) 2>/dev/null; then
    echo "$correo_usuario:{PLAIN}$correo_clave" >"$correo_dir/usuarios"
    cat >"$correo_dir/dovecot.conf" <<EOF
base_dir = $correo_dir/run
state_dir = $correo_dir/run
log_path = $correo_dir/dovecot.log
protocols = imap
listen = 127.0.0.1
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
auth_failure_delay = 0
passdb {
  driver = passwd-file
  args = scheme=PLAIN $correo_dir/usuarios
}
userdb {
  driver = static
  args = uid=nobody gid=nogroup home=$correo_dir/Maildir
}
mail_location = maildir:$correo_dir/Maildir
service imap-login {
  inet_listener imap {
    address = 127.0.0.1
    port = 1143
  }
  inet_listener imaps {
    port = 0
  }
}
EOF
    dovecot -c "$correo_dir/dovecot.conf" </dev/null >/dev/null 2>&1
    for _ in $(seq 40); do (exec 3<>/dev/tcp/127.0.0.1/1143) 2>/dev/null && break; sleep 0.25; done
fi
export UTILIDADES_SMTP_PUERTO=2525 UTILIDADES_IMAP_PUERTO=1143 UTILIDADES_CORREO_USUARIO="$correo_usuario" \
    UTILIDADES_CORREO_CLAVE="$correo_clave" UTILIDADES_CORREO_DIR="$correo_dir/Maildir"
