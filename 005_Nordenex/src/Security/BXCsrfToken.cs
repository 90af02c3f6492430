using System;
using System.Text;
using System.Security.Cryptography;
using System.Web;

namespace Nordenex.Security
{
    /// <summary>
    /// A token that is used to prevent the cross-site request forgery.
    /// </summary>
    public static class BXCsrfToken
    {
        /// <summary>
        /// The form and query field name used both when rendering and when validating.
        /// </summary>
        private const String DefaultName = "bxValidationToken";

        /// <summary>
        /// The session key under which the per-session secret for the token is kept.
        /// </summary>
        private const String SecretSessionName = "bxValidationTokenSecret";

        private static byte[] GetSessionSecret()
        {
            var session = HttpContext.Current.Session;
            byte[] secret = session[SecretSessionName] as byte[];
            if (secret == null)
            {
                secret = new byte[32];
                using (var rng = RandomNumberGenerator.Create()) { rng.GetBytes(secret); }
                session[SecretSessionName] = secret;
            }
            return secret;
        }

        #region Static methods
        /// <summary>
        /// Generates the token.
        /// </summary>
        /// <returns>A token.</returns>
        /// <exception cref="InvalidOperationException"><see cref="HttpContext"/> or <see cref="HttpSessionState"/> is not available.</exception>
        public static String GenerateToken()
        {
            // Both checks are needed because the token is derived from the session ID.
            if (HttpContext.Current == null) { throw new InvalidOperationException("HttpContext is not available"); }
            if (HttpContext.Current.Session == null) { throw new InvalidOperationException("HttpSessionState is not available"); }

            byte[] buf;
            using (var sha = new HMACSHA256(GetSessionSecret()))
            {
                // The token is the HMAC-SHA-256 of the UTF-16 session ID, keyed with a random
                // secret kept in the session, so it is the same for the
                // whole session and changes when the session ID changes.
                buf = sha.ComputeHash(Encoding.Unicode.GetBytes(HttpContext.Current.Session.SessionID));
            }

            // Each byte becomes two lowercase hex digits, so a 32-byte hash gives a 64-character
            // token.
            StringBuilder builder = new StringBuilder(buf.Length * 2);
            for (int i = 0; i < buf.Length; i++)
            {
                builder.Append(buf[i].ToString("x2"));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Checks whether the specified token correct.
        /// </summary>
        /// <param name="token">The token to check.</param>
        /// <returns>True if the token was checked successfully; otherwise - false.</returns>
        /// <exception cref="InvalidOperationException"><see cref="HttpContext"/> or <see cref="HttpSessionState"/> is not available.</exception>
        public static bool CheckToken(String token)
        {
            // Null is rejected here; ValidateToken handles null first and reports it as a
            // validation failure instead.
            if (token == null) { throw new ArgumentNullException("token"); }
            if (HttpContext.Current == null) { throw new InvalidOperationException("HttpContext is not available"); }
            if (HttpContext.Current.Session == null) { throw new InvalidOperationException("HttpSessionState is not available"); }

            byte[] buf;
            using (var sha = new HMACSHA256(GetSessionSecret()))
            {
                // Must match GenerateToken's derivation exactly, otherwise no token can ever pass.
                buf = sha.ComputeHash(Encoding.Unicode.GetBytes(HttpContext.Current.Session.SessionID));
            }

            StringBuilder builder = new StringBuilder(buf.Length * 2);
            for (int i = 0; i < buf.Length; i++)
            {
                builder.Append(buf[i].ToString("x2"));
            }

            // Case-insensitive, so an uppercase copy of the hex token is also accepted.
            return String.Equals(builder.ToString(), token, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Validates the token.
        /// </summary>
        /// <param name="token">The token to check.</param>
        /// <exception cref="BXCsrfTokenValidationException">Provided security token is invalid.</exception>
        /// <exception cref="InvalidOperationException"><see cref="HttpContext"/> or <see cref="HttpSessionState"/> is not available.</exception>
        public static void ValidateToken(String token)
        {
            // A missing token throws the validation exception rather than ArgumentNullException.
            if (token == null || !CheckToken(token))
            {
                throw new BXCsrfTokenValidationException("Provided security token is invalid!");
            }
        }

        /// <summary>
        /// Validates the token from the current request.
        /// </summary>
        /// <exception cref="BXCsrfTokenValidationException">Provided security token is invalid.</exception>
        /// <exception cref="InvalidOperationException"><see cref="HttpContext"/> or <see cref="HttpRequest"/> is not available.</exception>
        public static void ValidateTokenFromRequest()
        {
            if (HttpContext.Current == null) { throw new InvalidOperationException("HttpContext is not available"); }
            if (HttpContext.Current.Request == null) { throw new InvalidOperationException("HttpRequest is not available"); }
            // HttpRequest's indexer looks the name up across query string, form, cookies and
            // server variables.
            ValidateToken(HttpContext.Current.Request[BXCsrfToken.DefaultName]);
        }

        /// <summary>
        /// Renders a hidden field containing the token.
        /// </summary>
        /// <returns>Generated HTML for rendering.</returns>
        public static String RenderAsHiddenField()
        {
            // Both values are attribute-encoded because they are placed inside double-quoted
            // attributes.
            return String.Format(@"<input type=""hidden"" name=""{0}"" value=""{1}"" />", HttpUtility.HtmlAttributeEncode(BXCsrfToken.DefaultName), HttpUtility.HtmlAttributeEncode(BXCsrfToken.GenerateToken()));
        }

        /// <summary>
        /// Renders a hidden field containing the token.
        /// </summary>
        public static void RenderAsHiddenField(System.Web.UI.HtmlTextWriter writer)
        {
            writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Type, "hidden");
            writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Name, BXCsrfToken.DefaultName);
            // Attributes are queued before RenderBeginTag, which consumes them.
            writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Value, BXCsrfToken.GenerateToken());
            writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Input);
            writer.RenderEndTag();
        }
        #endregion
    }

    /// <summary>
    /// Thrown when CSRF token validation fails.
    /// </summary>
    [System.Serializable()]
    public class BXCsrfTokenValidationException : BXSecurityException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BXCsrfTokenValidationException"/> class.
        /// </summary>
        public BXCsrfTokenValidationException() : base() { }
        /// <summary>
        /// Initializes a new instance of the <see cref="BXCsrfTokenValidationException"/> class with the specified error message.
        /// </summary>
        public BXCsrfTokenValidationException(string message) : base(message) { }
        /// <summary>
        /// Initializes a new instance of the <see cref="BXCsrfTokenValidationException"/> class with the specified error message 
		/// and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        public BXCsrfTokenValidationException(string message, System.Exception inner) : base(message, inner) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="BXCsrfTokenValidationException"/> class with
        /// serialized data.
        /// </summary>
        protected BXCsrfTokenValidationException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
