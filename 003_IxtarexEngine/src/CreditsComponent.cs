using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Ixtarex.Aspects;
using Ixtarex.Sequences;
using Ixtarex.Util;
using Environment = System.Environment;
#if !NETFX_CORE
using System.Net.Mail;
#endif

namespace Ixtarex.Engine
{
	/// <summary>
	/// Generate credits contents:
	/// 	- Developers infos
	/// 	- Localization
	/// 	- Html file
	/// </summary>
	[Component("UI/Credits")]
	public class CreditsComponent : Component
	{
		public string		CreditsTableId { get; set; } = "credits";
		public string		CreditsHtmlFile { get; set; } = "Localization/Credits.html";
		public bool			ReadCreditsHtmlFile { get; set; } = true;
		public bool			ReadCreditsTableId { get; set; }
		public string		DeveloperWebsite => String.Format("http://www.example-studio.example/{0}", GameApplication.Instance.LanguageCode);

		#region Component Callbacks
		public override void	OnStart()
		{
			base.OnStart();
		}
		#endregion

		public List<string>	GetCredits()
		{
			List<string> credits = new List<string>();

			try
			{
				Dictionary<string, object>	formatParams = GetFormatParams();
				ReadDevelopersInfo(credits, formatParams);
				ReadLocalizationTable(credits, formatParams);
				ReadHtmlFile(credits, formatParams);
			} 
			catch (Exception e)
			{
				LogGeneric(e);
			}
			
			return credits;
		}

		public List<string>	GetDevInfos()
		{
			List<string> credits = new List<string>();

			if (World.Profile.GetUserComponent<MainProfileComponent>()?.IsDeveloper ?? false)
			{
				credits.Add($"Age = {GameApplication.Instance.Age}");
				credits.Add($"Alias = {GameApplication.Instance.Alias}");
				credits.Add($"Anonymous = {GameApplication.Instance.Anonymous}");
				credits.Add($"BundleId = {GameApplication.Instance.BundleId}");
				credits.Add($"ClientId = {GameApplication.Instance.ClientId}");
				credits.Add($"Country = {GameApplication.Instance.Country}");
				credits.Add($"DataCenter = {GameApplication.Instance.DataCenter}  ({GameApplication.Instance.Silo})");
				credits.Add($"Device = {GameApplication.Instance.Device}");
				credits.Add($"DeviceToken = {GameApplication.Instance.DeviceToken}");
				credits.Add($"Facebook = {GameApplication.Instance.Facebook}");
				credits.Add($"Msn = {GameApplication.Instance.Msn}");
				credits.Add($"Firmware = {GameApplication.Instance.Firmware}");
				credits.Add($"Game = {GameApplication.Instance.Game}");
				credits.Add($"GameApi = {GameApplication.Instance.GameApi}");
				credits.Add($"GameCenter = {GameApplication.Instance.GameCenter}");
				credits.Add($"GameCode = {GameApplication.Instance.GameCode}");
				credits.Add($"GameCircle = {GameApplication.Instance.GameCircle}");
				credits.Add($"Gender = {GameApplication.Instance.Gender}");
				credits.Add($"GGI = {GameApplication.Instance.GGI}");
				credits.Add($"GLLive = {GameApplication.Instance.GLLive}");
				credits.Add($"HelpshiftApiKey = {GameApplication.Instance.HelpshiftApiKey}");
				credits.Add($"HelpshiftDomainName = {GameApplication.Instance.HelpshiftDomainName}");
				credits.Add($"HelpshiftAppId = {GameApplication.Instance.HelpshiftAppId}");
				credits.Add($"Idfa = {GameApplication.Instance.Idfa}");
				credits.Add($"IdfaOptout = {GameApplication.Instance.IdfaOptout}");
				credits.Add($"Idfv = {GameApplication.Instance.Idfv}");
				credits.Add($"IgpVersion = {GameApplication.IgpVersion}");
				credits.Add($"InstallDate = {GameApplication.Instance.InstallDate}");
				credits.Add($"JailBroken = {GameApplication.Instance.JailBroken}");
				credits.Add($"Language = {GameApplication.Instance.LanguageCode}");
				credits.Add($"LanguageIndex = {GameApplication.Instance.LanguageIndex}");
				credits.Add($"MacAddress = {GameApplication.Instance.MacAddress}");
				credits.Add($"OfflineLaunches = {GameApplication.Instance.OfflineLaunches}");
				credits.Add($"Pid = {GameApplication.Instance.Pid}");
				credits.Add($"Revision = {GameApplication.Instance.Revision}");
				credits.Add($"ServerId = {GameApplication.Instance.ServerClientId}");
				credits.Add($"Silo = {GameApplication.Instance.Silo}");
				credits.Add($"Version = {GameApplication.Instance.Version}");

				credits.Add("");
				credits.Add("----- Talrolin Info -----");
				credits.Add(GameApplication.Instance.TalrolinInfo);
				credits.Add("");
			}

			return credits;
		}

		public async Task	SendEmailWithDevInfo(string email = null)
		{
			if (string.IsNullOrEmpty(email))
			{
				if (PlatformInfo.CurrentPlatform == PlatformInfo.PlatformType.Windows)
				{
					email = $"{Environment.UserName}@example-studio.example";
				}
				else if (PlatformInfo.CurrentPlatform == PlatformInfo.PlatformType.iOS && World.DeviceEventDispatcher != null)
				{
					email = await World.DeviceEventDispatcher.ShowEmailAlert();
				}
			}

			#if !NETFX_CORE
			try
			{
				var from = email;
				var to = email;
				var loader = new MailMessage(from, to);
				var smtpClient = new SmtpClient();
				{
					smtpClient.Port = 25;
					smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
					smtpClient.UseDefaultCredentials = false;
					smtpClient.Host = "relay.example-studio.example";
					loader.Subject = System.Environment.MachineName;
					loader.Body = string.Join(Environment.NewLine, World.Credits?.GetDevInfos());
					smtpClient.Send(loader);
				}
			}
			catch
			{
				// ignored
			}
			#endif
		}
			
		#region Lines generation methods
		private Dictionary<string, object>	GetFormatParams()
		{
			return new Dictionary<string, object>
			{
				{"ClientId".ToLowerInvariant(), GameApplication.Instance.ClientId},
				{"ServerId".ToLowerInvariant(), GameApplication.Instance.ServerClientId},
				{"VersionNumber".ToLowerInvariant(), GameApplication.Instance.Version},
				{"Revision".ToLowerInvariant(), GameApplication.Instance.Revision},
				{"GameName".ToLowerInvariant(), GameApplication.Instance.GameName},
				{"DeveloperWebsite".ToLowerInvariant(), DeveloperWebsite.FormatStringToHtml()},
				{"DataCenter".ToLowerInvariant(), GameApplication.Instance.DataCenter},
				{"PlayerId".ToLowerInvariant(), GameApplication.Instance.Alias},
			};
		}
		
		private void		ReadDevelopersInfo(List<string> lines, Dictionary<string, object> formatParams)
		{
			lines.AddRange(GetDevInfos());
		}
		
		private void		ReadLocalizationTable(List<string> lines, Dictionary<string, object> formatParams)
		{
			if (!ReadCreditsTableId)
				return;
			
			StringTable stringTable = World.Localization.GetTable(CreditsTableId);
			if (stringTable != null)
			{
				foreach (string key in stringTable.StringMap.Keys)
				{
					LocId locId = (LocId)$"{CreditsTableId}.{key}";
					lines.Add(World.Localization.FormatString(locId, null, formatParams));
				}
			}
		}
		
		private void		ReadHtmlFile(List<string> lines, Dictionary<string, object> formatParams)
		{
			if (!ReadCreditsHtmlFile)
				return;

			if (!TalrolinStream.Exists(CreditsHtmlFile))
				return;

			StringBuilder sb = new StringBuilder(8192);
			
			// Gather all the lines that needs to be translated
			var htmlLines = AssetStream.ReadAllLines(CreditsHtmlFile, false);
			foreach (string line in htmlLines)
			{
				lines.Add(FormatLine(line, formatParams, sb));
			}
		}
		
		private string		FormatLine(string line, Dictionary<string, object> formatParams, StringBuilder builder)
		{
			if (string.IsNullOrEmpty(line))
				return "";

			builder.Clear();
			List<int> idxAllStart = line.AllIndexesOf("<");
			List<int> idxAllEnd = line.AllIndexesOf(">");

			if (idxAllStart.Count != idxAllEnd.Count)
				throw new HtmlException("Not the same number of < and > on a credit line.");

			int indexStart = 0;
			for (int idx = 0; idx < idxAllStart.Count; ++idx)
			{
				int charIdxStart = idxAllStart[idx];
				int charIdxEnd = idxAllEnd[idx];
				int charCount = charIdxEnd - charIdxStart + 1;

				// If there was text before a tag, add it without modifications
				if (indexStart < charIdxStart)
				{
					string txtBeforeTag = line.Substring(indexStart, charIdxStart - indexStart);
					txtBeforeTag = World.Localization.FormatString(txtBeforeTag, null, formatParams);
					txtBeforeTag = World.Localization.ApplyFontAsLengthEncode(txtBeforeTag);
					builder.Append(txtBeforeTag);
					indexStart = charIdxStart;
				}

				// Append the tag
				builder.Append(line.Substring(charIdxStart, charCount));
				indexStart = charIdxEnd + 1;
			}

			// If there is text left after the last tag, add it without modifications
			if (indexStart < line.Length)
			{
				string txtBeforeTag = line.Substring(indexStart);
				txtBeforeTag = World.Localization.FormatString(txtBeforeTag, null, formatParams);
				txtBeforeTag = World.Localization.ApplyFontAsLengthEncode(txtBeforeTag);
				builder.Append(txtBeforeTag);
			}

			return builder.ToString();
		}
		#endregion
	}
}
