-- Northwind's [Order Details], the table TestConsole reads, with a handful of its rows.
CREATE TABLE [Order Details] (
    OrderID int NOT NULL,
    ProductID int NOT NULL,
    UnitPrice money NOT NULL,
    Quantity smallint NOT NULL,
    Discount real NOT NULL,
    PRIMARY KEY (OrderID, ProductID)
);
INSERT INTO [Order Details] VALUES
    (10248, 11, 14, 12, 0),
    (10248, 42, 9.8, 10, 0),
    (10248, 72, 34.8, 5, 0),
    (10249, 14, 18.6, 9, 0),
    (10249, 51, 42.4, 40, 0);
