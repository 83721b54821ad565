-- Example data, run after ForceField.sql: admin may read the root object, guest (password guest) may not.
INSERT INTO FF_Rule (class, action, person, role, access, weight) VALUES (1, 1, 1, NULL, 1, 1)
INSERT INTO FF_Person (person_id, login, password, locked) VALUES (2, N'guest', N'guest', 0)
GO
