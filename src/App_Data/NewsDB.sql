CREATE TABLE TNews (
    number int NOT NULL PRIMARY KEY,
    link nvarchar(400) NULL,
    title nvarchar(400) NULL
);
