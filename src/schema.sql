-- Tables and procedures that the service reads and writes; loaded by setup.sh.

CREATE TABLE IF NOT EXISTS email_record (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  LedgerTransactionNo VARCHAR(50) NOT NULL,
  EmailAddress VARCHAR(200) NOT NULL,
  Test_ID VARCHAR(50) NOT NULL,
  PName VARCHAR(200) NOT NULL DEFAULT '',
  TestName VARCHAR(200) NOT NULL DEFAULT '',
  isHeader TINYINT NOT NULL DEFAULT 1,
  isPanel TINYINT NOT NULL DEFAULT 0,
  isSent TINYINT NOT NULL DEFAULT 0,
  dtEntry DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  dtSent DATETIME NULL
);

CREATE TABLE IF NOT EXISTS patient_labinvestigation_attachment (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  Test_ID VARCHAR(50) NOT NULL,
  FileUrl VARCHAR(500) NOT NULL,
  dtEntry DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE IF NOT EXISTS f_ledgertransaction (
  LedgerTransactionNo VARCHAR(50) PRIMARY KEY,
  PName VARCHAR(200) NOT NULL DEFAULT '',
  Mobile VARCHAR(20) NOT NULL DEFAULT '',
  CentreName VARCHAR(200) NOT NULL DEFAULT '',
  InterfaceLabNo VARCHAR(50) NOT NULL DEFAULT '',
  ispush TINYINT NOT NULL DEFAULT 0,
  IsSyncResult TINYINT NOT NULL DEFAULT 0,
  SyncResultDateTime DATETIME NULL
);

CREATE TABLE IF NOT EXISTS patient_labinvestigation_opd (
  Test_ID VARCHAR(50) PRIMARY KEY,
  LedgerTransactionNo VARCHAR(50) NOT NULL,
  TestName VARCHAR(200) NOT NULL DEFAULT '',
  GarvenixID VARCHAR(50) NOT NULL DEFAULT '',
  Value VARCHAR(200) NOT NULL DEFAULT '',
  Approved TINYINT NOT NULL DEFAULT 0,
  ApprovedName VARCHAR(200) NOT NULL DEFAULT '',
  IsCriticalResult TINYINT NOT NULL DEFAULT 0,
  SampleReceiveDate DATETIME NULL,
  SampleRejectDate DATETIME NULL,
  SampleRejectComments VARCHAR(500) NOT NULL DEFAULT '',
  GarvenixPartialReport TINYINT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS garvenix_sample_status_data (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  GarvenixID VARCHAR(50) NOT NULL,
  SampleLabReceiveDate DATETIME NULL,
  SampleRejectDate DATETIME NULL,
  SampleRejectComments VARCHAR(500) NULL,
  Test_ID VARCHAR(50) NOT NULL,
  SampleStatus CHAR(1) NOT NULL
);

DELIMITER //

-- A row per ledger not yet pushed: a full report ('0') once every test is approved, else a
-- partial one ('1') of the approved tests not yet sent as partial.
DROP PROCEDURE IF EXISTS get_zenmerio_data_result //
CREATE PROCEDURE get_zenmerio_data_result()
BEGIN
  SELECT IF(r.Pending = 0, r.AllTests, r.NewTests) Test_ID, r.InterfaceLabNo, r.IsCriticalResult,
    r.ApprovedName, IF(r.Pending = 0, '0', '1') ispartial, r.LedgerTransactionNo
  FROM (
    SELECT lt.LedgerTransactionNo, lt.InterfaceLabNo, SUM(o.Approved = 0) Pending,
      GROUP_CONCAT(o.Test_ID ORDER BY o.Test_ID) AllTests,
      GROUP_CONCAT(IF(o.Approved = 1 AND o.GarvenixPartialReport = 0, o.Test_ID, NULL) ORDER BY o.Test_ID) NewTests,
      MAX(IF(o.Approved = 1, o.IsCriticalResult, 0)) IsCriticalResult,
      MAX(IF(o.Approved = 1, o.ApprovedName, '')) ApprovedName
    FROM f_ledgertransaction lt
    INNER JOIN patient_labinvestigation_opd o ON o.LedgerTransactionNo = lt.LedgerTransactionNo
    WHERE lt.ispush = 0
    GROUP BY lt.LedgerTransactionNo, lt.InterfaceLabNo
  ) r
  WHERE r.Pending = 0 OR r.NewTests IS NOT NULL;
END //

DROP PROCEDURE IF EXISTS get_garvenix_result_jsontable //
CREATE PROCEDURE get_garvenix_result_jsontable(IN pLedgerTransactionNo VARCHAR(50))
BEGIN
  SELECT lt.InterfaceLabNo WorkOrderID, o.GarvenixID, o.Test_ID, o.TestName, o.Value
  FROM patient_labinvestigation_opd o
  INNER JOIN f_ledgertransaction lt ON lt.LedgerTransactionNo = o.LedgerTransactionNo
  WHERE o.LedgerTransactionNo = pLedgerTransactionNo AND o.Approved = 1;
END //

DROP PROCEDURE IF EXISTS get_garvenix_data_sample_Collection //
CREATE PROCEDURE get_garvenix_data_sample_Collection()
BEGIN
  SELECT o.GarvenixID, DATE_FORMAT(o.SampleReceiveDate, '%Y-%m-%d %H:%i:%s') SampleDate, o.Test_ID
  FROM patient_labinvestigation_opd o
  WHERE o.SampleReceiveDate IS NOT NULL AND NOT EXISTS (
    SELECT 1 FROM garvenix_sample_status_data s WHERE s.Test_ID = o.Test_ID AND s.SampleStatus = 'Y');
END //

DROP PROCEDURE IF EXISTS get_zenmerio_sample_reject //
CREATE PROCEDURE get_zenmerio_sample_reject()
BEGIN
  SELECT o.GarvenixID, DATE_FORMAT(o.SampleRejectDate, '%Y-%m-%d %H:%i:%s') SampleDate,
    o.SampleRejectComments, o.Test_ID
  FROM patient_labinvestigation_opd o
  WHERE o.SampleRejectDate IS NOT NULL AND NOT EXISTS (
    SELECT 1 FROM garvenix_sample_status_data s WHERE s.Test_ID = o.Test_ID AND s.SampleStatus = 'R');
END //

-- Columns by position: CRM record name, Mobile, patient name, lab number, centre name.
DROP PROCEDURE IF EXISTS sp_Get_CRM_Result //
CREATE PROCEDURE sp_Get_CRM_Result()
BEGIN
  SELECT CONCAT(lt.PName, ' - ', lt.LedgerTransactionNo) Name, lt.Mobile, lt.PName,
    lt.LedgerTransactionNo, lt.CentreName
  FROM f_ledgertransaction lt
  WHERE lt.IsSyncResult = 0;
END //

DELIMITER ;
