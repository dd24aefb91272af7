-- SyteRel 4.1.2.0 StarCommunity hotfix: records the community user attribute that holds a subscription.
UPDATE tblSetting SET SettingValue = N'$SUBSCRIBER_ATTRIBUTE_NAME$' WHERE SettingKey = N'syterel_sc_subscriber_attribute'
IF @@ROWCOUNT = 0
	INSERT INTO tblSetting (SettingKey, SettingValue) VALUES (N'syterel_sc_subscriber_attribute', N'$SUBSCRIBER_ATTRIBUTE_NAME$')
GO
