/*
 * Checks whether a domain controller can be reached for a given domain by opening a domain
 * PrincipalContext and seeing whether it reports a connected server. Any exception is logged as a
 * warning and counts as not connected.
 */
using System;
using System.DirectoryServices.AccountManagement;
using Shared.Debug;

namespace Windows.Shared.Ldap
{
    public static class Queries
    {
        public static bool IsConnected(string domain)
        {
            try
            {
                Log.Debug($"Query if LDAP is connected to domain '{domain}'");
                using (var principalContext = new PrincipalContext(ContextType.Domain, domain))
                {
                    Log.Debug($"Connected to '{principalContext.ConnectedServer}'");
                    return !string.IsNullOrEmpty(principalContext.ConnectedServer);
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to check for connected server '{e.Message}'");
            }

            return false;
        }
    }
}
