-- Stand-in for the platform's KSQL functions and catalog views on PostgreSQL (used by the database layer's KSQL
-- translation, stubs/Platform/Data/Ksql.cs). Run in every business and log database after src/schema.sql.

-- Tables and columns of the current schema, names in upper case (the translation upper-cases the names it compares).
CREATE OR REPLACE VIEW KSQL_USERTABLES AS
    SELECT upper(table_name::text) AS KSQL_TABNAME
    FROM information_schema.tables WHERE table_schema = current_schema();

CREATE OR REPLACE VIEW KSQL_USERCOLUMNS AS
    SELECT upper(table_name::text) AS KSQL_COL_TABNAME, upper(column_name::text) AS KSQL_COL_NAME
    FROM information_schema.columns WHERE table_schema = current_schema();

-- GETDATE(): the local time, without time zone.
CREATE OR REPLACE FUNCTION getdate() RETURNS timestamp LANGUAGE sql STABLE AS $$ SELECT LOCALTIMESTAMP $$;

-- NEWID(): a new uuid as text (FID columns are varchar(36)).
CREATE OR REPLACE FUNCTION newid() RETURNS varchar LANGUAGE sql VOLATILE AS $$ SELECT gen_random_uuid()::varchar $$;

CREATE OR REPLACE FUNCTION year(d timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS $$ SELECT extract(year FROM d)::int $$;
CREATE OR REPLACE FUNCTION month(d timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS $$ SELECT extract(month FROM d)::int $$;
CREATE OR REPLACE FUNCTION dayofmonth(d timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS $$ SELECT extract(day FROM d)::int $$;

-- DATEDIFF(unit, a, b): the number of unit boundaries crossed from a to b.
CREATE OR REPLACE FUNCTION datediff(unit text, a timestamp, b timestamp) RETURNS bigint LANGUAGE sql IMMUTABLE AS $$
    SELECT CASE lower(unit)
        WHEN 'year' THEN extract(year FROM b)::bigint - extract(year FROM a)::bigint
        WHEN 'yy' THEN extract(year FROM b)::bigint - extract(year FROM a)::bigint
        WHEN 'yyyy' THEN extract(year FROM b)::bigint - extract(year FROM a)::bigint
        WHEN 'month' THEN (extract(year FROM b)::bigint - extract(year FROM a)::bigint) * 12 + extract(month FROM b)::bigint - extract(month FROM a)::bigint
        WHEN 'mm' THEN (extract(year FROM b)::bigint - extract(year FROM a)::bigint) * 12 + extract(month FROM b)::bigint - extract(month FROM a)::bigint
        WHEN 'm' THEN (extract(year FROM b)::bigint - extract(year FROM a)::bigint) * 12 + extract(month FROM b)::bigint - extract(month FROM a)::bigint
        WHEN 'day' THEN (b::date - a::date)::bigint
        WHEN 'dd' THEN (b::date - a::date)::bigint
        WHEN 'd' THEN (b::date - a::date)::bigint
        WHEN 'hour' THEN extract(epoch FROM date_trunc('hour', b) - date_trunc('hour', a))::bigint / 3600
        WHEN 'hh' THEN extract(epoch FROM date_trunc('hour', b) - date_trunc('hour', a))::bigint / 3600
        WHEN 'minute' THEN extract(epoch FROM date_trunc('minute', b) - date_trunc('minute', a))::bigint / 60
        WHEN 'mi' THEN extract(epoch FROM date_trunc('minute', b) - date_trunc('minute', a))::bigint / 60
        WHEN 'n' THEN extract(epoch FROM date_trunc('minute', b) - date_trunc('minute', a))::bigint / 60
        WHEN 'second' THEN extract(epoch FROM date_trunc('second', b) - date_trunc('second', a))::bigint
        WHEN 'ss' THEN extract(epoch FROM date_trunc('second', b) - date_trunc('second', a))::bigint
        WHEN 's' THEN extract(epoch FROM date_trunc('second', b) - date_trunc('second', a))::bigint
    END $$;

-- DATEADD(unit, n, d)
CREATE OR REPLACE FUNCTION dateadd(unit text, n int, d timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$
    SELECT d + n * CASE lower(unit)
        WHEN 'year' THEN interval '1 year' WHEN 'yy' THEN interval '1 year' WHEN 'yyyy' THEN interval '1 year'
        WHEN 'month' THEN interval '1 month' WHEN 'mm' THEN interval '1 month' WHEN 'm' THEN interval '1 month'
        WHEN 'week' THEN interval '1 week' WHEN 'wk' THEN interval '1 week'
        WHEN 'day' THEN interval '1 day' WHEN 'dd' THEN interval '1 day' WHEN 'd' THEN interval '1 day'
        WHEN 'hour' THEN interval '1 hour' WHEN 'hh' THEN interval '1 hour'
        WHEN 'minute' THEN interval '1 minute' WHEN 'mi' THEN interval '1 minute' WHEN 'n' THEN interval '1 minute'
        WHEN 'second' THEN interval '1 second' WHEN 'ss' THEN interval '1 second' WHEN 's' THEN interval '1 second'
    END $$;

-- TABLE(fn_StrSplit(@ids, ',', n)) B: the values of an array parameter as rows of column FID
-- (the layer sends whole-number lists as bigint[], others as text[]).
CREATE OR REPLACE FUNCTION fn_StrSplit(ids text[], sep text, n int) RETURNS TABLE (FID text) LANGUAGE sql IMMUTABLE AS $$ SELECT unnest(ids) $$;
CREATE OR REPLACE FUNCTION fn_StrSplit(ids bigint[], sep text, n int) RETURNS TABLE (FID bigint) LANGUAGE sql IMMUTABLE AS $$ SELECT unnest(ids) $$;
