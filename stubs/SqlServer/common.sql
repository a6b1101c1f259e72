-- STAND-IN (part of the SQL Server stand-in): what every database of the stand-in server needs so that the
-- rewritten T-SQL runs on PostgreSQL: STUFF, YEAR, STRING_SPLIT, HAS_DBACCESS, TRY_CAST to int, "+" on strings
-- and sys.tables.
CREATE OR REPLACE FUNCTION public.stuff(s text, start int, len int, repl text) RETURNS text
    LANGUAGE sql IMMUTABLE AS $$ SELECT overlay(s placing repl from start for len) $$;
CREATE OR REPLACE FUNCTION public.year(d timestamp) RETURNS int
    LANGUAGE sql IMMUTABLE AS $$ SELECT extract(year from d)::int $$;
CREATE OR REPLACE FUNCTION public.string_split(s text, sep text) RETURNS TABLE(value text)
    LANGUAGE sql IMMUTABLE AS $$ SELECT unnest(string_to_array(s, sep)) $$;
CREATE OR REPLACE FUNCTION public.try_cast_int(s text) RETURNS int
    LANGUAGE plpgsql IMMUTABLE AS $$ BEGIN RETURN s::int; EXCEPTION WHEN others THEN RETURN NULL; END $$;
CREATE OR REPLACE FUNCTION public.has_dbaccess(db text) RETURNS int
    LANGUAGE sql STABLE AS $$ SELECT has_database_privilege(db, 'CONNECT')::int $$;
CREATE OR REPLACE FUNCTION public.text_plus(a text, b text) RETURNS text
    LANGUAGE sql IMMUTABLE AS $$ SELECT a || b $$;
DO $$ BEGIN
    IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '+' AND oprleft = 'text'::regtype AND oprright = 'text'::regtype) THEN
        CREATE OPERATOR public.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = public.text_plus);
    END IF;
END $$;
-- Names compare without regard to case, as under SQL Server's usual collation.
CREATE EXTENSION IF NOT EXISTS citext;
CREATE SCHEMA IF NOT EXISTS sys;
DROP VIEW IF EXISTS sys.tables;
CREATE VIEW sys.tables AS SELECT tablename::citext AS name FROM pg_catalog.pg_tables WHERE schemaname = 'dbo';
