-- STAND-IN (part of the SQL Server stand-in): a database with a company but without the Delta tables, which
-- the database picker must leave out.
DROP SCHEMA IF EXISTS dbo CASCADE;
CREATE SCHEMA dbo;
CREATE TABLE dbo.MyCompany (Name text, Bulstat text);
INSERT INTO dbo.MyCompany VALUES ('Архив Демо ООД', '204567891');
