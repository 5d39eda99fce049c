/*
 * Typed access to four user-scoped settings: whether to force a video format, which format to
 * force, whether to show all formats, and whether to force wide dynamic range. Each property reads
 * and writes the setting of its own name. The attribute's default is used until a value is saved.
 */
namespace TWAINClient.Properties
{
	[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.0.0.0")]
	internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
	{
		/// <summary>
		/// Synchronized wraps the single shared instance so that access through Default is
		/// serialized across threads.
		/// </summary>
		private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

		public static Settings Default
		{
			get { return defaultInstance; }
		}

		/// <summary>
		/// Being user-scoped, a changed value applies per user and is stored only when Save is
		/// called. Until then, Reload discards it.
		/// </summary>
		[global::System.Configuration.UserScopedSettingAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("False")]
		public bool ForceVideoFormat
		{
			get { return ((bool)(this["ForceVideoFormat"])); }
			set { this["ForceVideoFormat"] = value; }
		}

		[global::System.Configuration.UserScopedSettingAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("RGB32 (640x480)")]
		public string ForcedFormatString
		{
			get { return ((string)(this["ForcedFormatString"])); }
			set { this["ForcedFormatString"] = value; }
		}

		[global::System.Configuration.UserScopedSettingAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("False")]
		public bool ShowAllFormats
		{
			get { return ((bool)(this["ShowAllFormats"])); }
			set { this["ShowAllFormats"] = value; }
		}

		[global::System.Configuration.UserScopedSettingAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("False")]
		public bool ForceWDR
		{
			get { return ((bool)(this["ForceWDR"])); }
			set { this["ForceWDR"] = value; }
		}
	}
}
