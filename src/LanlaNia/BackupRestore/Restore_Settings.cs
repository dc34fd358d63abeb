using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Net.Http.Headers;
using System.Reflection;
using LanlaNia.REST;

namespace LanlaNia.BackupRestore
{
	/// <summary>
	/// Identifies exceptions related to syntactic errors in command line settings and/or application configuration file.
	/// </summary>
	public class SettingsErrorException : Exception
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="SettingsErrorException"/> class
		/// for the specified message.
		/// </summary>
		/// <param name="message">The message describing the nature of the error.</param>
		public SettingsErrorException(string message)
			: base(message)
		{
		}
	}

	public sealed class RestoreSettings : Settings
	{
		/// <summary>
		/// Default is 19000 KB in bytes; both the config and the "t" option give the size in KB.
		/// </summary>
		public int UploadBatchSize { get; set; } = 19456000;
		public string File { get; set; }

		protected override bool HandleArgument(int position, string option, string value)
		{
			if (!base.HandleArgument(position, option, value) && !Handle(option, value))
				return false;

			return true;
		}

		public override void LoadConfiguration(NameValueCollection appSettings)
		{
			base.LoadConfiguration(appSettings);

			/// Optional URI or file path to the backup files.
			string text = appSettings["file"];
			if (!String.IsNullOrEmpty(text))
				File = text;

			text = appSettings["uploadBatchSize"];
			// NumberStyles.None rejects signs, spaces and separators; non-positive, invalid or
			// too large values (the size in bytes must fit an int) keep the previous size.
			if (Int32.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n > 0 && n <= Int32.MaxValue / 1024)
				UploadBatchSize = n * 1024;
		}

		/// <summary>
		/// Processes the argument if it recognized by this class.
		/// </summary>
		/// <param name="option">Option name, including the leading '-' if present.</param>
		/// <param name="value">Option value, if present.</param>
		/// <returns><see langword="true"/> if the argument was handled; otherwise, <see langword="false"/>.</returns>
		private bool Handle(string option, string value)
		{
			switch (option)
			{
				case "f":
				case "file":
					File = value;
					break;

				case "t":
					// The size in bytes must fit an int, so values above 2097151 are refused.
					if (!Int32.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int n) || n <= 0 || n > Int32.MaxValue / 1024)
						throw new SettingsErrorException("-uploadBatchSize: expected positive integer");
					UploadBatchSize = n * 1024;
					break;

				default:
					return false;
			}

			return true;
		}

		public override API CreateClient()
		{
			var api = base.CreateClient();
			var version = typeof(Restore).GetTypeInfo().Assembly.GetName().Version.ToString(3);
			// Adds this tool's name and three-part assembly version to the User-Agent on every
			// request.
			api.Client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("ralrorix", version));
			return api;
		}
	}
}
