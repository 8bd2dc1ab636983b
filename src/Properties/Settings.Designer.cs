using System.Configuration;

namespace GALNOTIA.AutoUpdate.Properties
{
	internal sealed partial class Settings : ApplicationSettingsBase
	{
		private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

		public static Settings Default
		{
			get { return defaultInstance; }
		}

		[UserScopedSetting]
		[DefaultSettingValue("")]
		public string CurrentVersion
		{
			get { return (string)this["CurrentVersion"]; }
			set { this["CurrentVersion"] = value; }
		}

		[ApplicationScopedSetting]
		[DefaultSettingValue("203.0.113.10")]
		public string ServerIP
		{
			get { return (string)this["ServerIP"]; }
		}
	}
}
