-- SyteRel 4.1.2.0 hotfix: records the new version of SyteRel's database components.
UPDATE tblSetting SET SettingValue = N'4.1.2.0' WHERE SettingKey = N'syterel_version'
IF @@ROWCOUNT = 0
	INSERT INTO tblSetting (SettingKey, SettingValue) VALUES (N'syterel_version', N'4.1.2.0')
GO
