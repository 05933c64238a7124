/*
 * Converts a database timeline's location (database path, password and timeline id) to and from a
 * compact JSON source address. The password is written only in encrypted form, through the
 * encryptor passed to Parse and ToSourceAddress, and the two calls undo each other. The one
 * exception is an empty password, which is left out and read back as null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Common.Servers.Repositories;

namespace ClientPlugins.Timelines.CyveTorDatabase
{
	/// <summary>
	/// A local timeline of another CyveTor database, kept as the source address
	/// {"Path": "...", "TimelineId": 1, "Password": "encrypted password"}.
	/// </summary>
	public class CyveTorDatabaseTimelineInfo
	{
		public CyveTorDatabaseTimelineInfo(CyveTorDatabaseInfo database, int timelineId)
		{
			Database = database;
			TimelineId = timelineId;
		}

		public CyveTorDatabaseInfo Database { get; private set; }
		public int TimelineId { get; private set; }

		public static CyveTorDatabaseTimelineInfo Parse(string sourceAddress, IPasswordEncryptor passwordEncryptor)
		{
			// Path and Password may be absent and then read as null; TimelineId must be present,
			// because casting a missing token to int throws.
			var address = JObject.Parse(sourceAddress);
			var password = (string)address["Password"];
			return new CyveTorDatabaseTimelineInfo(
				new CyveTorDatabaseInfo((string)address["Path"], password == null ? null : passwordEncryptor.Decrypt(password)),
				(int)address["TimelineId"]);
		}

		public string ToSourceAddress(IPasswordEncryptor passwordEncryptor)
		{
			var address = new JObject { { "Path", Database.Path }, { "TimelineId", TimelineId } };
			// A null or empty password adds no Password key, so Parse gives such an address a null
			// password.
			if (!string.IsNullOrEmpty(Database.Password))
			{
				address.Add("Password", passwordEncryptor.Encrypt(Database.Password));
			}
			return address.ToString(Formatting.None);
		}
	}
}
