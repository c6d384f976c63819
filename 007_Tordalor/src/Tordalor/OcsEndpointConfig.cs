/*
 * Declares the OCS/Lync-side settings as a .NET configuration section. These cover server and
 * domain names, presence timing in minutes, the dial strings that set each presence state,
 * voicemail, intercept and test numbers, display-name file options, and flags. Each property reads
 * or writes the section's attribute dictionary under its own name, so a value comes from the
 * config file or from its DefaultValue when omitted. A custom validator checks
 * displayNameFilePattern and rejects any regex that lacks the named groups display and phone.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Tordalor
{
	public class OcsEndpointConfig : ConfigurationSection {
		[ConfigurationProperty("lyncServer", IsRequired = false, DefaultValue = "")]
		public string lyncServer {
			get {
				return this["lyncServer"] as string;
			}
			set {
				this["lyncServer"] = value;
			}
		}

		[ConfigurationProperty("sipDefaultDomain", IsRequired = false, DefaultValue = "")]
		public string sipDefaultDomain {
			get {
				return this["sipDefaultDomain"] as string;
			}
			set {
				this["sipDefaultDomain"] = value;
			}
		}

		[ConfigurationProperty("userAgent", IsRequired = false, DefaultValue = "")]
		public string userAgent {
			get {
				return this["userAgent"] as string;
			}
			set {
				this["userAgent"] = value;
			}
		}

		[ConfigurationProperty("allowedDomains", IsRequired = false, DefaultValue = "")]
		public string allowedDomains {
			get {
				return this["allowedDomains"] as string;
			}
			set {
				this["allowedDomains"] = value;
			}
		}
		
		/// <summary>
		/// The default ^(.+)$ captures the whole input in group 1.
		/// </summary>
		[ConfigurationProperty("fsRegisterPhoneMatch", IsRequired = false, DefaultValue = "^(.+)$")]
		public string fsRegisterPhoneMatch {
			get {
				return this["fsRegisterPhoneMatch"] as string;
			}
			set {
				this["fsRegisterPhoneMatch"] = value;
			}
		}

		/// <summary>
		/// The configuration system converts the string default "5" to the int property type, so
		/// the cast in the getter succeeds. The same holds for showAwayAfterInactiveMinutes with
		/// "15".
		/// </summary>
		[ConfigurationProperty("showInactiveAfterMinutes", IsRequired = false, DefaultValue = "5")]
		public int showInactiveAfterMinutes
		{
			get
			{
				return (int)this["showInactiveAfterMinutes"];
			}
			set
			{
				this["showInactiveAfterMinutes"] = value;
			}
		}

		[ConfigurationProperty("showAwayAfterInactiveMinutes", IsRequired = false, DefaultValue = "15")]
		public int showAwayAfterInactiveMinutes
		{
			get
			{
				return (int)this["showAwayAfterInactiveMinutes"];
			}
			set
			{
				this["showAwayAfterInactiveMinutes"] = value;
			}
		}
		
		/// <summary>
		/// Presence dial codes default to **0 through **5: available, busy, do-not-disturb,
		/// be-right-back, away, reset. Nothing checks them for duplicates or overlap.
		/// </summary>
		[ConfigurationProperty("presenceAvailableDial", IsRequired = false, DefaultValue = "**0")]
		public string presenceAvailableDial {
			get {
				return this ["presenceAvailableDial"] as string;
			}
			set {
				this ["presenceAvailableDial"] = value;
			}
		}

		[ConfigurationProperty("presenceBusyDial", IsRequired = false, DefaultValue = "**1")]
		public string presenceBusyDial {
			get {
				return this ["presenceBusyDial"] as string;
			}
			set {
				this ["presenceBusyDial"] = value;
			}
		}

		[ConfigurationProperty("presenceDndDial", IsRequired = false, DefaultValue = "**2")]
		public string presenceDndDial {
			get {
				return this ["presenceDndDial"] as string;
			}
			set {
				this ["presenceDndDial"] = value;
			}
		}

		[ConfigurationProperty("presenceBeRightBackDial", IsRequired = false, DefaultValue = "**3")]
		public string presenceBeRightBackDial {
			get {
				return this ["presenceBeRightBackDial"] as string;
			}
			set {
				this ["presenceBeRightBackDial"] = value;
			}
		}

		[ConfigurationProperty("presenceAwayDial", IsRequired = false, DefaultValue = "**4")]
		public string presenceAwayDial {
			get {
				return this ["presenceAwayDial"] as string;
			}
			set {
				this ["presenceAwayDial"] = value;
			}
		}

		[ConfigurationProperty("presenceResetDial", IsRequired = false, DefaultValue = "**5")]
		public string presenceResetDial {
			get {
				return this ["presenceResetDial"] as string;
			}
			set {
				this ["presenceResetDial"] = value;
			}
		}		

		[ConfigurationProperty("displayNameFile", IsRequired = false, DefaultValue = "")]
		public string displayNameFile {
			get {
				return this ["displayNameFile"] as string;
			}
			set {
				this ["displayNameFile"] = value;
			}
		}

		/// <summary>
		/// The default pattern's greedy display group runs to the last semicolon. For example,
		/// Sales;Desk;200 gives display Sales;Desk and phone 200.
		/// </summary>
		[ConfigurationProperty("displayNameFilePattern", IsRequired = false, DefaultValue = @"^(?<display>.+);(?<phone>.+)$")]
		[ConfigurationValidator(typeof(DisplayNameFilePatternValidator))]
		public string displayNameFilePattern {
			get {
				return this ["displayNameFilePattern"] as string;
			}
			set {
				this ["displayNameFilePattern"] = value;
			}
		}

		[ConfigurationProperty("blf", IsRequired = false, DefaultValue = "true")]
		public bool blf {
			get {
				// bool.Parse on ToString accepts both the string default "true" and the bool the
				// setter stores, which prints as True. A value such as yes throws FormatException
				// on read.
				return bool.Parse(this ["blf"].ToString());
			}
			set {
				this ["blf"] = value;
			}
		}

		[ConfigurationProperty("mocCustomCmdUrl", IsRequired = false, DefaultValue = "http://+:5555/tordalor-call/")]
		public string mocCustomCmdUrl {
			get {
				// Because this getter uses ToString, a null stored value throws
				// NullReferenceException here. The getters that use as string return null instead.
				return this ["mocCustomCmdUrl"].ToString();
			}
			set {
				this ["mocCustomCmdUrl"] = value;
			}
		}

		[ConfigurationProperty("authProtocols", IsRequired = false, DefaultValue = "")]
		public string authProtocols {
			get {
				return this ["authProtocols"].ToString();
			}
			set {
				this ["authProtocols"] = value;
			}
		}

		[ConfigurationProperty("fromAsSipUri", IsRequired = false, DefaultValue = "false")]
		public bool fromAsSipUri {
			get {
				return bool.Parse(this ["fromAsSipUri"].ToString());
			}
			set {
				this ["fromAsSipUri"] = value;
			}
		}

		[ConfigurationProperty("voicemailNumber", IsRequired = false, DefaultValue = "*151")]
		public string voicemailNumber
		{
			get
			{
				// Uses the same ToString read as mocCustomCmdUrl, so the null behaviour there
				// applies here and to voicemailDepositPrefix.
				return this["voicemailNumber"].ToString();
			}
			set
			{
				this["voicemailNumber"] = value;
			}
		}

		[ConfigurationProperty("voicemailDepositPrefix", IsRequired = false, DefaultValue = "*55")]
		public string voicemailDepositPrefix
		{
			get
			{
				return this["voicemailDepositPrefix"].ToString();
			}
			set
			{
				this["voicemailDepositPrefix"] = value;
			}
		}

		/// <summary>
		/// The default ** is also the prefix of every default presence dial code.
		/// </summary>
		[ConfigurationProperty("callInterceptNumber", IsRequired = false, DefaultValue = "**")]
		public string callInterceptNumber {
			get {
				return this ["callInterceptNumber"] as string;
			}
			set {
				this ["callInterceptNumber"] = value;
			}
		}

		[ConfigurationProperty("testCallNumber", IsRequired = false, DefaultValue = "*789")]
		public string testCallNumber {
			get {
				return this ["testCallNumber"] as string;
			}
			set {
				this ["testCallNumber"] = value;
			}
		}
	}

	/// <summary>
	/// Attached to displayNameFilePattern through ConfigurationValidator, so it runs when that
	/// value is loaded or assigned, including its default.
	/// </summary>
	public class DisplayNameFilePatternValidator : ConfigurationValidatorBase {
		public override void Validate(object value) {
			var pattern = value as string;
			// An invalid pattern makes the Regex constructor throw ArgumentException before the
			// group check, and a null pattern throws ArgumentNullException.
			var regex = new Regex(pattern);
			// GetGroupNames also lists numbered groups. The default pattern gives 0, display,
			// phone, while ^(.+);(.+)$ gives 0, 1, 2 and is rejected.
			var names = new List<string>(regex.GetGroupNames());
			// Both groups must be present; either one alone still throws.
			if ( !names.Contains("phone") || !names.Contains("display")) {
				throw new ArgumentException(String.Format("The pattern '{0}' must be a regular expression containing both a 'phone' and a 'display' group. For example: \"^(?<display>.+);(?<phone>.+)$\"", pattern));
			}
		}

		/// <summary>
		/// Limits this validator to string-typed properties.
		/// </summary>
		public override bool CanValidate(Type type) {
			return type == typeof(string);
		}
	}
}
