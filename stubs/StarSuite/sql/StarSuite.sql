-- Stand-in of the StarSuite host's own tables: the sites of the installation.
CREATE TABLE tblStarSuiteSite (
	intID INT AUTO_INCREMENT PRIMARY KEY,
	strName VARCHAR(255) NOT NULL
);
