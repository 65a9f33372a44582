/*
 * Maps the claims of an OAuth2 ID token from JSON onto nullable string properties, binding each
 * one to its short claim key through JsonPropertyName. ToJson turns the filled object back into an
 * anonymous object keyed by those same claim names.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalteRex.Provider.OAuth2.Abstractions.Model.OAuth2;

public class OAuth2IdTokenClaims {

	[JsonPropertyName("iss")]
	public string? Issuer { get; set; }

	[JsonPropertyName("azp")]
	public string? Azp { get; set; }

	[JsonPropertyName("aud")]
	public string? Audience { get; set; }

	[JsonPropertyName("sub")]
	public string? Subject { get; set; }

	[JsonPropertyName("hd")]
	public string? Domain { get; set; }

	[JsonPropertyName("email")]
	public string? Email { get; set; }

	[JsonPropertyName("email_verified")]
	public string? EmailVerified { get; set; }

	[JsonPropertyName("at_hash")]
	public string? AtHash { get; set; }

	[JsonPropertyName("iat")]
	[JsonConverter(typeof(NumberOrStringConverter))]
	public string? IssuedAt { get; set; }

	[JsonPropertyName("exp")]
	[JsonConverter(typeof(NumberOrStringConverter))]
	public string? ExpiresIn { get; set; }

	[JsonPropertyName("alg")]
	public string? Algorithm { get; set; }

	[JsonPropertyName("kid")]
	public string? PublicKeyId { get; set; }

	[JsonPropertyName("typ")]
	public string? TokenType { get; set; }

	/// <summary>
	/// Builds an anonymous object whose member names repeat the JsonPropertyName keys, so
	/// serializing it yields the short claim names; null properties stay in it as null members.
	/// </summary>
	public object? ToJson(){
		return new {
			iss=Issuer,
			azp=Azp,
			aud=Audience,
			sub=Subject,
			hd=Domain,
			email=Email,
			email_verified=EmailVerified,
			at_hash=AtHash,
			iat=IssuedAt,
			exp=ExpiresIn,
			alg=Algorithm,
			kid=PublicKeyId,
			typ=TokenType,
		};
	}

	private sealed class NumberOrStringConverter : JsonConverter<string?> {
		public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options){
			if(reader.TokenType == JsonTokenType.Number){
				return reader.TryGetInt64(out var l)
					? l.ToString(CultureInfo.InvariantCulture)
					: reader.GetDecimal().ToString(CultureInfo.InvariantCulture);
			}
			return reader.GetString();
		}

		public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options){
			writer.WriteStringValue(value);
		}
	}

}
