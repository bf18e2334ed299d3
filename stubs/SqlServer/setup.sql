-- Stand-in for SQL Server, for running the agent on a machine without it: what PostgreSQL needs
-- to answer the T-SQL the stand-in (stubs/SqlServer) passes on.
--
-- Run it as the postgres OS user in template1 (so a database made later has it all) and in every
-- database that exists; stubs/sqlserver.sh start does both:
--   sudo -u postgres psql -d <database> -v sa_password='<password>' -f setup.sql
-- It also makes the `sa` login a superuser with the password in the psql variable sa_password,
-- by default ElvaRen-sa-1 (sqlserver.sh passes SQLSTUB_SA_PASSWORD when it is set).
-- Safe to run again: every object is created or replaced.
\set ON_ERROR_STOP on
SET client_min_messages = warning;
\if :{?sa_password}
\else
\set sa_password 'ElvaRen-sa-1'
\endif

SELECT 'CREATE ROLE sa' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'sa') \gexec
ALTER ROLE sa WITH LOGIN SUPERUSER PASSWORD :'sa_password';

-- dbo is where the project's tables live; sys holds the catalog views SQL Server has.
CREATE SCHEMA IF NOT EXISTS dbo;
CREATE SCHEMA IF NOT EXISTS sys;
GRANT USAGE ON SCHEMA dbo, sys TO PUBLIC;

-- CAST(… AS datetime) and CAST(… AS datetime2), found through the session's search_path (dbo, public).
DO $$
BEGIN
    IF to_regtype('dbo.datetime') IS NULL THEN CREATE DOMAIN dbo.datetime AS timestamp; END IF;
    IF to_regtype('dbo.datetime2') IS NULL THEN CREATE DOMAIN dbo.datetime2 AS timestamp; END IF;
END $$;

-- SYSDATETIME() is the server's local time, SYSUTCDATETIME() UTC, both without a zone.
CREATE OR REPLACE FUNCTION dbo.sysdatetime() RETURNS timestamp
    LANGUAGE sql STABLE AS $$ SELECT statement_timestamp()::timestamp $$;
CREATE OR REPLACE FUNCTION dbo.sysutcdatetime() RETURNS timestamp
    LANGUAGE sql STABLE AS $$ SELECT statement_timestamp() AT TIME ZONE 'UTC' $$;

-- A DATEADD / DATEDIFF unit (the stand-in quotes it) by its full name, abbreviations included.
CREATE OR REPLACE FUNCTION dbo.sqlstub_unit(unit text) RETURNS text
    LANGUAGE plpgsql IMMUTABLE AS $$
DECLARE u text := lower(unit);
BEGIN
    IF u IN ('year', 'yy', 'yyyy') THEN RETURN 'year';
    ELSIF u IN ('quarter', 'qq', 'q') THEN RETURN 'quarter';
    ELSIF u IN ('month', 'mm', 'm') THEN RETURN 'month';
    ELSIF u IN ('week', 'wk', 'ww') THEN RETURN 'week';
    ELSIF u IN ('day', 'dd', 'd') THEN RETURN 'day';
    ELSIF u IN ('hour', 'hh') THEN RETURN 'hour';
    ELSIF u IN ('minute', 'mi', 'n') THEN RETURN 'minute';
    ELSIF u IN ('second', 'ss', 's') THEN RETURN 'second';
    ELSIF u IN ('millisecond', 'ms') THEN RETURN 'millisecond';
    END IF;
    RAISE EXCEPTION '% is not a recognized date part.', unit;
END $$;

-- DATEADD(unit, number, date).
CREATE OR REPLACE FUNCTION dbo.dateadd(unit text, number int, d timestamp) RETURNS timestamp
    LANGUAGE plpgsql IMMUTABLE AS $$
DECLARE u text := dbo.sqlstub_unit(unit);
BEGIN
    RETURN CASE u
        WHEN 'quarter' THEN d + make_interval(months => 3 * number)
        WHEN 'millisecond' THEN d + make_interval(secs => number / 1000.0)
        ELSE d + number * ('1 ' || u)::interval
    END;
END $$;

-- DATEDIFF(unit, start, end): the number of unit boundaries crossed, as SQL Server counts them
-- (DAY counts midnights, SECOND whole-second ticks, WEEK Sundays), as int.
CREATE OR REPLACE FUNCTION dbo.datediff(unit text, s timestamp, e timestamp) RETURNS int
    LANGUAGE plpgsql IMMUTABLE AS $$
DECLARE u text := dbo.sqlstub_unit(unit);
BEGIN
    RETURN CASE u
        WHEN 'year' THEN extract(year FROM e) - extract(year FROM s)
        WHEN 'quarter' THEN (extract(year FROM e) - extract(year FROM s)) * 4 + extract(quarter FROM e) - extract(quarter FROM s)
        WHEN 'month' THEN (extract(year FROM e) - extract(year FROM s)) * 12 + extract(month FROM e) - extract(month FROM s)
        WHEN 'week' THEN floor((e::date - date '2000-01-02') / 7.0) - floor((s::date - date '2000-01-02') / 7.0)
        WHEN 'day' THEN e::date - s::date
        ELSE round(extract(epoch FROM date_trunc(u, e) - date_trunc(u, s))
            / CASE u WHEN 'hour' THEN 3600 WHEN 'minute' THEN 60 WHEN 'second' THEN 1 ELSE 0.001 END)
    END;
END $$;

-- `bitcolumn = 1`: SQL Server's bit compares with integers, PostgreSQL's boolean does not.
CREATE OR REPLACE FUNCTION dbo.sqlstub_bit_eq(b boolean, i int) RETURNS boolean
    LANGUAGE sql IMMUTABLE AS $$ SELECT b = (i <> 0) $$;
CREATE OR REPLACE FUNCTION dbo.sqlstub_bit_ne(b boolean, i int) RETURNS boolean
    LANGUAGE sql IMMUTABLE AS $$ SELECT b <> (i <> 0) $$;
DO $$
BEGIN
    IF to_regoperator('dbo.=(boolean,integer)') IS NULL THEN
        CREATE OPERATOR dbo.= (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = dbo.sqlstub_bit_eq);
        CREATE OPERATOR dbo.<> (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = dbo.sqlstub_bit_ne);
    END IF;
END $$;

-- sys.databases: master is PostgreSQL's postgres database; the user databases (every one that is
-- not a template) have ids above 4, as on SQL Server.
CREATE OR REPLACE VIEW sys.databases AS
    SELECT 'master'::text AS name, 1 AS database_id
    UNION ALL
    SELECT datname::text, oid::int FROM pg_database WHERE NOT datistemplate AND datname <> 'postgres';

-- sys.server_principals: the roles; those that can log in are SQL logins (type S).
CREATE OR REPLACE VIEW sys.server_principals AS
    SELECT rolname::text AS name, oid::int AS principal_id, CASE WHEN rolcanlogin THEN 'S' ELSE 'R' END AS type
    FROM pg_roles WHERE rolname NOT LIKE 'pg\_%';

-- sys.database_principals: the roles granted CONNECT on the current database by name, which
-- CREATE USER does (sys.sp_grantdbaccess), besides the database's owner.
CREATE OR REPLACE VIEW sys.database_principals AS
    SELECT DISTINCT r.rolname::text AS name, r.oid::int AS principal_id, 'S'::text AS type
    FROM pg_database d, aclexplode(d.datacl) a JOIN pg_roles r ON r.oid = a.grantee
    WHERE d.datname = current_database() AND a.privilege_type = 'CONNECT';

GRANT SELECT ON sys.databases, sys.server_principals, sys.database_principals TO PUBLIC;

-- CREATE USER [name] FOR LOGIN [login]: the login may connect to the current database.
CREATE OR REPLACE PROCEDURE sys.sp_grantdbaccess(login text, name text)
    LANGUAGE plpgsql AS $$
BEGIN
    EXECUTE format('GRANT CONNECT ON DATABASE %I TO %I', current_database(), login);
END $$;

-- ALTER ROLE db_datareader ADD MEMBER [name]: SELECT on every table in dbo and public, now and
-- (by default privileges) on those that the caller, postgres or the database's owner make later.
CREATE OR REPLACE PROCEDURE sys.sp_addrolemember(role text, member text)
    LANGUAGE plpgsql AS $$
DECLARE owner text := (SELECT pg_get_userbyid(datdba) FROM pg_database WHERE datname = current_database());
BEGIN
    IF lower(role) <> 'db_datareader' THEN
        RAISE EXCEPTION 'Role % is not served by the SQL Server stand-in; only db_datareader is.', role;
    END IF;
    EXECUTE format('GRANT USAGE ON SCHEMA dbo, public TO %I', member);
    EXECUTE format('GRANT SELECT ON ALL TABLES IN SCHEMA dbo, public TO %I', member);
    EXECUTE format('ALTER DEFAULT PRIVILEGES FOR ROLE postgres, %I, %I IN SCHEMA dbo, public GRANT SELECT ON TABLES TO %I',
        current_user, owner, member);
END $$;
