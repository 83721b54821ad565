-- ForceField's database: tables, seed rows, the role function and the access procedures (SQL Server).

CREATE TABLE FF_Person (
	person_id int NOT NULL PRIMARY KEY,
	login nvarchar(32) NOT NULL UNIQUE,
	password nvarchar(128) NULL,
	locked bit NOT NULL DEFAULT 0
)
GO
CREATE TABLE FF_Role (
	role_id int NOT NULL PRIMARY KEY,
	name nvarchar(64) NOT NULL UNIQUE,
	description nvarchar(255) NOT NULL,
	internal bit NOT NULL DEFAULT 0
)
GO
CREATE TABLE FF_Action (
	action_id int NOT NULL PRIMARY KEY,
	name nvarchar(64) NOT NULL UNIQUE,
	description nvarchar(255) NOT NULL,
	internal bit NOT NULL DEFAULT 0
)
GO
CREATE TABLE FF_Class (
	class_id int NOT NULL PRIMARY KEY,
	name nvarchar(64) NOT NULL UNIQUE,
	description nvarchar(255) NOT NULL,
	parent int NULL,
	explicit bit NOT NULL DEFAULT 0
)
GO
CREATE TABLE FF_Object (
	object_id int NOT NULL PRIMARY KEY,
	owner int NULL,
	class int NOT NULL,
	parent int NULL
)
GO
-- access: 0 = no, 1 = yes, 2 = inherited (the parent object's answer); a higher weight is considered first
CREATE TABLE FF_Rule (
	rule_id int IDENTITY(1,1) PRIMARY KEY,
	class int NOT NULL,
	action int NOT NULL,
	person int NULL,
	role int NULL,
	access tinyint NOT NULL,
	weight int NOT NULL
)
GO
CREATE TABLE FF_PersonRole (
	person int NOT NULL,
	role int NOT NULL,
	context int NOT NULL,
	PRIMARY KEY (person, role, context)
)
GO
-- answers of FF_CheckAccess; person NULL is the anonymous user
CREATE TABLE FF_AccessCache (
	person int NULL,
	action int NOT NULL,
	object int NOT NULL,
	result bit NOT NULL
)
GO

-- change admin's password after the first sign-in
INSERT INTO FF_Person (person_id, login, password, locked) VALUES (1, N'admin', N'admin', 0)
INSERT INTO FF_Role (role_id, name, description, internal) VALUES (1, N'everyone', N'Every user', 1), (2, N'owner', N'The owner of the object', 1)
INSERT INTO FF_Action (action_id, name, description, internal) VALUES (1, N'read', N'Read', 0)
INSERT INTO FF_Class (class_id, name, description, parent, explicit) VALUES (1, N'root', N'The root class', NULL, 0)
INSERT INTO FF_Object (object_id, owner, class, parent) VALUES (1, NULL, 1, NULL)
GO

-- The roles of a person at an object: those assigned at the object or an ancestor, and owner
CREATE FUNCTION dbo.FF_GetPersonRoles (@iPerson int, @iContext int) RETURNS TABLE AS RETURN
	WITH Ancestors (object_id, parent) AS (
		SELECT object_id, parent FROM FF_Object WHERE object_id = @iContext
		UNION ALL
		SELECT o.object_id, o.parent FROM FF_Object o INNER JOIN Ancestors a ON o.object_id = a.parent
	)
	SELECT pr.role AS role_id FROM FF_PersonRole pr INNER JOIN Ancestors a ON pr.context = a.object_id WHERE pr.person = @iPerson
	UNION
	SELECT 2 AS role_id FROM FF_Object WHERE object_id = @iContext AND owner = @iPerson
GO

CREATE PROCEDURE dbo.FF_IsPersonInRole @iContext int, @iPerson int, @iRole int, @bResult bit OUTPUT AS
BEGIN
	IF @iRole = 1 OR EXISTS (SELECT role_id FROM dbo.FF_GetPersonRoles(@iPerson, @iContext) Roles WHERE role_id = @iRole)
		SET @bResult = 1
	ELSE
		SET @bResult = 0
END
GO

-- The first rule that applies, by class and then parent class, by weight within a class, decides;
-- inherited, or no rule, gives the parent object's answer, and an object with no parent gives 0.
CREATE PROCEDURE dbo.FF_CheckAccess @iPerson int, @iAction int, @iObject int, @bResult bit OUTPUT AS
BEGIN
	SET @bResult = (SELECT result FROM FF_AccessCache WHERE (person = @iPerson OR (person IS NULL AND @iPerson IS NULL)) AND action = @iAction AND object = @iObject)
	IF @bResult IS NOT NULL
		RETURN
	DECLARE @class int
	DECLARE @parent int
	DECLARE @access int
	SET @class = (SELECT class FROM FF_Object WHERE object_id = @iObject)
	SET @parent = (SELECT parent FROM FF_Object WHERE object_id = @iObject)
	WHILE @access IS NULL AND @class IS NOT NULL
	BEGIN
		SET @access = (SELECT TOP 1 access FROM FF_Rule WHERE class = @class AND action = @iAction
			AND (person = @iPerson OR role = 1 OR role IN (SELECT role_id FROM dbo.FF_GetPersonRoles(@iPerson, @iObject) Roles))
			ORDER BY weight DESC)
		SET @class = (SELECT parent FROM FF_Class WHERE class_id = @class)
	END
	IF @access = 1
		SET @bResult = 1
	ELSE IF @access = 0 OR @parent IS NULL
		SET @bResult = 0
	ELSE
		EXEC dbo.FF_CheckAccess @iPerson, @iAction, @parent, @bResult OUTPUT
	INSERT INTO FF_AccessCache (person, action, object, result) VALUES (@iPerson, @iAction, @iObject, @bResult)
END
GO

-- Drops cached answers: all of them, or those of an object (and its descendants), for one person or all
CREATE PROCEDURE dbo.FF_ClearCache @iObject int, @iPerson int, @iClass int, @bWithSubTree bit AS
BEGIN
	IF @iObject IS NULL
		DELETE FROM FF_AccessCache
	ELSE
		WITH SubTree (object_id) AS (
			SELECT @iObject
			UNION ALL
			SELECT o.object_id FROM FF_Object o INNER JOIN SubTree s ON o.parent = s.object_id WHERE @bWithSubTree = 1
		)
		DELETE FROM FF_AccessCache WHERE (person = @iPerson OR @iPerson IS NULL) AND object IN (SELECT object_id FROM SubTree)
END
GO
