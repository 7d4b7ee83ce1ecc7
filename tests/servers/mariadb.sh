# Sourced by tests/run.sh: starts Debian's MariaDB on 127.0.0.1 when it is installed, with a data folder and a port of
# its own for each checkout (so that two checkouts' test runs don't share one), creates a throw-away database and user,
# and exports UTILIDADES_MYSQL, the connection string the BD tests read.
if command -v mariadbd >/dev/null 2>&1; then
    mariadb_clave=$(pwd | cksum | cut -d' ' -f1)
    mariadb_dir=/tmp/utilidades-mariadb-$mariadb_clave
    mariadb_puerto=$((20000 + mariadb_clave % 10000))
    mariadb_sock=$mariadb_dir/mysqld.sock
    if ! mariadb-admin --no-defaults -S "$mariadb_sock" -uroot ping >/dev/null 2>&1; then
        if [ ! -d "$mariadb_dir/datos/mysql" ]; then
            mkdir -p "$mariadb_dir/datos"
            mariadb-install-db --no-defaults --user=root --datadir="$mariadb_dir/datos" --auth-root-authentication-method=socket \
                --skip-test-db >"$mariadb_dir/install.log" 2>&1
        fi
        mariadbd --no-defaults --user=root --datadir="$mariadb_dir/datos" --socket="$mariadb_sock" --bind-address=127.0.0.1 \
            --port="$mariadb_puerto" --pid-file="$mariadb_dir/mysqld.pid" --log-error="$mariadb_dir/error.log" >/dev/null 2>&1 &
        for _ in $(seq 60); do
            mariadb-admin --no-defaults -S "$mariadb_sock" -uroot ping >/dev/null 2>&1 && break
            sleep 0.5
        done
    fi
    mariadb --no-defaults -S "$mariadb_sock" -uroot -e "DROP DATABASE IF EXISTS utilidades_pruebas;
        CREATE DATABASE utilidades_pruebas;
        CREATE USER IF NOT EXISTS 'utilidades'@'127.0.0.1' IDENTIFIED BY 'pruebas';
        GRANT ALL ON utilidades_pruebas.* TO 'utilidades'@'127.0.0.1';" \
        && export UTILIDADES_MYSQL="Server=127.0.0.1;Port=$mariadb_puerto;Database=utilidades_pruebas;Uid=utilidades;Pwd=pruebas;SslMode=None"
fi
