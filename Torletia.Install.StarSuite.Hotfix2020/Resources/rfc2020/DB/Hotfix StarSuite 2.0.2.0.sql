-- StarSuite 2.0.2.0 hotfix: records the new version of StarSuite's database.
UPDATE tblSetting SET SettingValue = N'2.0.2.0' WHERE SettingKey = N'starsuite_version'
IF @@ROWCOUNT = 0
	INSERT INTO tblSetting (SettingKey, SettingValue) VALUES (N'starsuite_version', N'2.0.2.0')
GO
