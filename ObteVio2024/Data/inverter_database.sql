-- inverter_database.db: the legacy (original) inverter library. App.InitializeInverterDatabase copies it
-- to the per-user folder only when no inverter_database_2026.db is there or bundled; DevToolsForm can
-- switch to it. Same table as inverter_database_2026.sql (see the column notes there); older models.
CREATE TABLE Inverters (
    ENFID INTEGER,
    CompanyName TEXT,
    SeriesName TEXT,
    ModelName TEXT,
    MaximumDCPower REAL,
    MaxDCVoltage REAL,
    MinDCVoltageFeed REAL,
    MPPTVoltageRange TEXT,
    NumMPPTTrackers INTEGER,
    DCInputs INTEGER,
    MaxACPower REAL,
    NominalACVoltage TEXT,
    MaxACCurrent REAL,
    PDFDownload TEXT,
    InverterPicture TEXT,
    SolarEdge INTEGER
);

INSERT INTO Inverters (ENFID, CompanyName, SeriesName, ModelName, MaximumDCPower, MaxDCVoltage, MinDCVoltageFeed,
    MPPTVoltageRange, NumMPPTTrackers, DCInputs, MaxACPower, NominalACVoltage, MaxACCurrent, PDFDownload, InverterPicture, SolarEdge)
VALUES
    (0, 'SMA', 'Sunny Tripower TL-US', 'STP 24000TL-US-10', 36.0,  1000, 150, '450 ~ 800',   2, 4,   24.0, '480', 28.9, '', '', 0),
    (0, 'SMA', 'Sunny Tripower CORE1', 'STP 50-US-40',      75.0,  1000, 150, '500 ~ 800',   6, 12,  50.0, '480', 60.1, '', '', 0),
    (0, 'Chint Power Systems', 'SCA Series', 'SCA60KTL-DO/US-480', 90.0, 1000, 200, '540 ~ 850', 3, 15, 60.0, '480', 72.2, '', '', 0),
    (0, 'Sungrow', 'SG-HV', 'SG125HV',                      187.5, 1500, 860, '860 ~ 1450',  1, 1,  125.0, '600', 120.3, '', '', 0),
    (0, 'SolarEdge', 'HD-Wave', 'SE7600H-US',               11.8,  480,  380, '380 ~ 480',   1, 2,    7.6, '240', 32.0, '', '', 1);
