-- Stand-in part: the SQL Server functions and the text + operator that the library's T-SQL uses,
-- made in PostgreSQL so that they compute what SQL Server computes. Loaded before db/schema.sql.
CREATE FUNCTION getdate() RETURNS timestamp LANGUAGE sql VOLATILE AS 'SELECT clock_timestamp()::timestamp';
CREATE FUNCTION newid() RETURNS text LANGUAGE sql VOLATILE AS 'SELECT upper(gen_random_uuid()::text)';
-- LEN leaves out trailing blanks.
CREATE FUNCTION len(text) RETURNS integer LANGUAGE sql IMMUTABLE STRICT AS 'SELECT length(rtrim($1))';
CREATE FUNCTION charindex(text, text) RETURNS integer LANGUAGE sql IMMUTABLE STRICT AS 'SELECT CASE WHEN $1 = '''' THEN 0 ELSE strpos($2, $1) END';
-- STR(n, len): n rounded to a whole number, right-aligned in len characters; '*' when it does not fit.
CREATE FUNCTION str(numeric, integer) RETURNS text LANGUAGE sql IMMUTABLE STRICT AS
$$SELECT CASE WHEN length(round($1)::text) > $2 THEN repeat('*', $2) ELSE lpad(round($1)::text, $2) END$$;
CREATE FUNCTION dateadd(text, integer, timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE STRICT AS
$$SELECT $3 + ($2 || ' ' || $1)::interval$$;
-- + between strings concatenates; NULL on either side gives NULL, as in SQL Server.
CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);
