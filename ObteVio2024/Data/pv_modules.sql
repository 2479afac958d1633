-- pv_modules.db: the legacy (original) module library, in the v1 form: only the columns every reader
-- needs. App.InitializePanelDatabase copies it to the per-user folder only when no pv_modules_2026.db
-- is there or bundled, then ModuleDatabaseMigrator.EnsureSchemaV2 adds the v2 columns, ModuleIscBackfill
-- fills isc_a and App.SeedMissingSummitLakeModules adds DatasheetUrl. DevToolsForm can switch to it.
-- Units: Pmax W; Voc, Vpmax V; Ipmax A; BVoc %/degC.
CREATE TABLE pv_modules (
    Manufacturer TEXT NOT NULL,
    Model TEXT NOT NULL,
    Pmax REAL,
    Voc REAL,
    Ipmax REAL,
    Vpmax REAL,
    BVoc REAL
);

INSERT INTO pv_modules (Manufacturer, Model, Pmax, Voc, Ipmax, Vpmax, BVoc)
VALUES
    ('Canadian Solar', 'CS3W-400P', 400, 47.20, 10.34, 38.70, -0.29),
    ('Hanwha Q Cells', 'Q.PEAK DUO BLK ML-G10+ 400', 400, 45.30, 10.77, 37.13, -0.27),
    ('Jinko Solar Co., Ltd', 'JKM400M-72H', 400, 49.80, 9.60, 41.70, -0.29),
    ('LONGi Solar', 'LR4-72HPH-450M', 450, 49.30, 10.85, 41.50, -0.27),
    ('First Solar, Inc.', 'FS-6460-P', 460, 219.20, 2.52, 182.50, -0.28);
