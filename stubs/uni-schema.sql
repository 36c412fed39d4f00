-- Stand-in for the ERP's SQL Server databases c, t and y: the tables that the project's SQL names, with
-- only the columns it names, in one SQLite file (the connection stand-in maps c..x, t..x and y..x to x).
-- Dates are text 'yyyy-MM-dd HH:mm:ss.fff'. TransMain is where the import stand-in writes transactions.
CREATE TABLE c_name (id int PRIMARY KEY, Name varchar(100));
CREATE TABLE tl_employee (EmployeeNumber int PRIMARY KEY, PID varchar(11), nameid int, BirthDate datetime, Dim2 int, LastEdit datetime);
CREATE TABLE c_Phone (NameLink int, phonetype int, Phone varchar(30));
CREATE TABLE c_email (NameLink int, mailadr varchar(100));
CREATE TABLE c_Address (NameLink int, Address varchar(100), Address2 varchar(100), Postal_code varchar(10), City varchar(50));
CREATE TABLE LN_EmployeeDetails (EmpNo int PRIMARY KEY, empstatus smallint);
CREATE TABLE Dimensjon (ID integer PRIMARY KEY, DimType int, DimTall int, Navn varchar(100), Notat text, Ended smallint, LastEdit datetime);
CREATE TABLE OrderContract (ID int PRIMARY KEY, Responsible int, dim2 int, LastEdit datetime);
CREATE TABLE Selger (nr int PRIMARY KEY, Ansatt_nr int);
CREATE TABLE ORDRE (Ordrenr int PRIMARY KEY, Dim1 int, Kommentarer varchar(100), Fritekst text, ms_avsluttet smallint, LastEdit datetime);
CREATE TABLE LN_TransType (ID int PRIMARY KEY);
CREATE TABLE Payroll (ID int PRIMARY KEY, SalaryType int);
CREATE TABLE MSLog (ID integer PRIMARY KEY, AgentID int, Version varchar(20), Workstation varchar(50), Type varchar(20), ActivityID int, Category int,
    Message varchar(255), Description text, Time datetime);
CREATE TABLE Import_TransMain (ID integer PRIMARY KEY, ImportAgentRef int, AdmUserRef int, ImportExternalID varchar(50), Date datetime,
    Amount real, Dim1 int, Dim2 int, OrderRef int, HourActivityRef int, EmployeeRef int, Remark varchar(255), InvoiceAmount real,
    InvoicePrice real, FromTime varchar(20), ToTime varchar(20), Status int NOT NULL DEFAULT 0, TransMainRef int);
CREATE TABLE Import_TransPayroll (ID integer PRIMARY KEY, Import_TransMainRef int, GridColRef int, Amount real, Rate real, Cost real);
CREATE TABLE TransMain (ID integer PRIMARY KEY, Date datetime, Amount real, EmployeeRef int, OrderRef int, Dim1 int, Dim2 int,
    HourActivityRef int, Remark varchar(255));
