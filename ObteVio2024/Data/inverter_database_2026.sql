-- inverter_database_2026.db: the current inverter library that App.InitializeInverterDatabase copies
-- to the per-user folder (DevToolsForm calls it "2026 scraped"). Built into out/Data/ by Data.targets.
-- Columns as DBUtils.GetInverterFromDB / GetAllInverterNames / AddOrUpdateInverter, InverterDataForm
-- and the App seeds read and write them. Powers in kW, voltages in V, currents in A;
-- MPPTVoltageRange is "min ~ max" text, NominalACVoltage is text, SolarEdge is 1 for
-- optimizer-based inverters. App seeds its own SolarEdge three-phase and TMEIC rows on start.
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
    -- String inverters
    (0, 'SMA', 'Sunny Tripower CORE1', 'STP 50-US-41',      75.0,   1000, 150, '500 ~ 800',   6, 12,  50.0, '480', 60.1, '', '', 0),
    (0, 'SMA', 'Sunny Tripower CORE1', 'STP 62-US-41',      93.75,  1000, 150, '550 ~ 800',   6, 12,  62.5, '480', 75.2, '', '', 0),
    (0, 'SMA', 'Sunny Highpower PEAK3', 'SHP 150-US-20',    225.0,  1500, 849, '880 ~ 1450',  1, 1,  150.0, '600', 144.3, '', '', 0),
    (0, 'Sungrow', 'SG-CX', 'SG125CX-P2',                   187.5,  1100, 200, '180 ~ 1000', 12, 24, 125.0, '400', 180.4, '', '', 0),
    (0, 'Sungrow', 'SG-HX', 'SG250HX-US',                   375.0,  1500, 550, '860 ~ 1300', 12, 24, 250.0, '800', 180.4, '', '', 0),
    -- The model carries the series as its prefix ("SUN2000-..."), the catalog form the display name shortens.
    (0, 'Huawei', 'SUN2000', 'SUN2000-330KTL-H1',           450.0,  1500, 550, '880 ~ 1300',  6, 28, 330.0, '800', 238.2, '', '', 0),
    (0, 'Chint Power Systems', 'SCH Series', 'SCH275KTL-DO/US-800', 412.5, 1500, 850, '860 ~ 1450', 3, 18, 275.0, '800', 198.5, '', '', 0),
    -- Central inverters
    (0, 'SMA', 'Sunny Central UP-US', 'SC 4600 UP-US',      6900.0, 1500, 921, '921 ~ 1325',  1, 24, 4600.0, '660', 4024.0, '', '', 0),
    (0, 'Power Electronics', 'FREESUN HEMK', 'FS3430K',     5145.0, 1500, 891, '891 ~ 1310',  1, 32, 3430.0, '630', 3143.4, '', '', 0),
    -- SolarEdge (fixed string voltage with optimizers)
    (0, 'SolarEdge', 'HD-Wave', 'SE7600H-US',               11.8,   480,  380, '380 ~ 480',   1, 2,    7.6, '240', 32.0, '', '', 1),
    (0, 'SolarEdge', 'HD-Wave', 'SE10000H-US',              15.5,   480,  380, '380 ~ 480',   1, 3,   10.0, '240', 42.0, '', '', 1),
    (0, 'SolarEdge', 'Synergy 480V', 'SE100KUS',            175.0,  1000, 850, '850 ~ 1000',  1, 12, 100.0, '480', 120.0, '', '', 1);
