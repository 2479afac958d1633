-- pv_modules_2026.db: the current module library that App.InitializePanelDatabase copies to the
-- per-user folder (DevToolsForm calls it "2026 scraped"). Built into out/Data/ by Data.targets.
-- Read by DBUtils.GetAllModules / GetModuleFromDB / GetAllModuleNames (SELECT *, by column name) and
-- written by DBUtils.AddOrUpdateModule and App.SeedMissingSummitLakeModules. The v2 columns are the
-- ones ModuleDatabaseMigrator.V2Columns lists, with the same declarations.
-- Units: Pmax W; Voc, Vpmax V; Ipmax, isc_a A; BVoc, alpha_isc_pct, gamma_pmax_pct %/degC; mm; kg.
-- isc_a is left NULL on the rows that ModuleIscBackfill's bundled value set fills at start.
CREATE TABLE pv_modules (
    Manufacturer TEXT NOT NULL,
    Model TEXT NOT NULL,
    Pmax REAL,
    Voc REAL,
    Ipmax REAL,
    Vpmax REAL,
    BVoc REAL,
    DatasheetUrl TEXT,
    alpha_isc_pct REAL,
    gamma_pmax_pct REAL,
    isc_a REAL,
    cell_count INTEGER,
    t_noct_c REAL,
    bifacial INTEGER NOT NULL DEFAULT 0,
    bifaciality_pct REAL,
    length_mm INTEGER,
    width_mm INTEGER,
    thickness_mm INTEGER,
    weight_kg REAL,
    full_module_name TEXT,
    source TEXT NOT NULL DEFAULT 'manual',
    imported_at TEXT
);

INSERT INTO pv_modules (Manufacturer, Model, Pmax, Voc, Ipmax, Vpmax, BVoc, DatasheetUrl,
    alpha_isc_pct, gamma_pmax_pct, isc_a, cell_count, t_noct_c, bifacial, bifaciality_pct,
    length_mm, width_mm, thickness_mm, weight_kg, full_module_name, source, imported_at)
VALUES
    ('LONGi Green Energy Technology Co., Ltd.', 'LR5-72HTH-580M', 580, 52.20, 13.09, 44.31, -0.23,
        'https://static.longi.com/L_Gi_LE_PM_T_PMD_059_F138_LR_5_72_HTH_565_585_M_V2_30_30_and_15_Frame_Explorer_V19_fb7474efd7.pdf',
        0.050, -0.29, NULL, 144, 45, 0, NULL, 2278, 1134, 30, 27.2,
        'LONGi Hi-MO 6 Explorer LR5-72HTH-580M', 'cec', '2026-01-15T00:00:00Z'),
    ('JA Solar', 'JAM72D40-580/LB', 580, 51.94, 13.41, 43.25, -0.25,
        'https://www.jasolar.eu/fileadmin/data/4.0/JAM72D40_LB/2024/JAM72D40_LB.pdf',
        0.045, -0.29, 14.23, 144, 45, 1, 80, 2333, 1134, 30, 32.5,
        'JA Solar DeepBlue 4.0 Pro JAM72D40-580/LB bifacial', 'cec', '2026-01-15T00:00:00Z'),
    ('Jinko Solar Co., Ltd', 'JKM580N-72HL4-V', 580, 52.04, 13.35, 43.45, -0.25,
        'https://jinkosolarcdn.shwebspace.com/uploads/JKM580-605N-72HL4-(V)-F8-EN.pdf',
        0.046, -0.29, 14.01, 144, 45, 0, NULL, 2278, 1134, 30, 28.0,
        'Jinko Solar Tiger Neo JKM580N-72HL4-V', 'cec', '2026-01-15T00:00:00Z'),
    ('Trina Solar', 'TSM-670DEG21C.20', 670, 46.10, 17.49, 38.30, -0.25, '',
        0.040, -0.34, NULL, 132, 43, 1, 70, 2384, 1303, 35, 38.3,
        'Trina Solar Vertex TSM-670DEG21C.20 bifacial dual glass', 'cec', '2026-01-15T00:00:00Z'),
    ('CSI Solar Co., Ltd.', 'CS6W-550MS', 550, 49.60, 13.20, 41.70, -0.26, '',
        0.050, -0.34, 14.00, 144, 42, 0, NULL, 2261, 1134, 35, 27.6,
        'Canadian Solar HiKu6 CS6W-550MS', 'cec', '2026-01-15T00:00:00Z'),
    ('First Solar, Inc.', 'FS-7540A-TR1', 540, 228.00, 2.86, 188.80, -0.28, '',
        0.040, -0.32, 3.06, 268, 45, 0, NULL, 2300, 1216, 35, 39.7,
        'First Solar Series 7 TR1 FS-7540A-TR1', 'cec', '2026-01-15T00:00:00Z'),
    ('Hanwha Q Cells', 'Q.TRON BLK M-G2+ 425', 425, 38.86, 13.08, 32.49, -0.24, '',
        0.040, -0.30, 13.66, 108, 43, 0, NULL, 1722, 1134, 30, 21.1,
        'Qcells Q.TRON BLK M-G2+ 425', 'cec', '2026-01-15T00:00:00Z'),
    ('Maxeon', 'SPR-MAX6-410', 410, 45.90, 10.51, 39.00, -0.236, '',
        0.058, -0.29, NULL, 66, 42, 0, NULL, 1872, 1032, 40, 21.8,
        'Maxeon 6 SPR-MAX6-410', 'cec', '2026-01-15T00:00:00Z');
