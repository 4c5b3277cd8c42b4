-- The README example's rows: employee E001 with a work schedule over two weeks of IDN calendar.
-- Loading it again starts the example afresh.
TRUNCATE PCMEPMDCON, PHRTMTIMECOL, PHRTMDAYTYP, PHRTMWSCAL, PHRTMABSTYP, PHRPA0017, PHRPA0018, PHRPA0019, PHRPA0025, PHRPA0125;

-- Saves of overtime (PHRPA0016) and absences (PHRPA0018) run the TM checks.
INSERT INTO PCMEPMDCON VALUES ('PHRPA0016', 'TM'), ('PHRPA0018', 'TM');
INSERT INTO PHRTMTIMECOL VALUES ('PHRPA0016', 'PHRPA0019', '1'), ('PHRPA0018', 'PHRPA0019', '1'), ('PHRPA0018', 'PHRPA0018', '1');

INSERT INTO PHRTMDAYTYP VALUES ('WD', 'WORK', '0800', '1700'), ('OFF', 'OFF', '', '');
INSERT INTO PHRTMWSCAL SELECT 'IDN', 'NORM', to_char(d, 'YYYYMMDD'), CASE WHEN extract(isodow FROM d) > 5 THEN 'OFF' ELSE 'WD' END, 'N'
    FROM generate_series(date '2026-12-07', date '2026-12-20', interval '1 day') AS d;
INSERT INTO PHRPA0025 VALUES ('E001', '20261207', '20261220', 'NORM');

-- 0100 deducts quota type 10 (one day left of 2025's, all of 2026's); 0200 is held to a LeaveQuota of 2.
INSERT INTO PHRTMABSTYP VALUES ('0100', '20260101', '20271231', 'Y', '', '10'), ('0200', '20260101', '20271231', 'N', '2', '');
INSERT INTO PHRPA0017 (EmployeeID, AbsenceQuotaType, StartDate, EndDate, StartDeduction, EndDeduction, OriginalQuota, RemainQuota) VALUES
    ('E001', '10', '20250101', '20251231', '20250101', '20261231', '12', '1'),
    ('E001', '10', '20260101', '20261231', '20260101', '20271231', '12', '12');

INSERT INTO PHRPA0019 VALUES ('E001', '20261215', '20261215', '0700', '2000');
INSERT INTO PHRPA0018 VALUES ('E001', '20261211', '20261211', '0100', 'F', '1');
