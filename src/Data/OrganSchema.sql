-- What the model needs beyond the contexts' own tables, for MariaDB / MySQL. Run it once the
-- identity context and the organ context have made their tables in the same database.

-- OrganUserIdentityDbContext reads classes and organisations through these views.
CREATE OR REPLACE VIEW v_OrganClass AS SELECT * FROM OrganClass;
CREATE OR REPLACE VIEW v_Organ AS SELECT * FROM Organ;

-- AppUserOrgan.Id is numbered by the database, as SQL Server's identity column does.
ALTER TABLE AppUserOrgan MODIFY Id bigint NOT NULL AUTO_INCREMENT, ADD UNIQUE KEY IX_AppUserOrgan_Id (Id);
