/*
 * Holds one PCC's session state: its API key and organisation, a token with its UTC expiry, the
 * launcher action groups and an HTTP client.
 */
using System;
using System.Collections.Generic;
using LantaNex.Models;

namespace LantaNex.Common
{
    internal class PccSession
    {
        public string Pcc;
        public string ApiKey;
        public string Token;
        public DateTime TokenExpiry = DateTime.MinValue;
        public List<LauncherActionGroup> LauncherActions = new List<LauncherActionGroup>();
        public ApiHttpClient HttpClient;
        public int OrgId;
        public string OrgName;

        public bool IsAuthenticated
        {
            // True only with a non-empty token and the UTC time strictly before TokenExpiry, so
            // the MinValue default starts a session unauthenticated.
            get { return !string.IsNullOrEmpty(Token) && DateTime.UtcNow < TokenExpiry; }
        }

        /// <summary>
        /// Drops only token-bound state; PCC, API key and organisation stay for the next sign-in.
        /// </summary>
        public void ResetToken()
        {
            Token = null;
            TokenExpiry = DateTime.MinValue;
            LauncherActions = new List<LauncherActionGroup>();
            HttpClient = null;
        }
    }
}
