-- Database objects that the data-access layer calls. T-SQL for SQL Server; the batches are
-- separated by lines that hold only GO.

-- Database locks (DbLockBase): one row per lock, live until EXPIRES_DATE.
CREATE TABLE BA_DB_LOCKS (
    LOCK_ID varchar(50) NOT NULL PRIMARY KEY,
    LOCK_KEY varchar(255) NOT NULL,
    LOCK_TYPE varchar(255) NOT NULL,
    LOCKED_BY_LOP_NR_ANV int NULL,
    LOCKED_DATE datetime NOT NULL DEFAULT getdate(),
    EXPIRES_DATE datetime NOT NULL
)
GO

-- The fields whose changes are logged; a row with LOGGAD = 'J' turns logging on (DbDatabase).
CREATE TABLE BA_HIST_TABELL_FALT (
    TABELL_NAMN varchar(128) NOT NULL,
    FALT_NAMN varchar(128) NOT NULL,
    LOGGAD char(1) NOT NULL DEFAULT 'N',
    PRIMARY KEY (TABELL_NAMN, FALT_NAMN)
)
GO

-- Who works on a connection, registered before changes are logged (spiRegistreraAnv).
CREATE TABLE BA_REGISTRERAD_ANV (
    LOP_NR int IDENTITY(1,1) PRIMARY KEY,
    LOP_NR_ANV int NOT NULL,
    LOP_NR_FALT_HIST_KALLA int NOT NULL,
    REGISTRERAD_DATUM datetime NOT NULL DEFAULT getdate()
)
GO

CREATE PROCEDURE spiRegistreraAnv @lopnranv int, @lopnrfalthistkalla int
AS
SET NOCOUNT ON
INSERT INTO BA_REGISTRERAD_ANV (LOP_NR_ANV, LOP_NR_FALT_HIST_KALLA) VALUES (@lopnranv, @lopnrfalthistkalla)
GO

-- 1 when a live lock exists: this id's when an id is given, else any with the key and type.
CREATE PROCEDURE spiDbLockQuery @LOCK_ID varchar(50) = NULL, @LOCK_KEY varchar(255), @LOCK_TYPE varchar(255)
AS
SET NOCOUNT ON
IF EXISTS (SELECT * FROM BA_DB_LOCKS WHERE LOCK_KEY = @LOCK_KEY AND LOCK_TYPE = @LOCK_TYPE
           AND EXPIRES_DATE > getdate() AND (@LOCK_ID IS NULL OR LOCK_ID = @LOCK_ID))
    SELECT 1 AS LOCK_STATUS
ELSE
    SELECT 0 AS LOCK_STATUS
GO

-- The status of DbLockBase.DbLockStatus: 1 acquired, 0 held by another live lock, 2 this id's
-- own lock has expired, 3 called inside another transaction.
CREATE PROCEDURE spiDbLockAquire @LOCK_ID varchar(50), @LOCK_KEY varchar(255), @LOCK_TYPE varchar(255),
    @LOCK_EXPIRES_TIMEOUT int, @LOCKED_BY_LOP_NR_ANV int
AS
SET NOCOUNT ON
IF @@TRANCOUNT > 1
BEGIN
    SELECT 3 AS LOCK_STATUS
    RETURN
END
IF EXISTS (SELECT * FROM BA_DB_LOCKS WHERE LOCK_ID = @LOCK_ID AND EXPIRES_DATE <= getdate())
BEGIN
    SELECT 2 AS LOCK_STATUS
    RETURN
END
IF EXISTS (SELECT * FROM BA_DB_LOCKS WHERE LOCK_KEY = @LOCK_KEY AND LOCK_TYPE = @LOCK_TYPE
           AND LOCK_ID <> @LOCK_ID AND EXPIRES_DATE > getdate())
BEGIN
    SELECT 0 AS LOCK_STATUS
    RETURN
END
IF EXISTS (SELECT * FROM BA_DB_LOCKS WHERE LOCK_ID = @LOCK_ID)
    UPDATE BA_DB_LOCKS SET EXPIRES_DATE = DATEADD(ms, @LOCK_EXPIRES_TIMEOUT, getdate()) WHERE LOCK_ID = @LOCK_ID
ELSE
    INSERT INTO BA_DB_LOCKS (LOCK_ID, LOCK_KEY, LOCK_TYPE, LOCKED_BY_LOP_NR_ANV, EXPIRES_DATE)
    VALUES (@LOCK_ID, @LOCK_KEY, @LOCK_TYPE, @LOCKED_BY_LOP_NR_ANV, DATEADD(ms, @LOCK_EXPIRES_TIMEOUT, getdate()))
SELECT 1 AS LOCK_STATUS
GO

-- 1 when this id's live lock got its new expiry, else 0.
CREATE PROCEDURE spiDbLockExtendTimeout @LOCK_ID varchar(50), @LOCK_EXPIRES_TIMEOUT int
AS
SET NOCOUNT ON
UPDATE BA_DB_LOCKS SET EXPIRES_DATE = DATEADD(ms, @LOCK_EXPIRES_TIMEOUT, getdate())
WHERE LOCK_ID = @LOCK_ID AND EXPIRES_DATE > getdate()
SELECT @@ROWCOUNT AS LOCK_STATUS
GO

CREATE PROCEDURE spiDbLockRemove @LOCK_ID varchar(50)
AS
SET NOCOUNT ON
DELETE FROM BA_DB_LOCKS WHERE LOCK_ID = @LOCK_ID
GO
