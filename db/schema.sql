-- The tables and columns that the TM validation hooks read or write, and their messages.
-- Dates are yyyyMMdd, times HHmm. It can be loaded twice.

CREATE TABLE IF NOT EXISTS PCMEPMDCON (TableName varchar(20), AppCat varchar(10));
CREATE TABLE IF NOT EXISTS PHRTMTIMECOL (TimeEvent varchar(20), ReferenceCheck varchar(20), isActive varchar(1));
CREATE TABLE IF NOT EXISTS PHRTMDAYTYP (DayType varchar(10), Flag varchar(10), StartTime varchar(4), EndTime varchar(4));
CREATE TABLE IF NOT EXISTS PHRTMWSCAL (Country varchar(3), WorkScheduleType varchar(10), DateSpecified varchar(8), DayType varchar(10), PublicHoliday varchar(1));
CREATE TABLE IF NOT EXISTS PHRTMABSTYP (AbsenceType varchar(10), StartDate varchar(8), EndDate varchar(8), QuotaDeduction varchar(1), LeaveQuota varchar(10), AbsenceQuotaType varchar(10));
CREATE TABLE IF NOT EXISTS PHRPA0017 (EmployeeID varchar(20), AbsenceQuotaType varchar(10), StartDate varchar(8), EndDate varchar(8), StartDeduction varchar(8), EndDeduction varchar(8),
    OriginalQuota varchar(10), RemainQuota varchar(10), ChangeBy varchar(50), ChangeDate varchar(14));
CREATE TABLE IF NOT EXISTS PHRPA0018 (EmployeeID varchar(20), StartDate varchar(8), EndDate varchar(8), AbsenceType varchar(10), DurationType varchar(1), TotalAbsenceTaken varchar(10));
CREATE TABLE IF NOT EXISTS PHRPA0019 (EmployeeID varchar(20), StartDate varchar(8), EndDate varchar(8), StartTime varchar(4), EndTime varchar(4));
CREATE TABLE IF NOT EXISTS PHRPA0025 (EmployeeID varchar(20), StartDate varchar(8), EndDate varchar(8), WorkScheduleType varchar(10));
CREATE TABLE IF NOT EXISTS PHRPA0125 (EmployeeID varchar(20), StartDate varchar(8), EndDate varchar(8), DayType varchar(10), PublicHoliday varchar(1),
    CreateBy varchar(50), CreateDate varchar(14), ChangeBy varchar(50), ChangeDate varchar(14), PRIMARY KEY (EmployeeID, StartDate, EndDate));
CREATE TABLE IF NOT EXISTS PCMMESSAGE (MessageID varchar(10), LangId varchar(2), MessageType varchar(10), MessageText varchar(200), PRIMARY KEY (MessageID, LangId));

INSERT INTO PCMMESSAGE (MessageID, LangId, MessageType, MessageText) VALUES
    ('TM0001', 'EN', 'Error', 'There is no work schedule for the period'),
    ('TM0002', 'EN', 'Error', 'The absence type is not valid for the period'),
    ('TM0003', 'EN', 'Error', 'The absence quota cannot be deducted'),
    ('TM0004', 'EN', 'Error', 'The leave quota of the absence type is exceeded'),
    ('TM0005', 'EN', 'Error', 'The absence type has no absence quota type'),
    ('TM0006', 'EN', 'Error', 'There is no absence quota for the period, or the absence is already recorded'),
    ('TM0007', 'EN', 'Error', 'There is no work schedule calendar for the period'),
    ('TM0008', 'EN', 'Error', 'The quota of the next period is not enough'),
    ('TM0009', 'EN', 'Error', 'The time collides with the employee''s time limit'),
    ('TM0010', 'EN', 'Error', 'A full-day absence is already recorded{0}'),
    ('GNOEDIT', 'EN', 'Error', 'The record cannot be edited')
ON CONFLICT DO NOTHING;
