/*
 * Converts a source address to a JSON string and back, encrypting the password when writing and
 * decrypting it when reading. Serialize round-trips the address through JSON to get a separate
 * copy, so the caller's object keeps its plain password. Deserialize also accepts a bare URL: any
 * text not starting with a brace becomes the Url, with no credentials.
 */
using System.Xml.Serialization;
using Oblatix.CyveTor.Common.Servers.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Shared.Json;

namespace ClientPlugins.Timelines.WebSource
{
	public class WebSourceTimelineSourceAddressSerializer
	{
		private readonly IPasswordEncryptor _passwordEncryptor;

		public WebSourceTimelineSourceAddressSerializer(IPasswordEncryptor passwordEncryptor)
		{
			_passwordEncryptor = passwordEncryptor;
		}

		public string Serialize(WebSourceTimelineSourceAddress value)
		{
			// With no password there is nothing to encrypt, so the address is written as it is.
			if(value.Password == null)
				return DoSerialize(value);

			var addressWithData = DoDeserialize(DoSerialize(value));
			addressWithData.Password = _passwordEncryptor.Encrypt(value.Password);

			return DoSerialize(addressWithData);
		}

		public WebSourceTimelineSourceAddress Deserialize(string value)
		{
			var addressWithData = DoDeserialize(value);

			if(addressWithData.Password != null)
				addressWithData.Password = _passwordEncryptor.DecryptOrNull(addressWithData.Password);
			
			return addressWithData;
		}

		private string DoSerialize(WebSourceTimelineSourceAddress value)
		{
			return JsonConvert.SerializeObject(value, JsonSettings.Default);
		}

		private WebSourceTimelineSourceAddress DoDeserialize(string value)
		{
			return value.StartsWith("{") ?
				JsonConvert.DeserializeObject<WebSourceTimelineSourceAddress>(value, JsonSettings.Default) :
				new WebSourceTimelineSourceAddress { Url = value };
		}
	}
}
