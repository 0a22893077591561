-- What the model needs beyond the contexts' own tables, for MariaDB / MySQL. Run it once the
-- identity context and the organ context have made their tables in the same database.

-- OrganUserIdentityDbContext reads classes and organisations through these views.
CREATE OR REPLACE VIEW v_OrganClass AS SELECT * FROM OrganClass;
CREATE OR REPLACE VIEW v_Organ AS SELECT * FROM Organ;
