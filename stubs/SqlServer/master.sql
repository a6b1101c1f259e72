-- STAND-IN (part of the SQL Server stand-in): the "master" database's sys.databases. Database ids 1–4 are
-- the system databases, as on SQL Server.
CREATE OR REPLACE VIEW sys.databases AS
    SELECT datname::text AS name, 0 AS state,
           CASE WHEN datname IN ('master', 'postgres') THEN 1 ELSE oid::bigint END AS database_id
    FROM pg_catalog.pg_database WHERE datallowconn AND NOT datistemplate;
