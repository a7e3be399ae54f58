-- Schema of the tables that the log service's jobs read and write (PostgreSQL, plainest working form).
-- One file for the business database and the log database: every table is created in both.

-- area: db
-- The user-parameter store (IUserParameterService Load/Save): one value per parameter key, user and form.
CREATE TABLE IF NOT EXISTS T_BAS_USERPARAMETER (
    FPARAMETEROBJID varchar(255) NOT NULL,
    FUSERID bigint NOT NULL,
    FFORMID varchar(255) NOT NULL DEFAULT '',
    FPARAMETERS text,
    PRIMARY KEY (FPARAMETEROBJID, FUSERID, FFORMID)
);
