-- Schema and seed of the POS back office: one inventory whose operation date is today.
DROP TABLE IF EXISTS docdetail, document, documenttype, materials, units, staffs, inventory, languages;

CREATE TABLE languages (
  LangID INT PRIMARY KEY,
  CultureString VARCHAR(10) NOT NULL,
  FullDateFormat VARCHAR(30) NOT NULL,
  FullDateTimeFormat VARCHAR(30) NOT NULL,
  MaterialQtyFormat VARCHAR(20) NOT NULL
);

CREATE TABLE inventory (
  InventoryID INT PRIMARY KEY,
  ShopID INT NOT NULL,
  InventoryName VARCHAR(100) NOT NULL,
  OperationDate DATE NOT NULL,
  WeeklyCountDay INT NULL -- 0 Sunday .. 6 Saturday; NULL counts daily
);

CREATE TABLE staffs (
  StaffID INT PRIMARY KEY,
  StaffCode VARCHAR(20) NOT NULL,
  StaffFirstName VARCHAR(50) NOT NULL,
  StaffLastName VARCHAR(50) NOT NULL
);

CREATE TABLE units (
  UnitID INT PRIMARY KEY,
  UnitName VARCHAR(50) NOT NULL
);

CREATE TABLE materials (
  MaterialID INT PRIMARY KEY,
  MaterialCode VARCHAR(20) NOT NULL UNIQUE,
  MaterialName VARCHAR(100) NOT NULL,
  UnitSmallID INT NOT NULL REFERENCES units (UnitID),
  UnitLargeID INT NOT NULL REFERENCES units (UnitID), -- the count unit
  UnitSmallRatio DECIMAL(18,4) NOT NULL -- small units in one count unit
);

CREATE TABLE documenttype (
  DocumentTypeID INT PRIMARY KEY,
  DocumentTypeName VARCHAR(100) NOT NULL,
  MovementInStock INT NOT NULL -- +1 into stock, -1 out of stock, 0 no move
);

CREATE TABLE document (
  DocumentID INT AUTO_INCREMENT PRIMARY KEY,
  InventoryID INT NOT NULL REFERENCES inventory (InventoryID),
  DocumentTypeID INT NOT NULL REFERENCES documenttype (DocumentTypeID),
  DocumentDate DATE NOT NULL,
  DocumentStatus INT NOT NULL, -- 1 open, 2 approved, 99 cancelled
  Remark VARCHAR(255) NULL,
  InputBy INT NULL,
  InsertDate DATETIME NULL,
  UpdateBy INT NULL,
  UpdateDate DATETIME NULL,
  ApproveBy INT NULL,
  ApproveDate DATETIME NULL,
  CancelBy INT NULL,
  CancelDate DATETIME NULL
);

CREATE TABLE docdetail (
  DocDetailID INT AUTO_INCREMENT PRIMARY KEY,
  DocumentID INT NOT NULL REFERENCES document (DocumentID),
  MaterialID INT NOT NULL REFERENCES materials (MaterialID),
  ProductAmount DECIMAL(18,4) NOT NULL DEFAULT 0, -- in UnitID; a count: -1 not counted yet
  ProductCurrAmount DECIMAL(18,4) NOT NULL DEFAULT 0,
  UnitID INT NOT NULL REFERENCES units (UnitID),
  UnitSmallAmount DECIMAL(18,4) NOT NULL DEFAULT 0 -- ProductAmount in the material's small unit
);

INSERT INTO languages VALUES
  (1, 'th-TH', 'dd MMMM yyyy', 'dd MMMM yyyy HH:mm', '#,##0.00'),
  (2, 'en-US', 'dd MMMM yyyy', 'dd MMMM yyyy HH:mm', '#,##0.00');

INSERT INTO inventory VALUES (1, 1, 'Main store', CURDATE(), NULL);

INSERT INTO staffs VALUES (1, 'S001', 'Somchai', 'Jaidee'), (2, 'S002', 'Suda', 'Rakdee');

INSERT INTO units VALUES (1, 'g'), (2, 'kg'), (3, 'carton'), (4, 'case'), (5, 'cup'), (6, 'box');

INSERT INTO materials VALUES
  (1, 'M001', 'Coffee beans', 1, 2, 1000),
  (2, 'M002', 'Milk', 3, 4, 12),
  (3, 'M003', 'Paper cup', 5, 6, 50);

INSERT INTO documenttype VALUES
  (1, 'Receipt', 1),
  (2, 'Sale', -1),
  (10, 'Month carry-forward', 0),
  (18, 'Adjustment in', 1),
  (19, 'Adjustment out', -1),
  (24, 'Daily stock count', 0);

INSERT INTO document (DocumentID, InventoryID, DocumentTypeID, DocumentDate, DocumentStatus, InputBy, InsertDate, ApproveBy, ApproveDate) VALUES
  (1, 1, 10, DATE_FORMAT(CURDATE(), '%Y-%m-01'), 2, 1, NOW(), 1, NOW()),
  (2, 1, 1, CURDATE() - INTERVAL 2 DAY, 2, 1, NOW(), 1, NOW()),
  (3, 1, 2, CURDATE() - INTERVAL 1 DAY, 2, 1, NOW(), 1, NOW());

-- stock today: 3.5 kg coffee, 4.5 cases of milk, 8 boxes of cups
INSERT INTO docdetail (DocumentID, MaterialID, ProductAmount, UnitID, UnitSmallAmount) VALUES
  (2, 1, 5, 2, 5000), (2, 2, 5, 4, 60), (2, 3, 10, 6, 500),
  (3, 1, 1500, 1, 1500), (3, 2, 6, 3, 6), (3, 3, 100, 5, 100);
