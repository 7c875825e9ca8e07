/*
 * Issues and validates HMAC-SHA256 JWTs signed with the configured key, using the same issuer and
 * audience settings in both directions.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using System.Security.Claims;
using Allelor.Core.Ioc;

namespace Allelor.Core.Services {

	[AllelorComponent]
	public class JwtService {


		[AllelorSettingValue("allelor:jwt:key")]
		public string key { get; set; }

		[AllelorSettingValue("allelor:jwt:issuer")]
		public string issuer { get; set; }= "issuer";

		[AllelorSettingValue("allelor:jwt:audience")]
		public string audience { get; set; }= "allelor client";

		[AllelorSettingValue("allelor:jwt:expiresIn")]
		public long expiresIn { get; set; }= 1200;

		public JwtSecurityTokenHandler jwtSecurity = new();



		public string createToken(IEnumerable<Claim> claims)
		{
			SymmetricSecurityKey signingKey= new SymmetricSecurityKey(Encoding.UTF8.GetBytes(this.key));

			// expiresIn is taken as minutes and multiplied by 60, so the default 1200 gives a
			// lifetime of 72,000 seconds, i.e. 20 hours.
			return jwtSecurity.WriteToken(new JwtSecurityToken(issuer: issuer,
											   audience: audience,
											   claims: claims,
											   notBefore: DateTime.UtcNow,
											   expires: DateTime.UtcNow.AddSeconds(expiresIn * 60),
											   signingCredentials: new SigningCredentials(signingKey, SecurityAlgorithms.HmacSha256)

				));
		}


		public System.Security.Claims.ClaimsPrincipal readToken(string token)
		{
			ClaimsPrincipal result = null;
			try
			{
				// Validation checks the signing key, issuer and audience, and by the library's
				// defaults also the token lifetime.
				result = jwtSecurity.ValidateToken(token, new TokenValidationParameters
				{
					ValidIssuer = issuer,
					ValidAudience = audience,
					ValidateIssuerSigningKey = true,
					IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key))
				}, out SecurityToken validatedToken);
			}
			catch (Exception e)
			{
				// Every validation failure is rethrown as "invalid token" with the original as
				// inner exception, so the method never returns null for a bad token.
				throw new Exception("invalid token",e);
			}

			
			return result;
		}
	}
}
