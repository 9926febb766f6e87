-- Stand-in for pg_bigm, a PostgreSQL extension that Debian does not package.
-- gin_bigm_ops is a GIN operator class for text built on pg_trgm's GIN support functions, so that
-- CREATE INDEX ... USING GIN (lower(col) gin_bigm_ops) and LIKE searches on lower(col) work as written.
-- LIKE (~~) is strategy 3: pg_trgm's functions read strategy 1 as similarity (%), which would let the
-- index drop rows that match the LIKE.
CREATE EXTENSION IF NOT EXISTS pg_trgm;

CREATE OPERATOR CLASS gin_bigm_ops FOR TYPE text USING gin AS
  OPERATOR 3 ~~ (text, text),
  FUNCTION 2 gin_extract_value_trgm(text, internal),
  FUNCTION 3 gin_extract_query_trgm(text, internal, int2, internal, internal, internal, internal),
  FUNCTION 4 gin_trgm_consistent(internal, int2, text, int4, internal, internal, internal, internal),
  STORAGE int4;
