-- SyteRel's schema for the StarCommunity recipient source, for MariaDB: a row per site source
-- (site id, NULL for the all-users row, and the list's guid) and the stored procedures that
-- StarCommunitySource calls. They read and write the community's users and attribute values.

CREATE TABLE tblSyteRelStarCommunitySite (
	unqID CHAR(36) PRIMARY KEY,
	intSiteID INT NULL UNIQUE
);

INSERT INTO tblSyteRelStarCommunitySite (unqID, intSiteID) VALUES (UUID(), NULL);

DELIMITER //

CREATE PROCEDURE spSyteRelGetStarCommunitySites()
BEGIN
	SELECT intSiteID, unqID FROM tblSyteRelStarCommunitySite ORDER BY intSiteID;
END //

-- The subscription attribute name is the source's setting; only the site's row is kept here.
CREATE PROCEDURE spSyteRelAddStarCommunitySiteSource(p_siteId INT, p_attributeName VARCHAR(255))
BEGIN
	INSERT INTO tblSyteRelStarCommunitySite (unqID, intSiteID)
		SELECT UUID(), p_siteId FROM DUAL
		WHERE NOT EXISTS (SELECT 1 FROM tblSyteRelStarCommunitySite WHERE intSiteID = p_siteId);
END //

CREATE PROCEDURE spSyteRelRemoveStarCommunitySiteSource(p_siteId INT, p_attributeName VARCHAR(255))
BEGIN
	DELETE FROM tblSyteRelStarCommunitySite WHERE intSiteID = p_siteId;
END //

-- Gives every user subscribed on the site (NULL for none) that has no SyteRelUserGuid value
-- there a new one.
CREATE PROCEDURE spSyteRelUpdateStarCommunityUserGuids(p_siteId INT, p_attributeName VARCHAR(255))
BEGIN
	INSERT INTO tblStarCommunityAttributeValue (intAttributeID, intUserID, intSiteID, strValue)
		SELECT g.intID, v.intUserID, p_siteId, UUID()
		FROM tblStarCommunityAttributeValue v
		JOIN tblStarCommunityAttribute s ON s.intID = v.intAttributeID AND s.strName = p_attributeName
		JOIN tblStarCommunityAttribute g ON g.strName = 'SyteRelUserGuid' AND g.strOwnerType = s.strOwnerType
		WHERE v.intSiteID <=> p_siteId AND v.strValue = 'True'
			AND NOT EXISTS (SELECT 1 FROM tblStarCommunityAttributeValue x
				WHERE x.intAttributeID = g.intID AND x.intUserID = v.intUserID AND x.intSiteID <=> p_siteId);
END //

DELIMITER ;
