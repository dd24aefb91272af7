-- Stand-in of the StarCommunity platform's own tables: the community's users, the attributes
-- defined for a type of object (by type name), and the users' attribute values per site (NULL
-- for none), kept as invariant text.
CREATE TABLE tblStarCommunityUser (
	intID INT AUTO_INCREMENT PRIMARY KEY,
	strGivenName VARCHAR(255) NULL,
	strSurName VARCHAR(255) NULL,
	strEMail VARCHAR(255) NULL
);

CREATE TABLE tblStarCommunityAttribute (
	intID INT AUTO_INCREMENT PRIMARY KEY,
	strName VARCHAR(255) NOT NULL,
	strOwnerType VARCHAR(255) NOT NULL,
	strValueType VARCHAR(255) NOT NULL,
	blnUnique BOOL NOT NULL,
	UNIQUE (strName, strOwnerType)
);

CREATE TABLE tblStarCommunityAttributeValue (
	intAttributeID INT NOT NULL,
	intUserID INT NOT NULL,
	intSiteID INT NULL,
	strValue TEXT NOT NULL,
	INDEX (intUserID),
	INDEX (intAttributeID, intSiteID)
);
