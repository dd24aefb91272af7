-- SyteRel's schema for MariaDB: tables and the stored procedures that SyteRelFactory and the
-- Standard recipient source call. Guids are CHAR(36).

CREATE TABLE tblSyteRelRecipientContainer (
	unqID CHAR(36) PRIMARY KEY,
	strName VARCHAR(255) NOT NULL,
	intNumOfRecipients INT NOT NULL DEFAULT 0,
	unqSourceID CHAR(36) NOT NULL,
	datCreateDate DATETIME NOT NULL,
	intSiteID INT NULL
);

CREATE TABLE tblSyteRelRecipient (
	unqID CHAR(36) PRIMARY KEY,
	strEmail VARCHAR(255) NOT NULL,
	blnUnsubscribed BOOL NOT NULL DEFAULT 0,
	unqRecipientContainerID CHAR(36) NOT NULL,
	INDEX (unqRecipientContainerID)
);

CREATE TABLE tblSyteRelAttribute (
	intID INT AUTO_INCREMENT PRIMARY KEY,
	strName VARCHAR(255) NOT NULL,
	intOrder INT NOT NULL,
	unqRecipientContainerID CHAR(36) NOT NULL
);

CREATE TABLE tblSyteRelAttributeValue (
	intAttributeID INT NOT NULL,
	unqRecipientID CHAR(36) NOT NULL,
	strValue TEXT NOT NULL,
	INDEX (unqRecipientID)
);

CREATE TABLE tblSyteRelMessage (
	intID INT AUTO_INCREMENT PRIMARY KEY,
	strSubject VARCHAR(255) NOT NULL,
	strBodyText MEDIUMTEXT NOT NULL,
	strBodyHtml MEDIUMTEXT NOT NULL,
	intNumOfOpened INT NOT NULL DEFAULT 0,
	intNumOfUniqueOpened INT NOT NULL DEFAULT 0,
	intNumOfRecipients INT NOT NULL DEFAULT 0,
	intNumOfBounced INT NOT NULL DEFAULT 0,
	intNumOfClicks INT NOT NULL DEFAULT 0,
	strFromAddress VARCHAR(255) NOT NULL,
	strFromName VARCHAR(255) NOT NULL,
	datScheduledSendDate DATETIME NULL,
	datCreateDate DATETIME NOT NULL,
	unqRecipientContainerID CHAR(36) NOT NULL,
	unqSourceID CHAR(36) NOT NULL,
	intNumOfUniqueBounced INT NOT NULL DEFAULT 0,
	unqID CHAR(36) NOT NULL UNIQUE,
	blnIsPreview BOOL NOT NULL DEFAULT 0,
	blnArchived BOOL NOT NULL DEFAULT 0,
	intSiteID INT NULL
);

CREATE TABLE tblSyteRelMessageOpened (
	intMessageID INT NOT NULL,
	strEmail VARCHAR(255) NOT NULL,
	unqRecipientContainerID CHAR(36) NOT NULL,
	datOpened DATETIME NOT NULL,
	INDEX (intMessageID)
);

CREATE TABLE tblSyteRelMessageBounce (
	intMessageID INT NOT NULL,
	strEmail VARCHAR(255) NOT NULL,
	datBounced DATETIME NOT NULL,
	INDEX (intMessageID)
);

CREATE TABLE tblSyteRelMessageLinkClick (
	intMessageID INT NOT NULL,
	strEmail VARCHAR(255) NOT NULL,
	strUrl VARCHAR(2000) NOT NULL,
	unqRecipientContainerID CHAR(36) NOT NULL,
	datClicked DATETIME NOT NULL,
	INDEX (intMessageID)
);

DELIMITER //

-- Recipient lists

CREATE PROCEDURE spSyteRelAddRecipientContainer(p_name VARCHAR(255), p_sourceId CHAR(36), p_siteId INT)
BEGIN
	DECLARE v_id CHAR(36) DEFAULT UUID();
	INSERT INTO tblSyteRelRecipientContainer (unqID, strName, unqSourceID, datCreateDate, intSiteID)
		VALUES (v_id, p_name, p_sourceId, NOW(), p_siteId);
	SELECT v_id;
END //

CREATE PROCEDURE spSyteRelUpdateRecipientContainer(p_id CHAR(36), p_name VARCHAR(255), p_count INT)
BEGIN
	UPDATE tblSyteRelRecipientContainer SET strName = p_name, intNumOfRecipients = p_count WHERE unqID = p_id;
END //

CREATE PROCEDURE spSyteRelRemoveRecipientContainer(p_id CHAR(36))
BEGIN
	DELETE v FROM tblSyteRelAttributeValue v JOIN tblSyteRelRecipient r ON r.unqID = v.unqRecipientID
		WHERE r.unqRecipientContainerID = p_id;
	DELETE FROM tblSyteRelRecipient WHERE unqRecipientContainerID = p_id;
	DELETE FROM tblSyteRelAttribute WHERE unqRecipientContainerID = p_id;
	DELETE FROM tblSyteRelRecipientContainer WHERE unqID = p_id;
END //

-- A list row: id, name, recipient count, source id, create date, site id (NULL for none).
CREATE PROCEDURE spSyteRelGetRecipientContainers(p_sourceId CHAR(36), p_siteId INT)
BEGIN
	SELECT unqID, strName, intNumOfRecipients, unqSourceID, datCreateDate, intSiteID
		FROM tblSyteRelRecipientContainer
		WHERE unqSourceID = p_sourceId AND intSiteID <=> p_siteId ORDER BY datCreateDate, strName;
END //

CREATE PROCEDURE spSyteRelGetRecipientContainerByGuid(p_id CHAR(36))
BEGIN
	SELECT unqID, strName, intNumOfRecipients, unqSourceID, datCreateDate, intSiteID
		FROM tblSyteRelRecipientContainer WHERE unqID = p_id;
END //

CREATE PROCEDURE spSyteRelGetRecipientContainerByName(p_name VARCHAR(255))
BEGIN
	SELECT unqID, strName, intNumOfRecipients, unqSourceID, datCreateDate, intSiteID
		FROM tblSyteRelRecipientContainer WHERE strName = p_name ORDER BY datCreateDate LIMIT 1;
END //

-- Recipients and their attributes

CREATE PROCEDURE spSyteRelAddAttribute(p_name VARCHAR(255), p_order INT, p_containerId CHAR(36))
BEGIN
	INSERT INTO tblSyteRelAttribute (strName, intOrder, unqRecipientContainerID) VALUES (p_name, p_order, p_containerId);
	SELECT LAST_INSERT_ID();
END //

CREATE PROCEDURE spSyteRelAddRecipient(p_email VARCHAR(255), p_unsubscribed BOOL, p_containerId CHAR(36))
BEGIN
	DECLARE v_id CHAR(36) DEFAULT UUID();
	INSERT INTO tblSyteRelRecipient (unqID, strEmail, blnUnsubscribed, unqRecipientContainerID)
		VALUES (v_id, p_email, p_unsubscribed, p_containerId);
	SELECT v_id;
END //

CREATE PROCEDURE spSyteRelAddAttributeValue(p_attributeId INT, p_recipientId CHAR(36), p_value TEXT)
BEGIN
	INSERT INTO tblSyteRelAttributeValue (intAttributeID, unqRecipientID, strValue) VALUES (p_attributeId, p_recipientId, p_value);
END //

-- A recipient row: id, e-mail, unsubscribed, list id.
CREATE PROCEDURE spSyteRelGetRecipient(p_id CHAR(36))
BEGIN
	SELECT unqID, strEmail, blnUnsubscribed, unqRecipientContainerID FROM tblSyteRelRecipient WHERE unqID = p_id;
END //

CREATE PROCEDURE spSyteRelGetRecipientsByContainer(p_containerId CHAR(36))
BEGIN
	SELECT unqID, strEmail, blnUnsubscribed, unqRecipientContainerID FROM tblSyteRelRecipient
		WHERE unqRecipientContainerID = p_containerId ORDER BY strEmail;
END //

-- An attribute row: name, value (and the recipient id last, by list).
CREATE PROCEDURE spSyteRelGetAttributesByContainer(p_containerId CHAR(36))
BEGIN
	SELECT a.strName, v.strValue, v.unqRecipientID FROM tblSyteRelAttributeValue v
		JOIN tblSyteRelAttribute a ON a.intID = v.intAttributeID
		WHERE a.unqRecipientContainerID = p_containerId ORDER BY v.unqRecipientID, a.intOrder;
END //

CREATE PROCEDURE spSyteRelGetAttributesByRecipient(p_recipientId CHAR(36))
BEGIN
	SELECT a.strName, v.strValue FROM tblSyteRelAttributeValue v
		JOIN tblSyteRelAttribute a ON a.intID = v.intAttributeID
		WHERE v.unqRecipientID = p_recipientId ORDER BY a.intOrder;
END //

CREATE PROCEDURE spSyteRelUnsubscribeRecipient(p_id CHAR(36), p_unsubscribed BOOL)
BEGIN
	UPDATE tblSyteRelRecipient SET blnUnsubscribed = p_unsubscribed WHERE unqID = p_id;
END //

-- Messages: every message row has the 17 columns SyteRelFactory.ConstructMessage reads.

CREATE PROCEDURE spSyteRelAddMessage(p_subject VARCHAR(255), p_bodyText MEDIUMTEXT, p_bodyHtml MEDIUMTEXT,
	p_numOfRecipients INT, p_fromAddress VARCHAR(255), p_fromName VARCHAR(255), p_scheduledSendDate DATETIME,
	p_containerId CHAR(36), p_sourceId CHAR(36), p_isPreview BOOL, p_siteId INT, p_id CHAR(36))
BEGIN
	INSERT INTO tblSyteRelMessage (strSubject, strBodyText, strBodyHtml, intNumOfRecipients, strFromAddress,
		strFromName, datScheduledSendDate, datCreateDate, unqRecipientContainerID, unqSourceID, blnIsPreview,
		intSiteID, unqID)
		VALUES (p_subject, p_bodyText, p_bodyHtml, p_numOfRecipients, p_fromAddress, p_fromName,
		p_scheduledSendDate, NOW(), p_containerId, p_sourceId, p_isPreview, p_siteId, p_id);
	SELECT LAST_INSERT_ID();
END //

CREATE PROCEDURE spSyteRelGetMessage(p_id INT)
BEGIN
	SELECT intID, strSubject, strBodyText, strBodyHtml, intNumOfOpened, intNumOfUniqueOpened, intNumOfRecipients,
		intNumOfBounced, intNumOfClicks, strFromAddress, strFromName, datScheduledSendDate, datCreateDate,
		unqRecipientContainerID, unqSourceID, intNumOfUniqueBounced, unqID
		FROM tblSyteRelMessage WHERE intID = p_id;
END //

CREATE PROCEDURE spSyteRelGetMessageByGuid(p_id CHAR(36))
BEGIN
	SELECT intID, strSubject, strBodyText, strBodyHtml, intNumOfOpened, intNumOfUniqueOpened, intNumOfRecipients,
		intNumOfBounced, intNumOfClicks, strFromAddress, strFromName, datScheduledSendDate, datCreateDate,
		unqRecipientContainerID, unqSourceID, intNumOfUniqueBounced, unqID
		FROM tblSyteRelMessage WHERE unqID = p_id;
END //

CREATE PROCEDURE spSyteRelGetMessages(p_siteId INT)
BEGIN
	SELECT intID, strSubject, strBodyText, strBodyHtml, intNumOfOpened, intNumOfUniqueOpened, intNumOfRecipients,
		intNumOfBounced, intNumOfClicks, strFromAddress, strFromName, datScheduledSendDate, datCreateDate,
		unqRecipientContainerID, unqSourceID, intNumOfUniqueBounced, unqID
		FROM tblSyteRelMessage WHERE blnIsPreview = 0 AND blnArchived = 0 AND intSiteID <=> p_siteId
		ORDER BY datCreateDate DESC;
END //

CREATE PROCEDURE spSyteRelArchiveMessage(p_id INT)
BEGIN
	UPDATE tblSyteRelMessage SET blnArchived = 1 WHERE intID = p_id;
END //

-- Tracking: each record also counts on the message, in total and per address.

CREATE PROCEDURE spSyteRelAddBounce(p_messageId INT, p_email VARCHAR(255))
BEGIN
	UPDATE tblSyteRelMessage SET intNumOfBounced = intNumOfBounced + 1,
		intNumOfUniqueBounced = intNumOfUniqueBounced +
			(NOT EXISTS (SELECT 1 FROM tblSyteRelMessageBounce WHERE intMessageID = p_messageId AND strEmail = p_email))
		WHERE intID = p_messageId;
	INSERT INTO tblSyteRelMessageBounce (intMessageID, strEmail, datBounced) VALUES (p_messageId, p_email, NOW());
END //

CREATE PROCEDURE spSyteRelAddMessageOpened(p_messageId INT, p_email VARCHAR(255), p_containerId CHAR(36))
BEGIN
	UPDATE tblSyteRelMessage SET intNumOfOpened = intNumOfOpened + 1,
		intNumOfUniqueOpened = intNumOfUniqueOpened +
			(NOT EXISTS (SELECT 1 FROM tblSyteRelMessageOpened WHERE intMessageID = p_messageId AND strEmail = p_email))
		WHERE intID = p_messageId;
	INSERT INTO tblSyteRelMessageOpened (intMessageID, strEmail, unqRecipientContainerID, datOpened)
		VALUES (p_messageId, p_email, p_containerId, NOW());
END //

CREATE PROCEDURE spSyteRelAddMessageLinkClick(p_messageId INT, p_email VARCHAR(255), p_url VARCHAR(2000), p_containerId CHAR(36))
BEGIN
	UPDATE tblSyteRelMessage SET intNumOfClicks = intNumOfClicks + 1 WHERE intID = p_messageId;
	INSERT INTO tblSyteRelMessageLinkClick (intMessageID, strEmail, strUrl, unqRecipientContainerID, datClicked)
		VALUES (p_messageId, p_email, p_url, p_containerId, NOW());
END //

-- A link row: url, number of clicks.
CREATE PROCEDURE spSyteRelGetLinksByMessage(p_messageId INT)
BEGIN
	SELECT strUrl, CAST(COUNT(*) AS INT) FROM tblSyteRelMessageLinkClick WHERE intMessageID = p_messageId
		GROUP BY strUrl ORDER BY strUrl;
END //

CREATE PROCEDURE spSyteRelGetOpenedByMessage(p_messageId INT)
BEGIN
	SELECT DISTINCT strEmail FROM tblSyteRelMessageOpened WHERE intMessageID = p_messageId ORDER BY strEmail;
END //

CREATE PROCEDURE spSyteRelGetBouncedByMessage(p_messageId INT)
BEGIN
	SELECT DISTINCT strEmail FROM tblSyteRelMessageBounce WHERE intMessageID = p_messageId ORDER BY strEmail;
END //

-- A click row: url, e-mail.
CREATE PROCEDURE spSyteRelGetClickedByMessage(p_messageId INT)
BEGIN
	SELECT strUrl, strEmail FROM tblSyteRelMessageLinkClick WHERE intMessageID = p_messageId ORDER BY datClicked, strEmail;
END //

-- A day row: opens that day, day of the year; in ascending day order.
CREATE PROCEDURE spSyteRelGetOpenedPerDay(p_messageId INT)
BEGIN
	SELECT CAST(COUNT(*) AS INT), CAST(DAYOFYEAR(datOpened) AS INT) AS intDay FROM tblSyteRelMessageOpened
		WHERE intMessageID = p_messageId GROUP BY intDay ORDER BY intDay;
END //

DELIMITER ;
