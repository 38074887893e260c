CREATE TABLE Cliente (Id int PRIMARY KEY, Nombre nvarchar NOT NULL, Alta datetime);
CREATE TABLE Cotizacion (Id int PRIMARY KEY, Folio nvarchar NOT NULL, Total real, ClienteId int REFERENCES Cliente (Id));
CREATE TABLE Producto (Id int PRIMARY KEY, Nombre nvarchar NOT NULL, Precio real);
CREATE TABLE CotizacionProducto (CotizacionId int NOT NULL REFERENCES Cotizacion (Id), ProductoId int NOT NULL REFERENCES Producto (Id), PRIMARY KEY (CotizacionId, ProductoId));
CREATE TRIGGER ClienteId AFTER INSERT ON Cliente WHEN NEW.Id IS NULL BEGIN UPDATE Cliente SET Id = NEW.rowid WHERE rowid = NEW.rowid; END;
CREATE TRIGGER CotizacionId AFTER INSERT ON Cotizacion WHEN NEW.Id IS NULL BEGIN UPDATE Cotizacion SET Id = NEW.rowid WHERE rowid = NEW.rowid; END;
CREATE TRIGGER ProductoId AFTER INSERT ON Producto WHEN NEW.Id IS NULL BEGIN UPDATE Producto SET Id = NEW.rowid WHERE rowid = NEW.rowid; END;
