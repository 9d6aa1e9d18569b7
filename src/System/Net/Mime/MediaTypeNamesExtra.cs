/*
 * Holds media type names and header values for JSON and octet-stream, plus a helper that reads an
 * HTTP response body as JSON after checking its declared content type.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.IO;
using TachoShareAgent;

namespace System.Net.Mime
{
    public static class MediaTypeNamesExtra
    {
	    public static class ApplicationExtra
		{
			public const string Json = "application/json";

			public static readonly MediaTypeWithQualityHeaderValue
				JsonMime = new MediaTypeWithQualityHeaderValue("application/json"),
				OctetMime = new MediaTypeWithQualityHeaderValue("application/octet-stream");

			public static async Task<T> ParseJsonResponse<T>(HttpResponseMessage response)
			{
				return await ParseJsonResponse<T>(response, null);
			}

			/// <summary>
			/// Null settings means Json.NET's default serializer settings are used.
			/// </summary>
			public static async Task<T> ParseJsonResponse<T>(HttpResponseMessage response,
				JsonSerializerSettings settings)
			{
				string mediaType = response.Content.Headers.ContentType?.MediaType;
				// The comparison is exact and case-sensitive against the bare media type, so
				// parameters such as charset do not matter. A missing Content-Type header gives
				// null and also throws.
				if (!MediaTypeNamesExtra.ApplicationExtra.Json.Equals(mediaType))
					throw new UnexpectedResponseMediaTypeException(Json, mediaType);

				// The whole body is read into one string before it is deserialized.
				using (Stream contentStream = await response.Content.ReadAsStreamAsync())
				using (StreamReader streamReader = new StreamReader(contentStream))
					return JsonConvert.DeserializeObject<T>(streamReader.ReadToEnd(), settings);
			}
		}
    }
}
