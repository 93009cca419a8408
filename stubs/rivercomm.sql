-- Stand-in for the RTMS vendor's database: the two tables with the columns the adapter reads.
CREATE DATABASE IF NOT EXISTS rivercomm;
CREATE USER IF NOT EXISTS 'rtms'@'localhost' IDENTIFIED BY 'rtms';
CREATE USER IF NOT EXISTS 'rtms'@'127.0.0.1' IDENTIFIED BY 'rtms';
GRANT ALL PRIVILEGES ON rivercomm.* TO 'rtms'@'localhost';
GRANT ALL PRIVILEGES ON rivercomm.* TO 'rtms'@'127.0.0.1';
USE rivercomm;

-- One row per RTMS unit. State: 0 no information, 1 on, 2 off.
CREATE TABLE IF NOT EXISTS rtms_live_view (
  id INT NOT NULL PRIMARY KEY,
  name VARCHAR(100) NOT NULL,
  enabled TINYINT NOT NULL DEFAULT 1,
  State INT NOT NULL DEFAULT 0,
  lastUpdate DATETIME NULL,
  LanesCnt INT NOT NULL DEFAULT 0,
  Lane1 VARCHAR(50) NULL, Lane2 VARCHAR(50) NULL, Lane3 VARCHAR(50) NULL, Lane4 VARCHAR(50) NULL,
  Lane5 VARCHAR(50) NULL, Lane6 VARCHAR(50) NULL, Lane7 VARCHAR(50) NULL, Lane8 VARCHAR(50) NULL,
  Lane9 VARCHAR(50) NULL, Lane10 VARCHAR(50) NULL, Lane11 VARCHAR(50) NULL, Lane12 VARCHAR(50) NULL
);

-- One row per unit, lane (zone, 0-based) and message; a 5-minute period holds five per lane.
-- volume0..volume5 are the per-class volumes.
CREATE TABLE IF NOT EXISTS rtmsdata (
  id INT NOT NULL,
  date DATETIME NOT NULL,
  msg INT NOT NULL,
  zone INT NOT NULL,
  volume INT NOT NULL,
  speed INT NOT NULL,
  occupancy DOUBLE NOT NULL,
  volume0 INT NOT NULL DEFAULT 0, volume1 INT NOT NULL DEFAULT 0, volume2 INT NOT NULL DEFAULT 0,
  volume3 INT NOT NULL DEFAULT 0, volume4 INT NOT NULL DEFAULT 0, volume5 INT NOT NULL DEFAULT 0,
  PRIMARY KEY (id, date, msg, zone)
);
