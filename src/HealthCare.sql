-- The part of the HIS database HealthCare that the adapter reads and writes.

CREATE TABLE MedOrder (
    OrderNo VARCHAR(50) NOT NULL PRIMARY KEY,
    VisitNo VARCHAR(50),
    ChargeFlag INT,
    UpdateTime DATETIME
);

CREATE TABLE MedItem (
    ItemNo VARCHAR(50) NOT NULL PRIMARY KEY,
    OrderNo VARCHAR(50),
    ItemCode VARCHAR(50),
    TreatStatus VARCHAR(2),
    ExamStatus VARCHAR(4),
    LISBarcode VARCHAR(50),
    IsCharge BIT,
    ChargeNo VARCHAR(50),
    InvNo VARCHAR(50),
    InvLoc SMALLINT,
    MedType INT,
    DrugDays INT,
    TotQty DECIMAL(18, 4),
    IsSelf BIT,
    PairNo VARCHAR(50),
    UpdateUser VARCHAR(50),
    UpdateTime DATETIME
);

CREATE TABLE MedItemCharge (
    ChargeID VARCHAR(50) NOT NULL PRIMARY KEY,
    ItemNo VARCHAR(50),
    ChargeNo VARCHAR(50),
    IsCharge INT,
    UpdateUserID VARCHAR(50),
    UpdateTime DATETIME
);

CREATE TABLE MedCharge (
    ChargeID VARCHAR(50) NOT NULL PRIMARY KEY,
    VisitNo VARCHAR(50),
    SystemId VARCHAR(50),
    MedType INT,
    ExecDate DATETIME,
    ItemCode VARCHAR(50),
    TotQty DECIMAL(18, 4),
    TotDay SMALLINT,
    IsCharge BIT,
    IsSelf BIT,
    FeeType TINYINT,
    OrigAmt DECIMAL(18, 4),
    DiscountAmt DECIMAL(18, 4),
    AddAmt DECIMAL(18, 4),
    FeePayAmt DECIMAL(18, 4),
    ChargeUser VARCHAR(50),
    ChargeTime DATETIME,
    PayNo VARCHAR(50),
    Remark VARCHAR(200),
    ChargeStatus VARCHAR(10),
    UpdateUser VARCHAR(50),
    UpdateTime DATETIME,
    InvNo VARCHAR(50),
    InvLoc SMALLINT,
    PairNo INT,
    Ward VARCHAR(50),
    RoomBed VARCHAR(50),
    ItemNo VARCHAR(50),
    ChargNo VARCHAR(50),
    PayNoType INT
);

CREATE SEQUENCE Seq_MedCharge_ChargeID START WITH 1 INCREMENT BY 1;

CREATE TABLE LabApply (
    ApplyNo VARCHAR(50) NOT NULL PRIMARY KEY,
    ItemNo VARCHAR(50),
    BarCode VARCHAR(50),
    CollectionTime DATETIME,
    CollectionUserId VARCHAR(50),
    CollectionFlag INT,
    CollectionDivNo VARCHAR(50),
    CollectionDivName VARCHAR(100),
    ReceiveTime DATETIME,
    ReceiveUserId VARCHAR(50),
    ReceiveUserName VARCHAR(100),
    ReceiveDepartNo VARCHAR(50),
    ReceiveDepartName VARCHAR(100),
    ReceiveFlag INT,
    BackTime DATETIME,
    BackUserId VARCHAR(50),
    BackUserName VARCHAR(100),
    BackReason VARCHAR(200),
    BackFlag INT,
    PackFlag INT,
    SendTime DATETIME,
    SendUserId VARCHAR(50),
    SendUserName VARCHAR(100),
    SendFlag INT,
    ExecutableFlag INT,
    ChargeFlag INT
);

CREATE TABLE VisitRecord (
    VisitNo VARCHAR(50) NOT NULL PRIMARY KEY,
    VisitType VARCHAR(2),
    ChartNo VARCHAR(50)
);

CREATE TABLE MedCodeSet (
    ItemCode VARCHAR(50) NOT NULL PRIMARY KEY,
    FeeType SMALLINT
);

CREATE TABLE OutPatient (
    VisitNo VARCHAR(50) NOT NULL PRIMARY KEY
);

CREATE TABLE InPatient (
    VisitNo VARCHAR(50) NOT NULL PRIMARY KEY,
    DivNo VARCHAR(50),
    DepartNo VARCHAR(50),
    BedNo VARCHAR(50)
);

CREATE TABLE Emergency (
    VisitNo VARCHAR(50) NOT NULL PRIMARY KEY,
    BedNo VARCHAR(50)
);

CREATE TABLE V_Ward (
    DepartNo VARCHAR(50) NOT NULL PRIMARY KEY,
    DepartName VARCHAR(100)
);

CREATE TABLE Bed (
    BedNo VARCHAR(50) NOT NULL PRIMARY KEY,
    RoomBed VARCHAR(50)
);
