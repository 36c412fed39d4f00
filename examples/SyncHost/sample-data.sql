-- Sample ERP rows for a first run of the sync host: employees, projects (y..Dimensjon, DimType 1) with
-- their contracts, orders with a project, and one lonnsart (LN_TransType 120, Payroll 150).
INSERT INTO c_name (id, Name) VALUES (1, 'Ola Nordmann'), (2, 'Kari Nordmann'), (3, 'Per Olav Hansen');
INSERT INTO tl_employee (EmployeeNumber, PID, nameid, BirthDate, Dim2, LastEdit) VALUES
    (1, '05038012345', 1, '1980-03-05 00:00:00.000', 10, '2024-05-01 08:00:00.000'),
    (2, NULL, 2, '1975-11-23 00:00:00.000', 20, '2024-05-01 09:00:00.000'),
    (3, NULL, 3, NULL, NULL, '2024-05-01 10:00:00.000');
INSERT INTO c_Phone (NameLink, phonetype, Phone) VALUES (1, 150101, '22334455'), (1, 150102, '99887766'), (2, 150102, '91234567');
INSERT INTO c_email (NameLink, mailadr) VALUES (1, 'ola@example.no'), (2, 'kari@example.no');
INSERT INTO c_Address (NameLink, Address, Address2, Postal_code, City) VALUES (1, 'Storgata 1', 'Oppgang B', '0155', 'Oslo');
INSERT INTO LN_EmployeeDetails (EmpNo, empstatus) VALUES (1, 0), (2, 0), (3, 0);
INSERT INTO Dimensjon (ID, DimType, DimTall, Navn, Notat, Ended, LastEdit) VALUES
    (1, 1, 100, 'Nybygg Storgata', 'Bolig med 12 leiligheter', 0, '2024-05-01 08:00:00.000'),
    (2, 1, 200, 'Rehabilitering Kirkeveien', NULL, 0, '2024-05-01 08:30:00.000'),
    (3, 2, 10, 'Avdeling Oslo', NULL, 0, '2024-05-01 08:00:00.000');
INSERT INTO OrderContract (ID, Responsible, dim2, LastEdit) VALUES (100, 7, 10, '2024-05-01 08:00:00.000'), (200, 8, 20, '2024-05-01 08:30:00.000');
INSERT INTO Selger (nr, Ansatt_nr) VALUES (7, 1), (8, 2);
INSERT INTO ORDRE (Ordrenr, Dim1, Kommentarer, Fritekst, ms_avsluttet, LastEdit) VALUES
    (5001, 100, 'Montering', 'Montering av kjøkken', 0, '2024-05-01 11:00:00.000'),
    (5002, 200, NULL, 'Riving av bad', 0, '2024-05-01 12:00:00.000');
INSERT INTO Tidsbanken_Order (OrderRef, SyncActive, ActiveInTids) VALUES (5001, -1, 1);
INSERT INTO LN_TransType (ID) VALUES (120);
INSERT INTO Payroll (ID, SalaryType) VALUES (150, 120);
