-- optimizer_database.db: the SolarEdge power optimizer catalog that App.InitializeOptimizerDatabase
-- copies to the per-user folder. Built into out/Data/ by Data.targets. The table and rows are the
-- ones App.CreateOptimizerSchema writes when no bundled copy exists (its CREATE TABLE and INSERT,
-- unchanged), so a bundled and a created database hold the same catalog. Read by DBUtils
-- GetAllOptimizers / GetAllOptimizerNames / GetOptimizersForFamily / GetOptimizerFromDB (ReadOptimizer
-- converts each column by name) and written by DBUtils.AddOrUpdateOptimizer.
-- Units: MaxInputPower W, MaxInputIsc A, OutputVoltage V (0 = not fixed), per-string powers W.
CREATE TABLE IF NOT EXISTS Optimizers (
    Family TEXT NOT NULL,
    Model TEXT NOT NULL UNIQUE,
    MaxInputPower REAL NOT NULL,
    MaxInputIsc REAL NOT NULL,
    ModulesPerOptimizer INTEGER NOT NULL,
    OutputVoltage REAL,
    MinOptimizersPerString INTEGER,
    MaxOptimizersPerString INTEGER,
    MaxContinuousPowerPerString REAL,
    MaxConnectedPowerPerString REAL,
    MaxStringLengthDelta INTEGER,
    CompatibleInverterSeries TEXT,
    DatasheetUrl TEXT
);

INSERT OR IGNORE INTO Optimizers VALUES
    ('S','S440',440,14.5,1,0,8,25,5700,5700,0,'SE3K,SE5K,SE7.6K,SE10K,SE11.4K','https://knowledge-center.solaredge.com/sites/kc/files/se-power-optimizer-s-series-datasheet.pdf'),
    ('S','S500',500,15.0,1,0,8,25,5700,5700,0,'SE3K,SE5K,SE7.6K,SE10K,SE11.4K','https://knowledge-center.solaredge.com/sites/kc/files/se-power-optimizer-s-series-datasheet.pdf'),
    ('P','P370',370,11.0,1,0,8,25,15000,18750,0,'SE33.3K,SE50K,SE66.6K,SE100K','https://knowledge-center.solaredge.com/sites/kc/files/se-p-series-add-on-power-optimizer-datasheet.pdf'),
    ('P','P401',401,12.5,1,0,8,25,15000,18750,0,'SE33.3K,SE50K,SE66.6K,SE100K','https://knowledge-center.solaredge.com/sites/kc/files/se-p-series-add-on-power-optimizer-datasheet.pdf'),
    ('P','P505',505,14.0,1,0,8,25,15000,18750,0,'SE33.3K,SE50K,SE66.6K,SE100K','https://knowledge-center.solaredge.com/sites/kc/files/se-p-series-add-on-power-optimizer-datasheet.pdf'),
    ('P','P700',700,10.1,2,0,8,25,15000,18750,0,'SE33.3K,SE50K,SE66.6K,SE100K','https://knowledge-center.solaredge.com/sites/kc/files/se-p-series-commercial-add-on-power-optimizer-datasheet.pdf'),
    ('P','P800',800,12.5,2,0,8,25,15000,18750,0,'SE33.3K,SE50K,SE66.6K,SE100K','https://knowledge-center.solaredge.com/sites/kc/files/se-p-series-commercial-add-on-power-optimizer-datasheet.pdf'),
    ('P','P850',850,14.1,2,0,8,25,17550,20000,0,'SE33.3K,SE50K,SE66.6K,SE100K','https://knowledge-center.solaredge.com/sites/kc/files/se-p-series-commercial-add-on-power-optimizer-datasheet.pdf'),
    ('P','P950',950,14.1,2,0,8,25,20300,23000,0,'SE33.3K,SE50K,SE66.6K,SE100K','https://knowledge-center.solaredge.com/sites/kc/files/se-p-series-commercial-add-on-power-optimizer-datasheet.pdf'),
    ('C','C651U',650,20.0,1,0,13,57,15000,30000,0,'SE33.3K,SE40K,SE50K,SE66.6K,SE80K,SE100K,SE120K','https://knowledge-center.solaredge.com/sites/kc/files/se-c-series-commerical-power-optimizer-for-rooftops-datasheet-nam.pdf'),
    ('H','H1300',1300,15.0,2,1250,8,25,30000,40000,5,'TerraMax,SE330K','https://knowledge-center.solaredge.com/sites/kc/files/se-terramax-inverter-and-h1300-power-optimizer-datasheet-eng.pdf'),
    ('H','H1500',1500,20.0,2,1250,8,25,30000,40000,5,'TerraMax,SE330K','https://knowledge-center.solaredge.com/sites/kc/files/se-h1500-power-optimizer-datasheet-nam.pdf');
